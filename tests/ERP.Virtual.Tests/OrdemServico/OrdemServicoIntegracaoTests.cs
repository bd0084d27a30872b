/*
 * Covers the service-order integration service the view model calls on status changes. Concluding
 * issues stock for the parts and cancelling reverses it; refusals leave both status and stock
 * untouched. Invoicing builds an NFS-e draft from the services, requires tax fields on save, then
 * issues it and marks the order Faturada. Each test creates its own Oficina, so balances start at
 * the given saldo.
 */
using ERP.Virtual.Helpers;
using ERP.Virtual.Models.OrdemServico;
using ERP.Virtual.Repositories.Cadastros;
using ERP.Virtual.Repositories.Fiscal;
using ERP.Virtual.Services.OrdemServico;
using Xunit;

namespace ERP.Virtual.Tests.OrdemServico;

/// <summary>
/// TransicionarStatusAsync do OrdemServicoViewModel: Concluída e Cancelada passam pelo OrdemServicoIntegracaoService
/// (baixa e estorno de estoque), Faturada pelo FaturarComNfseAsync (rascunho revisado na NfseRascunhoWindow, salvo,
/// emitido no emissor nacional).
/// </summary>
[Collection("ERP")]
public class OrdemServicoIntegracaoTests(ErpFixture erp)
{
    private readonly IOrdemServicoIntegracaoService _integracao = erp.Obter<IOrdemServicoIntegracaoService>();

    [Fact]
    public async Task ConcluirECancelar_BaixaEEstornaAsPecasNoEstoque()
    {
        var oficina = await Oficina.Criar(erp, saldoPeca: 10);
        var os = await oficina.NovaOs(pecas: 3);
        // Concluding is accepted from EmExecucao; a new order starts as Aberta, and the refusal
        // test shows that status is rejected.
        await oficina.Ordens.AlterarStatus(os.Id, StatusOrdemServico.EmExecucao);
        // The average cost is read before the issue so the test can show the reversal leaves it
        // unchanged.
        var custoMedio = await oficina.CustoMedioPeca();

        Assert.Equal((true, null), await _integracao.ConcluirComBaixaEstoqueAsync(os.Id, null, "Técnico"));

        var concluida = await oficina.Ordens.BuscarPorId(os.Id);
        Assert.Equal(StatusOrdemServico.Concluida, concluida!.Status);
        Assert.NotNull(concluida.DataConclusao);
        // 10 in stock − 3 parts = 7.
        Assert.Equal(7, await oficina.SaldoPeca());
        // The issued item is linked to the stock movement that took it out.
        Assert.NotNull(concluida.Itens[0].MovimentacaoEstoqueId);
        Assert.StartsWith("Baixa de estoque: mov #", (await oficina.Ordens.ListarHistorico(os.Id)).Last().Observacao);

        // Cancelling from Concluída is accepted and puts the 3 parts back: 7 + 3 = 10.
        Assert.Equal((true, null), await _integracao.CancelarComEstornoAsync(os.Id, null, "Técnico", "cliente desistiu"));

        Assert.Equal(StatusOrdemServico.Cancelada, await oficina.Status(os.Id));
        Assert.Equal(10, await oficina.SaldoPeca());
        // A baixa sai pelo custo médio (90), não pelo preço da peça (150): o estorno não o altera
        Assert.Equal(custoMedio, await oficina.CustoMedioPeca());
        var cancelamento = (await oficina.Ordens.ListarHistorico(os.Id)).Last();
        Assert.Equal("Concluída → Cancelada", cancelamento.Descricao);
        Assert.StartsWith("Motivo: cliente desistiu. Estorno de estoque: estorno mov #", cancelamento.Observacao);
    }

    [Fact]
    public async Task ConcluirECancelar_Recusas_NaoMexemNoEstoqueNemNoStatus()
    {
        var oficina = await Oficina.Criar(erp, saldoPeca: 10);
        // 12 parts against a balance of 10 is the insufficient-stock case.
        var semSaldo = await oficina.NovaOs(pecas: 12);
        var vazia = await oficina.NovaOs(pecas: 0, comServico: false);

        var (ok, mensagem) = await _integracao.ConcluirComBaixaEstoqueAsync(semSaldo.Id, null, null);
        // The first attempt, while the order is still Aberta, fails on status before stock is
        // looked at.
        Assert.Equal((false, "Não é possível concluir a partir do status \"Aberta\"."), (ok, mensagem));
        foreach (var os in new[] { semSaldo, vazia })
            await oficina.Ordens.AlterarStatus(os.Id, StatusOrdemServico.EmExecucao);

        (ok, mensagem) = await _integracao.ConcluirComBaixaEstoqueAsync(semSaldo.Id, null, null);
        Assert.False(ok);
        // The message names the product in upper case and formats both quantities with N2 in the
        // current culture, as the expected string does.
        Assert.StartsWith($"Saldo insuficiente para concluir a OS:\n- PASTILHA DE FREIO: disponível {10m:N2}, necessário {12m:N2}", mensagem);
        (ok, mensagem) = await _integracao.ConcluirComBaixaEstoqueAsync(vazia.Id, null, null);
        Assert.Equal((false, "Não é possível concluir a OS sem ao menos 1 peça ou 1 serviço vinculado."), (ok, mensagem));
        // None of the refusals changed either status or stock.
        Assert.Equal((StatusOrdemServico.EmExecucao, StatusOrdemServico.EmExecucao, 10m),
            (await oficina.Status(semSaldo.Id), await oficina.Status(vazia.Id), await oficina.SaldoPeca()));

        // Cancelling an order with nothing issued still succeeds and leaves a history note.
        // Cancelling it again is refused by status.
        Assert.Equal((true, null), await _integracao.CancelarComEstornoAsync(vazia.Id, null, null, null));
        Assert.Equal("Sem estoque a estornar.", (await oficina.Ordens.ListarHistorico(vazia.Id)).Last().Observacao);
        Assert.Equal((false, "Não é possível cancelar a partir do status \"Cancelada\"."), await _integracao.CancelarComEstornoAsync(vazia.Id, null, null, null));
    }

