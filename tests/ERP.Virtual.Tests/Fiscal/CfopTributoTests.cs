/*
 * Tests the CFOP tax-rule repository against the database: insert, update and delete, the default
 * flag, elo lookups, and the default catalogue a new company receives. Each test works under its
 * own empresaId or a new branch. NovaRegraAsync inserts an active outbound rule; when no code is
 * given, it uses the repository's next code formatted to three digits.
 */
using ERP.Virtual.Models.Fiscal;
using ERP.Virtual.Repositories.Fiscal;
using Xunit;
using static ERP.Virtual.Tests.Fiscal.FiscalDados;

namespace ERP.Virtual.Tests.Fiscal;

/// <summary>TES / regras tributárias (CfopTributoViewModel) e o catálogo padrão de uma empresa nova.</summary>
[Collection("ERP")]
public class CfopTributoTests(ErpFixture erp)
{
    private ICfopTributoRepository Repo => erp.Obter<ICfopTributoRepository>();

    [Fact]
    public async Task Regra_IncluirAlterarEExcluir_ListaSegueCadaPassoEmOrdemNumerica()
    {
        var empresaId = Guid.NewGuid();
        var elo = await NovaRegraAsync(empresaId, "ELO1", "5102");
        var segunda = await NovaRegraAsync(empresaId, null, "5405");
        var decima = await NovaRegraAsync(empresaId, null, "6102", codigo: "010");

        segunda.Descricao = "Venda com ST alterada";
        segunda.AliquotaIcms = 12m;
        segunda.AlteradoPor = "teste";
        await Repo.Atualizar(segunda);
        await Repo.Excluir(elo.Id);

        // After the first rule is deleted, the list holds 002 and the explicit 010 in numeric
        // order. The expected next code is 11, one past the highest code 010, not a count of the
        // two remaining rows.
        var lista = (await Repo.ListarPorEmpresa(empresaId)).ToList();
        Assert.Equal(new[] { "002", "010" }, lista.Select(c => c.Codigo));
        Assert.Equal(("Venda com ST alterada", 12m), (lista[0].Descricao, lista[0].AliquotaIcms));
        Assert.Equal(11, await Repo.ObterProximoCodigo(empresaId));
        Assert.Null(await Repo.ObterPorId(elo.Id));
        Assert.Equal(decima.Id, lista[1].Id);
    }

    [Fact]
    public async Task MarcarPadrao_RegraDaLinha_ComutaOMarcadorGravado()
    {
        var regra = await NovaRegraAsync(Guid.NewGuid(), null, "5102");

        // The stored flag must start false, since the first flip is expected to read back true.
        regra.Padrao = !regra.Padrao;
        await Repo.Atualizar(regra);
        Assert.True((await Repo.ObterPorId(regra.Id))!.Padrao);

        regra.Padrao = !regra.Padrao;
        await Repo.Atualizar(regra);
        Assert.False((await Repo.ObterPorId(regra.Id))!.Padrao);
    }

    [Fact]
    public async Task Elo_EmUsoOuInativo_ConflitoIgnoraCaixaEAPropriaRegra_BuscaSoAtivos()
    {
        var empresaId = Guid.NewGuid();
        var regra = await NovaRegraAsync(empresaId, "Elo-Venda", "5102");

        // Elo checks ignore case, a rule's own Id is excluded from the conflict check, and a
        // different company's id finds no conflict.
        Assert.True(await Repo.EloEmUso(empresaId, "ELO-VENDA"));
        Assert.False(await Repo.EloEmUso(empresaId, "elo-venda", regra.Id));
        Assert.False(await Repo.EloEmUso(Guid.NewGuid(), "ELO-VENDA"));
        Assert.Equal(regra.Id, (await Repo.ObterPorElo(empresaId, "elo-venda"))!.Id);

        // After deactivation the rule is hidden from ObterPorElo and ListarAtivos, but EloEmUso
        // still counts it.
        regra.IsAtivo = false;
        await Repo.Atualizar(regra);
        Assert.Null(await Repo.ObterPorElo(empresaId, "ELO-VENDA"));
        Assert.True(await Repo.EloEmUso(empresaId, "ELO-VENDA"));
        Assert.Empty(await Repo.ListarAtivos(empresaId));
    }

    [Fact]
    public async Task CatalogoPadrao_EmpresaNova_Recebe24RegrasUmaVezComCodigosSeguidos()
    {
        // Inclusão de empresa (EmpresaViewModel): grava a unidade e carrega o catálogo.
        var empresa = await NovaFilialAsync(erp, certificado: false);
        // This rule has code 007 and CFOP 5102, so the catalogue must skip that CFOP and keep
        // numbering after 007. The 23 new rules then take codes 008 to 030 (7 + 23 = 30).
        await NovaRegraAsync(empresa.Id, null, "5102", codigo: "007");

        var inseridas = await Repo.CarregarCatalogoPadrao(empresa.Id);

        var lista = (await Repo.ListarPorEmpresa(empresa.Id)).ToList();
        Assert.Equal(23, inseridas);
        Assert.Equal(24, lista.Count);
        Assert.Single(lista, c => c.Cfop == "5102");
        Assert.Equal("008", lista.Single(c => c.Cfop == "5101").Codigo);
        Assert.Equal("030", lista[^1].Codigo);
        Assert.Equal(14, (await Repo.ListarPorEmpresa(empresa.Id, "S")).Count());
        var compra = lista.Single(c => c.Cfop == "1102");
        Assert.Equal(("E", "90", "900", "98", true, 100m), (compra.TipoOperacao, compra.CstIcmsRevenda, compra.CsosnRevenda, compra.CstPis, compra.IsAtivo, compra.BaseIcms));
        // A second load inserts nothing, so asking for the catalogue again does not duplicate
        // rules.
        Assert.Equal(0, await Repo.CarregarCatalogoPadrao(empresa.Id));
    }

    /// <summary>
    /// The D3 format pads the next code to three digits, for example 2 becomes "002".
    /// </summary>
    private async Task<CfopTributo> NovaRegraAsync(Guid empresaId, string? elo, string cfop, string? codigo = null)
    {
        var regra = new CfopTributo
        {
            Id = Guid.NewGuid(), EmpresaId = empresaId, Elo = elo, Cfop = cfop, Descricao = "Regra " + cfop,
            Codigo = codigo ?? (await Repo.ObterProximoCodigo(empresaId)).ToString("D3"),
            TipoOperacao = "S", BaseIcms = 100m, IsAtivo = true, GeraFinanceiro = true, Finalidade = "normal", CriadoPor = "teste",
        };
        await Repo.Inserir(regra);
        return regra;
    }
}
