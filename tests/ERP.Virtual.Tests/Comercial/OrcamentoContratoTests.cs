/*
 * Tests for quotes and partnership contracts against the database. Novo saves a two-item quote
 * with discount, freight and IPI whose totals are checked, edited, copied into a revision,
 * converted into a sales order, marked as lost and unlinked again. Item fills one quote line from
 * a product made by Cenario. The contract test walks one contract through draft, active, suspended
 * and closed, checking item and amendment edits, the expiry warning and which statuses allow
 * deletion, then creates and deletes a second draft.
 */
using ERP.Virtual.Models.Cadastros;
using ERP.Virtual.Models.Comercial;
using ERP.Virtual.Repositories.Comercial;
using Xunit;

namespace ERP.Virtual.Tests.Comercial;

[Collection("ERP")]
public class OrcamentoContratoTests(ErpFixture erp)
{
    /// <summary>
    /// Resolved on every access rather than stored in fields.
    /// </summary>
    private IOrcamentoRepository Orcamentos => erp.Obter<IOrcamentoRepository>();
    private IContratoRepository Contratos => erp.Obter<IContratoRepository>();

    /// <summary>
    /// PrecoTabela is set equal to the unit price, so every line starts with no discount against
    /// the price list.
    /// </summary>
    private static OrcamentoItem Item(Produto p, string n, decimal qtd, decimal preco, decimal ipi = 0m) => new()
    {
        Id = Guid.NewGuid(), Item = n, ProdutoId = p.Id, ProdutoCodigo = p.CodigoDisplay, ProdutoNome = p.Nome,
        AliquotaIpi = ipi, Quantidade = qtd, PrecoUnitario = preco, PrecoTabela = preco,
    };

    /// <summary>Orçamento de 2×100 (IPI 5%) + 1×50, desconto global de 10% e frete de 20, salvo como rascunho.</summary>
    private async Task<Orcamento> Novo()
    {
        // Two separate products, so each line refers to its own product row.
        var p1 = await Cenario.Produto(erp);
        var p2 = await Cenario.Produto(erp);
        var orc = new Orcamento
        {
            Id = Guid.NewGuid(), Numero = await Orcamentos.ObterProximoNumero(erp.Empresa.Id), EmpresaId = erp.Empresa.Id,
            ClienteId = Guid.NewGuid(), ClienteCodigo = 7, ClienteNome = "Cliente Beta", DataEmissao = DateTime.Today,
            DataValidade = DateTime.Today.AddDays(15), CondicaoPagamento = "001 - A VISTA", CriadoPor = "teste",
        };
        // Line totals: 2×100 = 200 with 5% IPI = 10; 1×50 = 50 without IPI.
        orc.Itens.Add(Item(p1, "01", 2, 100m, ipi: 5m));
        orc.Itens.Add(Item(p2, "02", 1, 50m));
        orc.PercentualDesconto = 10m;
        orc.ValorFrete = 20m;
        // Totals: products 250, 10% discount 25, IPI 10, freight 20; total 250 − 25 + 10 + 20 =
        // 255, as asserted after reading back.
        orc.RecalcularTotais();
        Assert.True(orc.Validar().valido);
        // ClienteId is a fresh Guid with no client record behind it; the quote is saved with only
        // the name and code copied in.
        Assert.True(await Orcamentos.Inserir(orc));
        return orc;
    }