    [Fact]
    public async Task Faturar_OsEntregue_NfseEmitidaNoEmissorEOsFaturada()
    {
        var oficina = await Oficina.Criar(erp);
        var os = await oficina.NovaOs(pecas: 1);
        var empresa = (await erp.Obter<IEmpresaRepository>().BuscarPorId(oficina.Empresa.Id))!;

        // Antes de entregue a OS não fatura, e nada é enviado
        var rascunho = await _integracao.MontarRascunhoNfseAsync(os.Id, empresa);
        // A draft can be built while the order is Aberta, but issuing is refused and returns no
        // result.
        var recusa = await _integracao.EmitirEFaturarAsync(os.Id, rascunho.Id, empresa, null, null);
        Assert.Equal((false, "Não é possível faturar a partir do status \"Aberta\".", null), (recusa.Ok, recusa.Mensagem, recusa.Resultado));
        // Statuses advance one step at a time up to Entregue, from which invoicing then succeeds.
        foreach (var status in new[] { StatusOrdemServico.EmExecucao, StatusOrdemServico.Concluida, StatusOrdemServico.Entregue })
            await oficina.Ordens.AlterarStatus(os.Id, status);

        rascunho = await _integracao.MontarRascunhoNfseAsync(os.Id, empresa);
        // Only the service goes into the draft: ValorServico is the 80 of "Troca de pastilhas",
        // without the 150 part or the 30 discount. The complementary text mentions the parts
        // instead.
        Assert.Equal(("digitacao", "Ana Cliente da Silva", "52998224725", 80m, os.Id), (rascunho.Status, rascunho.TomadorNome, rascunho.TomadorCpfCnpj, rascunho.ValorServico, rascunho.OrdemServicoId));
        Assert.Equal(["Troca de pastilhas"], rascunho.Itens.Select(i => i.Descricao));
        Assert.Contains("as peças utilizadas", rascunho.InformacoesComplementares);

        // A revisão da NfseRascunhoWindow exige o código de tributação e a alíquota
        Assert.Equal((false, "Informe o Código de Tributação Nacional (LC 116) antes de salvar o rascunho."), await _integracao.SalvarRascunhoAsync(rascunho));
        rascunho.CodigoTributacaoNacional = "140101";
        rascunho.AliquotaIss = 2;
        Assert.Equal((true, null), await _integracao.SalvarRascunhoAsync(rascunho));

        var (emitiu, erro, resultado) = await _integracao.EmitirEFaturarAsync(os.Id, rascunho.Id, empresa, null, "Caixa");

        // erro becomes the assertion message if issuing fails.
        Assert.True(emitiu, erro);
        var faturada = await oficina.Ordens.BuscarPorId(os.Id);
        Assert.Equal(StatusOrdemServico.Faturada, faturada!.Status);
        Assert.NotNull(faturada.DataFaturamento);
        Assert.Equal($"NFS-e emitida: nº {resultado!.NumeroNfse}, chave {resultado.ChaveAcesso}", (await oficina.Ordens.ListarHistorico(os.Id)).Last().Observacao);
        var nfse = await erp.Obter<INfseRepository>().ObterPorOrdemServico(os.Id);
        // The NFS-e row linked to the order stores the same key and number as the result, and the
        // key is 50 characters long.
        Assert.Equal(("autorizada", resultado.ChaveAcesso, resultado.NumeroNfse), (nfse!.Status, nfse.ChaveAcesso, nfse.NumeroNfse));
        Assert.Equal(50, nfse.ChaveAcesso!.Length);
        // The authorized XML is found by key through AppFolders.FindXmlNFe and must contain the
        // company's CNPJ.
        Assert.Contains(oficina.Empresa.Cnpj, await File.ReadAllTextAsync(AppFolders.FindXmlNFe(nfse.ChaveAcesso)!));
    }
}
