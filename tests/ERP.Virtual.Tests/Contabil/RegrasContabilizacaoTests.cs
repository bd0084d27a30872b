/*
 * Tests the rules that map a business event to a debit and a credit account, and the service that
 * turns a receivable settlement or a billed sale into a journal entry through its event's rule.
 * The rule repository is read back with joined account codes and descriptions. The service is
 * called twice for the same settlement, then reversed and called again, to show it posts once per
 * source and lets a reversed source post anew.
 */
using ERP.Virtual.Models.Contabil;
using ERP.Virtual.Models.Financeiro;
using ERP.Virtual.Repositories.Contabil;
using ERP.Virtual.Services.Contabil;
using Xunit;
using static ERP.Virtual.Tests.Contabil.ContabilDados;

namespace ERP.Virtual.Tests.Contabil;

[Collection("ERP")]
public class RegrasContabilizacaoTests(ErpFixture erp)
{
    [Fact]
    public async Task Regra_SalvarEEditar_ListaComContasEInativaSomeDaBusca()
    {
        var repo = erp.Obter<IRegraContabilizacaoRepository>();
        var empresa = Guid.NewGuid();
        var banco = await Conta(erp, empresa, "1.2", "ATIVO", "DEVEDORA");
        var clientes = await Conta(erp, empresa, "1.3", "ATIVO", "DEVEDORA");
        var caixa = await Conta(erp, empresa, "1.1", "ATIVO", "DEVEDORA");
        // The accounts are inserted out of code order. The rule is keyed by the event text
        // BAIXA_RECEBER, which BuscarPorEvento looks up below.
        var regra = new RegraContabilizacao
        {
            EmpresaId = empresa, Evento = "BAIXA_RECEBER", Descricao = "Recebimento", ContaDebitoId = banco.Id, ContaCreditoId = clientes.Id,
        };
        await repo.Inserir(regra);

        var lida = Assert.Single(await repo.Listar(empresa));
        // The debit and credit texts join code and description with an em dash. For this event,
        // the description is expected to read "Recebimento (CR)".
        Assert.Equal(("1.2 — CONTA 1.2", "1.3 — CONTA 1.3", "Recebimento (CR)"),
            (lida.ContaDebitoCompleta, lida.ContaCreditoCompleta, lida.EventoDescricao));

        lida.ContaDebitoId = caixa.Id;
        lida.HistoricoPadrao = "Recebimento de cliente";
        Assert.True(await repo.Atualizar(lida));
        var editada = await repo.BuscarPorEvento(empresa, "BAIXA_RECEBER");
        Assert.Equal(("1.1", "Recebimento de cliente"), (editada!.ContaDebitoCodigo, editada.HistoricoPadrao));

        // Once inactive, the rule is no longer found by BuscarPorEvento, yet Listar still returns
        // it with Ativo false.
        lida.Ativo = false;
        await repo.Atualizar(lida);
        Assert.Null(await repo.BuscarPorEvento(empresa, "BAIXA_RECEBER"));
        Assert.False(Assert.Single(await repo.Listar(empresa)).Ativo);
    }

    [Fact]
    public async Task Contabilizacao_PelaRegraDoEvento_LancaUmaVezEEstornoCancela()
    {
        var servico = erp.Obter<IContabilizacaoService>();
        var lancamentos = erp.Obter<ILancamentoContabilRepository>();
        var regras = erp.Obter<IRegraContabilizacaoRepository>();
        var empresa = Guid.NewGuid();
        var caixa = await Conta(erp, empresa, "1.1", "ATIVO", "DEVEDORA");
        var clientes = await Conta(erp, empresa, "1.3", "ATIVO", "DEVEDORA");
        var receita = await Conta(erp, empresa, "3.1", "RECEITA", "CREDORA");
        await regras.Inserir(new() { EmpresaId = empresa, Evento = "BAIXA_RECEBER", Descricao = "CR", ContaDebitoId = caixa.Id, ContaCreditoId = clientes.Id });
        await regras.Inserir(new()
        {
            EmpresaId = empresa, Evento = "FATURAMENTO_VENDA", Descricao = "PV", ContaDebitoId = clientes.Id, ContaCreditoId = receita.Id,
            HistoricoPadrao = "Venda faturada",
        });
        // TipoTitulo "CR" goes with the BAIXA_RECEBER rule here. The "CP" settlement further down
        // finds no rule and yields null.
        var baixa = new BaixaFinanceira
        {
            Id = Guid.NewGuid(), EmpresaId = empresa, Numero = 77, TipoTitulo = "CR", DataBaixa = new DateTime(2026, 5, 4), ValorTotal = 321.50m,
        };

        var id = await servico.ContabilizarBaixaAsync(baixa);
        // A second call for the same settlement returns the same id, and the date window holds a
        // single entry, so it was posted only once.
        Assert.Equal(id, await servico.ContabilizarBaixaAsync(baixa));
        var lanc = await lancamentos.BuscarPorId(id!.Value);
        Assert.Equal(("Baixa de título nº 77", "FINANCEIRO", "77", baixa.Id, 321.50m), (lanc!.Historico, lanc.Origem, lanc.DocumentoNumero, lanc.BaixaId!.Value, lanc.ValorTotal));
        Assert.Equal([("1.1", "D", 321.50m), ("1.3", "C", 321.50m)], lanc.Partidas.Select(p => (p.ContaCodigo, p.Tipo, p.Valor)));
        Assert.Single(await lancamentos.Listar(empresa, baixa.DataBaixa, baixa.DataBaixa));

        var pedido = Guid.NewGuid();
        // The rule's HistoricoPadrao replaces the history text passed in. The entry is number 2
        // because the settlement took 1, and BuscarPorOrigem finds it again by "VENDA" plus the
        // order id.
        var venda = await servico.ContabilizarFaturamentoAsync(empresa, pedido, "NF 10", 900m, new DateTime(2026, 5, 5), "Faturamento do pedido 10");
        var lv = await lancamentos.BuscarPorId(venda!.Value);
        Assert.Equal(("Venda faturada", "VENDA", "PV", 2), (lv!.Historico, lv.Origem, lv.DocumentoTipo, lv.Numero));
        Assert.Equal(venda, (await lancamentos.BuscarPorOrigem("VENDA", pedido))!.Id);

        // Sem regra do evento (pagamento, compra) nada é lançado.
        Assert.Null(await servico.ContabilizarBaixaAsync(new BaixaFinanceira { Id = Guid.NewGuid(), EmpresaId = empresa, TipoTitulo = "CP", ValorTotal = 10m }));
        Assert.Null(await servico.ContabilizarCompraAsync(empresa, Guid.NewGuid(), "PC 1", 10m, DateTime.Today, "Compra"));

        // The settlement's entry is reversed by settlement id and the sale's by origin and order
        // id; both end up cancelled. Afterwards the same settlement posts under a new id.
        await servico.EstornarLancamentoDaBaixaAsync(baixa.Id);
        await servico.EstornarLancamentoPorOrigemAsync("VENDA", pedido);
        Assert.Equal("cancelado", (await lancamentos.BuscarPorId(id.Value))!.Status);
        Assert.Equal("cancelado", (await lancamentos.BuscarPorId(venda.Value))!.Status);
        // Baixa estornada pode ser contabilizada de novo: nasce outro lançamento.
        Assert.NotEqual(id, await servico.ContabilizarBaixaAsync(baixa));
    }
}
