/*
 * Implements the provider contract under the key "cnab_bb" without any network calls. Every method
 * returns an already completed task with a fixed result. Creating or querying a charge reports
 * success with status "pendente_remessa", while cancelling and PIX report failure with a message.
 */
using System.Threading.Tasks;
using ERP.Virtual.Models.Cobranca;
using Microsoft.Extensions.Logging;

namespace ERP.Virtual.Services.Cobranca;

/// <summary>
/// Provider CNAB 240/400 Banco do Brasil — placeholder para Fase 2.
/// </summary>
public class CnabBancoBrasilProvider : ICobrancaProvider
{
    public string Nome => "cnab_bb";

    private readonly ILogger<CnabBancoBrasilProvider> _logger;

    public CnabBancoBrasilProvider(ILogger<CnabBancoBrasilProvider> logger)
    {
        _logger = logger;
    }

    /// <summary>
    /// Returns null, so this provider gives callers no external customer id.
    /// </summary>
    public Task<string?> ObterOuCriarClienteAsync(CobrancaConfig cfg, string? nome, string? cpfCnpj,
        string? email, string? telefone, string? clienteIdInterno) =>
        Task.FromResult<string?>(null); // CNAB não usa customer externo

    public Task<ResultadoCobranca> CriarCobrancaAsync(CobrancaConfig cfg, Models.Cobranca.Cobranca c)
    {
        // Only logs the local charge id; nothing is sent anywhere.
        _logger.LogInformation("CNAB-BB: cobrança {Id} registrada localmente (remessa pendente Fase 2)", c.Id);
        return Task.FromResult(new ResultadoCobranca
        {
            Sucesso = true,
            ProviderPaymentId = null, // bank gera nosso número unico só depois
            StatusProvider = "pendente_remessa",
            Mensagem = "Cobrança registrada. TODO Fase 2: gerar remessa CNAB 240 BB e enviar ao banco."
        });
    }

    /// <summary>
    /// Ignores providerPaymentId and returns the same pending status for any charge.
    /// </summary>
    public Task<ResultadoCobranca> ConsultarStatusAsync(CobrancaConfig cfg, string providerPaymentId)
        => Task.FromResult(new ResultadoCobranca
        {
            Sucesso = true,
            StatusProvider = "pendente_remessa",
            Mensagem = "CNAB-BB: consulte o status via Financeiro → Importar Retorno CNAB."
        });

    /// <summary>
    /// Always fails, so callers must treat a CNAB charge as not cancellable here.
    /// </summary>
    public Task<ResultadoCobranca> CancelarCobrancaAsync(CobrancaConfig cfg, string providerPaymentId)
        => Task.FromResult(new ResultadoCobranca
        {
            Sucesso = false,
            Mensagem = "CNAB-BB: cancelamento via instrução de remessa. TODO Fase 2."
        });

    /// <summary>
    /// Always fails; this provider returns no PIX data.
    /// </summary>
    public Task<ResultadoCobranca> ObterQrCodePixAsync(CobrancaConfig cfg, string providerPaymentId)
        => Task.FromResult(new ResultadoCobranca
        {
            Sucesso = false,
            Mensagem = "PIX não disponível no provedor CNAB-BB. Use Asaas para cobranças via PIX."
        });
}
