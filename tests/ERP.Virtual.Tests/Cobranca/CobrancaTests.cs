/*
 * Tests Asaas billing through ICobrancaService, ICobrancaEmailService and the hosted
 * CobrancaStatusSync, checking results through ICobrancaRepository. Each test first calls
 * CobrancaDados.Configurar, which stores sandbox Asaas settings and the local SMTP port for a
 * company. CobrancaDados.Receber makes the payer pay, and CobrancaDados.Emails reads the delivered
 * messages. Most tests bill a company Id that is new for each test, so listings, sync counts and
 * error counts see only that test's billings. The relay test bills the fixture's company instead
 * and deletes its configuration in finally.
 */
using System.Net;
using System.Reflection;
using ERP.Virtual.Data;
using ERP.Virtual.Models.Cobranca;
using ERP.Virtual.Models.Comercial;
using ERP.Virtual.Repositories.Cobranca;
using ERP.Virtual.Services.Cobranca;
using Dapper;
using Microsoft.Extensions.Hosting;
using Xunit;

namespace ERP.Virtual.Tests;

/// <summary>
/// Cobranças pelo Asaas (stand-in): gerar para um título, listar, detalhe, cancelar, sincronizar, eventos do relay
/// e o e-mail de cobrança, pelos serviços que CobrancasListaViewModel e DetalheCobrancaViewModel chamam.
/// </summary>
[Collection("ERP")]
public class CobrancaTests(ErpFixture erp)
{
    /// <summary>
    /// A new Guid per test instance keeps the counts asserted below, such as 2 synced or 2 errors,
    /// free of other tests' billings.
    /// </summary>
    private readonly Guid _empresa = Guid.NewGuid();
    /// <summary>
    /// Resolved on each access rather than kept in a field.
    /// </summary>
    private ICobrancaRepository Repo => erp.Obter<ICobrancaRepository>();

    [Fact]
    public async Task GerarParaPedido_RegistraNoAsaasComPixEEventos_DetalheListaEOutraDoPedidoSoDepoisDeCancelar()
    {
        await CobrancaDados.Configurar(erp, _empresa);
        var servico = erp.Obter<ICobrancaService>();
        var cliente = await Fiscal.FiscalDados.NovoClienteAsync(erp, _empresa, email: "pedido@cliente.example");
        var pedido = new PedidoVenda
        {
            Id = Guid.NewGuid(), EmpresaId = _empresa, Numero = 4242, ClienteId = cliente.Id,
            ClienteNome = "Cliente Pedido Testes", ClienteCpfCnpj = "123.456.789-09", ValorTotal = 250m
        };
        // Billing an order with boleto plus PIX; the customer e-mail comes from the customer
        // record, not from the order.
        var r = await servico.GerarParaPedidoAsync(pedido, FormaPagamentoCobranca.BoletoPix, "Testes");
        Assert.True(r.Sucesso, r.Mensagem);

        // DetalheCobrancaViewModel: a cobrança com o e-mail do cliente, os links e o PIX, e os eventos do mais novo ao mais antigo.
        var c = (await Repo.BuscarPorId(r.Cobranca.Id))!;
        // The due date is expected seven days from today, and the description is built from the
        // order number 4242.
        Assert.Equal(("gerada", 250m, 4242, "Pedido nº 4242", DateTime.Today.AddDays(7), "pedido@cliente.example"),
            (c.Status, c.ValorTotal, c.PedidoNumero, c.Descricao, c.DataVencimento, c.ClienteEmail));
        Assert.StartsWith("pay_", c.AsaasPaymentId);
        Assert.StartsWith("cus_", c.AsaasCustomerId);
        Assert.StartsWith("https://sandbox.asaas.com/i/", c.AsaasInvoiceUrl);
        Assert.StartsWith("https://sandbox.asaas.com/b/pdf/", c.AsaasBankSlipUrl);
        Assert.StartsWith("000201", c.PixQrCode);
        // The QR code image must be base64 that decodes to at least one byte.
        Assert.NotEmpty(Convert.FromBase64String(c.PixQrCodeImage!));
        // Events come newest first, so "enviada" precedes "gerada".
        Assert.Equal(new[] { "enviada", "gerada" }, (await Repo.ListarEventos(c.Id)).Select(e => e.Tipo));

        // BuscarCommand: a data de emissão vai de DataInicio até DataFim + 1 dia (exclusivo), status opcional.
        Assert.Equal(c.Id, Assert.Single(await Repo.Listar(_empresa, null, DateTime.Today, DateTime.Today.AddDays(1))).Id);
        Assert.Single(await Repo.Listar(_empresa, "gerada"));
        Assert.Empty(await Repo.Listar(_empresa, "cancelada"));
        Assert.Empty(await Repo.Listar(_empresa, null, DateTime.Today.AddDays(1), DateTime.Today.AddDays(2)));

        // A second billing for the same order is refused while one is active. After cancelling, a
        // PIX-only billing for it succeeds.
        var repetida = await servico.GerarParaPedidoAsync(pedido, FormaPagamentoCobranca.BoletoPix, "Testes");
        Assert.Equal((false, "Este pedido já possui cobrança ativa."), (repetida.Sucesso, repetida.Mensagem));
        Assert.True(await servico.CancelarAsync(c.Id, "Refazer", "Testes"));
        Assert.True((await servico.GerarParaPedidoAsync(pedido, FormaPagamentoCobranca.Pix, "Testes")).Sucesso);
    }

