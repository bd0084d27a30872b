/*
 * Checks bank accounts and the cash-flow queries exposed by the receivables repository. Each test
 * gets a fresh random company id, because xUnit builds a new class instance per test, so codes,
 * lists and totals only see the rows that test inserted through FinanceiroDados.
 */
using ERP.Virtual.Models.Financeiro;
using ERP.Virtual.Repositories.Financeiro;
using Xunit;

namespace ERP.Virtual.Tests;

/// <summary>Bancos (BancoViewModel) e fluxo de caixa (FluxoCaixaViewModel).</summary>
[Collection("ERP")]
public class BancoEFluxoTests(ErpFixture erp)
{
    private readonly Guid _empresa = Guid.NewGuid();

    [Fact]
    public async Task Banco_IncluirAlterarInativarExcluir_CodigoSequencialENomePeloCodigo()
    {
        var repo = erp.Obter<IBancoRepository>();
        var primeiro = await FinanceiroDados.NovoBanco(erp, _empresa, 500m);

        // IncluirCommand pega o próximo código; SalvarCommand preenche o nome pelo código FEBRABAN.
        var banco = new Banco
        {
            Id = Guid.NewGuid(), EmpresaId = _empresa, Codigo = await repo.ObterProximoCodigo(_empresa),
            CodigoBanco = "001", Agencia = "0001", Conta = "99", SaldoInicial = 250m, Status = "ativo"
        };
        // Mirrors the screen's save step: the name is filled from the known-codes table only when
        // it is blank.
        if (string.IsNullOrWhiteSpace(banco.NomeBanco) && Banco.BancosConhecidos.TryGetValue(banco.CodigoBanco, out var nome))
            banco.NomeBanco = nome;
        var previsto = banco.Codigo;
        await repo.Inserir(banco);
        // Codes are sequential per company, so the second bank gets the first one's code plus 1,
        // and Inserir keeps the code assigned before it.
        Assert.Equal((primeiro.Codigo + 1, previsto), (previsto, banco.Codigo));

        banco.Agencia = "0002"; banco.Status = "inativo"; banco.AlteradoPor = "Testes";
        await repo.Atualizar(banco);
        var lista = (await repo.ListarPorEmpresa(_empresa)).ToList();
        Assert.Equal(new[] { primeiro.Codigo, banco.Codigo }, lista.Select(b => b.Codigo));
        // The current balance still equals the opening 250, since no movement touched this bank.
        Assert.Equal(("Banco do Brasil", "0002", "inativo", 250m), (lista[1].NomeBanco, lista[1].Agencia, lista[1].Status, lista[1].SaldoAtual));
        // Só bancos ativos somam no saldo do resumo.
        Assert.Equal(500m, (await erp.Obter<IContaReceberRepository>().ObterResumo(_empresa)).SaldoBancos);

        await repo.Excluir(banco.Id);
        Assert.Null(await repo.ObterPorId(banco.Id));
    }

    [Fact]
    public async Task FluxoCaixa_SaldosEmAbertoPorDia_ComResumoParaOSaldoAcumulado()
    {
        await FinanceiroDados.NovoBanco(erp, _empresa, 1000m);
        var banco = await FinanceiroDados.NovoBanco(erp, _empresa, 0m);
        var cr = await FinanceiroDados.NovaContaReceber(erp, _empresa, 500m, diasVencimento: 5);
        await FinanceiroDados.NovaContaReceber(erp, _empresa, 100m, diasVencimento: 5);
        await FinanceiroDados.NovaContaPagar(erp, _empresa, 200m, diasVencimento: 10);
        await FinanceiroDados.NovaContaPagar(erp, _empresa, 70m, diasVencimento: -3);
        var cancelada = await FinanceiroDados.NovaContaReceber(erp, _empresa, 999m, diasVencimento: 5);
        // The cancelled 999 receivable must drop out of both the flow and the summary below.
        await erp.Obter<IContaReceberRepository>().AlterarStatus(cancelada.Id, "cancelado", null!, "Testes");
        await FinanceiroDados.NovaContaReceber(erp, _empresa, 888m, diasVencimento: 120);
        await FinanceiroDados.Baixar(erp, "CR", cr.Id, 500m, 0m, banco, 150m);

        var repo = erp.Obter<IContaReceberRepository>();
        // Traced: receivables due in 5 days are 500, 100 and the cancelled 999. The cancelled one
        // is excluded and 150 of the 500 is paid, so 350 + 100 = 450 over 2 titles. The only
        // payable row is the 200 at 10 days: the 70 is overdue, before the start, and the 888
        // receivable at 120 days is past the 90-day end.
        var fluxo = (await repo.ObterFluxoCaixa(_empresa, DateTime.Today, DateTime.Today.AddDays(90))).ToList();
        Assert.Equal(new[] { ("CR", 5, 450m, 2), ("CP", 10, 200m, 1) },
            fluxo.Select(f => (f.Tipo, (f.DataPrevista - DateTime.Today).Days, f.ValorPrevisto, f.Quantidade)));

        var resumo = await repo.ObterResumo(_empresa);
        // Traced: banks 1000 + 0 + 150 received = 1150. Open receivables 350 + 100 + 888 = 1338
        // over 3 titles, with no date window. Payables 200 + 70 = 270, of which 70 is overdue in 1
        // title.
        Assert.Equal((1150m, 3, 270m, 70m, 1), (resumo.SaldoBancos, resumo.QtdTitulosReceber, resumo.TotalPagar, resumo.TotalPagarVencido, resumo.QtdTitulosPagarVencidos));
        Assert.Equal(1338m, resumo.TotalReceber);
    }
}
