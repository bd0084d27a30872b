/*
 * Runs the NF-e flow end to end against the fixture's database and the SEFAZ service resolved from
 * it. It covers saving and editing a draft, single and batch transmission, the DANFE PDF, e-mail
 * delivery, XML building by tax regime, cancellation, correction letters, the service status query
 * and XSD validation. Each test creates its own branch through FiscalDados, so note numbering
 * starts at 1 per test, and TransmitirAsync supplies the screen's status sequence. Signed
 * documents are checked with SignedXml against the signature they carry. Two tests share the
 * schema folder, which the schema test empties again at the end.
 */
using System.Security.Cryptography.Xml;
using System.Xml;
using ERP.Virtual.Helpers;
using ERP.Virtual.Models.Configuracoes;
using ERP.Virtual.Repositories.Configuracoes;
using ERP.Virtual.Repositories.Fiscal;
using ERP.Virtual.Services.Fiscal;
using ERP.Virtual.Services.Reports;
using Xunit;
using static ERP.Virtual.Tests.Fiscal.FiscalDados;

namespace ERP.Virtual.Tests.Fiscal;

[Collection("ERP")]
public class NfeTests(ErpFixture erp)
{
    private INotaFiscalRepository Notas => erp.Obter<INotaFiscalRepository>();

    [Fact]
    public async Task NotaDigitada_SalvaEAlterada_GravaCabecalhoEItensNovos()
    {
        var empresa = await NovaFilialAsync(erp, certificado: false);
        var nf = await NovaNotaAsync(erp, empresa);

        // Alterar: cabeçalho atualizado e itens trocados pela lista da tela.
        nf.DestinatarioNome = "Destinatário Alterado";
        nf.ValorTotal = 300m;
        await Notas.Atualizar(nf);
        // Editing replaces the items: every item row of the note is removed, and the edited item
        // is inserted again as a fresh row with a new Id.
        await Notas.RemoverItensPorNota(nf.Id);
        var item = nf.Itens[0];
        item.Id = Guid.NewGuid();
        item.ProdutoNome = "PORCA";
        item.Quantidade = 3; item.ValorUnitario = 100; item.ValorTotal = 300;
        await Notas.InserirItem(item);

        var lida = (await Notas.ListarPorEmpresa(empresa.Id)).Single();
        Assert.Equal(("Destinatário Alterado", 300m, "digitacao", 1), (lida.DestinatarioNome, lida.ValorTotal, lida.Status, lida.Numero));
        Assert.Equal("PORCA", Assert.Single(await Notas.ListarItensPorNota(nf.Id)).ProdutoNome);
        // The saved draft already counts for numbering, so with note 1 stored in digitacao the
        // next effective number is 2.
        Assert.Equal(2, await Notas.ObterProximoNumeroEfetivo(empresa.Id, "1", "55"));
    }

    [Fact]
    public async Task Transmitir_NotaValidada_AutorizaNaSefazEGuardaXmlAssinadoComProtocolo()
    {
        var empresa = await NovaFilialAsync(erp);
        var nf = await NovaNotaAsync(erp, empresa);
        // Marking the note validada first reproduces the screen's state before transmission.
        // TransmitirAsync then sets transmitida and, on success, autorizada.
        await Notas.AlterarStatus(nf.Id, "validada", usuario: "teste");

        var (lida, r) = await TransmitirAsync(erp, nf, empresa);

        Assert.True(r.Sucesso, r.Mensagem);
        Assert.Equal("autorizada", lida.Status);
        Assert.Equal(44, lida.ChaveAcesso!.Length);
        Assert.Matches("^1[0-9]{14}$", lida.Protocolo);
        Assert.Equal("100", lida.CodigoRetorno);

        // O XML autorizado (arquivo pela chave): a NF-e assinada com o protocolo.
        var arquivo = AppFolders.FindXmlNFe(lida.ChaveAcesso);
        Assert.NotNull(arquivo);
        // PreserveWhitespace keeps the file's content exactly as signed. Reformatting the
        // whitespace would change the digests and make CheckSignature fail.
        var doc = new XmlDocument { PreserveWhitespace = true };
        doc.Load(arquivo);
        var ns = new XmlNamespaceManager(doc.NameTable);
        ns.AddNamespace("n", "http://www.portalfiscal.inf.br/nfe");
        Assert.Equal(lida.Protocolo, doc.SelectSingleNode("//n:protNFe/n:infProt/n:nProt", ns)?.InnerText);
        Assert.Equal("NFe" + lida.ChaveAcesso, doc.SelectSingleNode("//n:NFe/n:infNFe", ns)?.Attributes!["Id"]?.Value);
        // The signature is checked over the NFe element with the key information carried inside
        // the Signature element itself.
        var assinatura = new SignedXml((XmlElement)doc.SelectSingleNode("//n:NFe", ns)!);
        assinatura.LoadXml((XmlElement)doc.GetElementsByTagName("Signature", SignedXml.XmlDsigNamespaceUrl)[0]!);
        Assert.True(assinatura.CheckSignature());
    }