    [Fact]
    public async Task Sincronizar_PagamentoRecebidoNoAsaas_ChegaACobrancaDaContaReceber()
    {
        var cfg = await CobrancaDados.Configurar(erp, _empresa);
        var servico = erp.Obter<ICobrancaService>();
        var a = (await CobrancaDados.GerarParaContaReceber(erp, _empresa, 100m)).Cobranca;
        var b = (await CobrancaDados.GerarParaContaReceber(erp, _empresa, 180.50m)).Cobranca;

        // On the first sync both new billings move from "gerada" to "aguardando_pagto", so 2 is
        // returned. After b is paid, only b changes, and 1 is returned.
        Assert.Equal(2, await servico.SincronizarStatusPendentesAsync(_empresa));
        Assert.Equal(HttpStatusCode.OK, await CobrancaDados.Receber(b.AsaasPaymentId!, cfg.AsaasWebhookToken!));
        Assert.Equal(1, await servico.SincronizarStatusPendentesAsync(_empresa));

        Assert.Equal("aguardando_pagto", (await Repo.BuscarPorId(a.Id))!.Status);
        var paga = (await Repo.BuscarPorId(b.Id))!;
        Assert.Equal(("recebido", 180.50m, b.ContaReceberId), (paga.Status, paga.ValorPago, paga.ContaReceberId));
        Assert.NotNull(paga.DataPagamento);
        // b's events, newest first, show each status transition made by a sync.
        Assert.Equal(new[] { "Status sincronizado: aguardando_pagto → recebido", "Status sincronizado: gerada → aguardando_pagto" },
            (await Repo.ListarEventos(b.Id)).Select(e => e.Descricao));
    }

    [Fact]
    public async Task Cancelar_CobrancaEmAberto_CanceladaNoAsaasComEvento_PagaNaoCancela()
    {
        var cfg = await CobrancaDados.Configurar(erp, _empresa);
        var servico = erp.Obter<ICobrancaService>();
        var aberta = (await CobrancaDados.GerarParaContaReceber(erp, _empresa, 90m)).Cobranca;
        var paga = (await CobrancaDados.GerarParaContaReceber(erp, _empresa, 95m)).Cobranca;

        Assert.True(await servico.CancelarAsync(aberta.Id, "Cliente desistiu", "Testes"));
        var cancelada = (await Repo.BuscarPorId(aberta.Id))!;
        Assert.Equal(("cancelada", "Cliente desistiu"), (cancelada.Status, cancelada.Observacao));
        Assert.NotNull(cancelada.DataCancelamento);
        var evento = Assert.Single(await Repo.ListarEventos(aberta.Id));
        // Cancelling records a single event with origin "usuario" and the user passed in.
        Assert.Equal(("cancelada", "usuario", "Testes"), (evento.Tipo, evento.Origem, evento.Usuario));
        // No Asaas a cobrança foi removida: o pagador já não encontra o que pagar.
        Assert.Equal(HttpStatusCode.NotFound, await CobrancaDados.Receber(aberta.AsaasPaymentId!, cfg.AsaasWebhookToken!));

        await CobrancaDados.Receber(paga.AsaasPaymentId!, cfg.AsaasWebhookToken!);
        await servico.SincronizarStatusPendentesAsync(_empresa);
        // A received billing cannot be cancelled and keeps "recebido"; an unknown Id also returns
        // false.
        Assert.False(await servico.CancelarAsync(paga.Id, "Tarde demais", "Testes"));
        Assert.Equal("recebido", (await Repo.BuscarPorId(paga.Id))!.Status);
        Assert.False(await servico.CancelarAsync(Guid.NewGuid()));
    }

    [Fact]
    public async Task CicloDoStatusSync_EventoDoRelay_MarcaCobrancaDaMatrizRecebida()
    {
        // This uses the fixture's company, so the configuration is deleted in finally to keep it
        // out of later tests.
        var cfg = await CobrancaDados.Configurar(erp, erp.Empresa.Id);
        try
        {
            var c = (await CobrancaDados.GerarParaContaReceber(erp, erp.Empresa.Id, 321m)).Cobranca;
            await CobrancaDados.Receber(c.AsaasPaymentId!, cfg.AsaasWebhookToken!);

            // Um ciclo do serviço em segundo plano (o host o roda a cada 2 minutos depois de 30 s).
            var sync = erp.Obter<IEnumerable<IHostedService>>().OfType<CobrancaStatusSync>().Single();
            var ciclo = typeof(CobrancaStatusSync).GetMethod("ProcessarCicloAsync", BindingFlags.NonPublic | BindingFlags.Instance)!;
            await (Task)ciclo.Invoke(sync, [CancellationToken.None])!;

            var paga = (await Repo.BuscarPorId(c.Id))!;
            Assert.Equal(("recebido", 321m, DateTime.Today), (paga.Status, paga.ValorPago, paga.DataPagamento!.Value.Date));
            // The cycle records an event with origin "webhook" whose stored payload contains the
            // payment Id.
            var evento = (await Repo.ListarEventos(c.Id)).First(e => e.Origem == "webhook");
            Assert.Equal(("recebida", "Webhook Asaas: PAYMENT_RECEIVED"), (evento.Tipo, evento.Descricao));
            Assert.Contains(c.AsaasPaymentId!, evento.PayloadJson);
        }
        finally
        {
            using var conn = erp.Obter<IDbConnectionFactory>().CreateConnection();
            await conn.ExecuteAsync("DELETE FROM cobranca_config WHERE id = @Id", new { cfg.Id });
        }
    }

