/*
 * Tests the sales order workflow by calling, in order, the repositories that the view model
 * commands call. Novo builds and stores a standard two-item order, and Movimentar posts a stock
 * exit or its reversal for every item of an order. The tests cover insert, edit and delete with
 * their totals, then status changes with their stock and receivables. After that comes invoicing
 * into an NF-e in digitação status, which also shows that an order without a valid TES is refused.
 * The last test checks the text of the printed PDF. Every expected number comes from the fixed
 * quantities, prices and rates in Novo.
 */
using System.Collections.ObjectModel;
using ERP.Virtual.Models.Cadastros;
using ERP.Virtual.Models.Comercial;
using ERP.Virtual.Models.Financeiro;
using ERP.Virtual.Repositories.Comercial;
using ERP.Virtual.Repositories.Estoque;
using ERP.Virtual.Repositories.Financeiro;
using ERP.Virtual.Repositories.Fiscal;
using ERP.Virtual.Services.Reports;
using Xunit;

namespace ERP.Virtual.Tests.Comercial;

/// <summary>
/// Os comandos de status do pedido (aprovar, cancelar, reabrir, faturar, gerar financeiro) montam seus passos no
/// PedidoVendaViewModel, que só roda no WPF: aqui cada passo vai pelo repositório que o comando chama.
/// </summary>
[Collection("ERP")]
public class PedidoVendaTests(ErpFixture erp)
{
    /// <summary>
    /// Each property resolves its repository from the fixture on every access.
    /// </summary>
    private IPedidoVendaRepository Repo => erp.Obter<IPedidoVendaRepository>();
    private IContaReceberRepository Titulos => erp.Obter<IContaReceberRepository>();

    /// <summary>Pedido de 2×100 com 10% de desconto no item, IPI 5%, ICMS 18%, mais 1×30; frete 15.</summary>
    private async Task<(PedidoVenda Pedido, Produto P1, Produto P2)> Novo(string? condicao = null, Guid? tes = null)
    {
        var p1 = await Cenario.Produto(erp);
        var p2 = await Cenario.Produto(erp);
        // The number comes from ObterProximoNumero. The payment condition is the "code -
        // description" text a test passes, or null when it passes nothing.
        var pedido = new PedidoVenda
        {
            Id = Guid.NewGuid(), Numero = await Repo.ObterProximoNumero(erp.Empresa.Id), EmpresaId = erp.Empresa.Id,
            ClienteId = Guid.NewGuid(), ClienteCodigo = 31, ClienteNome = "Cliente Ômega", ClienteCpfCnpj = "11444777000161",
            DataEmissao = DateTime.Today, CondicaoPagamento = condicao!, ValorFrete = 15m, EntregaCidade = "Fernandópolis",
            EntregaUf = "SP", CriadoPor = "teste", CreatedAt = DateTime.Now,
        };
        // Item 01 is 2 × 100 less 10% = 180, with IPI 5% = 9 and ICMS 18% = 32.4. Item 02 is 1 ×
        // 30. Without a tes argument each item gets a random TesId that matches no stored TES.
        foreach (var (p, n, qtd, preco, desc) in new[] { (p1, "01", 2m, 100m, 10m), (p2, "02", 1m, 30m, 0m) })
            pedido.Itens.Add(new PedidoVendaItem
            {
                Id = Guid.NewGuid(), Item = n, ProdutoId = p.Id, ProdutoCodigo = p.CodigoDisplay, ProdutoNome = p.Nome,
                AliquotaIcms = 18m, AliquotaIpi = n == "01" ? 5m : 0m, Quantidade = qtd, PrecoUnitario = preco,
                PrecoTabela = preco, PercentualDesconto = desc, TesId = tes ?? Guid.NewGuid(), Ncm = p.Ncm,
            });
        // Totals must be recalculated before Validar and Inserir, or the stored header won't match
        // the items: 230 − 20 + 15 + 9 = 234.
        pedido.RecalcularTotais();
        Assert.True(pedido.Validar().Valido);
        Assert.True(await Repo.Inserir(pedido));
        return (pedido, p1, p2);
    }