    [Fact]
    public async Task TransmitirLote_NotasMarcadas_AutorizaEmOrdemPulaJaAutorizadaEAvancaNumeracao()
    {
        var empresa = await NovaFilialAsync(erp);
        var lote = new[] { await NovaNotaAsync(erp, empresa), await NovaNotaAsync(erp, empresa), await NovaNotaAsync(erp, empresa) };
        // Note 2 is authorized before the batch, so the loop below must skip it after re-reading
        // its status.
        await TransmitirAsync(erp, lote[1], empresa);

        // O laço do Transmitir lote: por número, relendo o status do banco antes de cada envio.
        foreach (var nf in lote.OrderBy(n => n.Numero))
            if ((await Notas.ObterPorId(nf.Id))!.Status != "autorizada")
                Assert.True((await TransmitirAsync(erp, nf, empresa)).Resultado.Sucesso);

        var notas = (await Notas.ListarPorEmpresa(empresa.Id)).OrderBy(n => n.Numero).ToList();
        Assert.Equal(new[] { 1, 2, 3 }, notas.Select(n => n.Numero));
        Assert.All(notas, n => Assert.Equal("autorizada", n.Status));
        Assert.Equal(3, notas.Select(n => n.ChaveAcesso).Distinct().Count());
        // Each success writes the note's number plus one. Authorizations happen for note 2, then
        // 1, then 3, and the last write gives 3 + 1 = 4.
        Assert.Equal(4, (await erp.Obter<Repositories.Cadastros.IEmpresaRepository>().BuscarPorId(empresa.Id))!.ProximoNumeroNfe);
        // Reenvio de uma nota já autorizada: a SEFAZ acusa duplicidade e a nota fica rejeitada.
        var (reenviada, r) = await TransmitirAsync(erp, notas[0], empresa);
        Assert.Equal(("204", "rejeitada"), (r.CodigoStatus, reenviada.Status));
    }

    [Fact]
    public async Task GerarDanfe_NotaAutorizada_PdfTrazEmitenteNumeroChaveEItem()
    {
        var empresa = await NovaFilialAsync(erp);
        var nf = await NotaAutorizadaAsync(erp, empresa);

        // GerarPdf returns the path of the PDF, which must equal the DANFE path derived from the
        // access key.
        var pdf = DanfePdfService.GerarPdf(nf, empresa);

        Assert.Equal(AppFolders.GetDanfePath(nf.ChaveAcesso!), pdf);
        var texto = TextoDoPdf(pdf);
        // The comparisons use upper case and no spaces because TextoDoPdf strips all whitespace
        // from the extracted text.
        Assert.Contains(empresa.RazaoSocial.ToUpperInvariant().Replace(" ", ""), texto);
        Assert.Contains("PARAFUSOSEXTAVADO", texto);
        Assert.Contains("Protocolo:" + nf.Protocolo, texto);
        Assert.Contains(nf.ChaveAcesso!, texto);
    }