    [Fact]
    public async Task GerarCobranca_SemConfiguracaoDocumentoInvalidoOuVencimentoPassado_Recusada()
    {
        var semConfig = await CobrancaDados.GerarParaContaReceber(erp, _empresa, 10m);
        // Generating before any configuration exists is refused with a fixed message.
        Assert.Equal((false, "Cobranças não configuradas."), (semConfig.Sucesso, semConfig.Mensagem));

        await CobrancaDados.Configurar(erp, _empresa);
        // "12345678900" makes customer creation in Asaas fail.
        var cpfInvalido = await CobrancaDados.GerarParaContaReceber(erp, _empresa, 10m, cpfCnpj: "12345678900");
        Assert.Equal((false, "Falha ao criar cliente no Asaas"), (cpfInvalido.Sucesso, cpfInvalido.Mensagem));
        // A due date of yesterday is rejected by Asaas, and its error code reaches the message.
        var vencida = await CobrancaDados.GerarParaContaReceber(erp, _empresa, 10m, diasVencimento: -1);
        Assert.False(vencida.Sucesso);
        Assert.Contains("invalid_dueDate", vencida.Mensagem);

        // Only the two failures after configuring are listed with status "erro", and the stored
        // MotivoErro equals the returned message.
        var erros = (await Repo.Listar(_empresa, "erro")).ToDictionary(c => c.Id);
        Assert.Equal(2, erros.Count);
        Assert.Equal(vencida.Mensagem, erros[vencida.Cobranca.Id].MotivoErro);
    }

    [Fact]
    public async Task GerarCobranca_ClienteSemDocumento_RecusadaSemUsarOutroClienteDoAsaas()
    {
        await CobrancaDados.Configurar(erp, _empresa);
        Assert.True((await CobrancaDados.GerarParaContaReceber(erp, _empresa, 10m)).Sucesso);
        // An empty document is rejected with the Asaas field error, rather than reusing the
        // customer created by the first call.
        var semDocumento = await CobrancaDados.GerarParaContaReceber(erp, _empresa, 10m, cpfCnpj: "");
        Assert.False(semDocumento.Sucesso);
        Assert.Contains("invalid_customer.cpfCnpj", semDocumento.Mensagem);
    }

    [Fact]
    public async Task EnviarEmail_CobrancaChegaAoSinkComLinks_SemEmailOuSmtpForaDoArFalha()
    {
        var cfg = await CobrancaDados.Configurar(erp, _empresa);
        var emails = erp.Obter<ICobrancaEmailService>();
        var c = (await CobrancaDados.GerarParaContaReceber(erp, _empresa, 75m)).Cobranca;

        // The message goes to the local SMTP sink, and Emails parses subject, recipient and body
        // from it.
        Assert.True(await emails.EnviarCobrancaAsync(c, "Testes"));
        var email = Assert.Single(CobrancaDados.Emails(), e => e.Para == c.ClienteEmail);
        Assert.Equal($"Cobrança disponível — {c.Descricao}", email.Assunto);
        Assert.Contains(c.AsaasInvoiceUrl!, email.Corpo);
        Assert.Contains(c.PixQrCode!, email.Corpo);
        Assert.Contains(c.AsaasBankSlipUrl!, email.Corpo);
        Assert.Equal("email_enviado", Assert.Single(await Repo.ListarEventos(c.Id)).Tipo);

        var semEmail = (await Repo.BuscarPorId(c.Id))!;
        semEmail.ClienteEmail = null;
        // A billing without an e-mail address returns false, and no event is added, as the final
        // list of two shows.
        Assert.False(await emails.EnviarCobrancaAsync(semEmail));

        // With port 1 the SMTP connection fails: the send returns false and records
        // "email_falhou".
        cfg.SmtpPorta = 1;
        await erp.Obter<ICobrancaConfigRepository>().Atualizar(cfg);
        Assert.False(await emails.EnviarCobrancaAsync(c));
        // Order() sorts the types alphabetically, so only their presence is checked, not the
        // listing order.
        Assert.Equal(new[] { "email_enviado", "email_falhou" }, (await Repo.ListarEventos(c.Id)).Select(e => e.Tipo).Order());
    }
}