    /// <summary>Baixa (S) e estorno (E) do pedido: a saída ao custo médio do saldo, o estorno ao custo dessa saída.</summary>
    private async Task Movimentar(PedidoVenda pedido, Guid armazem, string tipo)
    {
        var estoque = erp.Obter<IEstoqueRepository>();
        foreach (var item in await Repo.ListarItensPorPedido(pedido.Id))
        {
            // An exit takes the current average cost, or 0 if no balance exists. A reversal reuses
            // the unit cost of this order's exit for the product, so First throws if no exit was
            // posted before.
            var custo = tipo == "S" ? (await estoque.ObterSaldo(item.ProdutoId, armazem))?.CustoMedio ?? 0
                : (await estoque.ListarMovimentos(erp.Empresa.Id, item.ProdutoId, armazem, tipo: "S")).First(m => m.DocumentoId == pedido.Id).CustoUnitario;
            // The movement is tagged PV with the order id, which is how a later reversal finds it.
            await Cenario.Movimentar(erp, tipo, item.ProdutoId, armazem, item.Quantidade, custo, documentoTipo: "PV", documentoId: pedido.Id);
        }
    }

    [Fact]
    public async Task PedidoVenda_IncluirAlterarExcluir_ItensImpostosETotais()
    {
        var (pedido, _, _) = await Novo();

        Assert.Contains(await Repo.ListarPorEmpresa(erp.Empresa.Id), x => x.Id == pedido.Id && x.ValorTotal == 234m && x.Status == "aberto");
        var lido = (await Repo.BuscarPorId(pedido.Id))!;
        // Produtos 230, desconto 20, frete 15, IPI 9 (5% de 180).
        Assert.Equal((230m, 20m, 15m, 9m, 234m), (lido.ValorProdutos, lido.ValorDesconto, lido.ValorFrete, lido.ValorIpi, lido.ValorTotal));
        // 2 × 100 = 200 less the 20 discount gives 180, and ICMS at 18% of 180 is 32.4.
        Assert.Equal((180m, 20m, 9m, 32.4m), (lido.Itens[0].ValorTotal, lido.Itens[0].ValorDesconto, lido.Itens[0].ValorIpi, lido.Itens[0].ValorIcms));

        var edicao = (await Repo.BuscarPorId(pedido.Id))!;
        // Item 02 becomes 3 × 30 = 90, so products total 200 + 90 = 290. The 5% global discount is
        // 14.50, and 290 − 14.5 + 15 + 9 = 299.5.
        edicao.Itens[1].Quantidade = 3;
        edicao.PercentualDesconto = 5m;
        edicao.RecalcularTotais();
        edicao.UpdatedAt = DateTime.Now;
        edicao.AlteradoPor = "teste";
        Assert.True(await Repo.Atualizar(edicao));
        var alterado = (await Repo.BuscarPorId(pedido.Id))!;
        // Produtos 290, desconto global 14,50, frete 15, IPI 9.
        Assert.Equal((290m, 14.5m, 299.5m, 90m), (alterado.ValorProdutos, alterado.ValorDesconto, alterado.ValorTotal, alterado.Itens[1].ValorTotal));

        // Só pedido aberto é excluído.
        Assert.True(await Repo.AlterarStatus(pedido.Id, "bloqueado", "Crédito", "teste"));
        Assert.False(await Repo.Excluir(pedido.Id));
        Assert.True(await Repo.AlterarStatus(pedido.Id, "aberto", null, "teste"));
        Assert.True(await Repo.Excluir(pedido.Id));
        Assert.Null(await Repo.BuscarPorId(pedido.Id));
    }

