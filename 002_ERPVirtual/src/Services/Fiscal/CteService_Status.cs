/*
 * Sends CT-e documents to the state tax authority web services over SOAP 1.2 and turns each XML
 * reply into a CteResult. Each public operation reads the company's environment flag and UF, picks
 * an endpoint from per-UF tables with a shared fallback, builds the request envelope, posts it
 * through SefazService.PostSoap with the matching SOAP action, and hands the reply to a parser.
 * Authorization signs the CT-e first and, on success, joins it with the returned protocol and
 * stores the result; cancellation builds and signs an event first. The public methods catch every
 * exception and return a failed result with status "999" and the chained exception messages.
 */
using System.Net.Http;
using System.Xml;
using ERP.Virtual.Helpers;
using ERP.Virtual.Models.Cadastros;
using ERP.Virtual.Models.Fiscal;

namespace ERP.Virtual.Services.Fiscal;

/// <summary>
/// Common result of every operation here; CodigoStatus holds the returned cStat, or "999" when the
/// reply could not be obtained or parsed, and RespostaRaw is filled only by the authorization
/// parser.
/// </summary>
public record CteResult(
    bool Sucesso,
    string Protocolo,
    string ChaveAcesso,
    string XmlAutorizado,
    string Mensagem,
    string CodigoStatus,
    string? MotivoRejeicao = null,
    string? RespostaRaw = null);

public class CteService : ICteService
{
    // Namespaces dos serviços CTe
    private const string NS_CTE_AUT = "http://www.portalfiscal.inf.br/cte/wsdl/CTeAutorizacao4";
    private const string NS_CTE_EVT = "http://www.portalfiscal.inf.br/cte/wsdl/CTeRecepcaoEvento4";
    private const string NS_CTE_CONS = "http://www.portalfiscal.inf.br/cte/wsdl/CteConsulta4";
    /// <summary>
    /// SOAP action values passed as the last argument of PostSoap, one per service; the status
    /// service defines its own inside its method.
    /// </summary>
    private const string SA_AUT  = "http://www.portalfiscal.inf.br/cte/wsdl/CTeAutorizacao4/cteAutorizacaoLote";
    private const string SA_EVT  = "http://www.portalfiscal.inf.br/cte/wsdl/CTeRecepcaoEvento4/cteRecepcaoEvento";
    private const string SA_CONS = "http://www.portalfiscal.inf.br/cte/wsdl/CteConsulta4/cteConsultaCT";

    // URLs SVRS — padrão para UFs sem endpoint próprio
    private const string SVRS_AUT_PROD  = "https://cte.svrs.rs.gov.br/ws/CTeAutorizacao4/CTeAutorizacao4.asmx";
    /// <summary>
    /// Fallback endpoints for any UF missing from the tables below; the RS entries in those tables
    /// hold the same addresses.
    /// </summary>
    private const string SVRS_AUT_HOM   = "https://cte-homologacao.svrs.rs.gov.br/ws/CTeAutorizacao4/CTeAutorizacao4.asmx";
    private const string SVRS_EVT_PROD  = "https://cte.svrs.rs.gov.br/ws/CTeRecepcaoEvento/CTeRecepcaoEvento4.asmx";
    private const string SVRS_EVT_HOM   = "https://cte-homologacao.svrs.rs.gov.br/ws/CTeRecepcaoEvento/CTeRecepcaoEvento4.asmx";
    private const string SVRS_CONS_PROD = "https://cte.svrs.rs.gov.br/ws/CTeConsulta/CteConsulta4.asmx";
    private const string SVRS_CONS_HOM  = "https://cte-homologacao.svrs.rs.gov.br/ws/CTeConsulta/CteConsulta4.asmx";

