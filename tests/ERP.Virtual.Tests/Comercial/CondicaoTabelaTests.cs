/*
 * Tests payment conditions and price tables through their repositories, following the steps their
 * view models take. The condition test inserts a 3-installment condition whose installments the
 * repository stores, then edits it to two installments. It also checks code uniqueness with and
 * without an excluded id, validates a blank description and deletes. The price table test stores
 * one item, reads back the price and limits a sales order uses, and checks the discount flags of a
 * PedidoVendaItem against them. It then ends the validity period, so the table stops supplying a
 * price, and deletes the table.
 */
using System.Collections.ObjectModel;
using ERP.Virtual.Models.Comercial;
using ERP.Virtual.Repositories.Comercial;
using Xunit;

namespace ERP.Virtual.Tests.Comercial;

[Collection("ERP")]
public class CondicaoTabelaTests(ErpFixture erp)
{
    /// <summary>
    /// Each access resolves the repository from the fixture again; nothing is cached in the test.
    /// </summary>
    private ICondicaoPagamentoRepository Condicoes => erp.Obter<ICondicaoPagamentoRepository>();
    private ITabelaPrecoRepository Tabelas => erp.Obter<ITabelaPrecoRepository>();

    [Fact]
    public async Task CondicaoPagamento_IncluirComParcelasGeradasAlterarExcluir()
    {
        // Como CondicaoPagamentoViewModel.ExecutarIncluir: próximo código e parcelas geradas pelos prazos.
        var cond = new CondicaoPagamento
        {
            Id = Guid.NewGuid(), EmpresaId = erp.Empresa.Id, Codigo = $"C{Cenario.Seq()}", Descricao = "30/60/90 DIAS",
            Tipo = "R", FormaPagamento = "boleto", Status = "ativo", CriadoPor = "teste", CreatedAt = DateTime.Now,
        };
        // First installment at 30 days, then every 30 days, three times, gives due dates of 30, 60
        // and 90 days.
        cond.DiasPrimeiraParcela = 30;
        cond.DiasEntreParcelas = 30;
        cond.QuantidadeParcelas = 3;
        Assert.True(cond.Validar().valido);
        Assert.True(await Condicoes.Inserir(cond));

        var lida = (await Condicoes.BuscarPorId(cond.Id))!;
        // 100/3 rounds to 33.33 for the first two installments, and the last takes the remainder:
        // 100 − 66.66 = 33.34.
        Assert.Equal(new[] { (1, 30, 33.33m), (2, 60, 33.33m), (3, 90, 33.34m) },
            lida.Parcelas.Select(p => (p.NumeroParcela, p.Dias, p.Percentual)));
        Assert.Equal("30/60/90 dias", lida.ResumoParcelamento);
        Assert.Contains(await Condicoes.ListarPorEmpresa(erp.Empresa.Id), c => c.Id == cond.Id);

        // Dropping to two installments makes the update store 50% each, as checked below.
        lida.QuantidadeParcelas = 2;
        lida.Descricao = "30/60 DIAS";
        lida.AlteradoPor = "teste";
        Assert.True(await Condicoes.Atualizar(lida));
        var alterada = (await Condicoes.BuscarPorId(cond.Id))!;
        Assert.Equal(("30/60 DIAS", 2), (alterada.Descricao, alterada.QuantidadeParcelas));
        Assert.Equal(new[] { 50m, 50m }, (await Condicoes.ListarParcelas(cond.Id)).Select(p => p.Percentual));

        // Código repetido na empresa é recusado, menos para a própria condição em edição.
        Assert.True(await Condicoes.CodigoExiste(cond.Codigo, erp.Empresa.Id));
        // Passing the condition's own id excludes it, so editing a record doesn't collide with its
        // own code.
        Assert.False(await Condicoes.CodigoExiste(cond.Codigo, erp.Empresa.Id, cond.Id));
        // Validar returns a (bool, message) tuple, and a description of only spaces fails even
        // with a code present.
        Assert.Equal((false, "A descrição é obrigatória."), new CondicaoPagamento { Codigo = "X", Descricao = " " }.Validar());

        Assert.True(await Condicoes.Excluir(cond.Id));
        Assert.Null(await Condicoes.BuscarPorId(cond.Id));
        // Once deleted, the code is free again for the company.
        Assert.False(await Condicoes.CodigoExiste(cond.Codigo, erp.Empresa.Id));
    }

