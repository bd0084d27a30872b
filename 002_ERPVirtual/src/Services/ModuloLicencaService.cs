/*
 * Decides whether a catalog module may be used under the current license by mapping its catalog
 * name to a license module through a fixed table. Names absent from the table and names mapped to
 * Base are always allowed, and so is every module when the license lists no released modules.
 * Otherwise the mapped license module must appear in ModulosLiberados, compared ignoring case.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ERP.Virtual.Services;

public class ModuloLicencaService : IModuloLicencaService
{
    private readonly ILicencaService _licenca;

    public ModuloLicencaService(ILicencaService licenca) => _licenca = licenca;

    public bool TemModulo(string moduloCatalogo)
    {
        // The table uses the default string comparer, which is exact and case-sensitive, so
        // 'produtos', or a name spelled with different accents, counts as unmapped and falls back
        // to Base.
        if (!ModuloLicencaMapeamento.Mapa.TryGetValue(moduloCatalogo, out var moduloLicenca))
            moduloLicenca = "Base";

        if (string.Equals(moduloLicenca, "Base", StringComparison.OrdinalIgnoreCase))
            return true;

        var liberados = _licenca.ModulosLiberados;
        // A null or empty list is read as unrestricted, not as nothing released.
        if (liberados is null || liberados.Count == 0)
            return true;

        // With ModulosLiberados = ["comercial"], 'Orçamentos' maps to Comercial and passes, while
        // 'Compras' maps to Compras and fails.
        return liberados.Any(m => string.Equals(m, moduloLicenca, StringComparison.OrdinalIgnoreCase));
    }
}

/// <summary>
/// Several catalog names share one license module; for example, 'Financeiro' and 'Contábil' both
/// fall under Financeiro, and 'Envio ao Contador' falls under Fiscal.
/// </summary>
public static class ModuloLicencaMapeamento
{
    public static readonly IReadOnlyDictionary<string, string> Mapa =
        new Dictionary<string, string>()
        {
            // Cadastro
            ["Produtos"]          = "Base",
            ["Grupos/Subgrupos"]  = "Base",
            ["Clientes"]          = "Base",
            ["Fornecedores"]      = "Base",
            ["Transportadoras"]   = "Base",
            ["Vendedores"]        = "Base",
            ["Empresas/Filiais"]  = "Base",
            ["Usuários"]        = "Base",
            ["Perfis de Acesso"]   = "Base",

            // Comercial
            ["Pedidos de Venda"]     = "Comercial",
            ["Ordem de Serviço"]     = "Comercial",
            ["Catálogo de Serviços"] = "Comercial",
            ["Orçamentos"]           = "Comercial",
            ["Contratos"]            = "Comercial",
            ["Tabela de Preços"]     = "Comercial",
            ["Condição de Pagto"]    = "Comercial",

            // Compras
            ["Compras"]          = "Compras",

            // Estoque
            ["Estoque"]          = "Estoque",
            ["Armazéns"]         = "Estoque",

            // Financeiro
            ["Financeiro"]       = "Financeiro",
            ["Contábil"]         = "Financeiro",

            // Fiscal
            ["Fiscal"]           = "Fiscal",

            // Logística
            ["Logística"]        = "Logística",

            // Relatorio
            ["Relatórios"]       = "Base",
            ["Envio ao Contador"] = "Fiscal",
        };
}
