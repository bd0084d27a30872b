/*
 * Keeps charge statuses up to date in the background. After a 30-second start delay, it runs a
 * cycle every 2 minutes. Each cycle finds the head company and its charge config, and skips the
 * work unless the config is complete and has a webhook token. It downloads pending payment events
 * for that token from the license server and applies each one through ICobrancaService. At most
 * once every 15 minutes it also runs SincronizarStatusPendentesAsync as a polling fallback. The
 * _ultimoFallback field carries the last polling time between cycles.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading;
using System.Threading.Tasks;
using ERP.Virtual.Repositories.Cadastros;
using ERP.Virtual.Repositories.Cobranca;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using System.Text.Json;

namespace ERP.Virtual.Services.Cobranca;

/// <summary>
/// HostedService que sincroniza status das cobranças com o Asaas a cada 2 minutos.
/// Também consome eventos pendentes do LicencaServer (chegaram via webhook direto).
/// </summary>
public class CobrancaStatusSync : BackgroundService
{
    private readonly IServiceProvider _sp;
    private readonly ILogger<CobrancaStatusSync> _logger;
    private readonly TimeSpan _intervalo = TimeSpan.FromMinutes(2);
    private readonly TimeSpan _intervaloFallback = TimeSpan.FromMinutes(15);
    /// <summary>
    /// Starting at MinValue makes the first cycle always run the polling fallback.
    /// </summary>
    private DateTime _ultimoFallback = DateTime.MinValue;

    public CobrancaStatusSync(IServiceProvider sp, ILogger<CobrancaStatusSync> logger)
    {
        _sp = sp;
        _logger = logger;
    }

    /// <summary>
    /// Cancellation during either delay ends the method. Errors inside a cycle are logged, and the
    /// loop continues.
    /// </summary>
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Delay inicial pra dar tempo do app subir completo
        await Task.Delay(TimeSpan.FromSeconds(30), stoppingToken);

        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                await ProcessarCicloAsync(stoppingToken);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Erro no ciclo de sync de cobranças");
            }

            await Task.Delay(_intervalo, stoppingToken);
        }
    }

    private async Task ProcessarCicloAsync(CancellationToken ct)
    {
        using var scope = _sp.CreateScope();

        var empresaRepo = scope.ServiceProvider.GetService<IEmpresaRepository>();
        var repoCfg = scope.ServiceProvider.GetService<ICobrancaConfigRepository>();
        var svc = scope.ServiceProvider.GetService<ICobrancaService>();
        // Missing registrations make the cycle a silent no-op.
        if (empresaRepo == null || repoCfg == null || svc == null) return;

        var matriz = await empresaRepo.BuscarMatriz();
        if (matriz == null) return;

        var config = await repoCfg.BuscarPorEmpresa(matriz.Id);
        // Without the webhook token there is no key for the event request, so both steps are
        // skipped.
        if (config == null || !config.EstaConfigurado || string.IsNullOrEmpty(config.AsaasWebhookToken))
            return;

        // 1. Consome fila de eventos pendentes do LicencaServer (webhook direto)
        var eventosPendentes = await BuscarEventosPendentesAsync(config.AsaasWebhookToken, ct);
        // Events are applied one at a time. A failing event is logged and does not stop the rest.
        foreach (var ev in eventosPendentes)
        {
            try
            {
                await svc.AplicarEventoAsync(ev.AsaasPaymentId, ev.AsaasEvent, ev.PayloadJson);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Falha ao aplicar evento {Id}", ev.AsaasPaymentId);
            }
        }

        // 2. Fallback polling Asaas a cada 15 minutos (caso webhook falhe)
        if (DateTime.UtcNow - _ultimoFallback > _intervaloFallback)
        {
            try
            {
                // Returns the number of charges whose status changed; the log entry is written
                // only when it is non-zero.
                var atualizadas = await svc.SincronizarStatusPendentesAsync(matriz.Id);
                if (atualizadas > 0)
                    _logger.LogInformation("Polling Asaas: {N} cobranças atualizadas", atualizadas);
            }
            finally
            {
                // The timestamp is set even when polling throws, so a failing poll is retried
                // after another 15 minutes, not every 2. The exception still reaches the log in
                // ExecuteAsync.
                _ultimoFallback = DateTime.UtcNow;
            }
        }
    }

    private async Task<List<EventoServidor>> BuscarEventosPendentesAsync(string token, CancellationToken ct)
    {
        var result = new List<EventoServidor>();
        try
        {
            // The LicencaServerUrl app setting overrides the built-in address.
            string baseUrl = System.Configuration.ConfigurationManager.AppSettings["LicencaServerUrl"]
                          ?? "https://licencas.example/licmensal";
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
            // TrimEnd('/') stops a configured trailing slash from producing a double slash before
            // "api".
            var url = baseUrl.TrimEnd('/') + "/api/cobrancas/eventos/" + token + "?consumir=true";
            var resp = await http.GetAsync(url, ct);
            // A non-success status gives an empty list, and the cycle simply has no events.
            if (!resp.IsSuccessStatusCode) return result;

            var json = await resp.Content.ReadFromJsonAsync<JsonElement>(ct);
            if (json.TryGetProperty("eventos", out var arr) && arr.ValueKind == JsonValueKind.Array)
            {
                foreach (var item in arr.EnumerateArray())
                {
                    result.Add(new EventoServidor
                    {
                        AsaasPaymentId = item.TryGetProperty("asaasPaymentId", out var a) ? a.GetString() ?? "" : "",
                        AsaasEvent     = item.TryGetProperty("asaasEvent",     out var e) ? e.GetString() ?? "" : "",
                        PayloadJson    = item.TryGetProperty("payloadJson",    out var p) ? p.GetString() ?? "{}" : "{}",
                    });
                }
            }
        }
        catch (TaskCanceledException) { /* timeout benigno */ }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Falha ao buscar eventos pendentes do LicencaServer");
        }
        return result;
    }

    private class EventoServidor
    {
        public string AsaasPaymentId { get; set; } = "";
        public string AsaasEvent     { get; set; } = "";
        public string PayloadJson    { get; set; } = "{}";
    }
}
