/*
 * Sends NF-e documents and events to the state tax authority's SOAP web services and turns each
 * reply into a SefazResult. Each public operation follows the same path: it reads the environment
 * and state from the Empresa, builds a payload (a signed NF-e, a signed cancellation event, or a
 * plain query), wraps it in a SOAP 1.2 envelope, posts it through PostSoap with the company's
 * client certificate, and passes the raw reply to the matching Parse method. Each public operation
 * catches its own exceptions and returns a failed result with status "999" and the chained
 * exception messages, so callers get a result instead of an exception. The only shared state is
 * the fixed 60-second timeout and the injected XSD validator that authorization uses.
 */
using System.Net.Http;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Xml;
using ERP.Virtual.Models;
using ERP.Virtual.Models.Fiscal;
using ERP.Virtual.Models.Cadastros;

namespace ERP.Virtual.Services.Fiscal;

/// <summary>
/// Apart from the injected validator, all helpers are static and keep no state between calls, so
/// each operation builds its own envelope, HTTP client and parsed document.
/// </summary>
public class SefazService : ISefazService
{
    /// <summary>
    /// Applies to the whole HTTP exchange in PostSoap, covering both sending and reading the reply;
    /// when it runs out, the exception reaches the caller's catch and becomes a "999" result.
    /// </summary>
    private static readonly TimeSpan _timeout = TimeSpan.FromSeconds(60);

    /// <summary>
    /// Read only by AutorizarAsync, which runs it on the signed XML before anything is sent.
    /// </summary>
    private readonly INfeValidacaoService _validacao;

    public SefazService(INfeValidacaoService validacao)
    {
        _validacao = validacao;
    }

    // ---------------------------------------------------------------
    // AUTORIZAÇÃO (NF-e modelo 55) — slice Fase 1
    // ---------------------------------------------------------------

    public async Task<SefazResult> AutorizarAsync(NotaFiscal nf, Empresa empresa)
    {
        try
        {
            // A null AmbienteNfe counts as "2", which means homologação; any other value selects
            // the production endpoints. The raw value, with the same default, is also what goes
            // out as tpAmb in the other operations.
            bool homologacao = (empresa.AmbienteNfe ?? "2") == "2";
            // A missing state falls back to "SP", and that value decides which endpoint
            // SefazEndpoints returns.
            string uf        = empresa.Uf ?? "SP";

            // Signing happens before validation, so the validator checks exactly the text that
            // will be sent. The same signed string is later embedded in the nfeProc built by
            // ParseRespostaAutorizacao.
            string xmlAssinado = NfeXmlBuilder.BuildAndSign(nf, empresa);

            // ✅ MOD-01: Validar contra XSD antes de enviar à SEFAZ
            ValidacaoXsdResult validacao;
            try
            {
                // This inner try keeps a validator exception from reaching the outer catch, where
                // it would be reported as a communication error with status "999".
                validacao = _validacao.Validar(xmlAssinado);
            }
            catch (Exception exValidacao)
            {
                // Falha do próprio validador não bloqueia o envio
                validacao = new ValidacaoXsdResult(true, Array.Empty<string>(), exValidacao.Message);
            }

            // An invalid result stops here before any network call and uses status "XSD", so
            // callers can tell it apart from codes returned by the authority. The message lists at
            // most 10 errors, but the count covers all of them: with 14 errors, 10 lines are shown
            // and MotivoRejeicao reads "Validação XSD: 14 erro(s)".
            if (!validacao.Valido)
            {
                string resumo = string.Join("\n", validacao.Erros.Take(10));
                return new SefazResult(
                    Sucesso:         false,
                    Protocolo:       string.Empty,
                    ChaveAcesso:     nf.ChaveAcesso ?? string.Empty,
                    XmlAutorizado:   string.Empty,
                    Mensagem:        $"XML inválido contra o schema XSD — verifique os campos:\n\n{resumo}",
                    CodigoStatus:    "XSD",
                    MotivoRejeicao:  $"Validação XSD: {validacao.Erros.Count} erro(s)");
            }

            // Gera idLote numérico (até 15 dígitos, a partir dos ticks do relógio)
            string loteId = (DateTime.Now.Ticks % 1000000000000000L).ToString();

            // Each state and environment pair has its own authorization endpoint, resolved by
            // SefazEndpoints.
            string url      = SefazEndpoints.GetAutorizacao(uf, homologacao);
            string envelope = MontarEnvelopeAutorizacao(xmlAssinado, loteId);

            // The action URI passed here goes into the Content-Type action parameter, which SOAP
            // 1.2 uses instead of a SOAPAction header.
            string soapResp = await PostSoap(url, envelope, empresa,
                "http://www.portalfiscal.inf.br/nfe/wsdl/NFeAutorizacao4/nfeAutorizacaoLote");

            // The signed XML is passed along so the authorized nfeProc is built from the exact
            // bytes that were sent, not rebuilt from the model.
            var result = ParseRespostaAutorizacao(soapResp, xmlAssinado);

            // Persiste o XML autorizado (protNFe) na pasta nfe\ para a busca por XML resolver
            // com folga. Não altera a decisão de autorização nem o resultado caso a escrita falhe.
            if (result.Sucesso && !string.IsNullOrWhiteSpace(result.XmlAutorizado))
            {
                // The null-forgiving operator holds because the condition above has already
                // checked XmlAutorizado; the key used as the file identity is the chNFe from the
                // reply.
                try { Helpers.AppFolders.SalvarXmlNFe(result.ChaveAcesso, result.XmlAutorizado!); }
                catch { /* melhor esforço */ }
            }

            return result;
        }
        catch (Exception ex)
        {
            // Joins the whole InnerException chain, so a TLS failure wrapped in an
            // HttpRequestException shows both messages, outer first.
            string msgCompleta = MontarMensagemErro(ex);
            return new SefazResult(
                Sucesso: false, Protocolo: string.Empty, ChaveAcesso: nf.ChaveAcesso ?? string.Empty,
                XmlAutorizado: string.Empty, Mensagem: "Erro na comunicação: " + msgCompleta,
                CodigoStatus: "999", MotivoRejeicao: msgCompleta);
        }
    }

