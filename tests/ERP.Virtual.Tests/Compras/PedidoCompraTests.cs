/*
 * Tests the purchase order workflow through the repositories that the view model calls, in the
 * same order. Novo builds an order from (product, quantity, price, IPI) tuples, adds a freight of
 * 5, validates it, recalculates and stores it. The first test checks totals through insert, edit
 * and delete, plus Validar's messages for an empty order. The receiving test approves the order,
 * posts a stock entry and last cost for each item and creates one payable. It then marks the order
 * received and cancels both title and order. The last test checks the text of the printed PDF.
 */
using ERP.Virtual.Models.Cadastros;
using ERP.Virtual.Models.Compras;
using ERP.Virtual.Models.Financeiro;
using ERP.Virtual.Repositories.Compras;
using ERP.Virtual.Repositories.Estoque;
using ERP.Virtual.Repositories.Financeiro;
using ERP.Virtual.Services.Reports;
using Xunit;

namespace ERP.Virtual.Tests.Compras;

[Collection("ERP")]
public class PedidoCompraTests(ErpFixture erp)
{
    private IPedidoCompraRepository Repo => erp.Obter<IPedidoCompraRepository>();

    /// <summary>O pedido como a tela o monta (ExecutarIncluir + AdicionarProduto) e o salva.</summary>
    private async Task<PedidoCompra> Novo(params (Produto P, decimal Qtd, decimal Preco, decimal Ipi)[] itens)
    {
        var pedido = new PedidoCompra
        {
            Id = Guid.NewGuid(), Numero = await Repo.ObterProximoNumero(erp.Empresa.Id), EmpresaId = erp.Empresa.Id,
            FornecedorId = Guid.NewGuid(), FornecedorCodigo = 42, FornecedorNome = "Fornecedor Alfa Ltda",
            FornecedorCpfCnpj = "11444777000161", DataEmissao = DateTime.Today, Status = "aberto", CriadoPor = "teste",
        };
        // Item numbers come from the count before each Add, so they run 1, 2 and so on.
        foreach (var (p, qtd, preco, ipi) in itens)
            pedido.Itens.Add(new PedidoCompraItem
            {
                Id = Guid.NewGuid(), Item = pedido.Itens.Count + 1, ProdutoId = p.Id, ProdutoCodigo = p.CodigoDisplay,
                ProdutoNome = p.Nome, Unidade = "UN", Quantidade = qtd, PrecoUnitario = preco, PercentualIpi = ipi,
                TesId = Guid.NewGuid(), StatusItem = "aberto",
            });
        pedido.ValorFrete = 5m;
        // Validar returns null when the order is valid and an error message otherwise.
        Assert.Null(pedido.Validar());
        // Recalculation runs after validation but before the insert, so the stored totals include
        // the freight and IPI.
        pedido.RecalcularTotais();
        Assert.True(await Repo.Inserir(pedido));
        return pedido;
    }

    [Fact]
    public async Task PedidoCompra_IncluirAlterarExcluir_TotaisEItensGravados()
    {
        var p1 = await Cenario.Produto(erp);
        var p2 = await Cenario.Produto(erp);
        // p1 is 10 × 10 = 100 plus 10% IPI = 110, and p2 is 2 × 25 = 50. That gives products of
        // 150, IPI of 10 and 150 + 10 + 5 = 165.
        var pedido = await Novo((p1, 10, 10m, 10m), (p2, 2, 25m, 0m));

        var lido = (await Repo.ListarPorEmpresa(erp.Empresa.Id)).Single(x => x.Id == pedido.Id);
        // Produtos 150, IPI 10 (uma vez só), frete 5.
        Assert.Equal((150m, 10m, 165m, 2), (lido.ValorProdutos, lido.ValorIpi, lido.ValorTotal, lido.Itens.Count));
        Assert.Equal((110m, 10m), (lido.Itens[0].ValorTotal, lido.Itens[0].ValorIpi));

        var edicao = (await Repo.BuscarPorId(pedido.Id))!;
        // With the second item gone, 20 × 10 = 200 plus IPI 20 plus freight 5 gives 225.
        edicao.Itens.RemoveAt(1);
        edicao.Itens[0].Quantidade = 20;
        edicao.Comprador = "Bia";
        edicao.RecalcularTotais();
        Assert.True(await Repo.Atualizar(edicao));
        var alterado = (await Repo.BuscarPorId(pedido.Id))!;
        // The buyer is entered as "Bia" and read back as "BIA", so the stored value comes out
        // uppercased.
        Assert.Equal(("BIA", 225m, 20m), (alterado.Comprador, alterado.ValorTotal, Assert.Single(alterado.Itens).Quantidade));

        Assert.True(await Repo.Excluir(pedido.Id));
        Assert.Null(await Repo.BuscarPorId(pedido.Id));

        // O que a tela recusa antes de salvar.
        var vazio = new PedidoCompra();
        // Validar checks the supplier first, then that items exist, then that every quantity is
        // positive, and reports only the first failure.
        Assert.Equal("Fornecedor é obrigatório.", vazio.Validar());
        vazio.FornecedorId = Guid.NewGuid();
        Assert.Equal("Adicione pelo menos um item.", vazio.Validar());
        vazio.Itens.Add(new PedidoCompraItem { Quantidade = 0 });
        Assert.Equal("Todos os itens devem ter quantidade maior que zero.", vazio.Validar());
    }

