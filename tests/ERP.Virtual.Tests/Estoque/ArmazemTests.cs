/*
 * Exercises the warehouse repository against the shared database. One test walks a warehouse
 * through insert, edit with inactivation, and deletion, checking the lookups and the list after
 * each step. The other shows that a single stock entry makes PossuiMovimentacao report true.
 * Warehouses and products come from the Cenario helpers and belong to the fixture's company.
 */
using ERP.Virtual.Repositories.Estoque;
using Xunit;

namespace ERP.Virtual.Tests.Estoque;

[Collection("ERP")]
public class ArmazemTests(ErpFixture erp)
{
    private IArmazemRepository Repo => erp.Obter<IArmazemRepository>();

    [Fact]
    public async Task Armazem_IncluirAlterarInativarExcluir_ListaRefleteCadaPasso()
    {
        var proximo = await Repo.ObterProximoCodigo(erp.Empresa.Id);
        var a = await Cenario.Armazem(erp);
        // Other tests may take codes between the query and the insert, so only a lower bound is
        // checked.
        Assert.True(a.Codigo >= proximo);
        Assert.Equal(a.Id, (await Repo.ObterPorCodigo(erp.Empresa.Id, a.Codigo))?.Id);

        var edicao = (await Repo.ObterPorId(a.Id))!.Clonar();
        edicao.Descricao = "Depósito Fundos";
        edicao.Cidade = "Votuporanga";
        edicao.Status = "inativo";
        edicao.AlteradoPor = "teste";
        await Repo.Atualizar(edicao);

        var lido = (await Repo.ListarPorEmpresa(erp.Empresa.Id)).Single(x => x.Id == a.Id);
        Assert.Equal(("Depósito Fundos", "Votuporanga", "inativo", a.Codigo), (lido.Descricao, lido.Cidade, lido.Status, lido.Codigo));
        // Inativo não é achado pelo código.
        Assert.Null(await Repo.ObterPorCodigo(erp.Empresa.Id, a.Codigo));

        // The warehouse has no movement at this point, which is the condition checked before the
        // deletion below.
        Assert.False(await Repo.PossuiMovimentacao(a.Id));
        await Repo.Excluir(a.Id);
        Assert.Null(await Repo.ObterPorId(a.Id));
    }

    [Fact]
    public async Task Armazem_ComMovimento_PossuiMovimentacaoBloqueiaExclusao()
    {
        var a = await Cenario.Armazem(erp);
        var p = await Cenario.Produto(erp);
        await Cenario.Movimentar(erp, "E", p.Id, a.Id, 1, 2m);

        Assert.True(await Repo.PossuiMovimentacao(a.Id));
    }
}