    // Dicionários por UF para endpoints com diferenças
    private static readonly Dictionary<string, (string Prod, string Hom)> _autorizacao = new()
    {
        ["SP"] = ("https://cte.fazenda.sp.gov.br/cteWEB/services/CTeAutorizacao4.asmx",
                  "https://homologacao.cte.fazenda.sp.gov.br/cteWEB/services/CTeAutorizacao4.asmx"),
        ["RS"] = ("https://cte.svrs.rs.gov.br/ws/CTeAutorizacao4/CTeAutorizacao4.asmx",
                  "https://cte-homologacao.svrs.rs.gov.br/ws/CTeAutorizacao4/CTeAutorizacao4.asmx"),
        ["MG"] = ("https://cte.fazenda.mg.gov.br/cte/services/CTeAutorizacao4",
                  "https://hnfe.fazenda.mg.gov.br/cte/services/CTeAutorizacao4"),
        ["MT"] = ("https://cte.sefaz.mt.gov.br/ctews2/services/CTeAutorizacao4",
                  "https://homologacao.sefaz.mt.gov.br/ctews2/services/CTeAutorizacao4"),
        ["MS"] = ("https://cte.fazenda.ms.gov.br/ws/CTeAutorizacao4",
                  "https://homologacao.cte.fazenda.ms.gov.br/ws/CTeAutorizacao4"),
        ["PR"] = ("https://cte.fazenda.pr.gov.br/cte/CTeAutorizacao4",
                  "https://homologacao.cte.fazenda.pr.gov.br/cte/CTeAutorizacao4"),
    };

    /// <summary>
    /// Event (cancellation) endpoints, keyed by the same six upper-case UF codes as the
    /// authorization table.
    /// </summary>
    private static readonly Dictionary<string, (string Prod, string Hom)> _eventos = new()
    {
        ["SP"] = ("https://cte.fazenda.sp.gov.br/cteWEB/services/CTeRecepcaoEvento4.asmx",
                  "https://homologacao.cte.fazenda.sp.gov.br/cteWEB/services/CTeRecepcaoEvento4.asmx"),
        ["RS"] = ("https://cte.svrs.rs.gov.br/ws/CTeRecepcaoEvento/CTeRecepcaoEvento4.asmx",
                  "https://cte-homologacao.svrs.rs.gov.br/ws/CTeRecepcaoEvento/CTeRecepcaoEvento4.asmx"),
        ["MG"] = ("https://cte.fazenda.mg.gov.br/cte/services/CTeRecepcaoEvento4",
                  "https://hnfe.fazenda.mg.gov.br/cte/services/CTeRecepcaoEvento4"),
        ["MT"] = ("https://cte.sefaz.mt.gov.br/ctews2/services/CTeRecepcaoEvento4",
                  "https://homologacao.sefaz.mt.gov.br/ctews2/services/CTeRecepcaoEvento4"),
        ["MS"] = ("https://cte.fazenda.ms.gov.br/ws/CTeRecepcaoEvento4",
                  "https://homologacao.cte.fazenda.ms.gov.br/ws/CTeRecepcaoEvento4"),
        ["PR"] = ("https://cte.fazenda.pr.gov.br/cte/CTeRecepcaoEvento4",
                  "https://homologacao.cte.fazenda.pr.gov.br/cte/CTeRecepcaoEvento4"),
    };

    /// <summary>
    /// Query endpoints; the status check also derives its address from this table by text
    /// replacement.
    /// </summary>
    private static readonly Dictionary<string, (string Prod, string Hom)> _consulta = new()
    {
        ["SP"] = ("https://cte.fazenda.sp.gov.br/cteWEB/services/CteConsulta4.asmx",
                  "https://homologacao.cte.fazenda.sp.gov.br/cteWEB/services/CteConsulta4.asmx"),
        ["RS"] = ("https://cte.svrs.rs.gov.br/ws/CTeConsulta/CteConsulta4.asmx",
                  "https://cte-homologacao.svrs.rs.gov.br/ws/CTeConsulta/CteConsulta4.asmx"),
        ["MG"] = ("https://cte.fazenda.mg.gov.br/cte/services/CteConsulta4",
                  "https://hnfe.fazenda.mg.gov.br/cte/services/CteConsulta4"),
        ["MT"] = ("https://cte.sefaz.mt.gov.br/ctews2/services/CteConsulta4",
                  "https://homologacao.sefaz.mt.gov.br/ctews2/services/CteConsulta4"),
        ["MS"] = ("https://cte.fazenda.ms.gov.br/ws/CteConsulta4",
                  "https://homologacao.cte.fazenda.ms.gov.br/ws/CteConsulta4"),
        ["PR"] = ("https://cte.fazenda.pr.gov.br/cte/CteConsulta4",
                  "https://homologacao.cte.fazenda.pr.gov.br/cte/CteConsulta4"),
    };

    private static string GetUrl(Dictionary<string, (string Prod, string Hom)> dic,
                                  string uf, bool hom, string fallback)
    {
        // The UF is upper-cased before lookup, so "sp" finds "SP"; a UF not in the table, such as
        // "BA", gets the fallback, chosen by the caller for the same environment.
        return dic.TryGetValue(uf.ToUpperInvariant(), out var u) ? (hom ? u.Hom : u.Prod) : fallback;
    }

