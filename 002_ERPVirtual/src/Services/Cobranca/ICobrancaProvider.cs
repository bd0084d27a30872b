/*
 * Declares one payment provider's operations, each taking the charge configuration.
 */
using ERP.Virtual.Models.Cobranca;

namespace ERP.Virtual.Services.Cobranca;

public interface ICobrancaProvider
{
    string Nome { get; }

    /// <summary>
    /// Returns the provider-side customer id as a string.
    /// </summary>
    Task<string> ObterOuCriarClienteAsync(CobrancaConfig cfg, string nome, string cpfCnpj, string? email, string? telefone, string? clienteIdInterno);

    Task<ResultadoCobranca> CriarCobrancaAsync(CobrancaConfig cfg, Models.Cobranca.Cobranca c);

    /// <summary>
    /// Query, cancel and Pix QR code calls take the provider's payment id rather than an internal
    /// charge id, and all return ResultadoCobranca.
    /// </summary>
    Task<ResultadoCobranca> ConsultarStatusAsync(CobrancaConfig cfg, string providerPaymentId);

    Task<ResultadoCobranca> CancelarCobrancaAsync(CobrancaConfig cfg, string providerPaymentId);

    Task<ResultadoCobranca> ObterQrCodePixAsync(CobrancaConfig cfg, string providerPaymentId);
}
