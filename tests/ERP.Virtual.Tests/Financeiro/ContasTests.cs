/*
 * Covers receivables and payables as the screens write them. Titles are inserted through
 * FinanceiroDados and edited through the repository's Atualizar, and cancelled with AlterarStatus.
 * They are settled with interest, fine and discount through FinanceiroDados.Baixar, and the
 * effects on bank movements, bank balances and the settlements report are checked. A last test
 * covers image attachments on a receivable. Each test uses a new random company id, so lists and
 * sums only count its own rows.
 */
using ERP.Virtual.Helpers;
using ERP.Virtual.Models.Financeiro;
using ERP.Virtual.Models.Relatorios;
using ERP.Virtual.Repositories.Financeiro;
using ERP.Virtual.Services.Financeiro;
using ERP.Virtual.Services.Relatorios;
using Xunit;

namespace ERP.Virtual.Tests;

/// <summary>Contas a receber e a pagar: o que os comandos de ContasReceberViewModel e ContasPagarViewModel gravam.</summary>
[Collection("ERP")]
public class ContasTests(ErpFixture erp)
{
    private readonly Guid _empresa = Guid.NewGuid();

    [Fact]
    public async Task ContaReceber_IncluirAlterarExcluir_ListaMostraCadaEstado()
    {
        var repo = erp.Obter<IContaReceberRepository>();
        var cr = await FinanceiroDados.NovaContaReceber(erp, _empresa, 500m);
        Assert.True(cr.Numero > 0);

        // AlterarCommand → SalvarCommand: o saldo é recalculado pela tela antes do Atualizar.
        cr.ValorOriginal = 800m; cr.ValorMulta = 20m; cr.ValorDesconto = 50m;
        // The screen recomputes the balance before saving: 800 + 20 − 50 = 770, the value read
        // back below.
        cr.Saldo = cr.ValorOriginal + cr.ValorMulta - cr.ValorDesconto;
        cr.Historico = "Alterado"; cr.AlteradoPor = "Testes";
        await repo.Atualizar(cr);
        var lista = await repo.ListarPorEmpresa(_empresa, "aberto", DateTime.Today, DateTime.Today.AddDays(30), "cliente financeiro");
        var lido = Assert.Single(lista);
        Assert.Equal((800m, 770m, "Alterado"), (lido.ValorOriginal, lido.Saldo, lido.Historico));

        // PesquisarCommand também carrega as naturezas ativas de receita.
        await erp.Obter<INaturezaFinanceiraRepository>().Inserir(new NaturezaFinanceira { Id = Guid.NewGuid(), EmpresaId = _empresa, Codigo = "1.01", Descricao = "Vendas", Tipo = "R" });
        // A new nature comes back with status ativo without one being set.
        Assert.Equal("ativo", Assert.Single(await erp.Obter<INaturezaFinanceiraRepository>().ListarPorEmpresa(_empresa)).Status);

        // ExcluirCommand e CancelarTituloCommand marcam o título cancelado, com motivo.
        await repo.AlterarStatus(cr.Id, "cancelado", "Cancelado pelo usuário", "Testes");
        // Once cancelled, the title leaves the aberto list and shows up under cancelado with its
        // reason.
        Assert.Empty(await repo.ListarPorEmpresa(_empresa, "aberto"));
        var cancelado = Assert.Single(await repo.ListarPorEmpresa(_empresa, "cancelado"));
        Assert.Equal("Cancelado pelo usuário", cancelado.MotivoCancelamento);
    }

    [Fact]
    public async Task ContaReceber_BaixaParcialComJurosMultaDescontoEDepoisTotal_GravaBaixasMovimentosESaldo()
    {
        var banco = await FinanceiroDados.NovoBanco(erp, _empresa, 1000m);
        var cr = await FinanceiroDados.NovaContaReceber(erp, _empresa, 1000m);

        // Traced: 400 is paid with interest 10, fine 5 and discount 3. The balance drops by the
        // 400 only, to 600, while the settlement total is 400 + 10 + 5 − 3 = 412.
        Assert.Equal("baixado_parcial", await FinanceiroDados.Baixar(erp, "CR", cr.Id, 1000m, 0m, banco, 400m, juros: 10m, multa: 5m, desconto: 3m));
        var parcial = (await erp.Obter<IContaReceberRepository>().ObterPorId(cr.Id))!;
        Assert.Equal((400m, 600m, "baixado_parcial"), (parcial.ValorPago, parcial.Saldo, parcial.Status));
        // Passes the 400 already paid and settles the remaining 600, which takes the title to
        // baixado.
        Assert.Equal("baixado", await FinanceiroDados.Baixar(erp, "CR", cr.Id, 1000m, 400m, banco, 600m));

        var titulo = (await erp.Obter<IContaReceberRepository>().ObterPorId(cr.Id))!;
        Assert.Equal((1000m, 0m, "baixado", DateTime.Today), (titulo.ValorPago, titulo.Saldo, titulo.Status, titulo.DataPagamento));
        var baixas = (await erp.Obter<IBaixaFinanceiraRepository>().ListarPorTitulo(cr.Id)).ToList();
        // The partial settlement totals 412 and the final one 600; Order makes the check
        // independent of list order.
        Assert.Equal(new[] { 412m, 600m }, baixas.Select(b => b.ValorTotal).Order());
        Assert.Equal(new[] { "normal", "parcial" }, baixas.Select(b => b.TipoBaixa).Order());
        var movimentos = await erp.Obter<IMovimentacaoBancariaRepository>().ListarPorBanco(banco.Id);
        Assert.All(movimentos, m => Assert.Equal(("C", "baixa_cr", cr.Id, "341 - Itaú"), (m.Tipo, m.Origem, m.ContaReceberId, m.BancoDescricao)));
        // Bank credits are 412 + 600 = 1012, so the balance goes from 1000 to 2012.
        Assert.Equal(1012m, movimentos.Sum(m => m.Valor));
        Assert.Equal(2012m, (await erp.Obter<IBancoRepository>().ObterPorId(banco.Id))!.SaldoAtual);

        // Uma baixa nova não é estornada: entra no relatório de baixas (e no recebido do mês do painel).
        var relatorio = erp.Obter<IEnumerable<IRelatorio>>().OfType<BaixasTitulosRelatorio>().Single();
        var linhas = (await relatorio.GerarAsync(new FiltroRelatorio { EmpresaId = _empresa })).Linhas;
        // Rows carry valor_total boxed as decimal; their sum matches the two settlements, 1012.
        Assert.Equal(1012m, linhas.Sum(l => (decimal)l["valor_total"]!));
    }

