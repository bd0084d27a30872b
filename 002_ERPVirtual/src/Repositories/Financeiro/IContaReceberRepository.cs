using System.Data;
using ERP.Virtual.Models.Financeiro;

namespace ERP.Virtual.Repositories.Financeiro;

/// <summary>
/// Receivables per company, with the same filter and numbering rules as payables.
/// </summary>
public interface IContaReceberRepository
{
    Task<IEnumerable<ContaReceber>> ListarPorEmpresa(
        Guid empresaId, string? status = null,
        DateTime? dataInicio = null, DateTime? dataFim = null,
        string? filtro = null);
    Task<ContaReceber?> ObterPorId(Guid id);
    Task<int> ObterProximoNumero(Guid empresaId);
    Task Inserir(ContaReceber cr);
    Task Atualizar(ContaReceber cr);
    /// <summary>
    /// Paid amount, status and payment date are written in one call so they never disagree. With
    /// conn and tx the update joins the caller's transaction.
    /// </summary>
    Task AtualizarBaixa(Guid id, decimal valorPago, string status, DateTime? dataPagamento, IDbConnection? conn = null, IDbTransaction? tx = null);
    Task AlterarStatus(Guid id, string status, string motivo, string usuario);
    /// <summary>
    /// Aggregated totals for the company, used for the financial summary.
    /// </summary>
    Task<ResumoFinanceiro> ObterResumo(Guid empresaId);
    /// <summary>
    /// Expected cash flow between the two dates, inclusive range as defined by the implementation's
    /// query.
    /// </summary>
    Task<IEnumerable<FluxoCaixaItem>> ObterFluxoCaixa(Guid empresaId, DateTime dataInicio, DateTime dataFim);

    /// <summary>Remove todas as CRs de um documento de origem (para reemissão de NF).</summary>
    Task ExcluirPorDocumento(string documentoTipo, Guid documentoId);

    /// <summary>Lista contas a receber geradas por um documento de origem (NFe, NFSe, DFe...).</summary>
    Task<IEnumerable<ContaReceber>> ListarPorDocumento(string documentoTipo, Guid documentoId);
}
