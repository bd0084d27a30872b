using System.Data;
using ERP.Virtual.Models.Financeiro;

namespace ERP.Virtual.Repositories.Financeiro;

/// <summary>
/// Payables per company; null filters mean no restriction on that field.
/// </summary>
public interface IContaPagarRepository
{
    Task<IEnumerable<ContaPagar>> ListarPorEmpresa(
        Guid empresaId, string? status = null,
        DateTime? dataInicio = null, DateTime? dataFim = null,
        string? filtro = null);
    Task<ContaPagar?> ObterPorId(Guid id);
    /// <summary>
    /// Next sequential document number for the company; concurrent callers may get the same value.
    /// </summary>
    Task<int> ObterProximoNumero(Guid empresaId);
    Task Inserir(ContaPagar cp);
    Task Atualizar(ContaPagar cp);
    /// <summary>
    /// Sets the paid amount, status and payment date together so they stay consistent;
    /// dataPagamento may be null when a payment is reversed. With conn and tx the update joins the
    /// caller's transaction.
    /// </summary>
    Task AtualizarBaixa(Guid id, decimal valorPago, string status, DateTime? dataPagamento, IDbConnection? conn = null, IDbTransaction? tx = null);
    /// <summary>
    /// Status changes require a reason and user for auditing.
    /// </summary>
    Task AlterarStatus(Guid id, string status, string motivo, string usuario);

    /// <summary>Lista contas a pagar geradas por um documento de origem (NFe, NFSe, DFe...).</summary>
    Task<IEnumerable<ContaPagar>> ListarPorDocumento(string documentoTipo, Guid documentoId);
}
