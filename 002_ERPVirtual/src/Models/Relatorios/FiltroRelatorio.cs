/*
 * Carries the filter values for one report run; the default range covers the last month up to
 * today and is computed when each instance is created, and null optional filters mean no filter.
 */
namespace ERP.Virtual.Models.Relatorios;

/// <summary>Filtros aplicados a uma execução de relatório.</summary>
public class FiltroRelatorio
{
    public Guid EmpresaId { get; set; }
    /// <summary>
    /// DateTime.Today has a midnight time, so both bounds fall at the start of their day.
    /// </summary>
    public DateTime DataInicio { get; set; } = DateTime.Today.AddMonths(-1);
    public DateTime DataFim { get; set; } = DateTime.Today;
    public Guid? ClienteId { get; set; }
    public Guid? FornecedorId { get; set; }
    public Guid? ProdutoId { get; set; }
    public string? Status { get; set; }
    public string? TextoBusca { get; set; }
}
