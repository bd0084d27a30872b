/*
 * A company's cost center with code, description and active flag. CodigoDescricao joins code and
 * description for display, e.g. "01" and "Vendas" give "01 - Vendas".
 */
namespace ERP.Virtual.Models.Contabil;

public class CentroCusto
{
    public Guid Id { get; set; }
    public Guid EmpresaId { get; set; }
    public string Codigo { get; set; } = string.Empty;
    public string Descricao { get; set; } = string.Empty;
    public bool Ativo { get; set; } = true;
    public DateTime? CriadoEm { get; set; }
    public string? CriadoPor { get; set; }
    public string CodigoDescricao => Codigo + " - " + Descricao;
}
