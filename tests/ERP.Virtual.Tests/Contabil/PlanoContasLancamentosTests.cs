/*
 * Exercises the chart-of-accounts, journal-entry and cost-centre repositories directly against the
 * fixture's database. Each test uses a fresh company id, so numbering starts at 1 and list
 * assertions see only that test's rows. Each record is walked through create, edit, and inactivate
 * or cancel, with lookups and lists checked after each step.
 */
using ERP.Virtual.Models.Contabil;
using ERP.Virtual.Repositories.Contabil;
using Xunit;
using static ERP.Virtual.Tests.Contabil.ContabilDados;

namespace ERP.Virtual.Tests.Contabil;

[Collection("ERP")]
public class PlanoContasLancamentosTests(ErpFixture erp)
{
    [Fact]
    public async Task PlanoConta_CriarEditarInativar_ListasRefletemCadaPasso()
    {
        var repo = erp.Obter<IPlanoContaRepository>();
        var empresa = Guid.NewGuid();
        var ativo = await Conta(erp, empresa, "1", "ATIVO", "DEVEDORA", analitica: false);
        var caixa = await Conta(erp, empresa, "1.1", "ATIVO", "DEVEDORA", pai: ativo);

        Assert.True(await repo.CodigoExiste(empresa, "1.1"));
        // With excluirId, the account's own row is left out of the check, so keeping its code on
        // edit is not a duplicate. The same code under another company does not count either.
        Assert.False(await repo.CodigoExiste(empresa, "1.1", excluirId: caixa.Id));
        Assert.False(await repo.CodigoExiste(Guid.NewGuid(), "1.1"));

        // Both code and description are changed. The reread expects the description uppercased,
        // the parent kept, and Nivel 2 for "1.01", which still has one dot.
        caixa.Codigo = "1.01";
        caixa.Descricao = "caixa geral";
        Assert.True(await repo.Atualizar(caixa));
        var lida = await repo.BuscarPorCodigo(empresa, "1.01");
        Assert.Equal(("CAIXA GERAL", ativo.Id, 2), (lida!.Descricao, lida.ContaPaiId!.Value, lida.Nivel));
        Assert.Equal(["1.01"], (await repo.ListarAnaliticas(empresa)).Select(c => c.Codigo));

        // After inactivation the account leaves ListarAnaliticas but stays in ListarTodas with
        // Ativo false. Synthetic account 1 is never among the analytic ones.
        Assert.True(await repo.Inativar(caixa.Id));
        Assert.Empty(await repo.ListarAnaliticas(empresa));
        Assert.Equal([("1", true), ("1.01", false)], (await repo.ListarTodas(empresa)).Select(c => (c.Codigo, c.Ativo)));
    }

