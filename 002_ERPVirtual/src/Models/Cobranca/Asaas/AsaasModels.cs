/*
 * JSON shapes for calls to the Asaas payments API, plus a mapper from Asaas codes to internal
 * status strings. Each property's JsonPropertyName fixes the exact field name sent or read, so
 * renaming a C# property does not change the wire format. A payment request can carry optional
 * nested discount, interest and fine objects. The mapper takes the Asaas payment status and event
 * names and returns lowercase Portuguese labels, with a fallback for null or unrecognized input.
 */
using System.Text.Json.Serialization;

namespace ERP.Virtual.Models.Cobranca.Asaas;

public class AsaasPaymentRequest
{
    [JsonPropertyName("customer")]        public string Customer        { get; set; } = string.Empty;
    /// <summary>
    /// BillingType defaults to "BOLETO" when the caller leaves it unset.
    /// </summary>
    [JsonPropertyName("billingType")]     public string BillingType     { get; set; } = "BOLETO";
    [JsonPropertyName("value")]           public decimal Value          { get; set; }
    /// <summary>
    /// DueDate is a plain string, so the caller must format the date; the serializer does no
    /// DateTime conversion for this field.
    /// </summary>
    [JsonPropertyName("dueDate")]         public string DueDate         { get; set; } = string.Empty;
    [JsonPropertyName("description")]     public string? Description    { get; set; }
    [JsonPropertyName("externalReference")] public string? ExternalReference { get; set; }
    [JsonPropertyName("installmentCount")] public int? InstallmentCount { get; set; }
    [JsonPropertyName("installmentValue")] public decimal? InstallmentValue { get; set; }
    [JsonPropertyName("discount")]        public AsaasDiscount? Discount { get; set; }
    [JsonPropertyName("interest")]        public AsaasInterest? Interest { get; set; }
    [JsonPropertyName("fine")]            public AsaasFine? Fine { get; set; }
}

public class AsaasDiscount
{
    [JsonPropertyName("value")]            public decimal Value           { get; set; }
    [JsonPropertyName("dueDateLimitDays")] public int DueDateLimitDays    { get; set; }
    /// <summary>
    /// Type defaults to "PERCENTAGE", as it does for AsaasInterest and AsaasFine below.
    /// </summary>
    [JsonPropertyName("type")]             public string Type             { get; set; } = "PERCENTAGE";
}

public class AsaasInterest
{
    [JsonPropertyName("value")]           public decimal Value          { get; set; }
    [JsonPropertyName("type")]            public string Type            { get; set; } = "PERCENTAGE";
}

public class AsaasFine
{
    [JsonPropertyName("value")]           public decimal Value          { get; set; }
    [JsonPropertyName("type")]            public string Type            { get; set; } = "PERCENTAGE";
}

public class AsaasCustomerRequest
{
    [JsonPropertyName("name")]            public string? Name            { get; set; }
    [JsonPropertyName("cpfCnpj")]         public string? CpfCnpj         { get; set; }
    [JsonPropertyName("email")]           public string? Email           { get; set; }
    [JsonPropertyName("mobilePhone")]     public string? MobilePhone     { get; set; }
    [JsonPropertyName("externalReference")] public string? ExternalReference { get; set; }
}

public class AsaasCustomerResponse
{
    [JsonPropertyName("id")]              public string? Id              { get; set; }
}

public class AsaasPaymentResponse
{
    [JsonPropertyName("id")]              public string Id               { get; set; } = string.Empty;
    [JsonPropertyName("invoiceUrl")]      public string? InvoiceUrl      { get; set; }
    [JsonPropertyName("bankSlipUrl")]     public string? BankSlipUrl     { get; set; }
    [JsonPropertyName("status")]          public string? Status          { get; set; }
}

public class AsaasPixQrCodeResponse
{
    [JsonPropertyName("encodedImage")]    public string? EncodedImage    { get; set; }
    [JsonPropertyName("payload")]         public string? Payload         { get; set; }
    [JsonPropertyName("expirationDate")]  public string? ExpirationDate  { get; set; }
}

/// <summary>Mapeamento de status Asaas → status interno</summary>
public static class AsaasStatusMapper
{
    /// <summary>
    /// Upper-casing makes the match case-insensitive, so "overdue" becomes "OVERDUE" and maps to
    /// "vencida". A null input stays null and falls to the discard, giving "gerada", as does any
    /// unknown status. The mapping cannot be reversed because several states collapse into one:
    /// RECEIVED_IN_CASH shares "confirmado" with CONFIRMED, and every refund and chargeback state
    /// becomes "estornada".
    /// </summary>
    public static string ParaCobrancaStatus(string? s) => s?.ToUpperInvariant() switch
    {
        "PENDING"               => "aguardando_pagto",
        "RECEIVED"              => "recebido",
        "CONFIRMED"             => "confirmado",
        "RECEIVED_IN_CASH"      => "confirmado",
        "OVERDUE"               => "vencida",
        "REFUNDED"              => "estornada",
        "REFUND_REQUESTED"      => "estornada",
        "CHARGEBACK_REQUESTED"  => "estornada",
        "CHARGEBACK_DISPUTE"    => "estornada",
        "DELETED"               => "cancelada",
        _                       => "gerada",
    };

    /// <summary>
    /// Matching is case-insensitive, so "payment_received" gives "recebida". Null or unknown event
    /// names return "atualizada", the same value as PAYMENT_UPDATED, so callers cannot tell an
    /// unrecognized event from an update.
    /// </summary>
    public static string ParaTipoEvento(string? e) => e?.ToUpperInvariant() switch
    {
        "PAYMENT_CREATED"   => "gerada",
        "PAYMENT_UPDATED"   => "atualizada",
        "PAYMENT_CONFIRMED" => "confirmada",
        "PAYMENT_RECEIVED"  => "recebida",
        "PAYMENT_OVERDUE"   => "vencida",
        "PAYMENT_DELETED"   => "cancelada",
        "PAYMENT_REFUNDED"  => "estornada",
        _                   => "atualizada",
    };
}
