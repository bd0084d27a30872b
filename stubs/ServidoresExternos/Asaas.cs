// Stands in for Asaas REST v3 (api.asaas.com/v3 and api-sandbox.asaas.com/v3, header access_token): customers
// and payments kept in memory, PIX QR code, status and deletion. A payment stays unpaid (PENDING, OVERDUE after
// its due date) unless a test settles it with POST /_teste/pagamentos/{id}/receber[?token=<webhook token>] (on any
// host), which marks it RECEIVED and queues PAYMENT_RECEIVED on the licence server's event relay: for that token,
// or for every token the relay knows when none is given.
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using QRCoder;

namespace ServidoresExternos;

public sealed class Asaas(ServidorLicencas licencas)
{
    private sealed class Cliente
    {
        public string Object => "customer";
        public required string Id { get; init; }
        public required string DateCreated { get; init; }
        public string? Name { get; init; }
        public string? Email { get; init; }
        public string? MobilePhone { get; init; }
        public string? CpfCnpj { get; init; }
        public string? PersonType { get; init; }
        public string? ExternalReference { get; init; }
        public bool Deleted { get; set; }
    }

    private sealed class Pagamento
    {
        public string Object => "payment";
        public required string Id { get; init; }
        public required string DateCreated { get; init; }
        public required string Customer { get; init; }
        public string? Installment { get; init; }
        public decimal Value { get; init; }
        public decimal NetValue { get; init; }
        public required string BillingType { get; init; }
        public required string Status { get; set; }
        public required string DueDate { get; init; }
        public string? PaymentDate { get; set; }
        public string? ClientPaymentDate { get; set; }
        public string? Description { get; init; }
        public string? ExternalReference { get; init; }
        public required string InvoiceUrl { get; init; }
        public string? BankSlipUrl { get; init; }
        public JsonNode? Discount { get; init; }
        public JsonNode? Interest { get; init; }
        public JsonNode? Fine { get; init; }
        public bool Deleted { get; set; }
    }

    private static readonly string[] FormasPagamento = ["BOLETO", "CREDIT_CARD", "PIX", "UNDEFINED"];
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private readonly object _trava = new();
    private readonly Dictionary<string, Cliente> _clientes = new();
    private readonly Dictionary<string, Pagamento> _pagamentos = new();
    private long _sequencia;

