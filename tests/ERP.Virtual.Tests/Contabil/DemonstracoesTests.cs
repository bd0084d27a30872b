/*
 * Checks the balances and movements behind the trial balance, income statement, balance sheet and
 * ledger, and the PDF and Excel exports built from them. Each test creates a chart of accounts for
 * a fresh company id and posts entries inside and outside March 2026. It then asks the accounting
 * service for that period and asserts on the rows. A report object is filled column by column and
 * exported; the PDF text is matched with regular expressions and the workbook is read back with
 * ClosedXML.
 */
using ClosedXML.Excel;
using ERP.Virtual.Models.Relatorios;
using ERP.Virtual.Repositories.Contabil;
using ERP.Virtual.Services.Contabil;
using ERP.Virtual.Services.Relatorios.Exportadores;
using Xunit;
using static ERP.Virtual.Tests.Apoio;
using static ERP.Virtual.Tests.Contabil.ContabilDados;

namespace ERP.Virtual.Tests.Contabil;

/// <summary>
/// Balancete, DRE, Balanço e Razão são montados nos view models (WPF) a partir do ContabilService e
/// exportados pelo RelatorioPdfExporter / RelatorioExcelExporter: aqui os saldos e movimentos que eles
/// leem e as exportações com as colunas que eles montam.
/// </summary>
[Collection("ERP")]
public class DemonstracoesTests(ErpFixture erp)
{
    /// <summary>
    /// The reporting window is March 2026, inclusive at both ends: the entry on 31 March counts,
    /// while those dated 28 February and 1 April fall outside.
    /// </summary>
    private static readonly DateTime Ini = new(2026, 3, 1), Fim = new(2026, 3, 31);