    [Fact]
    public async Task TabelaPreco_ItensVigenciaEPrecoQueAVendaUsa()
    {
        var p = await Cenario.Produto(erp, precoVenda: 10m);
        // The code is taken before the insert; after it, the next code must differ.
        var codigo = await Tabelas.ObterProximoCodigo(erp.Empresa.Id);
        var tabela = new TabelaPreco
        {
            Id = Guid.NewGuid(), EmpresaId = erp.Empresa.Id, Codigo = codigo, Descricao = "VAREJO",
            DataInicio = DateTime.Today.AddDays(-1), Tipo = "V", Status = "ativo", CriadoPor = "teste",
            Itens = new ObservableCollection<TabelaPrecoItem>
            {
                new() { ProdutoId = p.Id, ProdutoCodigo = p.CodigoDisplay, ProdutoNome = p.Nome, PrecoVenda = 8.5m, PrecoMinimo = 8m, PercentualDescMax = 5m },
            },
        };
        Assert.True(await Tabelas.Inserir(tabela));
        Assert.True(await Tabelas.CodigoExiste(codigo, erp.Empresa.Id));
        Assert.NotEqual(codigo, await Tabelas.ObterProximoCodigo(erp.Empresa.Id));

        // O preço que o pedido toma da tabela (PedidoVendaViewModel.ObterPrecoTabelaAsync) e os limites que ele confere.
        var itemTabela = (await Tabelas.BuscarPrecoItem(tabela.Id, p.Id))!;
        Assert.Equal((8.5m, 5m, 8m), (itemTabela.PrecoVenda, itemTabela.PercentualDescMax, itemTabela.PrecoMinimo));
        Assert.Equal(8.5m, await Tabelas.ObterPrecoProduto(codigo, p.Id, erp.Empresa.Id));
        var itemPedido = new PedidoVendaItem
        {
            Quantidade = 1, PrecoUnitario = itemTabela.PrecoVenda, PrecoTabela = itemTabela.PrecoVenda,
            DescontoMaximoPermitido = itemTabela.PercentualDescMax, PrecoMinimoPermitido = itemTabela.PrecoMinimo,
        };
        // If the discount applies to the 8.50 table price, 4% gives 8.16, inside the 5% cap and
        // above the 8.00 minimum.
        itemPedido.PercentualDesconto = 4m;
        Assert.False(itemPedido.DescontoExcedido || itemPedido.PrecoAbaixoMinimo);
        // 10% breaks both limits at once: it exceeds the 5% cap, and 8.50 less 10% is 7.65, under
        // the 8.00 minimum.
        itemPedido.PercentualDesconto = 10m;
        Assert.True(itemPedido.DescontoExcedido && itemPedido.PrecoAbaixoMinimo);

        // Editar: novo preço e vigência encerrada ontem; a tabela sai das vigentes e não dá mais preço.
        var edicao = (await Tabelas.BuscarPorId(tabela.Id))!;
        edicao.Itens[0].PrecoVenda = 9m;
        edicao.DataInicio = DateTime.Today.AddDays(-10);
        // An end date of yesterday makes the table not current, so it drops out of ListarVigentes
        // and ObterPrecoProduto returns null.
        edicao.DataFim = DateTime.Today.AddDays(-1);
        edicao.AlteradoPor = "teste";
        Assert.True(await Tabelas.Atualizar(edicao));
        Assert.Equal(9m, Assert.Single(await Tabelas.ListarItensPorTabela(tabela.Id)).PrecoVenda);
        Assert.Contains(await Tabelas.ListarPorEmpresa(erp.Empresa.Id), t => t.Id == tabela.Id && !t.IsVigente);
        Assert.DoesNotContain(await Tabelas.ListarVigentes(erp.Empresa.Id), t => t.Id == tabela.Id);
        Assert.Null(await Tabelas.ObterPrecoProduto(codigo, p.Id, erp.Empresa.Id));
        // An end 20 days back falls before the start 10 days back, which Validar rejects; this is
        // checked in memory only and never saved.
        edicao.DataFim = DateTime.Today.AddDays(-20);
        Assert.False(edicao.Validar().isValid);

        Assert.True(await Tabelas.Excluir(tabela.Id));
        Assert.Null(await Tabelas.BuscarPorId(tabela.Id));
    }
}