    /// <summary>
    /// O recebimento (PedidoCompraViewModel.ExecutarReceber) só roda no WPF: aqui, os mesmos passos pelos
    /// repositórios que ele chama — entrada de estoque por item, último custo, título a pagar, status e sinalizador.
    /// </summary>
    [Fact]
    public async Task PedidoCompra_AprovarReceberCancelarTitulo_EstoqueContaAPagarEStatus()
    {
        var p = await Cenario.Produto(erp);
        var arm = await Cenario.Armazem(erp);
        var pedido = await Novo((p, 4, 12.5m, 0m));

        Assert.True(await Repo.AlterarStatus(pedido.Id, "aprovado", null, "Gerente"));
        var aprovado = (await Repo.BuscarPorId(pedido.Id))!;
        Assert.Equal(("aprovado", "Gerente"), (aprovado.Status, aprovado.AprovadoPor));
        Assert.NotNull(aprovado.DataAprovacao);

        foreach (var item in await Repo.ListarItensPorPedido(pedido.Id))
        {
            // Each entry is tagged PC with the order id and costed at the purchase price. As the
            // first entry in a new warehouse, it sets the average cost to 12.5.
            await Cenario.Movimentar(erp, "E", item.ProdutoId, arm.Id, item.Quantidade, item.PrecoUnitario, documentoTipo: "PC", documentoId: pedido.Id);
            await erp.Obter<IProdutoCustoRepository>().AtualizarUltimoCusto(erp.Empresa.Id, item.ProdutoId, item.PrecoUnitario);
        }
        var contas = erp.Obter<IContaPagarRepository>();
        await contas.Inserir(new ContaPagar
        {
            Id = Guid.NewGuid(), EmpresaId = erp.Empresa.Id, Prefixo = "CMP", Titulo = pedido.NumeroFormatado, Parcela = "A",
            Tipo = "NF", FornecedorId = pedido.FornecedorId, FornecedorCodigo = pedido.FornecedorCodigo.ToString("D6"),
            FornecedorNome = pedido.FornecedorNome, ValorOriginal = pedido.ValorTotal, Saldo = pedido.ValorTotal,
            DataEmissao = DateTime.Today, DataVencimento = DateTime.Today.AddDays(30), DataCompetencia = DateTime.Today,
            DocumentoTipo = "PC", DocumentoId = pedido.Id, DocumentoNumero = pedido.NumeroFormatado,
            FormaPagamento = "boleto", Status = "aberto", CriadoPor = "teste",
        });
        await Repo.AlterarStatus(pedido.Id, "recebido", null, "teste");
        await Repo.AtualizarFinanceiroGerado(pedido.Id, true, "teste");

        var recebido = (await Repo.BuscarPorId(pedido.Id))!;
        // GeradoEstoque is true even though the test never sets it, so one of the repository calls
        // above sets it.
        Assert.Equal(("recebido", true, true), (recebido.Status, recebido.GeradoFinanceiro, recebido.GeradoEstoque));
        Assert.NotNull(recebido.DataRecebimento);
        var saldo = (await Cenario.Saldo(erp, p.Id, arm.Id))!;
        Assert.Equal((4m, 12.5m), (saldo.Quantidade, saldo.CustoMedio));
        var custo = (await erp.Obter<IProdutoCustoRepository>().ObterPorProduto(erp.Empresa.Id, p.Id))!;
        Assert.Equal(12.5m, custo.UltimoCusto);
        // 4 × 12.5 = 50 plus freight 5 gives the single 55 payable.
        var titulo = Assert.Single(await contas.ListarPorDocumento("PC", pedido.Id));
        Assert.Equal((55m, "aberto", "FORNECEDOR ALFA LTDA"), (titulo.ValorOriginal, titulo.Status, titulo.FornecedorNome));

        // O cancelamento estorna o título em aberto e grava o motivo no pedido.
        await contas.AlterarStatus(titulo.Id, "cancelado", "Estorno automático", "teste");
        Assert.True(await Repo.AlterarStatus(pedido.Id, "cancelado", "Cancelado pelo usuário", "teste"));
        var cancelado = (await Repo.BuscarPorId(pedido.Id))!;
        Assert.Equal(("cancelado", "Cancelado pelo usuário"), (cancelado.Status, cancelado.MotivoCancelamento));
        Assert.Equal("cancelado", Assert.Single(await contas.ListarPorDocumento("PC", pedido.Id)).Status);
    }

    [Fact]
    public async Task PedidoCompra_Imprimir_PdfTemFornecedorItensETotal()
    {
        var p = await Cenario.Produto(erp);
        // The stored order is read back so the PDF uses saved totals: 3 × 7 = 21 plus freight 5
        // gives 26.
        var pedido = (await Repo.BuscarPorId((await Novo((p, 3, 7m, 0m))).Id))!;

        var texto = Apoio.TextoPdf(PedidoCompraPdfService.GerarPdf(pedido, erp.Empresa));

        Assert.Contains(pedido.NumeroFormatado, texto);
        Assert.Contains("Fornecedor Alfa Ltda", texto);
        Assert.Contains(p.Nome, texto);
        Assert.Contains(26m.ToString("N2"), texto);
        Assert.Contains(erp.Empresa.RazaoSocial, texto);
    }
}
