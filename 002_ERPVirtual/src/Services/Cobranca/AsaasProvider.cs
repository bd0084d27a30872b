/*
 * Implements the charge provider against the Asaas REST API. Each API method builds its own
 * HttpClient through CriarCliente, taking the base URL and API key from the CobrancaConfig passed
 * in. It sends one request, or a short chain of them, and maps the JSON to ResultadoCobranca or a
 * customer id. CriarCobrancaAsync chains the others: it resolves a customer id through
 * ObterOuCriarClienteAsync when the charge has none, posts the payment, and for PIX-capable
 * charges adds the QR code from ObterQrCodePixAsync. HTTP errors and exceptions inside the request
 * blocks are logged and returned as failure results or null rather than rethrown.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading.Tasks;
using ERP.Virtual.Models.Cobranca;
using ERP.Virtual.Models.Cobranca.Asaas;
using Microsoft.Extensions.Logging;

namespace ERP.Virtual.Services.Cobranca;

/// <summary>
/// Provider de cobrança via Asaas (REST v3).
/// Docs: https://docs.asaas.com/reference
/// </summary>
public class AsaasProvider : ICobrancaProvider
{
    public string Nome => "asaas";

    private readonly IHttpClientFactory _httpFactory;
    private readonly ILogger<AsaasProvider> _logger;

    public AsaasProvider(IHttpClientFactory httpFactory, ILogger<AsaasProvider> logger)
    {
        _httpFactory = httpFactory;
        _logger = logger;
    }

    /// <summary>
    /// The trailing "/" on BaseAddress makes relative paths such as "customers" append to the base
    /// path instead of replacing its last segment. A null API key is sent as an empty access_token
    /// header. The caller owns the client and disposes it.
    /// </summary>
    private HttpClient CriarCliente(CobrancaConfig cfg)
    {
        var client = _httpFactory.CreateClient();
        client.BaseAddress = new Uri(cfg.UrlBaseAsaas + "/");
        client.DefaultRequestHeaders.Clear();
        client.DefaultRequestHeaders.Add("access_token", cfg.AsaasApiKey ?? "");
        client.DefaultRequestHeaders.Add("User-Agent", "ERP.Virtual/1.0");
        client.DefaultRequestHeaders.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json"));
        client.Timeout = TimeSpan.FromSeconds(30);
        return client;
    }

    /// <summary>
    /// Example: "123.456.789-09" becomes "12345678909". Null or empty input gives "".
    /// </summary>
    private static string ApenasDigitos(string? s) =>
        string.IsNullOrEmpty(s) ? "" : new string(s.Where(char.IsDigit).ToArray());

    // ── API ──────────────────────────────────────────────────────

    public async Task<string?> ObterOuCriarClienteAsync(CobrancaConfig cfg, string? nome, string? cpfCnpj,
        string? email, string? telefone, string? clienteIdInterno)
    {
        using var http = CriarCliente(cfg);
        // With no digits the search is skipped, since an empty cpfCnpj filter may return some
        // unrelated customer as the first match.
        var cpfDigitos = ApenasDigitos(cpfCnpj);

        // Busca por CPF/CNPJ primeiro
        if (cpfDigitos.Length > 0)
        try
        {
            // Only the first match in the "data" array is used.
            var searchResp = await http.GetAsync($"customers?cpfCnpj={cpfDigitos}");
            if (searchResp.IsSuccessStatusCode)
            {
                using var json = await JsonDocument.ParseAsync(await searchResp.Content.ReadAsStreamAsync());
                // An empty or missing "data" array falls through to creating a new customer.
                if (json.RootElement.TryGetProperty("data", out var data) && data.GetArrayLength() > 0)
                {
                    var id = data[0].GetProperty("id").GetString();
                    return id;
                }
            }
        }
        catch (Exception ex)
        {
            // A failed search does not stop the method; it continues to the create request.
            _logger.LogWarning(ex, "Asaas: falha ao buscar customer, vai tentar criar");
        }

        // Cria novo customer
        var body = new AsaasCustomerRequest
        {
            Name = nome,
            CpfCnpj = cpfDigitos,
            Email = email,
            MobilePhone = telefone,
            ExternalReference = clienteIdInterno
        };

        try
        {
            // The customer is created with the digits-only document, which may be empty, and the
            // internal client id as the external reference.
            var resp = await http.PostAsJsonAsync("customers", body);
            if (!resp.IsSuccessStatusCode)
            {
                var err = await resp.Content.ReadAsStringAsync();
                _logger.LogError("Asaas: criar customer falhou ({Status}): {Body}", resp.StatusCode, err);
                // Null tells CriarCobrancaAsync that no customer could be obtained.
                return null;
            }
            var created = await resp.Content.ReadFromJsonAsync<AsaasCustomerResponse>();
            return created?.Id;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Asaas: erro de comunicação ao criar customer");
            return null;
        }
    }

    /// <summary>
    /// Uses the customer id already stored on the charge when present, and otherwise looks it up or
    /// creates it. The returned id is passed back in ProviderCustomerId so the caller can keep it.
    /// </summary>
    public async Task<ResultadoCobranca> CriarCobrancaAsync(CobrancaConfig cfg, Models.Cobranca.Cobranca c)
    {
        using var http = CriarCliente(cfg);

        var customerId = c.AsaasCustomerId;
        if (string.IsNullOrEmpty(customerId))
        {
            customerId = await ObterOuCriarClienteAsync(cfg, c.ClienteNome, c.ClienteCpfCnpj,
                c.ClienteEmail, c.ClienteTelefone, c.ClienteId.ToString());
            if (string.IsNullOrEmpty(customerId))
                return new ResultadoCobranca { Sucesso = false, Mensagem = "Falha ao criar cliente no Asaas" };
        }

        // The due date uses the invariant culture in yyyy-MM-dd form, and the local charge id is
        // sent as the external reference, which links the Asaas payment back to this charge.
        var req = new AsaasPaymentRequest
        {
            Customer = customerId,
            BillingType = FormaPagamentoCobranca.ParaAsaas(c.FormaPagamento),
            Value = c.ValorTotal,
            DueDate = c.DataVencimento.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
            Description = c.Descricao,
            ExternalReference = c.Id.ToString(),
        };

        if (c.Parcelas > 1)
        {
            req.InstallmentCount = c.Parcelas;
            // Example: a total of 100.00 in 3 installments gives an installment value of 33.33.
            req.InstallmentValue = Math.Round(c.ValorTotal / c.Parcelas, 2);
        }

        // Multa / Juros / Desconto
        if (cfg.MultaPct > 0)
            req.Fine = new AsaasFine { Value = cfg.MultaPct, Type = "PERCENTAGE" };
        // The configured daily interest percentage is multiplied by 30 before sending. For
        // example, 0.033 per day is sent as 0.99.
        if (cfg.JurosDiaPct > 0)
            req.Interest = new AsaasInterest { Value = cfg.JurosDiaPct * 30m, Type = "PERCENTAGE" };
        // The discount is sent only when both the percentage and the number of days are positive.
        if (cfg.DescontoAntecipacaoPct > 0 && cfg.DiasDesconto > 0)
            req.Discount = new AsaasDiscount
            {
                Value = cfg.DescontoAntecipacaoPct,
                DueDateLimitDays = cfg.DiasDesconto,
                Type = "PERCENTAGE"
            };

        try
        {
            var resp = await http.PostAsJsonAsync("payments", req);
            if (!resp.IsSuccessStatusCode)
            {
                var body = await resp.Content.ReadAsStringAsync();
                _logger.LogError("Asaas /payments {Status}: {Body}", resp.StatusCode, body);
                // The Asaas status code and response body are put into Mensagem so the caller can
                // show the error.
                return new ResultadoCobranca { Sucesso = false, Mensagem = $"Asaas {resp.StatusCode}: {body}" };
            }

            var paymentResp = await resp.Content.ReadFromJsonAsync<AsaasPaymentResponse>();
            if (paymentResp == null)
                return new ResultadoCobranca { Sucesso = false, Mensagem = "Resposta inválida do Asaas" };

            var result = new ResultadoCobranca
            {
                Sucesso = true,
                ProviderPaymentId = paymentResp.Id,
                ProviderCustomerId = customerId,
                InvoiceUrl = paymentResp.InvoiceUrl,
                BankSlipUrl = paymentResp.BankSlipUrl,
                StatusProvider = paymentResp.Status,
            };

            // Se PIX, busca QR code
            if (req.BillingType == "PIX" || c.FormaPagamento == "boleto_pix")
            {
                // A failed QR code request does not fail the charge; the PIX fields are simply
                // left null.
                var pix = await ObterQrCodePixAsync(cfg, paymentResp.Id);
                if (pix.Sucesso)
                {
                    result.PixQrCodePayload = pix.PixQrCodePayload;
                    result.PixQrCodeImage = pix.PixQrCodeImage;
                    result.PixExpiracao = pix.PixExpiracao;
                }
            }

            return result;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Asaas: erro de comunicação em /payments");
            return new ResultadoCobranca { Sucesso = false, Mensagem = "Erro de comunicação: " + ex.Message };
        }
    }

    /// <summary>
    /// Only payment fields are filled in; ProviderCustomerId stays null here.
    /// </summary>
    public async Task<ResultadoCobranca> ConsultarStatusAsync(CobrancaConfig cfg, string providerPaymentId)
    {
        using var http = CriarCliente(cfg);
        try
        {
            var resp = await http.GetAsync($"payments/{providerPaymentId}");
            if (!resp.IsSuccessStatusCode)
                return new ResultadoCobranca { Sucesso = false, Mensagem = $"Asaas {resp.StatusCode}" };

            var p = await resp.Content.ReadFromJsonAsync<AsaasPaymentResponse>();
            if (p == null) return new ResultadoCobranca { Sucesso = false, Mensagem = "Resposta inválida" };

            return new ResultadoCobranca
            {
                Sucesso = true,
                ProviderPaymentId = p.Id,
                InvoiceUrl = p.InvoiceUrl,
                BankSlipUrl = p.BankSlipUrl,
                StatusProvider = p.Status,
            };
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Asaas: erro ao consultar /payments/{Id}", providerPaymentId);
            return new ResultadoCobranca { Sucesso = false, Mensagem = ex.Message };
        }
    }

    public async Task<ResultadoCobranca> CancelarCobrancaAsync(CobrancaConfig cfg, string providerPaymentId)
    {
        using var http = CriarCliente(cfg);
        try
        {
            var resp = await http.DeleteAsync($"payments/{providerPaymentId}");
            if (!resp.IsSuccessStatusCode)
            {
                var body = await resp.Content.ReadAsStringAsync();
                return new ResultadoCobranca { Sucesso = false, Mensagem = $"Asaas {resp.StatusCode}: {body}" };
            }
            // On a success status, "DELETED" is set locally without reading the response body.
            return new ResultadoCobranca { Sucesso = true, StatusProvider = "DELETED" };
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Asaas: erro ao cancelar /payments/{Id}", providerPaymentId);
            return new ResultadoCobranca { Sucesso = false, Mensagem = ex.Message };
        }
    }

    public async Task<ResultadoCobranca> ObterQrCodePixAsync(CobrancaConfig cfg, string providerPaymentId)
    {
        using var http = CriarCliente(cfg);
        try
        {
            var resp = await http.GetAsync($"payments/{providerPaymentId}/pixQrCode");
            if (!resp.IsSuccessStatusCode)
            {
                var body = await resp.Content.ReadAsStringAsync();
                return new ResultadoCobranca { Sucesso = false, Mensagem = $"Asaas {resp.StatusCode}: {body}" };
            }
            var pix = await resp.Content.ReadFromJsonAsync<AsaasPixQrCodeResponse>();
            if (pix == null) return new ResultadoCobranca { Sucesso = false, Mensagem = "Resposta inválida" };

            DateTime? exp = null;
            // The expiration date is parsed with the current culture. An empty or unparsable value
            // leaves PixExpiracao null.
            if (!string.IsNullOrEmpty(pix.ExpirationDate) && DateTime.TryParse(pix.ExpirationDate, out var d))
                exp = d;

            return new ResultadoCobranca
            {
                Sucesso = true,
                PixQrCodePayload = pix.Payload,
                PixQrCodeImage = pix.EncodedImage,
                PixExpiracao = exp,
            };
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Asaas: erro ao buscar PIX QR /payments/{Id}", providerPaymentId);
            return new ResultadoCobranca { Sucesso = false, Mensagem = ex.Message };
        }
    }
}