    // ---------------------------------------------------------------
    // CANCELAMENTO
    // ---------------------------------------------------------------

    public async Task<SefazResult> CancelarAsync(
        string chave, string protocolo, string motivo, Empresa empresa)
    {
        try
        {
            // Same environment rule as authorization: null or "2" means homologação.
            bool homologacao = (empresa.AmbienteNfe ?? "2") == "2";
            // Keeps only digits, so a masked CNPJ such as "12.345.678/0001-90" becomes
            // "12345678000190"; a null CNPJ gives an empty element.
            string cnpj      = new string((empresa.Cnpj ?? "").Where(char.IsDigit).ToArray());
            // The "zzz" specifier adds the local UTC offset (for example "-03:00"), so dhEvento
            // carries an explicit time zone.
            string dhEvento  = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:sszzz");
            // Fixed at "1" and padded to "01" inside the Id attribute, so every cancellation built
            // here is sent as the first event in the sequence for that key.
            string nSeqEvento = "1";

            // The Id is "ID" followed by the event type, the access key and the two-digit
            // sequence, the same pieces used in tpEvento, chNFe and nSeqEvento. Only the free-text
            // justification goes through EscapeXml.
            string infEvento = $@"<infEvento xmlns=""http://www.portalfiscal.inf.br/nfe"" Id=""ID110111{chave}{nSeqEvento.PadLeft(2, '0')}"">
                  <cOrgao>{SefazEndpoints.GetCodUf(empresa.Uf ?? "SP")}</cOrgao>
                  <tpAmb>{empresa.AmbienteNfe ?? "2"}</tpAmb>
                  <CNPJ>{cnpj}</CNPJ>
                  <chNFe>{chave}</chNFe>
                  <dhEvento>{dhEvento}</dhEvento>
                  <tpEvento>110111</tpEvento>
                  <nSeqEvento>{nSeqEvento}</nSeqEvento>
                  <verEvento>1.00</verEvento>
                  <detEvento versao=""1.00"">
                    <descEvento>Cancelamento</descEvento>
                    <nProt>{protocolo}</nProt>
                    <xJust>{EscapeXml(motivo)}</xJust>
                  </detEvento>
                </infEvento>";

            // The infEvento is wrapped in evento before signing because the signature is added to
            // the whole event document, not just to the infEvento.
            string xmlEvento = $@"<evento xmlns=""http://www.portalfiscal.inf.br/nfe"" versao=""1.00"">{infEvento}</evento>";
            string xmlSigned = AssinaturaHelper.SignEvento(xmlEvento, empresa);

            string url     = SefazEndpoints.GetRecepcaoEvento(empresa.Uf ?? "SP", homologacao);
            // The event envelope creates its own lote id from the clock, separate from any id used
            // during authorization.
            string envelope = MontarEnvelopeEvento(xmlSigned);
            string soapResp = await PostSoap(url, envelope, empresa,
                "http://www.portalfiscal.inf.br/nfe/wsdl/NFeRecepcaoEvento4/nfeRecepcaoEvento");

            // The caller's key is passed so the result names the note even when the reply does not
            // echo it.
            return ParseRespostaCancelamento(soapResp, chave);
        }
        catch (Exception ex)
        {
            string msgCompleta = MontarMensagemErro(ex);
            return new SefazResult(
                Sucesso: false, Protocolo: string.Empty, ChaveAcesso: chave,
                XmlAutorizado: string.Empty, Mensagem: "Erro no cancelamento: " + msgCompleta,
                CodigoStatus: "999", MotivoRejeicao: msgCompleta);
        }
    }