    public void Mapear(WebApplication app)
    {
        // Any access_token header that is not blank gets through here, unlike Asaas, which rejects
        // a key it does not know.
        var v3 = app.MapGroup("/v3").RequireHost("api.asaas.com", "api-sandbox.asaas.com")
            .AddEndpointFilter(async (ctx, proximo) => string.IsNullOrWhiteSpace(ctx.HttpContext.Request.Headers["access_token"])
                ? Erro(401, "invalid_access_token", "A chave de API fornecida é inválida.")
                : await proximo(ctx));

        v3.MapGet("/customers", (string? cpfCnpj) =>
        {
            lock (_trava)
            {
                var lista = _clientes.Values.Where(c => !c.Deleted
                    && (string.IsNullOrEmpty(cpfCnpj) || c.CpfCnpj == Digitos(cpfCnpj))).ToList();
                // All matching customers come back in one page, with hasMore false and limit 10
                // reported whatever the query asks. cpfCnpj is the only filter read. Asaas pages
                // by offset and limit and also filters on other fields such as name and email.
                return Results.Json(new { @object = "list", hasMore = false, totalCount = lista.Count, limit = 10, offset = 0, data = lista });
            }
        });
        v3.MapPost("/customers", async (HttpRequest req) =>
        {
            var b = await Corpo(req);
            var documento = Digitos(Texto(b?["cpfCnpj"]) ?? "");
            if (string.IsNullOrWhiteSpace(Texto(b?["name"])))
                return Erro(400, "invalid_name", "O nome do cliente não foi informado.");
            if (documento.Length > 0 && !Documentos.CpfCnpjValido(documento))
                return Erro(400, "invalid_cpfCnpj", "O CPF/CNPJ informado é inválido.");
            lock (_trava)
            {
                var c = new Cliente
                {
                    Id = $"cus_{++_sequencia:D12}", DateCreated = Hoje(), Name = Texto(b?["name"]), Email = Texto(b?["email"]),
                    MobilePhone = Texto(b?["mobilePhone"]), CpfCnpj = documento.Length == 0 ? null : documento,
                    PersonType = documento.Length == 14 ? "JURIDICA" : "FISICA", ExternalReference = Texto(b?["externalReference"])
                };
                _clientes[c.Id] = c;
                return Results.Json(c);
            }
        });

        v3.MapPost("/payments", async (HttpRequest req) => CriarPagamento(await Corpo(req), req.Host.Host));
        v3.MapGet("/payments/{id}", (string id) =>
        {
            lock (_trava) return Buscar(id) is { } p ? Results.Json(p) : NaoEncontrado();
        });
        v3.MapDelete("/payments/{id}", (string id) =>
        {
            lock (_trava)
            {
                if (Buscar(id) is not { Deleted: false } p) return NaoEncontrado();
                if (p.Status is not ("PENDING" or "OVERDUE"))
                    return Erro(400, "invalid_action", "Só é possível remover cobranças aguardando pagamento ou vencidas.");
                p.Deleted = true;
                return Results.Json(new { deleted = true, id });
            }
        });
        v3.MapGet("/payments/{id}/pixQrCode", (string id) =>
        {
            lock (_trava)
            {
                if (Buscar(id) is not { Deleted: false } p) return NaoEncontrado();
                if (p.BillingType == "CREDIT_CARD")
                    return Erro(400, "invalid_billingType", "QR Code Pix indisponível para cobrança em cartão de crédito.");
                if (p.Status is not ("PENDING" or "OVERDUE"))
                    return Erro(400, "invalid_action", "A cobrança não está aguardando pagamento.");
                // Asaas returns the code of a charge registered for PIX; this stub builds one from
                // fixed fields and the payment id.
                var payload = PayloadPix(p);
                return Results.Json(new
                {
                    encodedImage = Convert.ToBase64String(PngByteQRCodeHelper.GetQRCode(payload, QRCodeGenerator.ECCLevel.M, 5)),
                    payload,
                    expirationDate = p.DueDate + " 23:59:59"
                });
            }
        });

        // Test-only: the payer pays.
        app.MapPost("/_teste/pagamentos/{id}/receber", (string id, string? token) =>
        {
            lock (_trava)
            {
                if (Buscar(id) is not { Deleted: false } p) return NaoEncontrado();
                if (p.Status is not ("PENDING" or "OVERDUE"))
                    return Erro(400, "invalid_action", "A cobrança não está aguardando pagamento.");
                // Every billing type goes straight to RECEIVED here, credit card included, whereas
                // Asaas first marks a card payment CONFIRMED and only later RECEIVED.
                p.Status = "RECEIVED";
                p.PaymentDate = p.ClientPaymentDate = Hoje();
                licencas.Enfileirar(token, p.Id, "PAYMENT_RECEIVED",
                    JsonSerializer.Serialize(new { @event = "PAYMENT_RECEIVED", payment = p }, Json));
                return Results.Json(p);
            }
        });
    }