    // ── AUTORIZAR CTE ────────────────────────────────────────────

    public async Task<CteResult> AutorizarAsync(ConhecimentoTransporte cte, Empresa empresa)
    {
        try
        {
            // A missing environment counts as "2", which this code treats as homologation; any
            // other value, such as "1", selects production.
            bool hom = (empresa.AmbienteNfe ?? "2") == "2";
            string uf = empresa.Uf ?? "SP";

            // Gerar XML do CTe assinado
            string xmlCte = CteXmlBuilder.BuildAndSign(cte, empresa);

            // Envelope SOAP
            string loteId = (DateTime.Now.Ticks % 1_000_000_000_000_000L).ToString();
            // Last two digits of the tick count modulo 10^18, at most 18 digits, serve as the
            // batch id; e.g. 1_234_567_890_123_456_789 becomes 234_567_890_123_456_789.
            string url = GetUrl(_autorizacao, uf, hom, hom ? SVRS_AUT_HOM : SVRS_AUT_PROD);
            string soap = MontarEnvelopeAutorizacao(xmlCte, loteId);

            string resposta = await SefazService.PostSoap(url, soap, empresa, SA_AUT);
            // The signed XML is passed on so a successful parse can join it with the returned
            // protocol.
            var result = ParseRespostaAutorizacao(resposta, cte.ChaveAcesso ?? "", xmlCte);

            if (result.Sucesso && !string.IsNullOrWhiteSpace(result.XmlAutorizado))
            {
                // A failure to save the file is swallowed so an already authorized CT-e is still
                // reported as authorized.
                try { AppFolders.SalvarXmlCte(result.ChaveAcesso, result.XmlAutorizado); } catch { }
            }

            return result;
        }
        catch (Exception ex)
        {
            // The full chain of messages goes into Mensagem while MotivoRejeicao keeps only the
            // outermost one.
            return new CteResult(false, "", cte.ChaveAcesso ?? "", "",
                "Erro na comunicação: " + MensagemErro(ex), "999", ex.Message);
        }
    }

    // ── CANCELAR CTE ─────────────────────────────────────────────

    public async Task<CteResult> CancelarAsync(string chave, string protocolo, string motivo, Empresa empresa)
    {
        try
        {
            bool hom = (empresa.AmbienteNfe ?? "2") == "2";
            // Keeps digits only, so "12.345.678/0001-90" becomes "12345678000190".
            string cnpj = Digits(empresa.Cnpj ?? "");
            string uf = empresa.Uf ?? "SP";

            var agora = DateTime.Now;
            // The zzz specifier writes the local UTC offset with a colon, e.g. -03:00.
            string dhEvento = agora.ToString("yyyy-MM-ddTHH:mm:sszzz");
            // The same UF code helper supplies cUF in the status request.
            string cOrgao = SefazEndpoints.GetCodUf(uf);

            // The Id attribute is the fixed prefix, the access key and the suffix 01, so the same
            // key always yields the same Id; the justification is escaped because it is free text.
            string xmlEvento = $@"<infEvento xmlns=""http://www.portalfiscal.inf.br/cte"" Id=""ID110111{chave}01"">
  <cOrgao>{cOrgao}</cOrgao>
  <tpAmb>{empresa.AmbienteNfe ?? "2"}</tpAmb>
  <CNPJ>{cnpj}</CNPJ>
  <chCTe>{chave}</chCTe>
  <dhEvento>{dhEvento}</dhEvento>
  <tpEvento>110111</tpEvento>
  <nSeqEvento>1</nSeqEvento>
  <verEvento>1.00</verEvento>
  <detEvento versao=""1.00"">
    <descEvento>Cancelamento</descEvento>
    <nProt>{protocolo}</nProt>
    <xJust>{EscapeXml(motivo)}</xJust>
  </detEvento>
</infEvento>";

            // The event body is wrapped in its evento element before signing, and the key is
            // passed on to the signer.
            string xmlAssinado = AssinaturaCteHelper.SignEvento(
                $"<evento xmlns=\"http://www.portalfiscal.inf.br/cte\" versao=\"1.00\">{xmlEvento}</evento>",
                empresa, chave);

            string url = GetUrl(_eventos, uf, hom, hom ? SVRS_EVT_HOM : SVRS_EVT_PROD);
            // The event envelope makes its own batch id, using the same tick formula as
            // authorization.
            string soap = MontarEnvelopeEvento(xmlAssinado);

            string resposta = await SefazService.PostSoap(url, soap, empresa, SA_EVT);
            // Only the reply's event status decides success; see ParseRespostaCancelamento.
            return ParseRespostaCancelamento(resposta, chave);
        }
        catch (Exception ex)
        {
            return new CteResult(false, "", chave, "", "Erro no cancelamento: " + MensagemErro(ex), "999");
        }
    }