    [Fact]
    public async Task Orcamento_IncluirAlterarRevisaoEExcluir_TotaisComDescontoEFrete()
    {
        var orc = await Novo();
        var lido = (await Orcamentos.BuscarPorId(orc.Id))!;
        Assert.Equal((250m, 25m, 20m, 10m, 255m, 2), (lido.ValorProdutos, lido.ValorDesconto, lido.ValorFrete, lido.ValorIpi, lido.ValorTotal, lido.Itens.Count));
        Assert.Contains(await Orcamentos.ListarPorEmpresa(erp.Empresa.Id), o => o.Id == orc.Id && o.ValorTotal == 255m);

        lido.Itens.RemoveAt(1);
        lido.ValorFrete = 0m;
        lido.RecalcularTotais();
        lido.AlteradoPor = "teste";
        Assert.True(await Orcamentos.Atualizar(lido));
        Assert.Equal((190m, 1), await Orcamentos.BuscarPorId(orc.Id) is { } o ? (o.ValorTotal, o.Itens.Count) : default);

        // Nova revisão (OrcamentoViewModel.ExecutarDuplicarRevisao): outro número, revisão + 1, mesmos itens e totais.
        var origem = (await Orcamentos.BuscarPorId(orc.Id))!;
        // Totals are copied, not recalculated, so the revision must read back the same 190. The
        // note pads the revision to two digits, e.g. revision 0 gives "[Rev. 01]".
        var rev = new Orcamento
        {
            Id = Guid.NewGuid(), Numero = await Orcamentos.ObterProximoNumero(erp.Empresa.Id), EmpresaId = origem.EmpresaId,
            ClienteId = origem.ClienteId, ClienteNome = origem.ClienteNome, DataEmissao = DateTime.Today,
            DataValidade = DateTime.Today.AddDays(30), Revisao = origem.Revisao + 1, ValorProdutos = origem.ValorProdutos,
            PercentualDesconto = origem.PercentualDesconto,
            ValorDesconto = origem.ValorDesconto, ValorIpi = origem.ValorIpi, ValorTotal = origem.ValorTotal,
            Status = "rascunho", Observacao = $"[Rev. {origem.Revisao + 1:D2}] Cópia do {origem.NumeroFormatado}",
        };
        foreach (var i in origem.Itens)
            rev.Itens.Add(new OrcamentoItem
            {
                Id = Guid.NewGuid(), OrcamentoId = rev.Id, Item = i.Item, ProdutoId = i.ProdutoId, ProdutoCodigo = i.ProdutoCodigo,
                ProdutoNome = i.ProdutoNome, AliquotaIpi = i.AliquotaIpi, Quantidade = i.Quantidade, PrecoUnitario = i.PrecoUnitario,
                ValorTotal = i.ValorTotal, ValorIpi = i.ValorIpi,
                StatusItem = "pendente",
            });
        Assert.True(await Orcamentos.Inserir(rev));
        var revLida = (await Orcamentos.BuscarPorId(rev.Id))!;
        Assert.NotEqual(orc.Numero, revLida.Numero);
        Assert.Equal((origem.Revisao + 1, 190m, 1), (revLida.Revisao, revLida.ValorTotal, revLida.Itens.Count));

        // Só rascunho e perdido são excluídos.
        Assert.True(await Orcamentos.AlterarStatus(orc.Id, "enviado", null, "teste"));
        // The original is now "enviado" and cannot be deleted; the revision is still a draft and
        // can.
        Assert.False(await Orcamentos.Excluir(orc.Id));
        Assert.True(await Orcamentos.Excluir(rev.Id));
        Assert.Null(await Orcamentos.BuscarPorId(rev.Id));
    }

    [Fact]
    public async Task Orcamento_ItensEditadosNaTelaENoBanco_TotaisEImpostosAcompanham()
    {
        // Itens postos na lista que o orçamento novo já traz, a mesma lista reatribuída, ICMS-ST e alíquota zerada.
        var p = await Cenario.Produto(erp);
        // An unsaved quote with its default item list; totals follow item edits without calling
        // RecalcularTotais.
        var orc = new Orcamento();
        orc.Itens.Add(Item(p, "01", 2, 100m, ipi: 10m));
        // Assigning the same list back must keep the totals tied to its items, which the following
        // asserts check.
        orc.Itens = orc.Itens;
        orc.Itens[0].Quantidade = 3;
        orc.ValorIcmsSt = 5m;
        // 3×100 = 300, 10% IPI = 30, plus ICMS-ST 5: total 335.
        Assert.Equal((300m, 30m, 335m), (orc.ValorProdutos, orc.ValorIpi, orc.ValorTotal));
        orc.Itens[0].AliquotaIpi = 0m;
        orc.Itens[0].Quantidade = 1;
        // With the rate at 0 and one unit: item IPI 0, total 100 + 5 = 105.
        Assert.Equal((0m, 105m), (orc.Itens[0].ValorIpi, orc.ValorTotal));
        // O pedido montado pelo próprio orçamento leva o ICMS-ST do cabeçalho.
        Assert.Equal(105m, orc.ConverterParaPedido(1, "teste").ValorTotal);

        // Um item gravado é alterado no lugar.
        var salvo = await Novo();
        // Item 02 is the 1×50 line; after the in-place update, the lines sorted by Item show 2 and
        // 5.
        var item = (await Orcamentos.ListarItensPorOrcamento(salvo.Id)).First(i => i.Item == "02");
        item.Quantidade = 5;
        Assert.True(await Orcamentos.AtualizarItem(item));
        Assert.Equal(new[] { 2m, 5m }, (await Orcamentos.ListarItensPorOrcamento(salvo.Id)).OrderBy(i => i.Item).Select(i => i.Quantidade));
    }