    [Fact]
    public async Task PedidoVenda_AprovarReabrirBloquearCancelar_EstoqueETitulosAcompanham()
    {
        // Two installments, at 28 and 56 days, each worth 50%.
        var cond = new CondicaoPagamento
        {
            Id = Guid.NewGuid(), EmpresaId = erp.Empresa.Id, Codigo = $"P{Cenario.Seq()}", Descricao = "28/56 DIAS", Tipo = "R",
            FormaPagamento = "boleto", Status = "ativo", DiasPrimeiraParcela = 28, DiasEntreParcelas = 28, QuantidadeParcelas = 2,
        };
        await erp.Obter<ICondicaoPagamentoRepository>().Inserir(cond);
        var arm = await Cenario.Armazem(erp);
        // The order carries only the condition text, and ListarPorEmpresa resolves it to
        // CondicaoPagamentoId, as checked below.
        var (pedido, p1, _) = await Novo($"{cond.Codigo} - {cond.Descricao}");
        // Each item's exact quantity enters at cost 60, so the exit below leaves product 1 with
        // zero.
        foreach (var i in pedido.Itens) await Cenario.Movimentar(erp, "E", i.ProdutoId, arm.Id, i.Quantidade, 60m);

        // Aprovar: status, saída de estoque e títulos pela condição do pedido (ExecutarAlterarStatus + GerarContasReceber).
        Assert.True(await Repo.AlterarStatus(pedido.Id, "aprovado", null, "Gerente"));
        // The exit goes out at the average cost of 60, which the later reversal reuses.
        await Movimentar(pedido, arm.Id, "S");
        var selecionado = (await Repo.ListarPorEmpresa(erp.Empresa.Id)).Single(x => x.Id == pedido.Id);
        Assert.Equal(cond.Id, selecionado.CondicaoPagamentoId);
        var parcelas = (await erp.Obter<ICondicaoPagamentoRepository>().BuscarPorId(selecionado.CondicaoPagamentoId!.Value))!.Parcelas;
        // One receivable per installment. The letter comes from the installment number (1 gives A,
        // 2 gives B), and 234 × 50 / 100 = 117 each.
        foreach (var p in parcelas)
            await Titulos.Inserir(new ContaReceber
            {
                Id = Guid.NewGuid(), EmpresaId = erp.Empresa.Id, Prefixo = "VND", Titulo = selecionado.NumeroFormatado,
                Parcela = ((char)('A' + p.NumeroParcela - 1)).ToString(), Tipo = "DP", ClienteId = selecionado.ClienteId,
                ClienteNome = selecionado.ClienteNome, ValorOriginal = selecionado.ValorTotal * p.Percentual / 100m,
                Saldo = selecionado.ValorTotal * p.Percentual / 100m, DataEmissao = DateTime.Today,
                DataVencimento = DateTime.Today.AddDays(p.Dias), DocumentoTipo = "PV", DocumentoId = selecionado.Id,
                DocumentoNumero = selecionado.NumeroFormatado, CondpagId = selecionado.CondicaoPagamentoId,
                FormaPagamento = "boleto", Status = "aberto", CriadoPor = "teste",
            });
        Assert.True(await Repo.AtualizarFinanceiroGerado(pedido.Id, true, "Gerente"));

        var aprovado = (await Repo.BuscarPorId(pedido.Id))!;
        Assert.Equal(("aprovado", "Gerente", true), (aprovado.Status, aprovado.AprovadoPor, aprovado.GeradoFinanceiro));
        Assert.Equal(0m, (await Cenario.Saldo(erp, p1.Id, arm.Id))!.Quantidade);
        var titulos = (await Titulos.ListarPorDocumento("PV", pedido.Id)).OrderBy(t => t.Parcela).ToList();
        Assert.Equal(new[] { (117m, DateTime.Today.AddDays(28)), (117m, DateTime.Today.AddDays(56)) },
            titulos.Select(t => (t.ValorOriginal, t.DataVencimento)));

        // Reabrir: estorna o estoque, cancela os títulos abertos e limpa o sinalizador do financeiro.
        Assert.True(await Repo.AlterarStatus(pedido.Id, "aberto", "Reaberto pelo usuário", "teste"));
        // The reversal must follow the exit, since it reads the exit's cost of 60. That restores
        // the quantity to 2 without moving the average toward the sale price.
        await Movimentar(pedido, arm.Id, "E");
        foreach (var t in titulos) await Titulos.AlterarStatus(t.Id, "cancelado", "Estorno automático", "teste");
        Assert.True(await Repo.AtualizarFinanceiroGerado(pedido.Id, false, "teste"));
        var reaberto = (await Repo.BuscarPorId(pedido.Id))!;
        Assert.Equal(("aberto", false), (reaberto.Status, reaberto.GeradoFinanceiro));
        // O estorno volta ao custo médio de antes da venda, não ao preço (100).
        Assert.Equal((2m, 60m), await Cenario.Saldo(erp, p1.Id, arm.Id) is { } s ? (s.Quantidade, s.CustoMedio) : default);
        Assert.All(await Titulos.ListarPorDocumento("PV", pedido.Id), t => Assert.Equal("cancelado", t.Status));

        // Bloquear grava o motivo; desbloquear volta a aberto.
        Assert.True(await Repo.AlterarStatus(pedido.Id, "bloqueado", "Bloqueado manualmente", "teste"));
        Assert.Equal(("bloqueado", "Bloqueado manualmente"), await Repo.BuscarPorId(pedido.Id) is { } b ? (b.Status, b.MotivoBloqueio) : default);
        Assert.True(await Repo.AlterarStatus(pedido.Id, "aberto", null, "teste"));
        Assert.Equal("aberto", (await Repo.BuscarPorId(pedido.Id))!.Status);

        // Cancelar grava data e motivo.
        Assert.True(await Repo.AlterarStatus(pedido.Id, "cancelado", "Cancelado pelo usuário", "teste"));
        var cancelado = (await Repo.BuscarPorId(pedido.Id))!;
        Assert.Equal(("cancelado", "Cancelado pelo usuário"), (cancelado.Status, cancelado.MotivoCancelamento));
        Assert.NotNull(cancelado.DataCancelamento);
    }

