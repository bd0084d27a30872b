/*
 * Models a billing charge together with the lowercase codes stored for its status and payment
 * method. CobrancaStatus and FormaPagamentoCobranca turn those codes into display labels, and
 * FormaPagamentoCobranca also turns them into the Asaas billing-type values. Cobranca keeps Status
 * and FormaPagamento as these raw codes. Its view-only properties (labels, open/paid flags,
 * overdue, days to due) are all worked out by calling those helpers on every read.
 */
namespace ERP.Virtual.Models.Cobranca;

/// <summary>Status possíveis de uma cobrança no Asaas</summary>
public static class CobrancaStatus
{
    public const string Pendente = "pendente";
    public const string Gerada = "gerada";
    public const string AguardandoPagto = "aguardando_pagto";
    public const string Recebido = "recebido";
    public const string Confirmado = "confirmado";
    public const string Vencida = "vencida";
    public const string Cancelada = "cancelada";
    public const string Estornada = "estornada";
    public const string Erro = "erro";

    /// <summary>
    /// Open means not yet settled and not closed, so an overdue charge still counts as open. Null
    /// or an unknown code gives false.
    /// </summary>
    public static bool EmAberto(string? s) =>
        s == Pendente || s == Gerada || s == AguardandoPagto || s == Vencida;

    /// <summary>
    /// Both Recebido and Confirmado count as paid. Null or any other code gives false.
    /// </summary>
    public static bool Paga(string? s) =>
        s == Recebido || s == Confirmado;

    /// <summary>
    /// Unknown codes, and null, pass through unchanged, so an unexpected stored value still shows
    /// as itself.
    /// </summary>
    public static string? ParaExibicao(string? s) => s switch
    {
        Pendente => "Pendente",
        Gerada => "Gerada",
        AguardandoPagto => "Aguardando pagamento",
        Recebido => "Recebido",
        Confirmado => "Confirmado",
        Vencida => "Vencida",
        Cancelada => "Cancelada",
        Estornada => "Estornada",
        Erro => "Erro",
        _ => s
    };
}

public static class FormaPagamentoCobranca
{
    public const string Pix = "pix";
    public const string Boleto = "boleto";
    public const string BoletoPix = "boleto_pix";
    public const string CartaoCredito = "cartao_credito";
    public const string CartaoDebito = "cartao_debito";

    /// <summary>
    /// As with the status labels, an unknown or null code is returned unchanged.
    /// </summary>
    public static string? ParaExibicao(string? s) => s switch
    {
        Pix => "PIX",
        Boleto => "Boleto",
        BoletoPix => "Boleto + PIX",
        CartaoCredito => "Cartão de crédito",
        CartaoDebito => "Cartão de débito",
        _ => s
    };

    /// <summary>
    /// BoletoPix maps to the same "BOLETO" value as Boleto. Null or an unknown code gives
    /// "UNDEFINED".
    /// </summary>
    public static string ParaAsaas(string? s) => s switch
    {
        Pix => "PIX",
        Boleto => "BOLETO",
        BoletoPix => "BOLETO",
        CartaoCredito => "CREDIT_CARD",
        CartaoDebito => "DEBIT_CARD",
        _ => "UNDEFINED"
    };
}

public class Cobranca
{
    public Guid Id { get; set; }
    public Guid EmpresaId { get; set; }
    public Guid? PedidoVendaId { get; set; }
    public int? PedidoNumero { get; set; }

    public Guid ClienteId { get; set; }
    public string ClienteNome { get; set; } = string.Empty;
    public string ClienteCpfCnpj { get; set; } = string.Empty;
    public string? ClienteEmail { get; set; }
    public string? ClienteTelefone { get; set; }

    public decimal ValorTotal { get; set; }
    public decimal? ValorPago { get; set; }

    /// <summary>
    /// The issue date defaults to UTC now, while Vencida and DiasVencimento compare DataVencimento
    /// against local DateTime.Today.
    /// </summary>
    public DateTime DataEmissao { get; set; } = DateTime.UtcNow;
    public DateTime DataVencimento { get; set; }
    public DateTime? DataPagamento { get; set; }
    public DateTime? DataCancelamento { get; set; }

    /// <summary>
    /// New charges default to boleto+PIX, one installment, provider "asaas" and status Pendente.
    /// </summary>
    public string FormaPagamento { get; set; } = FormaPagamentoCobranca.BoletoPix;
    public int Parcelas { get; set; } = 1;

    public string Provider { get; set; } = "asaas";
    public string Status { get; set; } = CobrancaStatus.Pendente;
    public string? AsaasPaymentId { get; set; }
    public string? AsaasCustomerId { get; set; }
    public string? AsaasInvoiceUrl { get; set; }
    public string? AsaasBankSlipUrl { get; set; }

    public string? PixQrCode { get; set; }
    public string? PixQrCodeImage { get; set; }
    public DateTime? PixExpiracao { get; set; }

    public string? MotivoErro { get; set; }
    public Guid? ContaReceberId { get; set; }
    public string? Descricao { get; set; }
    public string? Observacao { get; set; }

    public DateTime? CreatedAt { get; set; }
    public DateTime? UpdatedAt { get; set; }
    public string? CriadoPor { get; set; }
    public string? AlteradoPor { get; set; }

    // ── View-only ──
    public string? StatusExibicao => CobrancaStatus.ParaExibicao(Status);
    public string? FormaPagamentoExibicao => FormaPagamentoCobranca.ParaExibicao(FormaPagamento);
    public bool EmAberto => CobrancaStatus.EmAberto(Status);
    public bool FoiPaga => CobrancaStatus.Paga(Status);
    /// <summary>
    /// A charge is overdue either by its stored status or by being still open with a due date
    /// before today. For example, Status Gerada with DataVencimento yesterday gives true even
    /// though Status is not Vencida.
    /// </summary>
    public bool Vencida => Status == CobrancaStatus.Vencida || (EmAberto && DataVencimento < DateTime.Today);
    /// <summary>
    /// Counts whole days from today to the due date, and the count goes negative once the date has
    /// passed. A due date three days ago gives -3, and today gives 0.
    /// </summary>
    public int DiasVencimento => (DataVencimento - DateTime.Today).Days;
}