    [Fact]
    public async Task Orcamento_ConverterEmPedidoERegistrarPerda_PedidoVinculadoEMotivo()
    {
        var orc = await Novo();
        // O item cancelado no orçamento fica fora do pedido: produtos 200, desconto 20, frete 20, IPI 10.
        orc.Itens[1].StatusItem = "cancelado";
        orc.RecalcularTotais();
        Assert.True(await Orcamentos.Atualizar(orc));
        var pedido = (await Orcamentos.ConverterEmPedido(orc.Id, "teste"))!;

        var pedidoLido = (await erp.Obter<IPedidoVendaRepository>().BuscarPorId(pedido.Id))!;
        Assert.Equal(("aberto", "Cliente Beta", 210m, 1), (pedidoLido.Status, pedidoLido.ClienteNome, pedidoLido.ValorTotal, pedidoLido.Itens.Count));
        // The line total is 2×100 = 200, without IPI, and the cancelled line is not carried over.
        Assert.Equal(new[] { 200m }, pedidoLido.Itens.Select(i => i.ValorTotal));
        // Os totais gravados vêm dos itens adicionados ao pedido.
        Assert.Equal((200m, 20m), (await Apoio.Valor<decimal>(erp, "SELECT valor_produtos FROM pedidos_venda WHERE id = @Id", new { pedido.Id }),
            await Apoio.Valor<decimal>(erp, "SELECT valor_desconto FROM pedidos_venda WHERE id = @Id", new { pedido.Id })));
        var convertido = (await Orcamentos.BuscarPorId(orc.Id))!;
        // After conversion the quote records the new order's Id and number, and the reverse lookup
        // by order Id finds it.
        Assert.Equal(("convertido", pedido.Id, pedido.Numero), (convertido.Status, convertido.PedidoGeradoId, convertido.PedidoGeradoNumero));
        Assert.Equal(orc.Id, (await Orcamentos.BuscarPorPedidoGeradoId(pedido.Id))?.Id);

        // Perda de um orçamento convertido com pedido em aberto: cancela o pedido (OrcamentoViewModel.ExecutarRegistrarPerda).
        Assert.True(await Orcamentos.AlterarStatus(orc.Id, "perdido", "Preço do concorrente", "teste"));
        // The quote status and the order cancellation are two separate repository calls in this
        // flow.
        await erp.Obter<IPedidoVendaRepository>().AlterarStatus(pedido.Id, "cancelado", "Orçamento marcado como perda", "teste");
        var perdido = (await Orcamentos.BuscarPorId(orc.Id))!;
        Assert.Equal(("perdido", "Preço do concorrente"), (perdido.Status, perdido.MotivoPerda));
        Assert.Equal("cancelado", (await erp.Obter<IPedidoVendaRepository>().BuscarPorId(pedido.Id))!.Status);

        // Excluir o pedido gerado devolve o orçamento para nova conversão (PedidoVendaViewModel.ExecutarExcluir).
        Assert.True(await Orcamentos.DesvincularPedidoGerado(orc.Id, "teste"));
        var desvinculado = (await Orcamentos.BuscarPorId(orc.Id))!;
        // Unlinking returns the quote to "aprovado" even from "perdido", and clears the order Id
        // so it can be converted again.
        Assert.Equal(("aprovado", (Guid?)null), (desvinculado.Status, desvinculado.PedidoGeradoId));
    }