    [Fact]
    public async Task PedidoVenda_Faturar_GeraNfeEmDigitacaoComImpostosDaTes()
    {
        // The TES uses CFOP 5102 and 18% ICMS, and its id goes into both items.
        var tes = await Cenario.Tes(erp);
        var (pedido, _, p2) = await Novo(tes: tes.Id);
        Assert.True(await Repo.AlterarStatus(pedido.Id, "aprovado", null, "teste"));
        var notas = erp.Obter<INotaFiscalRepository>();

        // PedidoVendaViewModel.ExecutarFaturar.
        var nf = (await notas.GerarNfeFromPedidoVenda(pedido.Id, erp.Empresa.Id))!;
        nf.CriadoPor = "teste";
        nf.Status = "digitacao";
        await notas.Inserir(nf);
        foreach (var i in nf.Itens) await notas.InserirItem(i);
        await Repo.AlterarStatus(pedido.Id, "faturado_aguardando", null, "teste");
        // The order keeps the note's formatted number, which the assertion below compares with
        // NumeroNf.
        await Repo.AtualizarNfGerada(pedido.Id, nf.NumeroFormatado, "teste");

        var faturado = (await Repo.BuscarPorId(pedido.Id))!;
        Assert.Equal(("faturado_aguardando", nf.NumeroFormatado), (faturado.Status, faturado.NumeroNf));
        // A nota do pedido, como ExecutarGerarDanfe a procura.
        var nota = (await notas.ListarPorEmpresa(erp.Empresa.Id)).Single(n => n.DocumentoId == pedido.Id);
        // ToUpper makes the name check ignore how the stored name is cased.
        Assert.Equal(("digitacao", "CLIENTE ÔMEGA", "PV", 230m, 20m, 15m), (nota.Status, nota.DestinatarioNome.ToUpper(), nota.DocumentoTipo, nota.ValorProdutos, nota.ValorDesconto, nota.ValorFrete));
        var itensNota = (await notas.ListarItensPorNota(nota.Id)).OrderBy(i => i.Item).ToList();
        // 18% of 180 is 32.4 and of 30 is 5.4, which adds up to the header ICMS of 37.8. A missing
        // CFOP reads as "".
        Assert.Equal(new[] { ("5102", 180m, 32.4m), ("5102", 30m, 5.4m) }, itensNota.Select(i => (i.Cfop ?? "", i.ValorTotal, i.ValorIcms)));
        Assert.Equal(p2.Nome, itensNota[1].ProdutoNome);
        Assert.Equal(37.8m, nota.ValorIcms);

        // Item sem TES válida para a empresa: a NF-e é recusada.
        var (semTes, _, _) = await Novo();
        // Without tes, Novo leaves random TesIds that the company doesn't have, and generating the
        // note throws.
        await Assert.ThrowsAsync<InvalidOperationException>(() => notas.GerarNfeFromPedidoVenda(semTes.Id, erp.Empresa.Id));
    }

    [Fact]
    public async Task PedidoVenda_Imprimir_PdfTemClienteItensETotal()
    {
        var (pedido, p1, _) = await Novo();
        var completo = (await Repo.BuscarPorId(pedido.Id))!;

        // The order is reread with BuscarPorId so the PDF is built from stored data, and its text
        // is extracted for the Contains checks.
        var texto = Apoio.TextoPdf(PedidoVendaPdfService.GerarPdf(completo, erp.Empresa));

        Assert.Contains(pedido.NumeroFormatado, texto);
        Assert.Contains("Cliente Ômega", texto, StringComparison.OrdinalIgnoreCase);
        Assert.Contains(p1.Nome, texto);
        // Both the expected 234 and the PDF are formatted with N2 in the same current culture.
        Assert.Contains(234m.ToString("N2"), texto);
        Assert.Contains(erp.Empresa.RazaoSocial, texto, StringComparison.OrdinalIgnoreCase);
    }
}
