/*
 * Maps each CategoriaRelatorio value to a display label and to an icon name. Values without an
 * explicit case fall back to the enum's own ToString text for the label and to "FileChart" for the
 * icon, so adding an enum member never throws here.
 */
namespace ERP.Virtual.Models.Relatorios;

public static class CategoriaRelatorioExtensoes
{
    public static string ParaExibicao(this CategoriaRelatorio c) => c switch
    {
        CategoriaRelatorio.Comercial => "Comercial",
        CategoriaRelatorio.Financeiro => "Financeiro",
        CategoriaRelatorio.Estoque => "Estoque",
        CategoriaRelatorio.FiscalCompras => "Fiscal / Compras",
        _ => c.ToString()
    };

    public static string Icone(this CategoriaRelatorio c) => c switch
    {
        CategoriaRelatorio.Comercial => "CartOutline",
        CategoriaRelatorio.Financeiro => "CurrencyUsd",
        CategoriaRelatorio.Estoque => "PackageVariantClosed",
        CategoriaRelatorio.FiscalCompras => "FileDocumentMultipleOutline",
        _ => "FileChart"
    };
}