    [Fact]
    public async Task ContaPagar_IncluirAlterarBaixarECancelar_DebitaOBanco()
    {
        var repo = erp.Obter<IContaPagarRepository>();
        var banco = await FinanceiroDados.NovoBanco(erp, _empresa, 1000m);
        var cp = await FinanceiroDados.NovaContaPagar(erp, _empresa, 300m);
        // Interest of 15 raises the balance to 315 before payment.
        cp.ValorJuros = 15m; cp.Saldo = 315m; cp.AlteradoPor = "Testes";
        await repo.Atualizar(cp);

        // Pays 315 with a discount of 5: the title counts 315 as paid, but the debit is 315 − 5 =
        // 310, leaving the bank at 690.
        Assert.Equal("baixado", await FinanceiroDados.Baixar(erp, "CP", cp.Id, 315m, 0m, banco, 315m, desconto: 5m));
        var pago = (await repo.ObterPorId(cp.Id))!;
        Assert.Equal((315m, 0m, "baixado"), (pago.ValorPago, pago.Saldo, pago.Status));
        var mov = Assert.Single(await erp.Obter<IMovimentacaoBancariaRepository>().ListarPorBanco(banco.Id));
        Assert.Equal(("D", 310m, cp.Id), (mov.Tipo, mov.Valor, mov.ContaPagarId));
        Assert.Equal(690m, (await erp.Obter<IBancoRepository>().ObterPorId(banco.Id))!.SaldoAtual);

        var outra = await FinanceiroDados.NovaContaPagar(erp, _empresa, 99m);
        await repo.AlterarStatus(outra.Id, "cancelado", "Cancelado pelo usuário", "Testes");
        Assert.Equal(new[] { "baixado", "cancelado" }, (await repo.ListarPorEmpresa(_empresa, "todos")).Select(t => t.Status).Order());
    }

    [Fact]
    public async Task AnexoDaContaReceber_GuardaCopiaQueAbreEExclui_SoImagens()
    {
        var servico = erp.Obter<ICobrancaAnexoService>();
        var cr = await FinanceiroDados.NovaContaReceber(erp, _empresa, 50m);
        var origem = Path.Combine(Path.GetTempPath(), $"comprovante-{Guid.NewGuid():N}.png");
        // A PNG signature followed by a few bytes, so the image check accepts the file.
        await File.WriteAllBytesAsync(origem, [0x89, 0x50, 0x4E, 0x47, 1, 2, 3]);

        var anexo = await servico.InserirAsync(cr.Id, origem, "Comprovante", "Testes");
        var listado = Assert.Single(await servico.ListarAsync(cr.Id));
        Assert.Equal((anexo.Id, Path.GetFileName(origem)), (listado.Id, listado.NomeOriginal));
        // AbrirAnexoCommand abre CaminhoCompleto: a cópia guardada na pasta de arquivos.
        Assert.StartsWith(AppFolders.Raiz, listado.CaminhoCompleto);
        // The stored copy must match the source byte for byte.
        Assert.Equal(await File.ReadAllBytesAsync(origem), await File.ReadAllBytesAsync(listado.CaminhoCompleto!));

        // Removes the row and clears CaminhoCompleto on the very object passed in.
        await servico.ExcluirAsync(listado);
        Assert.Empty(await servico.ListarAsync(cr.Id));
        Assert.Null(listado.CaminhoCompleto);

        var texto = Path.ChangeExtension(origem, ".txt");
        await File.WriteAllTextAsync(texto, "não é imagem");
        // A non-image file is refused with InvalidOperationException.
        await Assert.ThrowsAsync<InvalidOperationException>(() => servico.InserirAsync(cr.Id, texto, null, "Testes"));
    }
}