    // ── CONSULTAR CTE ────────────────────────────────────────────

    public async Task<CteResult> ConsultarAsync(string chave, Empresa empresa)
    {
        try
        {
            bool hom = (empresa.AmbienteNfe ?? "2") == "2";
            string uf = empresa.Uf ?? "SP";
            string url = GetUrl(_consulta, uf, hom, hom ? SVRS_CONS_HOM : SVRS_CONS_PROD);

            // The request carries only the environment and the access key; no signature is added.
            string soap = MontarEnvelopeConsulta(chave, empresa);
            string resposta = await SefazService.PostSoap(url, soap, empresa, SA_CONS);
            return ParseRespostaConsulta(resposta, chave);
        }
        catch (Exception ex)
        {
            return new CteResult(false, "", chave, "", "Erro na consulta: " + MensagemErro(ex), "999");
        }
    }

    // ── CONSULTAR STATUS DO SERVIÇO ──────────────────────────────

    public async Task<CteResult> ConsultarStatusServicoAsync(Empresa empresa)
    {
        try
        {
            bool hom = (empresa.AmbienteNfe ?? "2") == "2";
            string uf = empresa.Uf ?? "SP";
            string urlBase = GetUrl(_consulta, uf, hom, hom ? SVRS_CONS_HOM : SVRS_CONS_PROD);
            // Case-sensitive replacement turns the query address into the status address; e.g. a
            // path ending in CTeConsulta/CteConsulta4.asmx becomes
            // CTeConsulta/CTeStatusServico4.asmx, the directory staying as it was.
            string url = urlBase.Replace("CteConsulta4", "CTeStatusServico4").Replace("cteConsulta4", "cteStatusServico4");

            // Sent as the raw setting with the same "2" default, so it agrees with the hom flag
            // used for the URL.
            string tpAmb = empresa.AmbienteNfe ?? "2";
            string cUf = SefazEndpoints.GetCodUf(uf);

            string soap =
                $"<soap12:Envelope xmlns:soap12=\"http://www.w3.org/2003/05/soap-envelope\">" +
                $"<soap12:Body>" +
                $"<cteDadosMsg xmlns=\"http://www.portalfiscal.inf.br/cte/wsdl/CTeStatusServico4\">" +
                $"<consStatServCte xmlns=\"http://www.portalfiscal.inf.br/cte\" versao=\"4.00\">" +
                $"<tpAmb>{tpAmb}</tpAmb><xServ>STATUS</xServ><cUF>{cUf}</cUF>" +
                $"</consStatServCte></cteDadosMsg></soap12:Body></soap12:Envelope>";

            // SA do status serviço CTe é diferente do SA de consulta
            const string SA_STATUS = "http://www.portalfiscal.inf.br/cte/wsdl/CTeStatusServico4/cteStatusServicoCT";
            string resposta = await SefazService.PostSoap(url, soap, empresa, SA_STATUS);

            var doc = new System.Xml.XmlDocument();
            doc.LoadXml(resposta);

            // The first cStat anywhere in the reply is taken, whatever element holds it; a missing
            // one becomes "999".
            string cStat = Xval(doc, "//*[local-name()='cStat']") ?? "999";
            string xMotivo = Xval(doc, "//*[local-name()='xMotivo']") ?? "";
            bool online = cStat == "107";  // 107 = Serviço em operação

            // Two-line message: environment and state on the first line, with the code shown when
            // not operating, then the reply's reason text.
            string msg = $"{(hom ? "HOMOLOGAÇÃO" : "PRODUÇÃO")} — {(online ? "OPERANDO" : "INDISPONÍVEL [" + cStat + "]")}\n{xMotivo}";
            // Sucesso is true only when the service answered 107.
            return new CteResult(online, "", "", "", msg, cStat);
        }
        catch (Exception ex)
        {
            return new CteResult(false, "", "", "", "Erro ao consultar status: " + MensagemErro(ex), "999");
        }
    }