    // ---------------------------------------------------------------
    // CONSULTA
    // ---------------------------------------------------------------

    public async Task<SefazResult> ConsultarAsync(string chave, Empresa empresa)
    {
        try
        {
            // Consultation uses the same environment and state defaults as the other operations.
            bool   homologacao = (empresa.AmbienteNfe ?? "2") == "2";
            string uf          = empresa.Uf ?? "SP";

            string url      = SefazEndpoints.GetConsultaProtocolo(uf, homologacao);
            // The query carries only tpAmb and the access key; no signature is applied.
            string envelope = MontarEnvelopeConsulta(chave, empresa);
            string soapResp = await PostSoap(url, envelope, empresa,
                "http://www.portalfiscal.inf.br/nfe/wsdl/NfeConsulta4/nfeConsultaNF");

            // Success here means only that the note's current status code is 100.
            return ParseRespostaConsulta(soapResp, chave);
        }
        catch (Exception ex)
        {
            string msgCompleta = MontarMensagemErro(ex);
            return new SefazResult(
                Sucesso: false, Protocolo: string.Empty, ChaveAcesso: chave,
                XmlAutorizado: string.Empty, Mensagem: "Erro na consulta: " + msgCompleta,
                CodigoStatus: "999", MotivoRejeicao: msgCompleta);
        }
    }

    // ---------------------------------------------------------------
    // STATUS DO SERVIÇO
    // ---------------------------------------------------------------

    public async Task<SefazResult> ConsultarStatusServicoAsync(Empresa empresa)
    {
        try
        {
            // tpAmb goes out unchanged, while homologacao is used both to pick the URL and to
            // label the result message.
            bool   homologacao = (empresa.AmbienteNfe ?? "2") == "2";
            string uf          = empresa.Uf ?? "SP";
            string tpAmb       = empresa.AmbienteNfe ?? "2";
            // cUF is the numeric state code from SefazEndpoints, not the two-letter abbreviation.
            string codUf       = SefazEndpoints.GetCodUf(uf);

            // The final URL depends only on the state and environment given to
            // DerivarUrlStatusServico.
            string url      = DerivarUrlStatusServico(SefazEndpoints.GetConsultaProtocolo(uf, homologacao), uf, homologacao);
            string envelope = MontarEnvelopeStatusServico(tpAmb, codUf);
            string soapResp = await PostSoap(url, envelope, empresa,
                "http://www.portalfiscal.inf.br/nfe/wsdl/NFeStatusServico4/nfeStatusServicoNF");

            // The environment flag is passed only so the message can say which environment was
            // queried.
            return ParseRespostaStatusServico(soapResp, homologacao);
        }
        catch (Exception ex)
        {
            string msgCompleta = MontarMensagemErro(ex);
            return new SefazResult(
                Sucesso: false, Protocolo: string.Empty, ChaveAcesso: string.Empty,
                XmlAutorizado: string.Empty, Mensagem: "Erro ao consultar status: " + msgCompleta,
                CodigoStatus: "999", MotivoRejeicao: msgCompleta);
        }
    }

