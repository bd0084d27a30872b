/*
 * Tests DF-e distribution. One branch emits and authorizes a note addressed to another branch's
 * CNPJ, and the recipient pulls it from SEFAZ as a summary. Importing the authorized XML then
 * upgrades that same document to complete. BuscarNotasAsync reproduces the screen's NSU
 * bookkeeping, and the refusal messages of ParsearXml are checked for bad input.
 */
using ERP.Virtual.Helpers;
using ERP.Virtual.Repositories.Fiscal;
using ERP.Virtual.Services.Fiscal;
using Xunit;
using static ERP.Virtual.Tests.Fiscal.FiscalDados;

namespace ERP.Virtual.Tests.Fiscal;

/// <summary>DF-e (DistribuicaoDFeViewModel): notas destinadas à empresa e importação de XML de compra.</summary>
[Collection("ERP")]
public class DistribuicaoDfeTests(ErpFixture erp)
{
    private IDfeDocumentoRepository Repo => erp.Obter<IDfeDocumentoRepository>();

    [Fact]
    public async Task BuscarNotas_NfeEmitidaParaAEmpresa_ChegaComoResumoENsuAvanca()
    {
        var fornecedor = await NovaFilialAsync(erp);
        var empresa = await NovaFilialAsync(erp);
        var nf = await NotaParaAsync(fornecedor, empresa.Cnpj!);

        var (recebidos, nsu) = await BuscarNotasAsync(empresa);

        Assert.Equal((1, 1L), (recebidos, nsu));
        var doc = Assert.Single(await Repo.ListarPorEmpresa(empresa.Id));
        // The value 1000 follows from NovaNotaAsync's defaults, 2 units at 500. The first
        // distributed document carries NSU 1.
        Assert.Equal((nf.ChaveAcesso, "resumo", fornecedor.Cnpj, 1000m, "autorizada", "distribuicao", 1L),
            (doc.Chave, doc.Tipo, doc.CnpjEmitente, doc.Valor, doc.SituacaoNfe, doc.Origem, doc.Nsu));
        Assert.Contains("<resNFe", doc.XmlResumo);
        // Nada novo na SEFAZ: a busca seguinte parte do NSU gravado e não recebe nada.
        Assert.Equal((0, 1L), await BuscarNotasAsync(empresa));
    }

    [Fact]
    public async Task ImportarXml_NfeDeCompraJaResumida_CompletaODocumentoComOXml()
    {
        var fornecedor = await NovaFilialAsync(erp);
        var empresa = await NovaFilialAsync(erp);
        var nf = await NotaParaAsync(fornecedor, empresa.Cnpj!);
        await BuscarNotasAsync(empresa);
        // The authorized XML is read from the file located by the access key after authorization.
        var xml = await File.ReadAllTextAsync(AppFolders.FindXmlNFe(nf.ChaveAcesso!)!);

        // O Importar XML da tela: lê, verifica se a chave já existe e grava.
        var r = erp.Obter<IImportacaoXmlNFeService>().ParsearXml(xml, empresa.Id);
        Assert.True(r.Sucesso, r.Mensagem);
        // The key already exists from the summary, so InserirOuAtualizar must update that row. One
        // document remains, now completo, and it keeps NSU 1, origin distribuicao and the stored
        // summary XML.
        Assert.NotNull(await Repo.ObterPorChave(empresa.Id, r.Documento!.Chave!));
        await Repo.InserirOuAtualizar(r.Documento);

        var doc = Assert.Single(await Repo.ListarPorEmpresa(empresa.Id));
        Assert.Equal(("completo", 1L, fornecedor.RazaoSocial, 1000m, "distribuicao"), (doc.Tipo, doc.Nsu, doc.NomeEmitente, doc.Valor, doc.Origem));
        Assert.Equal(xml, doc.XmlCompleto);
        Assert.NotNull(doc.XmlResumo);
    }

    [Fact]
    public async Task ImportarXml_ArquivoVazioMalformadoOuSemNfe_RecusaComMotivo()
    {
        var importacao = erp.Obter<IImportacaoXmlNFeService>();

        Assert.Equal("Arquivo XML vazio.", importacao.ParsearXml(" ", Guid.NewGuid()).Mensagem);
        Assert.StartsWith("XML malformado", importacao.ParsearXml("<NFe><infNFe>", Guid.NewGuid()).Mensagem);
        Assert.StartsWith("Não é um XML de NF-e", importacao.ParsearXml("<CTe><infCte/></CTe>", Guid.NewGuid()).Mensagem);
        // An NFe root with an infNFe Id but no emitter data must fail at the emitter CNPJ check.
        Assert.StartsWith("CNPJ do emitente", importacao.ParsearXml(
            "<NFe><infNFe Id=\"NFe35250544555666000181550010000007771123456705\"/></NFe>", Guid.NewGuid()).Mensagem);
    }

    private async Task<Models.Fiscal.NotaFiscal> NotaParaAsync(Models.Cadastros.Empresa emitente, string cnpjDestinatario)
    {
        var nf = await NovaNotaAsync(erp, emitente);
        // The recipient CNPJ is changed only on the in-memory note after it was saved.
        // TransmitirAsync sends this object, so the authorized note is addressed to that CNPJ.
        nf.DestinatarioCpfCnpj = cnpjDestinatario;
        return (await TransmitirAsync(erp, nf, emitente)).Nota;
    }

    /// <summary>O Buscar notas da tela: consulta a partir do último NSU, grava cada documento e o NSU novo.</summary>
    private async Task<(int Recebidos, long Nsu)> BuscarNotasAsync(Models.Cadastros.Empresa empresa)
    {
        Assert.True(CertificadoService.TemCertificadoConfigurado(empresa));
        var ultimo = await Repo.ObterUltimoNsu(empresa.Id);
        var r = await erp.Obter<IDistribuicaoDFeService>().ConsultarDistribuicaoAsync(empresa, ultimo);
        Assert.True(r.Sucesso, r.Mensagem);
        foreach (var doc in r.Documentos) await Repo.InserirOuAtualizar(doc);
        // The stored NSU only moves forward. The returned NSU is re-read, so a search with nothing
        // new reports the unchanged value.
        if (r.UltNSU > ultimo) await Repo.AtualizarUltimoNsu(empresa.Id, r.UltNSU);
        return (r.Documentos.Count, await Repo.ObterUltimoNsu(empresa.Id));
    }
}