    // ── ENVELOPES SOAP ───────────────────────────────────────────

    private static string MontarEnvelopeAutorizacao(string xmlCte, string loteId)
        => "<soap12:Envelope xmlns:soap12=\"http://www.w3.org/2003/05/soap-envelope\">" +
           "<soap12:Body><cteDadosMsg xmlns=\"http://www.portalfiscal.inf.br/cte/wsdl/CTeAutorizacao4\">" +
           "<enviCTe xmlns=\"http://www.portalfiscal.inf.br/cte\" versao=\"4.00\">" +
           "<idLote>" + loteId + "</idLote><indSinc>1</indSinc>" +
           xmlCte.Trim() +
           "</enviCTe></cteDadosMsg></soap12:Body></soap12:Envelope>";

    private static string MontarEnvelopeEvento(string xmlEvento)
    {
        // Same tick-based batch id as AutorizarAsync, taken at envelope build time.
        string loteId = (DateTime.Now.Ticks % 1_000_000_000_000_000L).ToString();
        return "<soap12:Envelope xmlns:soap12=\"http://www.w3.org/2003/05/soap-envelope\">" +
               "<soap12:Body><cteDadosMsg xmlns=\"http://www.portalfiscal.inf.br/cte/wsdl/CTeRecepcaoEvento4\">" +
               "<envEvento xmlns=\"http://www.portalfiscal.inf.br/cte\" versao=\"1.00\">" +
               "<idLote>" + loteId + "</idLote>" +
               xmlEvento.Trim() +
               "</envEvento></cteDadosMsg></soap12:Body></soap12:Envelope>";
    }

    private static string MontarEnvelopeConsulta(string chave, Empresa empresa)
    {
        // tpAmb follows the same null-to-"2" rule as the calling methods.
        string tpAmb = empresa.AmbienteNfe ?? "2";
        return "<soap12:Envelope xmlns:soap12=\"http://www.w3.org/2003/05/soap-envelope\">" +
               "<soap12:Body><cteDadosMsg xmlns=\"http://www.portalfiscal.inf.br/cte/wsdl/CteConsulta4\">" +
               "<consSitCTe xmlns=\"http://www.portalfiscal.inf.br/cte\" versao=\"4.00\">" +
               "<tpAmb>" + tpAmb + "</tpAmb><xServ>CONSULTAR</xServ><chCTe>" + chave + "</chCTe>" +
               "</consSitCTe></cteDadosMsg></soap12:Body></soap12:Envelope>";
    }

    // ── PARSE RESPOSTAS ──────────────────────────────────────────

    private static CteResult ParseRespostaAutorizacao(string soapResp, string chave, string xmlCte)
    {
        try
        {
            var doc = new System.Xml.XmlDocument();
            doc.LoadXml(soapResp);
            // Keeps at most 2000 characters of the reply plus an ellipsis for diagnostics; shorter
            // replies are kept whole.
            string raw = soapResp.Length > 2000 ? soapResp[..2000] + "…" : soapResp;

            // The protocol-level cStat inside infProt is preferred; when the reply has no infProt,
            // e.g. a batch rejected as a whole, the first cStat anywhere is used, and "999" if
            // none.
            string cStat = Xval(doc, "//*[local-name()='infProt']/*[local-name()='cStat']")
                        ?? Xval(doc, "//*[local-name()='cStat']") ?? "999";
            string motivo = Xval(doc, "//*[local-name()='infProt']/*[local-name()='xMotivo']")
                         ?? Xval(doc, "//*[local-name()='xMotivo']") ?? "Sem resposta";

            // 100 is the only code treated as authorised; the signed CT-e sent plus the protCTe
            // returned (cteProc) is then stored as the authorised XML.
            if (cStat == "100")
            {
                string protocolo = Xval(doc, "//*[local-name()='nProt']") ?? "";
                // The key echoed by the service wins; the caller's key is used only when the reply
                // has none.
                string chaveRet = Xval(doc, "//*[local-name()='chCTe']") ?? chave;
                // The whole protCTe element, with markup, is copied; an empty string is used when
                // it is absent.
                string protCTe = doc.SelectSingleNode("//*[local-name()='protCTe']")?.OuterXml ?? "";
                // The sent CT-e is trimmed and placed before the protocol, so the stored document
                // contains both the signed CT-e and its authorization.
                string cteProc = $"<cteProc xmlns=\"{CteXmlBuilder.NS_CTE}\" versao=\"4.00\">{xmlCte.Trim()}{protCTe}</cteProc>";
                return new CteResult(true, protocolo, chaveRet, cteProc, "Autorizado", cStat, null, raw);
            }
            // Any other code is a failure, with the reason text used both as message and as
            // rejection reason.
            return new CteResult(false, "", chave, "", motivo, cStat, motivo, raw);
        }
        catch (Exception ex)
        {
            // A reply that is not well-formed XML lands here without raw text.
            return new CteResult(false, "", chave, "", ex.Message, "999");
        }
    }