    /// <summary>
    /// Matches the state case-insensitively, so "sp" and "SP" pick the same entry. Any state not
    /// listed, including an empty string, falls through to the default shared endpoint.
    /// </summary>
    private static string DerivarUrlStatusServico(string urlBase, string uf, bool homologacao)
        => uf.ToUpperInvariant() switch
        {
            "SP" => homologacao
                ? "https://homologacao.nfe.fazenda.sp.gov.br/ws/nfestatusservico4.asmx"
                : "https://nfe.fazenda.sp.gov.br/ws/nfestatusservico4.asmx",
            "RS" => homologacao
                ? "https://nfe-homologacao.sefazrs.rs.gov.br/ws/NfeStatusServico/NfeStatusServico4.asmx"
                : "https://nfe.sefazrs.rs.gov.br/ws/NfeStatusServico/NfeStatusServico4.asmx",
            "MG" => homologacao
                ? "https://hnfe.fazenda.mg.gov.br/nfe2/services/NFeStatusServico4"
                : "https://nfe.fazenda.mg.gov.br/nfe2/services/NFeStatusServico4",
            "MT" => homologacao
                ? "https://homologacao.sefaz.mt.gov.br/nfews/v2/services/NfeStatusServico4"
                : "https://nfe.sefaz.mt.gov.br/nfews/v2/services/NfeStatusServico4",
            "AM" => homologacao
                ? "https://homnfe.sefaz.am.gov.br/services2/NfeStatusServico4"
                : "https://nfe.sefaz.am.gov.br/services2/NfeStatusServico4",
            "BA" => homologacao
                ? "https://hnfe.sefaz.ba.gov.br/webservices/NFeStatusServico4/NFeStatusServico4.asmx"
                : "https://nfe.sefaz.ba.gov.br/webservices/NFeStatusServico4/NFeStatusServico4.asmx",
            "CE" => homologacao
                ? "https://nfeh.sefaz.ce.gov.br/nfe4/services/NFeStatusServico4"
                : "https://nfe.sefaz.ce.gov.br/nfe4/services/NFeStatusServico4",
            "PE" => homologacao
                ? "https://nfehomolog.sefaz.pe.gov.br/nfe-service/services/NFeStatusServico4"
                : "https://nfe.sefaz.pe.gov.br/nfe-service/services/NFeStatusServico4",
            "PR" => homologacao
                ? "https://homologacao.nfe.fazenda.pr.gov.br/nfe/NFeStatusServico4"
                : "https://nfe.fazenda.pr.gov.br/nfe/NFeStatusServico4",
            "GO" => homologacao
                ? "https://homolog.sefaz.go.gov.br/nfe/services/NFeStatusServico4"
                : "https://nfe.sefaz.go.gov.br/nfe/services/NFeStatusServico4",
            "MS" => homologacao
                ? "https://homologacao.nfe.fazenda.ms.gov.br/ws/NFeStatusServico4"
                : "https://nfe.fazenda.ms.gov.br/ws/NFeStatusServico4",
            _ => homologacao
                ? "https://nfe-homologacao.svrs.rs.gov.br/ws/NfeStatusServico/NfeStatusServico4.asmx"
                : "https://nfe.svrs.rs.gov.br/ws/NfeStatusServico/NfeStatusServico4.asmx"
        };

    // ---------------------------------------------------------------
    // SOAP ENVELOPES
    // ---------------------------------------------------------------

    private static string MontarEnvelopeAutorizacao(string xmlNfe, string loteId)
        => $"<soap12:Envelope xmlns:soap12=\"http://www.w3.org/2003/05/soap-envelope\">" +
           $"<soap12:Body>" +
           $"<nfeDadosMsg xmlns=\"http://www.portalfiscal.inf.br/nfe/wsdl/NFeAutorizacao4\">" +
           $"<enviNFe xmlns=\"http://www.portalfiscal.inf.br/nfe\" versao=\"4.00\">" +
           $"<idLote>{loteId}</idLote>" +
           $"<indSinc>1</indSinc>" +
           xmlNfe.Trim() +
           $"</enviNFe></nfeDadosMsg></soap12:Body></soap12:Envelope>";

    /// <summary>
    /// Ticks modulo 10^15 keeps the lote id to at most 15 digits, the same rule used for
    /// authorization.
    /// </summary>
    private static string MontarEnvelopeEvento(string xmlEvento)
    {
        string loteId = (DateTime.Now.Ticks % 1000000000000000L).ToString();
        return "<soap12:Envelope xmlns:soap12=\"http://www.w3.org/2003/05/soap-envelope\"><soap12:Body>" +
               "<nfeDadosMsg xmlns=\"http://www.portalfiscal.inf.br/nfe/wsdl/NFeRecepcaoEvento4\">" +
               "<envEvento xmlns=\"http://www.portalfiscal.inf.br/nfe\" versao=\"1.00\">" +
               $"<idLote>{loteId}</idLote>" + xmlEvento.Trim() +
               "</envEvento></nfeDadosMsg></soap12:Body></soap12:Envelope>";
    }

