/*
 * Tests the product group and subgroup repository against the shared ERP fixture. The two helpers
 * ask the repository for the next free code, format it to three digits, insert the record and
 * return it. Each test then drives updates, status changes, code-uniqueness checks and deletion
 * through that same repository and reads the rows back. Descriptions come from Unico, so records
 * created by other tests in the shared collection do not collide, and every record belongs to the
 * fixture's company.
 */
using ERP.Virtual.Models.Cadastros;
using ERP.Virtual.Repositories.Cadastros;
using Xunit;
using static ERP.Virtual.Tests.Apoio;
using static ERP.Virtual.Tests.Cadastros.CadastrosDados;

namespace ERP.Virtual.Tests.Cadastros;

[Collection("ERP")]
public class GrupoProdutoTests(ErpFixture erp)
{
    /// <summary>
    /// Resolved from the fixture's services for each test, since xUnit builds a new class instance
    /// per test.
    /// </summary>
    private readonly IGrupoProdutoRepository _grupos = erp.Obter<IGrupoProdutoRepository>();

    /// <summary>Como GrupoProdutoViewModel inclui: código sugerido com três dígitos, Id dado ao salvar.</summary>
    private async Task<GrupoProduto> NovoGrupo()
    {
        // The next code is awaited inside the initializer and padded by "D3": for example, 7
        // becomes "007", while 1234 stays "1234".
        var grupo = new GrupoProduto
        {
            Id = Guid.NewGuid(), EmpresaId = erp.Empresa.Id, Codigo = (await _grupos.ObterProximoCodigoGrupo()).ToString("D3"),
            Descricao = Unico("Grupo"), Status = "ativo", IsAtivo = true, CreatedAt = DateTime.Now, CriadoPor = "Sistema",
        };
        // The insert completes before the group is returned, so callers can attach subgroups or
        // products to grupo.Id right away.
        await _grupos.InserirGrupo(grupo);
        return grupo;
    }

    private async Task<SubgrupoProduto> NovoSubgrupo(GrupoProduto grupo, string? codigo = null)
    {
        // With no codigo given, the next code within this group is used, so a fresh group's first
        // subgroup gets "001". An explicit code lets a test pin it, as "010" below.
        var sub = new SubgrupoProduto
        {
            Id = Guid.NewGuid(), EmpresaId = erp.Empresa.Id, GrupoId = grupo.Id, Status = "ativo", IsAtivo = true,
            Codigo = codigo ?? (await _grupos.ObterProximoCodigoSubgrupo(grupo.Id)).ToString("D3"), Descricao = Unico("Subgrupo"),
        };
        await _grupos.InserirSubgrupo(sub);
        return sub;
    }

    [Fact]
    public async Task GrupoESubgrupo_IncluirAlterarEStatus_ListaOGravado()
    {
        var grupo = await NovoGrupo();
        var sub = await NovoSubgrupo(grupo);
        grupo.DescricaoReduzida = "ELETR";
        await _grupos.AtualizarGrupo(grupo);
        sub.Descricao = "Cabos";
        await _grupos.AtualizarSubgrupo(sub);
        await _grupos.AlterarStatusSubgrupo(sub.Id, "inativo");

        // Reads the group back by its code rather than its Id, which checks that the code was
        // stored as formatted.
        var lido = (await _grupos.ObterGrupoPorCodigo(grupo.Codigo))!;
        Assert.Equal((grupo.Id, "ELETR"), (lido.Id, lido.DescricaoReduzida));
        var subLido = Assert.Single(await _grupos.ListarSubgruposPorGrupo(grupo.Id));
        // The subgroup description saved as "Cabos" is expected back as "CABOS". The status change
        // to "inativo" is also expected to clear IsAtivo.
        Assert.Equal(("001", "CABOS", "inativo", false), (subLido.Codigo, subLido.Descricao, subLido.Status, subLido.IsAtivo));
        // With only "001" in the group, the next subgroup code must be 2, even though that
        // subgroup is now inactive.
        Assert.Equal(2, await _grupos.ObterProximoCodigoSubgrupo(grupo.Id));
        await _grupos.AlterarStatusGrupo(grupo.Id, "inativo");
        Assert.False((await _grupos.ObterGrupoPorId(grupo.Id))!.IsAtivo);
    }

    [Fact]
    public async Task Codigos_UnicosNoGrupoENoSubgrupoDoMesmoGrupo()
    {
        var (grupo, outro) = (await NovoGrupo(), await NovoGrupo());
        await NovoSubgrupo(grupo, "010");

        Assert.True(await _grupos.CodigoGrupoExiste(grupo.Codigo));
        // Passing the group's own Id excludes it from the check, so saving a group with its
        // unchanged code is not a conflict.
        Assert.False(await _grupos.CodigoGrupoExiste(grupo.Codigo, grupo.Id));
        Assert.True(await _grupos.CodigoSubgrupoExiste("010", grupo.Id));
        // Subgroup codes are unique per group only: "010" exists under grupo but is free under
        // outro.
        Assert.False(await _grupos.CodigoSubgrupoExiste("010", outro.Id));
    }

    [Fact]
    public async Task Excluir_SoGrupoESubgrupoVazios()
    {
        // Three groups cover the cases: one whose subgroup has a product, one with a product
        // linked directly, and one with nothing.
        var (comSub, comProduto, vazio) = (await NovoGrupo(), await NovoGrupo(), await NovoGrupo());
        var subComProduto = await NovoSubgrupo(comSub);
        var produtos = erp.Obter<IProdutoRepository>();
        var produto = Produto(erp, await produtos.ObterProximoCodigo());
        produto.GrupoId = comProduto.Id;
        await produtos.Inserir(produto);
        var produtoDoSub = Produto(erp, await produtos.ObterProximoCodigo());
        produtoDoSub.SubgrupoId = subComProduto.Id;
        await produtos.Inserir(produtoDoSub);

        // No product gets comSub.Id as GrupoId here, yet GrupoPossuiProdutos must report true,
        // through the product attached to its subgroup.
        Assert.Equal((true, true), (await _grupos.GrupoPossuiSubgrupos(comSub.Id), await _grupos.GrupoPossuiProdutos(comSub.Id)));
        Assert.True(await _grupos.SubgrupoPossuiProdutos(subComProduto.Id));
        Assert.Equal((false, true), (await _grupos.GrupoPossuiSubgrupos(comProduto.Id), await _grupos.GrupoPossuiProdutos(comProduto.Id)));
        Assert.Equal((false, false), (await _grupos.GrupoPossuiSubgrupos(vazio.Id), await _grupos.GrupoPossuiProdutos(vazio.Id)));

        // The empty group's subgroup is deleted before the group, so ExcluirGrupo runs on a group
        // with no subgroups.
        var subVazio = await NovoSubgrupo(vazio);
        Assert.False(await _grupos.SubgrupoPossuiProdutos(subVazio.Id));
        await _grupos.ExcluirSubgrupo(subVazio.Id);
        await _grupos.ExcluirGrupo(vazio.Id);
        Assert.Null(await _grupos.ObterSubgrupoPorId(subVazio.Id));
        Assert.Null(await _grupos.ObterGrupoPorId(vazio.Id));
    }
}