    [Fact]
    public async Task Saldos_DoPeriodo_PorNaturezaConsolidadosESemCanceladosFechamBalanceteDreEBalanco()
    {
        // A new company id per test keeps rows written by other tests in the shared ERP collection
        // out of the sums and out of the numbering.
        var empresa = Guid.NewGuid();
        var ativo = await Conta(erp, empresa, "1", "ATIVO", "DEVEDORA", analitica: false);
        var caixa = await Conta(erp, empresa, "1.1", "ATIVO", "DEVEDORA", pai: ativo);
        var fornecedores = await Conta(erp, empresa, "2.1", "PASSIVO", "CREDORA");
        var receita = await Conta(erp, empresa, "3.1", "RECEITA", "CREDORA");
        var cmv = await Conta(erp, empresa, "4.1", "DESPESA", "DEVEDORA");
        var despesa = await Conta(erp, empresa, "5.1", "DESPESA", "DEVEDORA");
        await Lancar(erp, empresa, new(2026, 3, 5), "Venda", (caixa, "D", 1000m), (receita, "C", 1000m));
        await Lancar(erp, empresa, new(2026, 3, 6), "Custo", (cmv, "D", 600m), (fornecedores, "C", 600m));
        await Lancar(erp, empresa, new(2026, 3, 31), "Aluguel", (despesa, "D", 250m), (caixa, "C", 250m));
        // The 999 entry is inserted and then cancelled, so it must not show in any total. The
        // April entry right after it is out of period.
        var cancelado = await Lancar(erp, empresa, new(2026, 3, 7), "Errado", (caixa, "D", 999m), (receita, "C", 999m));
        await erp.Obter<ILancamentoContabilRepository>().Cancelar(cancelado.Id);
        await Lancar(erp, empresa, new(2026, 4, 1), "Abril", (caixa, "D", 50m), (receita, "C", 50m));

        // Saldos are requested for March only, so the February and April movements are expected to
        // be absent from every total.
        var saldos = await erp.Obter<IContabilService>().CalcularSaldosAsync(empresa, Ini, Fim);

        // Expected rows traced: debit-nature caixa 1.1 has debit 1000 and credit 250, giving a
        // final balance of 750. The synthetic parent 1 repeats its only child's figures.
        // Credit-nature 2.1 and 3.1 show positive balances from credits alone.
        Assert.Equal(
            [("1", 1000m, 250m, 750m), ("1.1", 1000m, 250m, 750m), ("2.1", 0m, 600m, 600m),
             ("3.1", 0m, 1000m, 1000m), ("4.1", 600m, 0m, 600m), ("5.1", 250m, 0m, 250m)],
            saldos.Select(s => (s.Codigo, s.TotalDebito, s.TotalCredito, s.SaldoFinal)));
        // Balancete: débitos = créditos nas analíticas.
        var analiticas = saldos.Where(s => s.Analitica).ToList();
        // Analytic debits 1000 + 600 + 250 = 1850 equal credits 1000 + 600 + 250. Synthetic
        // account 1 is filtered out, since including it would count the caixa movement twice.
        Assert.Equal(1850m, analiticas.Sum(s => s.TotalDebito));
        Assert.Equal(1850m, analiticas.Sum(s => s.TotalCredito));
        // DRE: receitas 1000 − custos (4.) 600 − despesas (5.) 250 = 150; Balanço: ativo 750 = passivo 600 + 150.
        decimal Saldo(string codigo) => saldos.Single(s => s.Codigo == codigo).SaldoFinal;
        Assert.Equal(150m, Saldo("3.1") - Saldo("4.1") - Saldo("5.1"));
        Assert.Equal(Saldo("1.1"), Saldo("2.1") + 150m);

        // Each row dictionary is keyed by the column keys declared here. The totalizer is a
        // label/value pair that the Excel check below finds as the last used row.
        var balancete = new ResultadoRelatorio { Titulo = "Balancete de Verificação", Subtitulo = "Período: 01/03/2026 a 31/03/2026" };
        balancete.Colunas.AddRange([new("codigo", "Código", TipoColuna.Texto, 90), new("descricao", "Descrição"),
            new("debito", "Débito (R$)", TipoColuna.Moeda, 110), new("credito", "Crédito (R$)", TipoColuna.Moeda, 110),
            new("saldo", "Saldo (R$)", TipoColuna.Moeda, 110)]);
        foreach (var s in saldos)
            balancete.Linhas.Add(new() { ["codigo"] = s.Codigo, ["descricao"] = s.Descricao, ["debito"] = s.TotalDebito,
                ["credito"] = s.TotalCredito, ["saldo"] = s.SaldoFinal });
        balancete.Totalizadores.Add(new("✓ Balanceado", "Sim"));

        // The pattern expects the description uppercased and money as R$ with dot thousands and
        // comma decimals, so 1000 prints as R$ 1.000,00.
        var pdf = TextoPdf(RelatorioPdfExporter.Exportar(balancete));
        Assert.Contains("Balancete de Verificação", pdf);
        Assert.Matches(@"1\.1\s+CONTA 1\.1\s+R\$ 1\.000,00\s+R\$ 250,00\s+R\$ 750,00", pdf);
        Assert.Matches(@"Balanceado\s+Sim", pdf);
        // The title sits in A1. The 1.1 row is located by its first cell, and its money cells are
        // read back as numbers, not formatted text.
        using var wb = new XLWorkbook(RelatorioExcelExporter.Exportar(balancete));
        var ws = wb.Worksheet(1);
        Assert.Equal("Balancete de Verificação", ws.Cell(1, 1).GetString());
        var linha = ws.RowsUsed().Single(l => l.Cell(1).GetString() == "1.1");
        Assert.Equal(("CONTA 1.1", 1000d, 250d, 750d), (linha.Cell(2).GetString(), linha.Cell(3).GetDouble(), linha.Cell(4).GetDouble(), linha.Cell(5).GetDouble()));
        Assert.Equal(("✓ Balanceado", "Sim"), (ws.LastRowUsed()!.Cell(1).GetString(), ws.LastRowUsed()!.Cell(2).GetString()));
    }