    [Fact]
    public async Task EnviarEmail_NotaAutorizada_ChegaAoClienteComDanfeEXml()
    {
        var empresa = await NovaFilialAsync(erp);
        var cliente = await NovoClienteAsync(erp, empresa.Id, email: "compras@cliente.test");
        var nf = await NotaAutorizadaAsync(erp, empresa, cliente);
        // The SMTP settings point to a local server without SSL, on the port given by the
        // ERP_TESTE_SMTP_PORTA variable.
        await erp.Obter<IConfiguracaoSistemaRepository>().Salvar(new ConfiguracaoSistema
        {
            Id = Guid.NewGuid(), EmpresaId = empresa.Id,
            SmtpHost = "127.0.0.1", SmtpPorta = int.Parse(ErpFixture.Variavel("ERP_TESTE_SMTP_PORTA")), SmtpUsaSsl = false,
            SmtpUsuario = "nfe", SmtpSenha = "x", SmtpRemetente = "nfe@empresa.test",
        });

        Assert.True(await erp.Obter<INfeEmailService>().EnviarAsync(nf, empresa, cliente.Email!));

        // The access key is the marker because it appears in both attachment names checked below.
        var mensagem = await EsperarEmailAsync(nf.ChaveAcesso!);
        Assert.Contains("To: compras@cliente.test", mensagem);
        Assert.Contains($"DANFE_{nf.ChaveAcesso}.pdf", mensagem);
        Assert.Contains($"{nf.ChaveAcesso}.xml", mensagem);
    }

    [Fact]
    public async Task BuildXml_EmpresaDoLucroReal_IcmsPeloCstECrtDoRegimeNormal()
    {
        var empresa = await NovaFilialAsync(erp);
        // RegimeTributario 4 is set only on the in-memory company passed to BuildXml. The XML must
        // still carry CRT 3 and an ICMS CST, with no CSOSN.
        empresa.RegimeTributario = "4";
        var xml = NfeXmlBuilder.BuildXml(await NovaNotaAsync(erp, empresa), empresa);
        Assert.Contains("<CRT>3</CRT>", xml);
        Assert.Contains("<CST>00</CST>", xml);
        Assert.DoesNotContain("CSOSN", xml);
    }

    [Fact]
    public async Task Cancelar_NotaAutorizada_SefazRegistraEventoEConsultaDevolveCancelada()
    {
        var empresa = await NovaFilialAsync(erp);
        var nf = await NotaAutorizadaAsync(erp, empresa);
        var sefaz = erp.Obter<ISefazService>();

        var r = await sefaz.CancelarAsync(nf.ChaveAcesso!, nf.Protocolo!, "Cliente desistiu da compra", empresa);
        Assert.True(r.Sucesso, r.Mensagem);
        Assert.Equal("135", r.CodigoStatus);
        Assert.Matches("^1[0-9]{14}$", r.Protocolo);
        // Records the cancellation as the screen does. The raw query then confirms that the
        // cancellation protocol lands in protocolo_cancelamento.
        await Notas.AlterarStatus(nf.Id, "cancelada", r.Protocolo, null, "Cliente desistiu da compra", "teste");
        Assert.Equal(r.Protocolo, await Apoio.Valor<string>(erp, "SELECT protocolo_cancelamento FROM notas_fiscais WHERE id = @Id", new { nf.Id }));

        // O protocolo de autorização fica; o do cancelamento vai à sua própria coluna.
        Assert.Equal(("cancelada", nf.Protocolo), (await Notas.ObterPorId(nf.Id)) is { } lida ? (lida.Status, lida.Protocolo) : default);
        Assert.Equal("101", (await sefaz.ConsultarAsync(nf.ChaveAcesso!, empresa)).CodigoStatus);
        // Segundo pedido: a SEFAZ recusa (já cancelada).
        Assert.Equal("218", (await sefaz.CancelarAsync(nf.ChaveAcesso!, nf.Protocolo!, "Cliente desistiu da compra", empresa)).CodigoStatus);
    }

