/*
 * Sends a correction-letter event for an authorised NF-e to the state web service and records the
 * accepted ones. EnviarCCeAsync validates the input and builds infEvento inside an evento element.
 * It signs that element when the company has a certificate, wraps it in a SOAP 1.2 envelope, posts
 * it through SefazService and parses the reply. Only an accepted reply is written through the
 * repository, and ListarCCeAsync reads stored events back as history records.
 */
using System.Net.Http;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Xml;
using ERP.Virtual.Models.Cadastros;
using ERP.Virtual.Models.Fiscal;

namespace ERP.Virtual.Services.Fiscal;

/// <summary>
/// History view of a stored event, without the row ids and the stored XML.
/// </summary>
public record CartaCorrecaoHistorico(
    int    NSeqEvento,
    string Correcao,
    string ProtocoloEvento,
    DateTime DataEvento,
    string Status);

public class CartaCorrecaoService : ICartaCorrecaoService
{
    private const string EVENTO_CCE   = "110110";
    private const string DESC_EVENTO  = "Carta de Correcao";
    private const string NS_NFE       = "http://www.portalfiscal.inf.br/nfe";

    private readonly ICartaCorrecaoRepository _repo;

    public CartaCorrecaoService(ICartaCorrecaoRepository repo)
        => _repo = repo;

    public async Task<CartaCorrecaoResult> EnviarCCeAsync(
        NotaFiscal nf, string correcao, int nSeqEvento, Empresa empresa)
    {
        // Validation failures return code "400" with the message as error, before any XML or
        // network work.
        var validacao = ValidarCCe(nf, correcao, nSeqEvento);
        if (validacao != null) return new CartaCorrecaoResult(false, "", "", "400", validacao);

        // Any exception from here on, including certificate, network and repository errors,
        // becomes a failed result with code "999" and the exception message; a repository error
        // after an accepted reply is therefore also returned as a failure.
        try
        {
            // A null environment setting defaults to "2", which this code treats as sandbox when
            // choosing the endpoint.
            var    ambiente = empresa.AmbienteNfe ?? "2";
            bool   isSandbox = ambiente == "2";
            var    chave     = nf.ChaveAcesso ?? "";
            var    cnpj      = new string((empresa.Cnpj ?? "").ToCharArray()
                                        .Where(char.IsDigit).ToArray());
            var    dhEvento  = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:sszzz");
            // The event id is "ID", the event type, the 44-character key and the sequence padded
            // to two digits. Sequence 3 ends in "03", giving 54 characters in all, and
            // AssinarEvento references this same value.
            var    idEvento  = $"ID{EVENTO_CCE}{chave}{nSeqEvento:D2}";

            // Monta o evento XML
            var infEvento = MontarInfEvento(idEvento, chave, cnpj, dhEvento,
                                             nSeqEvento, correcao, empresa);

            // Envelope SOAP
            var cUF     = SefazEndpoints.GetCodUf(empresa.Uf ?? "SP");
            var envelope = $@"<evento xmlns=""{NS_NFE}"" versao=""1.00"">{infEvento}</evento>";

            // Assina o evento
            var xmlAssinado = AssinarEvento(envelope, idEvento, empresa);

            // Envia para SEFAZ
            var urlEvento   = SefazEndpoints.GetRecepcaoEvento(empresa.Uf ?? "SP", isSandbox);
            var soapEnvelope = MontarEnvelopeEvento(xmlAssinado, cUF);
            var resp        = await SefazService.PostSoap(urlEvento, soapEnvelope, empresa, "http://www.portalfiscal.inf.br/nfe/wsdl/NFeRecepcaoEvento4/nfeRecepcaoEvento");
            var resultado   = ParseRespostaCCe(resp, chave, nSeqEvento);

            // Persiste
            if (resultado.Sucesso)
            {
                // Only accepted events are stored, with status "autorizado", the returned
                // protocol, the signed evento XML and a fresh local timestamp that can differ
                // slightly from dhEvento.
                await _repo.InserirCCe(new CartaCorrecaoEntity
                {
                    Id             = Guid.NewGuid(),
                    NotaFiscalId   = nf.Id,
                    NSeqEvento     = nSeqEvento,
                    Correcao       = correcao,
                    ProtocoloEvento = resultado.Protocolo,
                    DataEvento     = DateTime.Now,
                    Status         = "autorizado",
                    XmlEvento      = xmlAssinado
                });
            }

            return resultado;
        }
        catch (Exception ex) { return new CartaCorrecaoResult(false, "", $"Erro: {ex.Message}", "999", ex.Message); }
    }