    [Fact]
    public async Task Lancamento_Balanceado_GravaComPartidasNumeroSeguinteECancela()
    {
        var repo = erp.Obter<ILancamentoContabilRepository>();
        var empresa = Guid.NewGuid();
        var caixa = await Conta(erp, empresa, "1.1", "ATIVO", "DEVEDORA");
        var receita = await Conta(erp, empresa, "3.1", "RECEITA", "CREDORA");
        var juros = await Conta(erp, empresa, "3.2", "RECEITA", "CREDORA");
        // The cost centre is inserted first so its Id exists when it is attached to a split.
        var centro = new CentroCusto { EmpresaId = empresa, Codigo = "CC1", Descricao = "Loja" };
        await erp.Obter<ICentroCustoRepository>().Inserir(centro);

        var primeiro = await Lancar(erp, empresa, new DateTime(2026, 3, 5), "Venda", (caixa, "D", 100m), (receita, "C", 100m));
        // Built by hand to put a cost centre on one split and leave DataLancamento unset. Debit
        // 110.10 equals credits 100 + 10.10, so the entry balances.
        var lanc = new LancamentoContabil
        {
            EmpresaId = empresa, Numero = await repo.ObterProximoNumero(empresa), Historico = "Recebimento com juros",
            DataCompetencia = new DateTime(2026, 3, 31),
            Partidas =
            {
                new LancamentoPartida { ContaId = caixa.Id, Tipo = "D", Valor = 110.10m, CentroCustoId = centro.Id },
                new LancamentoPartida { ContaId = receita.Id, Tipo = "C", Valor = 100m },
                new LancamentoPartida { ContaId = juros.Id, Tipo = "C", Valor = 10.10m },
            },
        };
        await repo.Inserir(lanc);

        // The helper entry takes number 1 and the hand-built one takes 2.
        Assert.Equal((1, 2), (primeiro.Numero, lanc.Numero));
        var lido = await repo.BuscarPorId(lanc.Id);
        // ValorTotal is expected to equal the debit side, 110.10. The splits come back with Ordem
        // 0, 1, 2 in insertion order.
        Assert.Equal(("ativo", 110.10m), (lido!.Status, lido.ValorTotal));
        Assert.Equal([(caixa.Id, "D", 110.10m, 0), (receita.Id, "C", 100m, 1), (juros.Id, "C", 10.10m, 2)],
            lido.Partidas.Select(p => (p.ContaId, p.Tipo, p.Valor, p.Ordem)));
        Assert.Equal(centro.Id, lido.Partidas[0].CentroCustoId);
        // The list is expected newest number first, with each entry's splits loaded: entry 2 has 3
        // splits and entry 1 has 2. The April window returns nothing.
        Assert.Equal([(2, 3), (1, 2)], (await repo.Listar(empresa, new DateTime(2026, 3, 1), new DateTime(2026, 3, 31))).Select(l => (l.Numero, l.Partidas.Count)));
        Assert.Empty(await repo.Listar(empresa, new DateTime(2026, 4, 1), new DateTime(2026, 4, 30)));

        Assert.True(await repo.Cancelar(primeiro.Id));
        Assert.Equal("cancelado", (await repo.BuscarPorId(primeiro.Id))!.Status);
        // A cancelled entry keeps its number, so the next one is still 3. Cancelling an id that
        // does not exist returns false.
        Assert.Equal(3, await repo.ObterProximoNumero(empresa));
        Assert.False(await repo.Cancelar(Guid.NewGuid()));
    }

    [Fact]
    public async Task Lancamento_DesbalanceadoOuZerado_RecusadoSemGravarNada()
    {
        var repo = erp.Obter<ILancamentoContabilRepository>();
        var empresa = Guid.NewGuid();
        var caixa = await Conta(erp, empresa, "1.1", "ATIVO", "DEVEDORA");
        var receita = await Conta(erp, empresa, "3.1", "RECEITA", "CREDORA");

        // 100 against 99.99 is off by one cent and is refused, and an entry with no splits is
        // refused too. Neither is stored or consumes a number, so the next is still 1.
        var erro = await Assert.ThrowsAsync<InvalidOperationException>(() =>
            Lancar(erp, empresa, DateTime.Today, "Desbalanceado", (caixa, "D", 100m), (receita, "C", 99.99m)));
        Assert.Contains("não balanceado", erro.Message);
        await Assert.ThrowsAsync<InvalidOperationException>(() => Lancar(erp, empresa, DateTime.Today, "Vazio"));

        Assert.Empty(await repo.Listar(empresa, DateTime.Today.AddYears(-1), DateTime.Today.AddYears(1)));
        Assert.Equal(1, await repo.ObterProximoNumero(empresa));
    }

    [Fact]
    public async Task CentroCusto_CriarEditarInativar_ListaAtivosExcluiInativado()
    {
        var repo = erp.Obter<ICentroCustoRepository>();
        var empresa = Guid.NewGuid();
        // Only ADM sets CriadoPor. CriadoEm is expected to be filled on insert even though the
        // test never sets it.
        var adm = new CentroCusto { EmpresaId = empresa, Codigo = "ADM", Descricao = "Administrativo", CriadoPor = "teste" };
        var loja = new CentroCusto { EmpresaId = empresa, Codigo = "LOJA", Descricao = "Loja" };
        await repo.Inserir(adm);
        await repo.Inserir(loja);

        loja.Descricao = "Loja Centro";
        await repo.Atualizar(loja);
        await repo.Inativar(adm.Id);

        // The inactivated ADM stays listed with Ativo false. apenasAtivos drops it, and
        // CodigoDescricao joins code and description with " - ".
        Assert.Equal([("ADM", false), ("LOJA", true)], (await repo.Listar(empresa)).Select(c => (c.Codigo, c.Ativo)));
        var ativos = await repo.Listar(empresa, apenasAtivos: true);
        Assert.Equal("LOJA - Loja Centro", Assert.Single(ativos).CodigoDescricao);
        Assert.NotNull(ativos[0].CriadoEm);
    }
}
