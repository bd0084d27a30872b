// Stands in for the licence server at LicencaServerUrl. Licence validation always refuses (bloqueado: true), and
// trial and activation are refused: it knows no serial and signs nothing. It also carries the billing-events
// relay: Asaas webhook events kept per webhook token (queued by POST /api/webhook/asaas/{token}, as Asaas posts
// them, or by the test settle call of Asaas.cs) and handed out by GET /api/cobrancas/eventos/{token}, removed
// with ?consumir=true; and POST /api/admin/webhook-token, which issues those tokens. It answers on
// licencas.example, updates.example and loopback; the base may carry the /licmensal path of the default address.
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace ServidoresExternos;

public sealed class ServidorLicencas
{
    public static readonly string[] Hosts = ["licencas.example", "updates.example", "localhost", "127.0.0.1"];

    private readonly object _trava = new();
    private readonly Dictionary<string, List<JsonObject>> _filas = new();

    /// <summary>Queues an event for the token, or for every token the relay knows when none is given.</summary>
    public void Enfileirar(string? token, string asaasPaymentId, string asaasEvent, string payloadJson)
    {
        lock (_trava)
            foreach (var t in token != null ? [token] : _filas.Keys.ToList())
                Fila(t).Add(new JsonObject { ["asaasPaymentId"] = asaasPaymentId, ["asaasEvent"] = asaasEvent, ["payloadJson"] = payloadJson });
    }

    public void Mapear(WebApplication app)
    {
        var api = app.MapGroup("/api").RequireHost(Hosts);

        api.MapPost("/licenca/validar", () => Results.Json(new
        {
            bloqueado = true,
            resultado = "serial_invalido",
            mensagem = "Serial não reconhecido por este servidor de licenças."
        }));
        api.MapPost("/licenca/trial", () => Results.Json(new { erro = "Este servidor não concede trials." }, statusCode: 503));
        api.MapPost("/licenca/ativar", () => Results.Json(new { erro = "Serial não reconhecido por este servidor de licenças." }, statusCode: 400));

        api.MapPost("/admin/webhook-token", (HttpRequest req) =>
        {
            if (string.IsNullOrWhiteSpace(req.Headers["X-Admin-Key"]))
                return Results.Json(new { erro = "X-Admin-Key não informada." }, statusCode: 401);
            var token = "wh_" + RandomNumberGenerator.GetString("ABCDEFGHJKLMNPQRSTUVWXYZabcdefghjkmnpqrstuvwxyz23456789", 40);
            lock (_trava) Fila(token);
            return Results.Json(new { token });
        });

        api.MapPost("/webhook/asaas/{token}", async (string token, HttpRequest req) =>
        {
            var corpo = await new StreamReader(req.Body).ReadToEndAsync();
            JsonNode? evento = null;
            try { evento = JsonNode.Parse(corpo); } catch (JsonException) { }
            if (Asaas.Texto(evento?["event"]) is not { } tipo || Asaas.Texto(evento?["payment"]?["id"]) is not { } id)
                return Results.Json(new { erro = "Evento sem event ou payment.id." }, statusCode: 400);
            Enfileirar(token, id, tipo, corpo);
            return Results.Json(new { recebido = true });
        });

        api.MapGet("/cobrancas/eventos/{token}", (string token, bool? consumir) =>
        {
            lock (_trava)
            {
                var fila = Fila(token);
                var eventos = new JsonArray(fila.Select(e => e.DeepClone()).ToArray());
                if (consumir == true) fila.Clear();
                return Results.Json(new { eventos });
            }
        });
    }

    private List<JsonObject> Fila(string token) => _filas.TryGetValue(token, out var f) ? f : _filas[token] = new();
}