    private IResult CriarPagamento(JsonNode? b, string host)
    {
        var billingType = Texto(b?["billingType"]) ?? "";
        var total = Numero(b?["value"]);
        var parcelas = (int)(Numero(b?["installmentCount"]) ?? 1);
        lock (_trava)
        {
            if (Texto(b?["customer"]) is not { } idCliente || !_clientes.TryGetValue(idCliente, out var cliente) || cliente.Deleted)
                return Erro(400, "invalid_customer", "Cliente inválido ou não informado.");
            if (cliente.CpfCnpj == null)
                return Erro(400, "invalid_customer.cpfCnpj", "Para criar esta cobrança é necessário preencher o CPF ou CNPJ do cliente.");
            if (!FormasPagamento.Contains(billingType))
                return Erro(400, "invalid_billingType", "Forma de pagamento inválida.");
            if (total is not > 0)
                return Erro(400, "invalid_value", "O valor da cobrança deve ser maior que zero.");
            if (!DateOnly.TryParseExact(Texto(b?["dueDate"]), "yyyy-MM-dd", out var vencimento))
                return Erro(400, "invalid_dueDate", "A data de vencimento é inválida.");
            if (vencimento < DateOnly.FromDateTime(DateTime.Today))
                return Erro(400, "invalid_dueDate", "A data de vencimento não pode ser anterior à data atual.");

            // An installment plan becomes one payment per installment, a month apart; the first is returned.
            var valorParcela = parcelas > 1 ? Numero(b?["installmentValue"]) ?? Math.Round(total.Value / parcelas, 2) : total.Value;
            var parcelamento = parcelas > 1 ? $"ins_{++_sequencia:D12}" : null;
            var site = host.StartsWith("api-sandbox") ? "https://sandbox.asaas.com" : "https://www.asaas.com";
            Pagamento? primeiro = null;
            for (int i = 0; i < Math.Max(parcelas, 1); i++)
            {
                var numero = ++_sequencia;
                // NetValue is set equal to Value here, while Asaas reports the amount left after
                // its fees.
                var p = new Pagamento
                {
                    Id = $"pay_{numero:D12}", DateCreated = Hoje(), Customer = cliente.Id, Installment = parcelamento,
                    Value = valorParcela, NetValue = valorParcela, BillingType = billingType, Status = "PENDING",
                    DueDate = vencimento.AddMonths(i).ToString("yyyy-MM-dd"),
                    Description = parcelas > 1 ? $"Parcela {i + 1} de {parcelas}. {Texto(b?["description"])}" : Texto(b?["description"]),
                    ExternalReference = Texto(b?["externalReference"]),
                    InvoiceUrl = $"{site}/i/{numero}",
                    BankSlipUrl = billingType is "BOLETO" or "UNDEFINED" ? $"{site}/b/pdf/{numero}" : null,
                    Discount = b?["discount"]?.DeepClone(), Interest = b?["interest"]?.DeepClone(), Fine = b?["fine"]?.DeepClone()
                };
                // No PAYMENT_CREATED event is queued for new payments, unlike Asaas, which
                // notifies the webhook when a payment is created.
                _pagamentos[p.Id] = p;
                primeiro ??= p;
            }
            return Results.Json(primeiro);
        }
    }

    /// <summary>The payment with its status brought to today: an unpaid one past its due date is OVERDUE.</summary>
    private Pagamento? Buscar(string id)
    {
        if (!_pagamentos.TryGetValue(id, out var p)) return null;
        // A payment turns OVERDUE only when it is looked up through this method, and no
        // PAYMENT_OVERDUE event is queued. Asaas changes the status on its own and notifies the
        // webhook.
        if (p.Status == "PENDING" && DateOnly.ParseExact(p.DueDate, "yyyy-MM-dd") < DateOnly.FromDateTime(DateTime.Today))
            p.Status = "OVERDUE";
        return p;
    }

    /// <summary>A dynamic PIX "BR Code" (EMV fields, CRC16-CCITT) for the payment's value.</summary>
    private static string PayloadPix(Pagamento p)
    {
        static string C(string id, string valor) => id + valor.Length.ToString("D2") + valor;
        var semCrc = C("00", "01") + C("01", "12") +
                     C("26", C("00", "br.gov.bcb.pix") + C("25", "pix.asaas.com/qr/cobv/" + p.Id)) +
                     C("52", "0000") + C("53", "986") + C("54", p.Value.ToString("0.00", CultureInfo.InvariantCulture)) +
                     C("58", "BR") + C("59", "ASAAS GESTAO FINANCEIRA") + C("60", "SAO PAULO") + C("62", C("05", "***")) + "6304";
        ushort crc = 0xFFFF;
        foreach (var b in Encoding.ASCII.GetBytes(semCrc))
        {
            crc ^= (ushort)(b << 8);
            for (int i = 0; i < 8; i++)
                crc = (crc & 0x8000) != 0 ? (ushort)((crc << 1) ^ 0x1021) : (ushort)(crc << 1);
        }
        return semCrc + crc.ToString("X4");
    }

    private static async Task<JsonNode?> Corpo(HttpRequest req)
    {
        try { return JsonNode.Parse(await new StreamReader(req.Body).ReadToEndAsync()); }
        catch (JsonException) { return null; }
    }

    internal static string? Texto(JsonNode? n) => n is JsonValue v && v.TryGetValue<string>(out var s) ? s : null;

    private static decimal? Numero(JsonNode? n) => n is JsonValue v && v.TryGetValue<decimal>(out var d) ? d : null;

    private static string Digitos(string s) => new(s.Where(char.IsAsciiDigit).ToArray());

    private static string Hoje() => DateTime.Today.ToString("yyyy-MM-dd");

    private static IResult NaoEncontrado() => Erro(404, "not_found", "Cobrança não encontrada.");

    private static IResult Erro(int status, string codigo, string descricao)
        => Results.Json(new { errors = new[] { new { code = codigo, description = descricao } } }, statusCode: status);
}