    [Fact]
    public async Task Razao_DaConta_SaldoAcumuladoPelaNaturezaContrapartidaEExportacao()
    {
        var empresa = Guid.NewGuid();
        var caixa = await Conta(erp, empresa, "1.1", "ATIVO", "DEVEDORA");
        var receita = await Conta(erp, empresa, "3.1", "RECEITA", "CREDORA");
        var juros = await Conta(erp, empresa, "3.2", "RECEITA", "CREDORA");
        var despesa = await Conta(erp, empresa, "5.1", "DESPESA", "DEVEDORA");
        await Lancar(erp, empresa, new(2026, 3, 5), "Venda", (caixa, "D", 1000m), (receita, "C", 1000m));
        // This is a three-split entry: a caixa debit of 110 against two credit accounts. Because
        // there is no single counterpart, the ledger is expected to show "Diversos".
        await Lancar(erp, empresa, new(2026, 3, 10), "Recebimento com juros", (caixa, "D", 110m), (receita, "C", 100m), (juros, "C", 10m));
        await Lancar(erp, empresa, new(2026, 3, 20), "Aluguel", (despesa, "D", 250m), (caixa, "C", 250m));
        // This entry is dated before Ini. The expected running balance still starts at 1000, so
        // this earlier movement is not carried in as an opening balance.
        await Lancar(erp, empresa, new(2026, 2, 28), "Fevereiro", (caixa, "D", 70m), (receita, "C", 70m));
        var servico = erp.Obter<IContabilService>();

        var razao = await servico.ListarMovimentosContaAsync(empresa, caixa.Id, Ini, Fim);
        var credora = await servico.ListarMovimentosContaAsync(empresa, receita.Id, Ini, Fim);

        // Running balance for debit-nature caixa: +1000 gives 1000, +110 gives 1110, −250 gives
        // 860. For credit-nature receita, credits add: 1000, then +100 gives 1100.
        Assert.Equal(
            [(1, 1000m, 0m, "CONTA 3.1", 1000m), (2, 110m, 0m, "Diversos", 1110m), (3, 0m, 250m, "CONTA 5.1", 860m)],
            razao.Select(m => (m.LancamentoNumero, m.Debito, m.Credito, m.ContaContrapartida, m.SaldoAcumulado)));
        Assert.Equal([1000m, 1100m], credora.Select(m => m.SaldoAcumulado));

        var r = new ResultadoRelatorio { Titulo = "Razão Analítico — 1.1 - CONTA 1.1", Subtitulo = "Período: 01/03/2026 a 31/03/2026" };
        r.Colunas.AddRange([new("data", "Data", TipoColuna.Data, 80), new("numero", "Nº Lanç.", TipoColuna.Inteiro, 60),
            new("historico", "Histórico"), new("contra", "Contrapartida"), new("debito", "Débito (R$)", TipoColuna.Moeda, 100),
            new("credito", "Crédito (R$)", TipoColuna.Moeda, 100), new("saldo", "Saldo (R$)", TipoColuna.Moeda, 100)]);
        // A zero debit or credit is stored as null, so the cell is empty, and the number is
        // widened to long for the Inteiro column. For Aluguel the Excel debit cell, column 5,
        // therefore reads "".
        foreach (var m in razao)
            r.Linhas.Add(new() { ["data"] = m.Data, ["numero"] = (long)m.LancamentoNumero, ["historico"] = m.Historico,
                ["contra"] = m.ContaContrapartida, ["debito"] = m.Debito > 0 ? m.Debito : null,
                ["credito"] = m.Credito > 0 ? m.Credito : null, ["saldo"] = m.SaldoAcumulado });

        var pdf = TextoPdf(RelatorioPdfExporter.Exportar(r));
        // The empty debit cell leaves nothing in the PDF text between the counterpart and the
        // 250,00 credit.
        Assert.Matches(@"20/03/2026\s+3\s+Aluguel\s+CONTA 5\.1\s+R\$ 250,00\s+R\$ 860,00", pdf);
        using var wb = new XLWorkbook(RelatorioExcelExporter.Exportar(r));
        var linha = wb.Worksheet(1).RowsUsed().Single(l => l.Cell(3).GetString() == "Aluguel");
        Assert.Equal((new DateTime(2026, 3, 20), 3d, "", 250d, 860d),
            (linha.Cell(1).GetDateTime(), linha.Cell(2).GetDouble(), linha.Cell(5).GetString(), linha.Cell(6).GetDouble(), linha.Cell(7).GetDouble()));
    }
}