    /// <summary>
    /// The consultation envelope depends only on the access key and the company's tpAmb value.
    /// </summary>
    private static string MontarEnvelopeConsulta(string chave, Empresa empresa)
        => "<soap12:Envelope xmlns:soap12=\"http://www.w3.org/2003/05/soap-envelope\">" +
           "<soap12:Body>" +
           "<nfeDadosMsg xmlns=\"http://www.portalfiscal.inf.br/nfe/wsdl/NfeConsulta4\">" +
           "<consSitNFe xmlns=\"http://www.portalfiscal.inf.br/nfe\" versao=\"4.00\">" +
           $"<tpAmb>{empresa.AmbienteNfe ?? "2"}</tpAmb>" +
           "<xServ>CONSULTAR</xServ>" +
           $"<chNFe>{chave}</chNFe>" +
           "</consSitNFe>" +
           "</nfeDadosMsg></soap12:Body></soap12:Envelope>";

    /// <summary>
    /// Both values are already in their final wire format when passed in; this method only places
    /// them in the XML.
    /// </summary>
    private static string MontarEnvelopeStatusServico(string tpAmb, string codUf)
        => "<soap12:Envelope xmlns:soap12=\"http://www.w3.org/2003/05/soap-envelope\">" +
           "<soap12:Body>" +
           "<nfeDadosMsg xmlns=\"http://www.portalfiscal.inf.br/nfe/wsdl/NFeStatusServico4\">" +
           "<consStatServ xmlns=\"http://www.portalfiscal.inf.br/nfe\" versao=\"4.00\">" +
           $"<tpAmb>{tpAmb}</tpAmb>" +
           $"<cUF>{codUf}</cUF>" +
           "<xServ>STATUS</xServ>" +
           "</consStatServ>" +
           "</nfeDadosMsg></soap12:Body></soap12:Envelope>";

    // ---------------------------------------------------------------
    // HTTP SOAP MTLS
    // ---------------------------------------------------------------

    internal static async Task<string> PostSoap(string url, string envelope, Empresa empresa, string soapAction)
    {
        // With no certificate configured, the request is still sent, just without a client
        // certificate.
        X509Certificate2? cert = null;

        if (CertificadoService.TemCertificadoConfigurado(empresa))
        {
            cert = CertificadoService.ObterCertificado(empresa);
        }

        // The handler allows only TLS 1.2 for this connection.
        var handler = new HttpClientHandler
        {
            SslProtocols = SslProtocols.Tls12
        };

        if (cert != null)
            handler.ClientCertificates.Add(cert);

        // A new client and handler are created for each call, so the certificate and timeout
        // always match the Empresa passed in.
        using var client = new HttpClient(handler) { Timeout = _timeout };

        // UTF8Encoding(false) writes no byte-order mark, so the body starts directly with the
        // envelope's first "<".
        byte[] corpo = new UTF8Encoding(false).GetBytes(envelope);
        using var content = new ByteArrayContent(corpo);

        // The charset and quoted action are added without header parsing, so the Content-Type
        // reaches the server as written.
        string ctValue = "application/soap+xml; charset=utf-8; action=\"" + soapAction + "\"";
        content.Headers.TryAddWithoutValidation("Content-Type", ctValue);

        using var request = new HttpRequestMessage(HttpMethod.Post, url)
        {
            Content = content
        };

        HttpResponseMessage response;
        string resposta;
        try
        {
            // A non-success HTTP status does not throw here; the body is returned whatever the
            // status code, and the Parse methods decide from its content.
            response = await client.SendAsync(request);
            resposta = await response.Content.ReadAsStringAsync();
        }
        catch (Exception ex)
        {
            // Failures are logged with the outgoing envelope, then rethrown with "throw;" so the
            // original stack trace reaches the caller's catch.
            SefazLogger.GravarErro(soapAction, url, envelope, ex);
            throw;
        }

        // Each completed exchange is logged with the request, status code, response headers and
        // body, including error statuses.
        SefazLogger.GravarCiclo(soapAction, url, ctValue, envelope,
            (int)response.StatusCode, response.Headers.ToString(), resposta);
        return resposta;
    }

