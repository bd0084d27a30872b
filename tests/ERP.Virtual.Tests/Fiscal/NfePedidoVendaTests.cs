/*
 * Tests NF-e generation from an approved sales order and the deletion of the resulting draft.
 * NovoPedidoAsync creates a client, a product and an order with one item of 10 units at 40, tied
 * to an optional TES. GerarNfeFromPedidoVenda builds the note in memory, and the test persists the
 * header first and the items after. Refusals cover an order without a TES, a TES from another
 * company and an order looked up under the wrong company. Deletion covers restoring the order to
 * approved and an authorized note that must survive Excluir and Atualizar.
 */
using ERP.Virtual.Models.Cadastros;
using ERP.Virtual.Models.Comercial;
using ERP.Virtual.Models.Fiscal;
using ERP.Virtual.Repositories.Cadastros;
using ERP.Virtual.Repositories.Comercial;
using ERP.Virtual.Repositories.Fiscal;
using ERP.Virtual.Services.Fiscal;
using Xunit;
using static ERP.Virtual.Tests.Fiscal.FiscalDados;

namespace ERP.Virtual.Tests.Fiscal;

/// <summary>NF-e gerada de um pedido de venda (Gerar da tela de NF-e) e a exclusão do rascunho.</summary>
[Collection("ERP")]
public class NfePedidoVendaTests(ErpFixture erp)
{
    private INotaFiscalRepository Notas => erp.Obter<INotaFiscalRepository>();
    private IPedidoVendaRepository Pedidos => erp.Obter<IPedidoVendaRepository>();

    [Fact]
    public async Task GerarDoPedido_ItensComTes_NotaEmDigitacaoComTributosDaTesENumeroDaEmpresa()
    {
        var empresa = await NovaFilialAsync(erp);
        // The next NF-e number set on the company becomes the generated note's Numero, expected
        // below as 50.
        await Definir(empresa, e => e.ProximoNumeroNfe = 50);
        var tes = await NovaTesAsync(empresa.Id, aliquotaIcms: 12m);
        var pedido = await NovoPedidoAsync(empresa, tes.Id);

        var nf = (await Notas.GerarNfeFromPedidoVenda(pedido.Id, empresa.Id))!;
        // Como a tela grava: chave provisória, cabeçalho e itens.
        nf.ChaveAcesso = NfeXmlBuilder.GerarChaveAcesso(nf, empresa);
        await Notas.Inserir(nf);
        foreach (var i in nf.Itens) await Notas.InserirItem(i);

        var lida = (await Notas.ObterPorId(nf.Id))!;
        Assert.Equal((50, "digitacao", "PV", pedido.Id, 400m), (lida.Numero, lida.Status, lida.DocumentoTipo, lida.DocumentoId, lida.ValorTotal));
        Assert.Equal(pedido.ClienteNome, lida.DestinatarioNome);
        var item = Assert.Single(await Notas.ListarItensPorNota(nf.Id));
        // The product's NCM 7318.15.00 must reach the item without dots, and the CFOP and CST come
        // from the TES.
        Assert.Equal(("5102", "00", "73181500", tes.Id), (item.Cfop, item.Cst, item.Ncm, item.TesId));
        // Every value follows from the 400 order total. ICMS at 12% of 400 is 48, and PIS 6.60 and
        // COFINS 30.40 match 1.65% and 7.6% of 400.
        Assert.Equal((400m, 12m, 48m, 6.60m, 30.40m), (item.BaseIcms, item.AliquotaIcms, item.ValorIcms, item.ValorPis, item.ValorCofins));
        Assert.Equal(48m, lida.ValorIcms);
    }

    [Fact]
    public async Task GerarDoPedido_ItemSemTesOuTesDeOutraEmpresa_RecusaSemGerarNota()
    {
        var empresa = await NovaFilialAsync(erp, certificado: false);
        var semTes = await NovoPedidoAsync(empresa, null);
        // This TES belongs to the fixture's company, not the branch, so the generator must reject
        // it as not found.
        var tesAlheia = await NovaTesAsync(erp.Empresa.Id, aliquotaIcms: 18m);
        var comTesAlheia = await NovoPedidoAsync(empresa, tesAlheia.Id);

        var e1 = await Assert.ThrowsAsync<InvalidOperationException>(() => Notas.GerarNfeFromPedidoVenda(semTes.Id, empresa.Id));
        Assert.Contains("item sem TES", e1.Message);
        var e2 = await Assert.ThrowsAsync<InvalidOperationException>(() => Notas.GerarNfeFromPedidoVenda(comTesAlheia.Id, empresa.Id));
        Assert.Contains("TES selecionada não foi encontrada", e2.Message);
        // Pedido de outra empresa: nada é gerado.
        Assert.Null(await Notas.GerarNfeFromPedidoVenda(semTes.Id, erp.Empresa.Id));
        Assert.Empty(await Notas.ListarPorEmpresa(empresa.Id));
    }

