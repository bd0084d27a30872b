using System;

namespace ERP.Virtual.Services.Cobranca;

/// <summary>
/// Resultado genérico de operação em provedor de cobrança.
/// </summary>
public class ResultadoCobranca
{
    /// <summary>
    /// When false, Mensagem carries the reason; the other fields are only filled on success and
    /// depend on the operation.
    /// </summary>
    public bool Sucesso { get; set; }
    public string? Mensagem { get; set; }

    public string? ProviderPaymentId { get; set; }
    public string? ProviderCustomerId { get; set; }
    public string? InvoiceUrl { get; set; }
    public string? BankSlipUrl { get; set; }

    public string? PixQrCodePayload { get; set; }
    public string? PixQrCodeImage { get; set; }
    /// <summary>
    /// Null when the gateway gave no expiry or it could not be parsed.
    /// </summary>
    public DateTime? PixExpiracao { get; set; }

    /// <summary>Status normalizado no formato do provedor — ex.: "PENDING", "RECEIVED"</summary>
    public string? StatusProvider { get; set; }
}