    // ---------------------------------------------------------------
    // PARSE DE RESPOSTAS
    // ---------------------------------------------------------------

    private static SefazResult ParseRespostaAutorizacao(string soapResp, string xmlNfe)
    {
        try
        {
            // LoadXml throws on any reply that is not well-formed XML, such as an HTML error page;
            // the catch below turns that into a "999" result.
            var doc = new XmlDocument();
            doc.LoadXml(soapResp);

            // Resposta completa do webservice (soapResp), antes de extrair só o protNFe.
            string respostaSefaz = soapResp.Length > 2000
                ? soapResp.Substring(0, 2000) + "…"
                : soapResp;

            // cStat do protocolo (infProt) é o que indica Autorizado/Rejeitado de fato.
            string cStat = Xval(doc, "//*[local-name()='infProt']/*[local-name()='cStat']") ?? Xval(doc, "//*[local-name()='cStat']") ?? "999";
            // Like cStat, xMotivo is read from infProt first, then from the first xMotivo anywhere
            // in the reply (the batch-level one), and only then falls back to a fixed text.
            string xMot  = Xval(doc, "//*[local-name()='infProt']/*[local-name()='xMotivo']") ?? Xval(doc, "//*[local-name()='xMotivo']") ?? "Sem resposta";

            // Only status 100 counts as authorized; every other code, including a batch-level code
            // when no infProt exists, goes to the rejection branch.
            if (cStat == "100")
            {
                // nProt and chNFe are taken from their first occurrence anywhere in the reply,
                // which in a synchronous single-note batch is the note's protocol.
                string protocolo = Xval(doc, "//*[local-name()='nProt']") ?? string.Empty;
                string chaveRet  = Xval(doc, "//*[local-name()='chNFe']") ?? string.Empty;
                // XML autorizado = a NF-e assinada que foi enviada + o protNFe devolvido (nfeProc).
                string protNFe   = doc.SelectSingleNode("//*[local-name()='protNFe']")?.OuterXml ?? string.Empty;
                // The result wraps the sent NF-e followed by the returned protNFe, for example
                // <nfeProc ...><NFe>...</NFe><protNFe>...</protNFe></nfeProc>; an absent protNFe
                // leaves only the NFe inside.
                return new SefazResult(
                    Sucesso:         true,
                    Protocolo:       protocolo,
                    ChaveAcesso:     chaveRet,
                    XmlAutorizado:   $"<nfeProc xmlns=\"{NfeXmlBuilder.NS}\" versao=\"4.00\">{xmlNfe.Trim()}{protNFe}</nfeProc>",
                    Mensagem:        "Autorizado",
                    CodigoStatus:    cStat,
                    MotivoRejeicao:  null,
                    RespostaRaw:     respostaSefaz);
            }

            // On rejection, the reason text is used as both the message and MotivoRejeicao, and
            // the trimmed raw reply is kept for diagnosis.
            return new SefazResult(
                Sucesso:         false,
                Protocolo:       string.Empty,
                ChaveAcesso:     string.Empty,
                XmlAutorizado:   string.Empty,
                Mensagem:        xMot,
                CodigoStatus:    cStat,
                MotivoRejeicao:  xMot,
                RespostaRaw:     respostaSefaz);
        }
        catch (Exception ex)
        {
            // Unlike the branches above, a failure while parsing carries no raw reply, only the
            // exception message with status "999".
            return new SefazResult(false, string.Empty, string.Empty, string.Empty,
                ex.Message, "999", null);
        }
    }

    private static SefazResult ParseRespostaCancelamento(string soapResp, string chave)
    {
        try
        {
            var doc = new XmlDocument();
            doc.LoadXml(soapResp);
            // Only cStat and xMotivo inside infEvento are read, so a batch-level code outside it
            // does not decide the outcome.
            string cStat = Xval(doc, "//*[local-name()='infEvento']/*[local-name()='cStat']") ?? "999";
            string xMot  = Xval(doc, "//*[local-name()='infEvento']/*[local-name()='xMotivo']") ?? "Erro";
            // Both 135 and 155 count as a successful cancellation; any other code, or a missing
            // one defaulting to "999", is a failure.
            bool ok = cStat == "135" || cStat == "155";
            string nProt = Xval(doc, "//*[local-name()='infEvento']/*[local-name()='nProt']") ?? string.Empty;
            return new SefazResult(ok, nProt, chave, string.Empty, xMot, cStat, null);
        }
        catch
        {
            return new SefazResult(false, string.Empty, chave, string.Empty,
                "Erro parse", "999", null);
        }
    }

