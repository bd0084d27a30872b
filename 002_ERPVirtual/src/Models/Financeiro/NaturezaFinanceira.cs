using System;

namespace ERP.Virtual.Models.Financeiro;

/// <summary>
/// Natureza Financeira - classificação de receitas e despesas
/// </summary>
public class NaturezaFinanceira
{
    public Guid Id { get; set; }
    public string Codigo { get; set; } = string.Empty;
    public Guid EmpresaId { get; set; }
    public string Descricao { get; set; } = string.Empty;
    /// <summary>
    /// "R" receita, "D" despesa; the payables screen hides "R" and the receivables screen hides "D".
    /// </summary>
    public string Tipo { get; set; } = "R";
    public string? Grupo { get; set; }
    public string? ContaContabil { get; set; }
    public string Status { get; set; } = "ativo";

    // Auditoria
    public DateTime? CreatedAt { get; set; }
    public DateTime? UpdatedAt { get; set; }
    public string? CriadoPor { get; set; }
    public string? AlteradoPor { get; set; }
}
