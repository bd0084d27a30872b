/*
 * Holds one company's billing settings: the chosen provider, credentials for Asaas or CNAB,
 * defaults for generating boletos, fine, interest and discount rates, and SMTP details for
 * outgoing email. Computed properties derive readiness flags and the Asaas base URL from the
 * stored strings. These comparisons are exact and case-sensitive, so stored values must match the
 * lowercase defaults.
 */
namespace ERP.Virtual.Models.Cobranca;

public class CobrancaConfig
{
    public Guid Id          { get; set; }
    public Guid EmpresaId   { get; set; }

    // Provider
    public string Provider  { get; set; } = "asaas"; // asaas | cnab_bb

    // Asaas
    public string? AsaasApiKey       { get; set; }
    public string AsaasAmbiente      { get; set; } = "sandbox"; // sandbox | producao
    public string? AsaasWebhookToken { get; set; }
    public string? AsaasWalletId     { get; set; }

    // CNAB 400 BB
    public string? CnabAgencia          { get; set; }
    public string? CnabConta            { get; set; }
    public string? CnabConvenio         { get; set; } // código do convênio (ex: 1234567)
    public string? CnabCarteira         { get; set; } // ex: 17 = Cobrança simples
    public string? CnabCedente          { get; set; } // nome do cedente
    public string? CnabVariacaoCarteira { get; set; }

    // Geração de boleto
    public bool    GerarAutomatico       { get; set; } = true;
    public bool    EnviarEmailAuto       { get; set; } = true;
    public int     DiasVencimentoDefault { get; set; } = 7;
    /// <summary>
    /// The {numero} token is stored literally; this class does not substitute it.
    /// </summary>
    public string  DescricaoPadrao       { get; set; } = "Pedido nº {numero}";

    // Multa e juros
    public decimal MultaPct             { get; set; } = 2.0m;
    /// <summary>
    /// JurosDiaPct is a per-day rate. If it accrues simply, 30 days at 0.033 add up to 0.99.
    /// </summary>
    public decimal JurosDiaPct          { get; set; } = 0.033m;
    public decimal DescontoAntecipacaoPct { get; set; } = 0m;
    public int     DiasDesconto         { get; set; } = 0;

    // SMTP
    public string? SmtpServidor         { get; set; }
    public int     SmtpPorta            { get; set; } = 587;
    public string? SmtpUsuario          { get; set; }
    public string? SmtpSenha            { get; set; }
    public string? SmtpRemetenteNome    { get; set; }
    public string? SmtpRemetenteEmail   { get; set; }
    public bool    SmtpUsarSsl          { get; set; } = true;

    public bool Ativo { get; set; } = true;
    public DateTime? CreatedAt  { get; set; }
    public DateTime? UpdatedAt  { get; set; }
    public string? CriadoPor   { get; set; }
    public string? AlteradoPor { get; set; }

    /// <summary>
    /// Any Provider other than exactly "cnab_bb" is treated as Asaas, including unknown or
    /// differently cased values. Asaas needs both the API key and the webhook token. CNAB needs
    /// agência, conta and convênio, while carteira and cedente are not checked.
    /// </summary>
    public bool EstaConfigurado
        => Provider == "cnab_bb"
            ? !string.IsNullOrWhiteSpace(CnabAgencia) && !string.IsNullOrWhiteSpace(CnabConta) && !string.IsNullOrWhiteSpace(CnabConvenio)
            : !string.IsNullOrWhiteSpace(AsaasApiKey) && !string.IsNullOrWhiteSpace(AsaasWebhookToken);

    /// <summary>
    /// Only the exact value "producao" selects production; any other value, including "Producao",
    /// falls back to the sandbox URL.
    /// </summary>
    public string UrlBaseAsaas => AsaasAmbiente == "producao"
        ? "https://api.asaas.com/v3"
        : "https://api-sandbox.asaas.com/v3";

    /// <summary>
    /// The password and port are not checked, so this can be true while SmtpSenha is still null.
    /// </summary>
    public bool SmtpConfigurado
        => !string.IsNullOrWhiteSpace(SmtpServidor)
        && !string.IsNullOrWhiteSpace(SmtpUsuario)
        && !string.IsNullOrWhiteSpace(SmtpRemetenteEmail);
}