    private static SefazResult ParseRespostaConsulta(string soapResp, string chave)
    {
        try
        {
            var doc = new XmlDocument();
            doc.LoadXml(soapResp);
            // Takes the first cStat anywhere in the reply. The message is always "Consulta OK", so
            // callers must check Sucesso or CodigoStatus for the outcome.
            string cStat = Xval(doc, "//*[local-name()='cStat']") ?? "999";
            return new SefazResult(cStat == "100", string.Empty, chave, string.Empty,
                "Consulta OK", cStat, null);
        }
        catch
        {
            return new SefazResult(false, string.Empty, chave, string.Empty,
                "Erro parse", "999", null);
        }
    }

    private static SefazResult ParseRespostaStatusServico(string soapResp, bool homologacao)
    {
        try
        {
            var doc = new XmlDocument();
            doc.LoadXml(soapResp);
            string cStat    = Xval(doc, "//*[local-name()='cStat']") ?? "999";
            string xMot     = Xval(doc, "//*[local-name()='xMotivo']") ?? "Sem resposta";
            string dhRecbto = Xval(doc, "//*[local-name()='dhRecbto']") ?? string.Empty;

            // Only 107 counts as operating. For example, homologação with 107 gives "HOMOLOGAÇÃO -
            // OPERANDO", and production with 108 gives "PRODUÇÃO - INDISPONÍVEL [108]".
            bool operando   = cStat == "107";
            string ambiente = homologacao ? "HOMOLOGAÇÃO" : "PRODUÇÃO";
            string situacao = operando ? "OPERANDO" : "INDISPONÍVEL [" + cStat + "]";
            string mensagem = ambiente + " - " + situacao;

            // The receipt time is added as a third line only when the reply has one; xMotivo
            // always follows on the second line.
            if (!string.IsNullOrEmpty(dhRecbto))
                mensagem = mensagem + "\n" + xMot + "\nÚltimo retorno: " + dhRecbto;
            else
                mensagem = mensagem + "\n" + xMot;

            return new SefazResult(operando, string.Empty, string.Empty, string.Empty,
                mensagem, cStat, null);
        }
        catch (Exception ex)
        {
            return new SefazResult(false, string.Empty, string.Empty, string.Empty,
                "Erro ao interpretar resposta: " + ex.Message, "999", null);
        }
    }

    // ---------------------------------------------------------------
    // HELPERS
    // ---------------------------------------------------------------

    private static string? Xval(XmlDocument doc, string xpath)
        => doc.SelectSingleNode(xpath)?.InnerText;

    /// <summary>
    /// The ampersand is replaced first, so the entities added by the later replacements are not
    /// escaped again: "A&lt;B &amp; C" becomes "A&amp;lt;B &amp;amp; C". Only these three
    /// characters are changed.
    /// </summary>
    private static string EscapeXml(string s)
        => s.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;");

    /// <summary>
    /// Walks from the outer exception inward and joins the messages with arrows, for example "Erro
    /// A → Erro B" for an exception wrapping one inner exception.
    /// </summary>
    private static string MontarMensagemErro(Exception ex)
    {
        var mensagens = new List<string>();
        var atual     = ex;

        while (atual != null)
        {
            mensagens.Add(atual.Message);
            atual = atual.InnerException;
        }

        return string.Join(" → ", mensagens);
    }
}

/// <summary>
/// Helper estático para assinatura de eventos de NF-e (cancelamento/CC-e).
/// </summary>
internal static class AssinaturaHelper
{
    /// <summary>
    /// Called by CancelarAsync with the whole evento document, and its return value goes straight
    /// into the event envelope.
    /// </summary>
    public static string SignEvento(string xmlEvento, Empresa empresa)
    {
        // Returns the event unchanged when no certificate is configured; Sign references the
        // infEvento Id, so no key is passed.
        if (!CertificadoService.TemCertificadoConfigurado(empresa))
            return xmlEvento;

        // Reutiliza o método Sign do NfeXmlBuilder (público)
        return NfeXmlBuilder.Sign(xmlEvento, empresa, string.Empty);
    }
}