    [Fact]
    public async Task CartaCorrecao_NotaAutorizada_RegistraEventoAssinadoEListaNoHistorico()
    {
        var empresa = await NovaFilialAsync(erp);
        var nf = await NotaAutorizadaAsync(erp, empresa);
        var cce = erp.Obter<ICartaCorrecaoService>();

        // Sequence 1 is the first correction for this note, and the text must pass the length
        // check that the next test exercises.
        var r = await cce.EnviarCCeAsync(nf, "Corrige o endereço de entrega para a Rua B", 1, empresa);

        Assert.True(r.Sucesso, r.MensagemSefaz);
        Assert.Equal("135", r.CodigoStatus);
        var h = Assert.Single(await cce.ListarCCeAsync(nf.Id));
        Assert.Equal((1, r.Protocolo, "autorizado"), (h.NSeqEvento, h.ProtocoloEvento, h.Status));
        // O evento gravado: assinatura válida sobre o infEvento, no padrão da SEFAZ (C14N).
        var xml = new XmlDocument();
        xml.LoadXml((await erp.Obter<ICartaCorrecaoRepository>().ListarPorNota(nf.Id)).Single().XmlEvento!);
        var assinatura = new SignedXml(xml);
        assinatura.LoadXml((XmlElement)xml.GetElementsByTagName("Signature", SignedXml.XmlDsigNamespaceUrl)[0]!);
        Assert.True(assinatura.CheckSignature());
        Assert.Equal(SignedXml.XmlDsigC14NTransformUrl, assinatura.SignedInfo!.CanonicalizationMethod);
        // The signed reference must point to the event Id: the prefix #ID110110, the access key,
        // and 01 for sequence 1.
        Assert.Equal("#ID110110" + nf.ChaveAcesso + "01", ((Reference)assinatura.SignedInfo.References[0]!).Uri);

        // A mesma sequência de novo: a SEFAZ recusa a duplicidade e nada é gravado.
        var repetida = await cce.EnviarCCeAsync(nf, "Outra correção qualquer do texto", 1, empresa);
        Assert.Equal((false, "573"), (repetida.Sucesso, repetida.CodigoStatus));
        // A rejected event is not stored, so the history still holds only the first correction.
        Assert.Single(await cce.ListarCCeAsync(nf.Id));
    }

    [Fact]
    public async Task CartaCorrecao_TextoCurtoOuNotaNaoAutorizada_RecusaSemEnviar()
    {
        var empresa = await NovaFilialAsync(erp);
        var cce = erp.Obter<ICartaCorrecaoService>();
        var autorizada = await NotaAutorizadaAsync(erp, empresa);
        var digitada = await NovaNotaAsync(erp, empresa);

        // Each case must return 400 with nothing sent: a five-character text, sequence 21, and a
        // note still in digitacao.
        Assert.Equal("400", (await cce.EnviarCCeAsync(autorizada, "curto", 1, empresa)).CodigoStatus);
        Assert.Equal("400", (await cce.EnviarCCeAsync(autorizada, "Texto de correção válido aqui", 21, empresa)).CodigoStatus);
        Assert.Equal("400", (await cce.EnviarCCeAsync(digitada, "Texto de correção válido aqui", 1, empresa)).CodigoStatus);
        Assert.Empty(await cce.ListarCCeAsync(autorizada.Id));
    }

    [Fact]
    public async Task ConsultarStatusServico_SefazEmOperacao_RespondeOperandoEmHomologacao()
    {
        var empresa = await NovaFilialAsync(erp);

        var r = await erp.Obter<ISefazService>().ConsultarStatusServicoAsync(empresa);

        Assert.True(r.Sucesso, r.Mensagem);
        Assert.Equal("107", r.CodigoStatus);
        Assert.StartsWith("HOMOLOGAÇÃO - OPERANDO", r.Mensagem);
    }

