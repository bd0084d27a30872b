/*
 * Describes a configurable report for the screen that runs it: which filters it uses, with the
 * period on by default and the others off, its default period, and the status choices offered when
 * UsaStatus is set.
 */
namespace ERP.Virtual.Models.Relatorios;

/// <summary>
/// Metadados de um relatório configurável.
/// </summary>
public class DefinicaoRelatorio
{
    public string Codigo { get; set; } = string.Empty;
    public string Nome { get; set; } = string.Empty;
    public string Descricao { get; set; } = string.Empty;
    public CategoriaRelatorio Categoria { get; set; }
    /// <summary>
    /// Default icon name used when no other is given.
    /// </summary>
    public string Icone { get; set; } = "FileChart";
    public bool UsaPeriodo { get; set; } = true;
    public bool UsaCliente { get; set; }
    public bool UsaFornecedor { get; set; }
    public bool UsaProduto { get; set; }
    public bool UsaStatus { get; set; }
    public PeriodoPadraoRelatorio PeriodoPadrao { get; set; }

    /// <summary>Lista de status selecionáveis quando `UsaStatus = true`.</summary>
    public List<string> OpcoesStatus { get; set; } = new();
}
