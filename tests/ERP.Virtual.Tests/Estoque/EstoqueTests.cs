using ERP.Virtual.Models.Estoque;
using ERP.Virtual.Repositories.Cadastros;
using ERP.Virtual.Repositories.Estoque;
using Xunit;

namespace ERP.Virtual.Tests.Estoque;

[Collection("ERP")]
public class EstoqueTests(ErpFixture erp)
{
    private IEstoqueRepository Repo => erp.Obter<IEstoqueRepository>();

    [Fact]
    public async Task Movimentos_EntradaSaidaTransferencia_SaldosCustoMedioEFiltros()
    {
        var p = await Cenario.Produto(erp);
        var a = await Cenario.Armazem(erp);
        var b = await Cenario.Armazem(erp);

        await Cenario.Movimentar(erp, "E", p.Id, a.Id, 10, 10m);
        await Cenario.Movimentar(erp, "E", p.Id, a.Id, 10, 20m);
        await Cenario.Movimentar(erp, "S", p.Id, a.Id, 5, 0m);
        await Cenario.Movimentar(erp, "T", p.Id, a.Id, 5, 15m, b.Id);

        // O que a tela recusa antes de gravar: transferência para o próprio armazém, quantidade zero.
        Assert.False(new EstoqueMovimento { ProdutoId = p.Id, ArmazemId = a.Id, ArmazemDestinoId = a.Id, Tipo = "T", Quantidade = 1 }.IsValid());
        Assert.False(new EstoqueMovimento { ProdutoId = p.Id, ArmazemId = a.Id, Tipo = "S", Quantidade = 0 }.IsValid());

        var saldoA = (await Cenario.Saldo(erp, p.Id, a.Id))!;
        var saldoB = (await Cenario.Saldo(erp, p.Id, b.Id))!;
        Assert.Equal((10m, 15m, 10m, 150m), (saldoA.Quantidade, saldoA.CustoMedio, saldoA.Disponivel, saldoA.CustoTotal));
        Assert.Equal((5m, 15m), (saldoB.Quantidade, saldoB.CustoMedio));
        Assert.Equal(15m, (await erp.Obter<IProdutoRepository>().ObterPorId(p.Id))!.EstoqueAtual);

        // Saldos: por armazém e por texto do produto.
        var saldos = await Repo.ListarSaldos(erp.Empresa.Id, b.Id, p.Nome.ToLower());
        var s = Assert.Single(saldos);
        Assert.Equal((p.Codigo, p.Nome, b.Descricao, 5m), (s.ProdutoCodigo, s.ProdutoDescricao, s.ArmazemDescricao, s.Quantidade));
        Assert.Equal(2, (await Repo.ListarSaldosPorProduto(erp.Empresa.Id, p.Id)).Count());
        // Resumos da tela (engolem erros e dão 0): valor do estoque da empresa inclui os 225 deste produto.
        Assert.True(await Repo.ObterValorTotalEstoque(erp.Empresa.Id) >= 225m);

        // Movimentos: a transferência aparece no destino; filtros de tipo e período.
        var movs = (await Repo.ListarMovimentos(erp.Empresa.Id, p.Id, b.Id)).ToList();
        var t = Assert.Single(movs);
        Assert.Equal(("T", a.Descricao, b.Descricao, 75m), (t.Tipo, t.ArmazemDescricao, t.ArmazemDestinoDescricao, t.CustoTotal));
        Assert.Equal(2, (await Repo.ListarMovimentos(erp.Empresa.Id, p.Id, tipo: "E")).Count());
        Assert.Empty(await Repo.ListarMovimentos(erp.Empresa.Id, p.Id, dataInicio: DateTime.Today.AddDays(1)));
        Assert.Equal(4, (await Repo.ListarMovimentos(erp.Empresa.Id, p.Id, dataInicio: DateTime.Today, dataFim: DateTime.Today.AddDays(1))).Count());

        // Custo médio (AVCO) do produto, com filtro, e custo padrão editado.
        var custos = erp.Obter<IProdutoCustoRepository>();
        await custos.AtualizarCustoPadrao(erp.Empresa.Id, p.Id, 12.5m);
        var c = Assert.Single(await custos.ListarPorEmpresa(erp.Empresa.Id, p.Codigo.ToString()), x => x.ProdutoId == p.Id);
        Assert.Equal((15m, 12.5m, p.Nome), (c.CustoMedio, c.CustoPadrao, c.ProdutoNome));
    }
}