    [Fact]
    public async Task Contrato_IncluirComItensAlterarAtivarSuspenderEncerrarExcluir()
    {
        var p = await Cenario.Produto(erp);
        var contrato = new ContratoParceria
        {
            Id = Guid.NewGuid(), Numero = await Contratos.ObterProximoNumero(erp.Empresa.Id), EmpresaId = erp.Empresa.Id,
            ClienteId = Guid.NewGuid(), ClienteCodigo = 9, ClienteNome = "Parceiro Gama", DataInicio = DateTime.Today,
            DataFim = DateTime.Today.AddYears(1), LimiteCredito = 5000m, CriadoPor = "teste",
        };
        contrato.Itens.Add(new ContratoItem { ProdutoId = p.Id, ProdutoCodigo = p.CodigoDisplay, ProdutoNome = p.Nome, PrecoEspecial = 9m, QuantidadeMinima = 10m });
        // Validar is checked before inserting; the status is left unset here and reads back as
        // "rascunho".
        Assert.True(contrato.Validar().IsValid);
        Assert.True(await Contratos.Inserir(contrato));

        var lido = (await Contratos.BuscarPorId(contrato.Id))!;
        Assert.Equal(("rascunho", 9m, 5000m), (lido.Status, Assert.Single(lido.Itens).PrecoEspecial, lido.LimiteCredito));

        // Editar: preço especial novo e um aditivo (ContratoViewModel.ExecutarAdicionarAditivo) gravados ao salvar.
        lido.Itens[0].PrecoEspecial = 8.5m;
        // The amendment is added to the read-back contract and saved by the same Atualizar that
        // stores the new special price.
        lido.Aditivos.Add(new ContratoAditivo { Id = Guid.NewGuid(), NumeroAditivo = 1, DataAditivo = DateTime.Today, Descricao = "Reajuste" });
        lido.AlteradoPor = "teste";
        Assert.True(await Contratos.Atualizar(lido));
        var alterado = (await Contratos.BuscarPorId(contrato.Id))!;
        Assert.Equal(8.5m, Assert.Single(alterado.Itens).PrecoEspecial);
        Assert.Equal((1, "Reajuste"), Assert.Single(alterado.Aditivos) is var a ? (a.NumeroAditivo, a.Descricao) : default);
        // Saving the read-back contract again must not duplicate the stored amendment; one
        // remains.
        Assert.True(await Contratos.Atualizar(alterado));
        Assert.Single((await Contratos.BuscarPorId(contrato.Id))!.Aditivos);

        Assert.True(await Contratos.AlterarStatus(contrato.Id, "vigente", null, "teste"));
        Assert.Contains(await Contratos.ListarPorEmpresa(erp.Empresa.Id), c => c.Id == contrato.Id && c.Status == "vigente");
        // O aviso da tela: vigentes que vencem dentro do prazo dado.
        Assert.Contains(await Contratos.ListarVigentesComVencimentoProximo(erp.Empresa.Id, 400), c => c.Id == contrato.Id);
        // DataFim is one year out (365 or 366 days), so the contract falls inside a 400-day window
        // but not a 30-day one.
        Assert.DoesNotContain(await Contratos.ListarVigentesComVencimentoProximo(erp.Empresa.Id, 30), c => c.Id == contrato.Id);
        // Um contrato fora de rascunho não é excluído.
        Assert.False(await Contratos.Excluir(contrato.Id));
        Assert.True(await Contratos.AlterarStatus(contrato.Id, "suspenso", "Inadimplência", "teste"));
        // The suspension reason is stored in MotivoEncerramento, and closing overwrites it with
        // its own reason.
        Assert.Equal(("suspenso", "Inadimplência"), await Contratos.BuscarPorId(contrato.Id) is { } s ? (s.Status, s.MotivoEncerramento) : default);
        Assert.True(await Contratos.AlterarStatus(contrato.Id, "encerrado", "Fim da parceria", "teste"));
        Assert.Equal(("encerrado", "Fim da parceria"), await Contratos.BuscarPorId(contrato.Id) is { } e ? (e.Status, e.MotivoEncerramento) : default);

        var rascunho = new ContratoParceria
        {
            Id = Guid.NewGuid(), Numero = await Contratos.ObterProximoNumero(erp.Empresa.Id), EmpresaId = erp.Empresa.Id,
            ClienteId = Guid.NewGuid(), ClienteNome = "Parceiro Delta", DataInicio = DateTime.Today, DataFim = DateTime.Today,
        };
        // End date equal to start date fails validation; six months later passes, and the draft,
        // saved with no items, can be deleted.
        Assert.False(rascunho.Validar().IsValid);
        rascunho.DataFim = DateTime.Today.AddMonths(6);
        Assert.True(await Contratos.Inserir(rascunho));
        Assert.True(await Contratos.Excluir(rascunho.Id));
        Assert.Null(await Contratos.BuscarPorId(rascunho.Id));
    }
}