    /// <summary>
    /// Maps stored rows to history records in the repository's sequence order; an unknown note
    /// gives an empty sequence.
    /// </summary>
    public async Task<IEnumerable<CartaCorrecaoHistorico>> ListarCCeAsync(Guid notaFiscalId)
    {
        var lista = await _repo.ListarPorNota(notaFiscalId);
        return lista.Select(e => new CartaCorrecaoHistorico(
            e.NSeqEvento, e.Correcao, e.ProtocoloEvento, e.DataEvento, e.Status));
    }

    // ─── Montagem XML ──────────────────────────────────────────────────────────

    private static string MontarInfEvento(
        string idEvento, string chave, string cnpj,
        string dhEvento, int nSeq, string correcao, Empresa empresa)
    {
        // State code and environment come from the company, falling back to SP and "2" as
        // EnviarCCeAsync does; the Id attribute is the target of the signature reference.
        var cUF     = SefazEndpoints.GetCodUf(empresa.Uf ?? "SP");
        var tpAmb   = empresa.AmbienteNfe ?? "2";

        // The identifying tag is CNPJ when the digit-only string has exactly 14 digits and CPF
        // otherwise, also when it is empty. Only the correction text passes through EscapeXml.
        return $@"<infEvento xmlns=""{NS_NFE}"" Id=""{idEvento}"">
  <cOrgao>{cUF}</cOrgao>
  <tpAmb>{tpAmb}</tpAmb>
  <{(cnpj.Length == 14 ? "CNPJ" : "CPF")}>{cnpj}</{(cnpj.Length == 14 ? "CNPJ" : "CPF")}>
  <chNFe>{chave}</chNFe>
  <dhEvento>{dhEvento}</dhEvento>
  <tpEvento>{EVENTO_CCE}</tpEvento>
  <nSeqEvento>{nSeq}</nSeqEvento>
  <verEvento>1.00</verEvento>
  <detEvento versao=""1.00"">
    <descEvento>{DESC_EVENTO}</descEvento>
    <xCorrecao>{EscapeXml(correcao)}</xCorrecao>
    <xCondUso>A Carta de Correcao e disciplinada pelo paragrafo 1o-A do art. 7o do Convenio S/N, de 15 de dezembro de 1970 e pode ser utilizada para regularizacao de erro ocorrido na emissao de documento fiscal, desde que o erro nao esteja relacionado com: I - as variaveis que determinam o valor do imposto tais como: base de calculo, aliquota, diferenca de preco, quantidade, valor da operacao ou da prestacao; II - a correcao de dados cadastrais que implique mudanca do remetente ou do destinatario; III - a data de emissao ou de saida.</xCondUso>
  </detEvento>
</infEvento>";
    }

    private static string MontarEnvelopeEvento(string xmlEvento, string cUF)
    {
        // The batch id is the current tick count modulo 10^15, so it has at most 15 digits.
        var idLote = (DateTime.Now.Ticks % 1_000_000_000_000_000L).ToString();
        return $@"<soap12:Envelope xmlns:soap12=""http://www.w3.org/2003/05/soap-envelope"">
  <soap12:Body>
    <nfeRecepcaoEvento xmlns=""http://www.portalfiscal.inf.br/nfe/wsdl/NFeRecepcaoEvento4"">
      <nfeDadosMsg xmlns=""http://www.portalfiscal.inf.br/nfe/wsdl/NFeRecepcaoEvento4"">
        <envEvento xmlns=""{NS_NFE}"" versao=""1.00"">
          <idLote>{idLote}</idLote>
          {xmlEvento}
        </envEvento>
      </nfeDadosMsg>
    </nfeRecepcaoEvento>
  </soap12:Body>
</soap12:Envelope>";
    }