    [Fact]
    public async Task ExcluirRascunho_NotaDoPedido_SomeEPedidoVoltaAAprovado_AutorizadaNaoSeExclui()
    {
        var empresa = await NovaFilialAsync(erp);
        var tes = await NovaTesAsync(empresa.Id, aliquotaIcms: 18m);
        var pedido = await NovoPedidoAsync(empresa, tes.Id);
        var nf = (await Notas.GerarNfeFromPedidoVenda(pedido.Id, empresa.Id))!;
        await Notas.Inserir(nf);
        foreach (var i in nf.Itens) await Notas.InserirItem(i);
        // Puts the order in the state an invoicing leaves it in, so the restore below has
        // something to undo.
        await Pedidos.AlterarStatus(pedido.Id, "faturado_aguardando");

        // O Excluir da tela: apaga a nota e devolve o pedido para ser refaturado.
        await Notas.Excluir(nf.Id);
        // The order is reverted only while it is still awaiting invoicing, so an order in any
        // other status is left alone.
        if ((await Pedidos.BuscarPorId(pedido.Id))!.Status == "faturado_aguardando")
            await Pedidos.AlterarStatus(pedido.Id, "aprovado", "NF-e excluída — pedido liberado para refaturamento.", "teste");

        Assert.Null(await Notas.ObterPorId(nf.Id));
        Assert.Empty(await Notas.ListarItensPorNota(nf.Id));
        Assert.Equal("aprovado", (await Pedidos.BuscarPorId(pedido.Id))!.Status);

        var autorizada = await NotaAutorizadaAsync(erp, empresa);
        // Excluir and a sparse Atualizar on an authorized note must both leave it unchanged. The
        // status stays autorizada and the recipient name stays the original.
        await Notas.Excluir(autorizada.Id);
        await Notas.Atualizar(new NotaFiscal { Id = autorizada.Id, DestinatarioNome = "Outro" });
        var lida = (await Notas.ObterPorId(autorizada.Id))!;
        Assert.Equal(("autorizada", autorizada.DestinatarioNome), (lida.Status, lida.DestinatarioNome));
    }

    private async Task Definir(Empresa empresa, Action<Empresa> mudanca)
    {
        mudanca(empresa);
        // Changes the in-memory company and then persists the whole object; the update must report
        // success.
        Assert.True(await erp.Obter<IEmpresaRepository>().Atualizar(empresa));
    }

    private async Task<CfopTributo> NovaTesAsync(Guid empresaId, decimal aliquotaIcms)
    {
        var repo = erp.Obter<ICfopTributoRepository>();
        var tes = new CfopTributo
        {
            Id = Guid.NewGuid(), EmpresaId = empresaId, Codigo = (await repo.ObterProximoCodigo(empresaId)).ToString("D3"),
            Cfop = "5102", Descricao = "Venda de mercadoria", TipoOperacao = "S", AliquotaIcms = aliquotaIcms,
            CstIcmsRevenda = "00", CstPis = "01", CstCofins = "01", IsAtivo = true, Finalidade = "normal",
        };
        await repo.Inserir(tes);
        return tes;
    }

    private async Task<PedidoVenda> NovoPedidoAsync(Empresa empresa, Guid? tesId)
    {
        var cliente = await NovoClienteAsync(erp, empresa.Id);
        var produto = new Produto
        {
            Id = Guid.NewGuid(), EmpresaId = empresa.Id, Codigo = await erp.Obter<IProdutoRepository>().ObterProximoCodigo(),
            Nome = "Arruela lisa", Ncm = "7318.15.00", OrigemMercadoria = "0", UnidadeMedida = "UN", PrecoVenda = 40m,
        };
        await erp.Obter<IProdutoRepository>().Inserir(produto);
        var pedido = new PedidoVenda
        {
            Id = Guid.NewGuid(), EmpresaId = empresa.Id, Numero = await Pedidos.ObterProximoNumero(empresa.Id),
            ClienteId = cliente.Id, ClienteNome = cliente.RazaoSocial, ClienteCpfCnpj = cliente.CpfCnpj!,
            Status = "aprovado", DataEmissao = DateTime.Now, TipoFrete = "CIF",
        };
        // Quantity 10 at 40 gives the 400 total set on the order. tesId may be null, which builds
        // an item without a TES.
        pedido.Itens.Add(new PedidoVendaItem
        {
            Item = "1", ProdutoId = produto.Id, ProdutoCodigo = produto.Codigo.ToString(), ProdutoNome = produto.Nome,
            Quantidade = 10, PrecoUnitario = 40m, ValorTotal = 400m, TesId = tesId, StatusItem = "aberto",
        });
        pedido.ValorProdutos = pedido.ValorTotal = 400m;
        Assert.True(await Pedidos.Inserir(pedido));
        return pedido;
    }
}