    private static CteResult ParseRespostaCancelamento(string soapResp, string chave)
    {
        try
        {
            var doc = new System.Xml.XmlDocument();
            doc.LoadXml(soapResp);
            // Only cStat and xMotivo under an infEvento element are read, so a top-level status
            // outside it yields "999" and "Erro".
            string cStat = Xval(doc, "//*[local-name()='infEvento']/*[local-name()='cStat']") ?? "999";
            string motivo = Xval(doc, "//*[local-name()='infEvento']/*[local-name()='xMotivo']") ?? "Erro";
            // cStat 135 = cancelamento confirmado; cStat 155 = após prazo (cancelado fora do prazo)
            bool ok = cStat == "135" || cStat == "155";
            // The event protocol number is returned in Protocolo, empty when absent.
            string nProt = Xval(doc, "//*[local-name()='infEvento']/*[local-name()='nProt']") ?? "";
            return new CteResult(ok, nProt, chave, "", motivo, cStat);
        }
        catch { return new CteResult(false, "", chave, "", "Erro ao processar resposta", "999"); }
    }

    private static CteResult ParseRespostaConsulta(string soapResp, string chave)
    {
        try
        {
            var doc = new System.Xml.XmlDocument();
            doc.LoadXml(soapResp);
            // The first cStat in the reply is read; only 100 marks the result as successful, and
            // no protocol or XML is returned.
            string cStat = Xval(doc, "//*[local-name()='cStat']") ?? "999";
            string motivo = Xval(doc, "//*[local-name()='xMotivo']") ?? "";
            bool autorizado = cStat == "100";
            return new CteResult(autorizado, "", chave, "", motivo, cStat);
        }
        catch { return new CteResult(false, "", chave, "", "Erro ao processar resposta", "999"); }
    }

    // ── HELPERS ──────────────────────────────────────────────────

    private static string? Xval(System.Xml.XmlDocument doc, string xpath)
        => doc.SelectSingleNode(xpath)?.InnerText;

    /// <summary>
    /// Ampersands are replaced first so the entities produced by the later replacements are not
    /// escaped again; "A &amp; B &lt;x&gt;" becomes "A &amp;amp; B &amp;lt;x&amp;gt;".
    /// </summary>
    private static string EscapeXml(string s)
        => s.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;");

    /// <summary>
    /// Keeps characters for which char.IsDigit is true, in order; an empty or digit-free input
    /// gives an empty string.
    /// </summary>
    private static string Digits(string s) => new string(Array.FindAll(s.ToCharArray(), char.IsDigit));

    private static string MensagemErro(Exception ex)
    {
        var partes = new List<string>();
        var e = ex;
        // Walks from the outer exception inward, so messages appear outermost first.
        while (e != null) { partes.Add(e.Message); e = e.InnerException; }
        // Joined with an arrow, e.g. "Timeout → Connection reset".
        return string.Join(" → ", partes);
    }

}

/// <summary>Helper para assinar eventos CTe com o certificado ICP-Brasil.</summary>
internal static class AssinaturaCteHelper
{
    /// <summary>Assina qualquer XML SEFAZ usando o certificado configurado.</summary>
    public static string SignEvento(string xmlEvento, ERP.Virtual.Models.Cadastros.Empresa empresa, string chave)
    {
        // When the company has no certificate configured, the event XML is returned unchanged.
        if (!ERP.Virtual.Services.Fiscal.CertificadoService.TemCertificadoConfigurado(empresa))
            return xmlEvento;

        // Otherwise signing is delegated to the same routine CteXmlBuilder exposes for the CT-e,
        // passing the access key along.
        return CteXmlBuilder.SignCte(xmlEvento, empresa, chave);
    }
}
