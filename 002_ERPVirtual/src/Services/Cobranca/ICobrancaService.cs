/*
 * Declares charge workflows: generating a charge from a sales order or as a standalone charge,
 * cancelling by id, and syncing a company's pending charges.
 */
using ERP.Virtual.Models.Cobranca;

namespace ERP.Virtual.Services.Cobranca;

public interface ICobrancaService
{
    Task<ResultadoCriarCobranca> GerarParaPedidoAsync(Models.Comercial.PedidoVenda pedido, string formaPagamento, string? usuario = null);

    Task<ResultadoCriarCobranca> GerarAvulsaAsync(Models.Cobranca.Cobranca cobranca, string? usuario = null);

    Task<bool> CancelarAsync(Guid cobrancaId, string? motivo = null, string? usuario = null);

    /// <summary>
    /// Returns an int count.
    /// </summary>
    Task<int> SincronizarStatusPendentesAsync(Guid empresaId);

    /// <summary>
    /// Takes the provider's payment id, event name and raw JSON payload.
    /// </summary>
    Task<bool> AplicarEventoAsync(string asaasPaymentId, string asaasEvent, string payloadJson);
}