    /// <summary>
    /// Signs with an enveloped XML-DSig signature using RSA-SHA1, a SHA-1 digest and inclusive
    /// C14N, and puts the certificate in KeyInfo. Without a configured certificate, the XML is
    /// returned unsigned and the send still proceeds.
    /// </summary>
    private static string AssinarEvento(string xmlEvento, string idEvento, Empresa empresa)
    {
        if (!CertificadoService.TemCertificadoConfigurado(empresa))
            return xmlEvento;

        var cert = CertificadoService.ObterCertificado(empresa);
        // Whitespace from the template's indentation is not kept when loading, so the signed and
        // returned XML is the compact form.
        var xmlDoc = new XmlDocument { PreserveWhitespace = false };
        xmlDoc.LoadXml(xmlEvento);

        var signedXml = new SignedXml(xmlDoc)
        {
            SigningKey = cert.GetRSAPrivateKey()
        };

        signedXml.SignedInfo.SignatureMethod = SignedXml.XmlDsigRSASHA1Url;
        signedXml.SignedInfo.CanonicalizationMethod = SignedXml.XmlDsigC14NTransformUrl;

        // "#" plus idEvento resolves to infEvento through its Id attribute, and the enveloped
        // transform keeps the Signature element out of the digest.
        var reference = new Reference("#" + idEvento);
        reference.DigestMethod = SignedXml.XmlDsigSHA1Url;
        reference.AddTransform(new XmlDsigEnvelopedSignatureTransform());
        reference.AddTransform(new XmlDsigC14NTransform());
        signedXml.AddReference(reference);

        var keyInfo = new KeyInfo();
        keyInfo.AddClause(new KeyInfoX509Data(cert));
        signedXml.KeyInfo = keyInfo;

        signedXml.ComputeSignature();
        // The Signature element is appended as the last child of evento, after infEvento.
        xmlDoc.DocumentElement!.AppendChild(xmlDoc.ImportNode(signedXml.GetXml(), true));

        return xmlDoc.OuterXml;
    }

    /// <summary>
    /// Takes cStat and xMotivo of the event (infEvento), not the batch's, and the first nProt;
    /// missing nodes become "999", "Sem resposta" and an empty protocol.
    /// </summary>
    private static CartaCorrecaoResult ParseRespostaCCe(string soapResp, string chave, int nSeq)
    {
        try
        {
            var doc = new XmlDocument();
            doc.LoadXml(soapResp);
            var ns  = new XmlNamespaceManager(doc.NameTable);
            ns.AddNamespace("nfe", NS_NFE);

            var cStat   = doc.SelectSingleNode("//nfe:infEvento/nfe:cStat",   ns)?.InnerText ?? "999";
            var motivo  = doc.SelectSingleNode("//nfe:infEvento/nfe:xMotivo", ns)?.InnerText ?? "Sem resposta";
            var nProt   = doc.SelectSingleNode("//nfe:nProt",  ns)?.InnerText ?? "";

            // Only these two status codes count as accepted; when accepted, the error field is
            // null, otherwise it repeats the motive.
            var aceito = cStat == "135" || cStat == "136";
            return new CartaCorrecaoResult(aceito, nProt, motivo, cStat, aceito ? null : motivo);
        }
        catch (Exception ex)
        {
            return new CartaCorrecaoResult(false, "", $"Erro no parse: {ex.Message}", "999", ex.Message);
        }
    }

    /// <summary>
    /// Returns the first failing rule's message, or null when all rules pass. The note must have
    /// status "autorizada" and a 44-character key, and the trimmed text must be 15 to 1000
    /// characters, so "  abc  " fails with length 3.
    /// </summary>
    private static string? ValidarCCe(NotaFiscal nf, string correcao, int nSeq)
    {
        if (nf.Status != "autorizada")              return "Apenas notas autorizadas aceitam Carta de Correção.";
        if (string.IsNullOrWhiteSpace(nf.ChaveAcesso) || nf.ChaveAcesso.Length != 44)
                                                     return "Chave de acesso inválida ou ausente.";
        if (string.IsNullOrWhiteSpace(correcao))    return "Informe o texto da correção.";

        var txt = correcao.Trim();
        if (txt.Length < 15)   return "A correção deve ter ao menos 15 caracteres (exigência SEFAZ).";
        if (txt.Length > 1000) return "A correção não pode exceder 1.000 caracteres.";
        // Accepted sequence numbers are 1 to 20; the upper bound is checked first, so 21 and 0 get
        // different messages.
        if (nSeq > 20)         return "Uma NF-e aceita no máximo 20 Cartas de Correção.";
        if (nSeq < 1)          return "Número de sequência inválido.";

        return null;
    }

    /// <summary>
    /// The ampersand is replaced first so the entities produced by later replacements are not
    /// escaped again: "&lt;" becomes "&amp;lt;", not "&amp;amp;lt;".
    /// </summary>
    private static string EscapeXml(string s) =>
        s.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;")
         .Replace("\"", "&quot;").Replace("'", "&apos;");
}