    [Fact]
    public async Task ValidarXml_SemSchemasNaPasta_XmlAssinadoPassaComAvisoDeSchemasAusentes()
    {
        var empresa = await NovaFilialAsync(erp);
        var nf = await NovaNotaAsync(erp, empresa);
        // Precondition: the schema folder holds no XSD. The next test deletes its own schema in
        // finally, so this holds whatever order the tests run in.
        Assert.Empty(Directory.GetFiles(AppFolders.NFeSchemas, "*.xsd"));

        var xml = NfeXmlBuilder.BuildAndSign(nf, empresa);
        var r = erp.Obter<INfeValidacaoService>().Validar(xml);

        Assert.True(r.Valido);
        Assert.Empty(r.Erros);
        Assert.Contains("Pasta de schemas vazia", r.MensagemSistema);
        Assert.Contains($"Id=\"NFe{nf.ChaveAcesso}\"", xml);
        Assert.Contains("<SignatureValue>", xml);
    }

    [Fact]
    public async Task ValidarXml_SchemaNaPasta_NotaAssinadaPassaESemAssinaturaReprova()
    {
        var empresa = await NovaFilialAsync(erp);
        var nf = await NovaNotaAsync(erp, empresa);
        // The cast gives access to RecarregarSchemas, which makes the service pick up the XSD
        // written below.
        var validacao = (NfeValidacaoService)erp.Obter<INfeValidacaoService>();
        // Schema mínimo do teste: NFe = infNFe seguido da assinatura.
        var xsd = Path.Combine(AppFolders.NFeSchemas, "nfe_v4.00.xsd");
        // The minimal schema accepts any content inside infNFe but requires one following element
        // in the xmldsig namespace, so the presence of the signature decides validity.
        File.WriteAllText(xsd, """
            <xs:schema xmlns:xs="http://www.w3.org/2001/XMLSchema" targetNamespace="http://www.portalfiscal.inf.br/nfe" elementFormDefault="qualified">
              <xs:element name="NFe"><xs:complexType><xs:sequence>
                <xs:element name="infNFe"><xs:complexType><xs:sequence><xs:any processContents="skip" maxOccurs="unbounded"/></xs:sequence><xs:anyAttribute processContents="skip"/></xs:complexType></xs:element>
                <xs:any namespace="http://www.w3.org/2000/09/xmldsig#" processContents="skip"/>
              </xs:sequence></xs:complexType></xs:element>
            </xs:schema>
            """);
        validacao.RecarregarSchemas();
        try
        {
            var assinada = validacao.Validar(NfeXmlBuilder.BuildAndSign(nf, empresa));
            Assert.True(assinada.Valido);
            Assert.Empty(assinada.Erros);
            Assert.Null(assinada.MensagemSistema);

            // BuildXml gets the same access key, so the missing Signature element is what the
            // schema rejects.
            var semAssinatura = validacao.Validar(NfeXmlBuilder.BuildXml(nf, empresa, nf.ChaveAcesso));
            Assert.False(semAssinatura.Valido);
            Assert.Contains(semAssinatura.Erros, e => e.StartsWith("Erro") && e.Contains("NFe"));
        }
        finally
        {
            // Deleting the file and reloading restores the empty schema folder even when an
            // assertion fails, so the other tests see no schemas.
            File.Delete(xsd);
            validacao.RecarregarSchemas();
        }
    }

    private static string TextoDoPdf(string pdf)
    {
        // Na ordem do desenho (-raw) e sem espaços: textos quebrados em linhas voltam a ficar juntos.
        return string.Concat(Apoio.TextoPdf(pdf, "-raw").Where(c => !char.IsWhiteSpace(c)));
    }

    private static async Task<string> EsperarEmailAsync(string marca)
    {
        // Polls Apoio.Emails up to 50 times at 100 ms, about five seconds, and returns the first
        // message that contains the marker. If none arrives, the test fails with XunitException.
        for (int i = 0; i < 50; i++)
        {
            var texto = Apoio.Emails().FirstOrDefault(m => m.Contains(marca));
            if (texto != null) return texto;
            await Task.Delay(100);
        }
        throw new Xunit.Sdk.XunitException("E-mail não chegou ao SMTP de teste.");
    }
}
