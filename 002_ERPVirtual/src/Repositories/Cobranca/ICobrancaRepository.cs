/*
 * Declares asynchronous billing access: insert, update, status changes, linking to a receivable,
 * lookups by Guid or Asaas payment id, filtered and polling listings, a per-order existence check,
 * and event records.
 */
using ERP.Virtual.Models.Cobranca;

namespace ERP.Virtual.Repositories.Cobranca;

public interface ICobrancaRepository
{
    Task<Guid> Inserir(ERP.Virtual.Models.Cobranca.Cobranca c);
    Task<bool> Atualizar(ERP.Virtual.Models.Cobranca.Cobranca c);
    /// <summary>
    /// The paid value and payment date are optional and default to null.
    /// </summary>
    Task<bool> AtualizarStatus(Guid id, string novoStatus, decimal? valorPago = null, DateTime? dataPagamento = null);
    Task<bool> VincularContaReceber(Guid cobrancaId, Guid contaReceberId);
    Task<ERP.Virtual.Models.Cobranca.Cobranca?> BuscarPorId(Guid id);
    Task<ERP.Virtual.Models.Cobranca.Cobranca?> BuscarPorAsaasPaymentId(string asaasPaymentId);
    Task<List<ERP.Virtual.Models.Cobranca.Cobranca>> Listar(Guid empresaId, string? statusFiltro = null, DateTime? de = null, DateTime? ate = null);
    /// <summary>
    /// limite defaults to 200 when not given.
    /// </summary>
    Task<List<ERP.Virtual.Models.Cobranca.Cobranca>> ListarPendentesParaPolling(Guid empresaId, int limite = 200);
    Task<bool> JaExisteParaPedido(Guid pedidoVendaId);
    Task<Guid> InserirEvento(CobrancaEvento ev);
    Task<List<CobrancaEvento>> ListarEventos(Guid cobrancaId);
}
