/*
 * Runs the hosted cobrança status sync for real and checks that it marks charges received by two
 * routes. Two charges are generated through Asaas for the fixture company. The test server is then
 * told both were paid, one with the company's webhook token and one with a different token. The
 * first should arrive as a relayed webhook event, the second only through status polling. The
 * company's cobrança config is restored or deleted afterwards.
 */
using Dapper;
using ERP.Virtual.Data;
using ERP.Virtual.Models.Cobranca;
using ERP.Virtual.Repositories.Cobranca;
using ERP.Virtual.Services.Cobranca;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Xunit;

namespace ERP.Virtual.Tests.Shell;

/// <summary>O sync de cobranças que o App inicia no boot (CobrancaStatusSync), com o Asaas e o relay de eventos.</summary>
[Collection("ERP")]
public class SegundoPlanoTests(ErpFixture erp)
{
    [Fact]
    public async Task SyncDeCobrancas_PrimeiroCiclo_EventoDoRelayEPollingDoAsaasMarcamRecebidas()
    {
        var configs = erp.Obter<ICobrancaConfigRepository>();
        var repo = erp.Obter<ICobrancaRepository>();
        var token = ShellDados.Unico("webhook");
        // The existing config, if any, decides between update and insert now and is written back
        // in finally.
        var anterior = await configs.BuscarPorEmpresa(erp.Empresa.Id);
        var config = await configs.BuscarPorEmpresa(erp.Empresa.Id) ?? new CobrancaConfig { EmpresaId = erp.Empresa.Id };
        (config.Provider, config.AsaasApiKey, config.AsaasWebhookToken) = ("asaas", "$aact_testes", token);
        if (anterior == null) await configs.Inserir(config); else await configs.Atualizar(config);
        var sync = erp.Servicos.GetServices<IHostedService>().OfType<CobrancaStatusSync>().Single();
        try
        {
            var pelaFila = await Gerar(150m);
            var peloPolling = await Gerar(80m);
            // The mismatched token on the second payment keeps it off the event route, so only
            // polling can mark it received.
            using var http = new HttpClient { BaseAddress = new Uri(ErpFixture.Variavel("ERP_TESTE_SERVIDOR")) };
            (await http.PostAsync($"_teste/pagamentos/{pelaFila.AsaasPaymentId}/receber?token={token}", null)).EnsureSuccessStatusCode();
            (await http.PostAsync($"_teste/pagamentos/{peloPolling.AsaasPaymentId}/receber?token=outro_{token}", null)).EnsureSuccessStatusCode();

            // Checks once a second for up to 90 seconds, which leaves room for the delayed first
            // cycle.
            await sync.StartAsync(CancellationToken.None);
            // O primeiro ciclo roda 30 s depois do início.
            for (var s = 0; s < 90 && !(await Recebida(pelaFila) && await Recebida(peloPolling)); s++)
                await Task.Delay(1000);

            Assert.True(await Recebida(pelaFila));
            Assert.True(await Recebida(peloPolling));
            Assert.Contains(await repo.ListarEventos(pelaFila.Id), e => e.Origem == "webhook" && e.Descricao == "Webhook Asaas: PAYMENT_RECEIVED");
            // The polled charge moves from gerada to recebido through a status-sync event, while
            // the other carries the webhook origin.
            Assert.Contains(await repo.ListarEventos(peloPolling.Id), e => e.Descricao == "Status sincronizado: gerada → recebido");
        }
        finally
        {
            // Stops the background loop started above so it does not keep running into later
            // tests.
            await sync.StopAsync(CancellationToken.None);
            if (anterior != null) await configs.Atualizar(anterior);
            else using (var conn = erp.Obter<IDbConnectionFactory>().CreateConnection())
                await conn.ExecuteAsync("DELETE FROM cobranca_config WHERE id = @Id", new { config.Id });
        }

        // Generates a boleto charge due in five days for a new client id, fails the test if
        // generation is refused, and returns the charge with its Asaas payment id.
        async Task<Cobranca> Gerar(decimal valor)
        {
            var r = await erp.Obter<ICobrancaService>().GerarAvulsaAsync(new Cobranca
            {
                EmpresaId = erp.Empresa.Id, ClienteId = Guid.NewGuid(), ClienteNome = "Cliente Sync", ClienteCpfCnpj = "52998224725",
                ValorTotal = valor, DataVencimento = DateTime.Today.AddDays(5), FormaPagamento = FormaPagamentoCobranca.Boleto,
                Descricao = "Mensalidade",
            });
            Assert.True(r.Sucesso, r.Mensagem);
            return r.Cobranca;
        }

        async Task<bool> Recebida(Cobranca c) => (await repo.BuscarPorId(c.Id))!.Status == CobrancaStatus.Recebido;
    }
}
