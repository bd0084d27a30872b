/*
 * Queries the national distribution web service for fiscal documents newer than a given sequence
 * number (NSU) and turns the reply into DfeDocumento records. ConsultarDistribuicaoAsync builds a
 * SOAP 1.2 envelope from four values: the company's environment, its state code, its CNPJ reduced
 * to digits and the last NSU. It posts the envelope through SefazService.PostSoap and hands the
 * raw reply to ParseResposta. ParseResposta reads the status and NSU range, decodes each docZip
 * (base64, then gzip) and sends it to the summary or full-document parser according to its schema
 * attribute. Transport and parse errors do not throw; they come back as an unsuccessful
 * DfeConsultaResult with an empty document list.
 */
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Xml;
using ERP.Virtual.Models.Cadastros;
using ERP.Virtual.Models.Fiscal;

namespace ERP.Virtual.Services.Fiscal;

/// <summary>
/// Consulta a Distribuição DF-e da SEFAZ Nacional (nfeDistDFeInteresse 1.01).
///
/// Funcionamento:
///   - Chama SEFAZ com ultNSU → SEFAZ retorna os documentos NOVOS desde esse NSU
///   - cStat=138 "Documento(s) localizado(s)" → há notas → processa
///   - cStat=137 "Nenhum documento localizado" → NENHUMA NOTA NOVA (normal, não é erro!)
///   - Cada docZip traz: resNFe (resumo) ou procNFe (XML completo)
///   - Retorna os documentos e o ultNSU para a próxima consulta
/// </summary>
public class DistribuicaoDFeService : IDistribuicaoDFeService
{
    /// <summary>
    /// XML namespace of the distDFeInt payload element inside the request body.
    /// </summary>
    private const string NsNFe = "http://www.portalfiscal.inf.br/nfe";
    /// <summary>
    /// Namespace of the nfeDadosMsg wrapper element that encloses the payload in the SOAP body.
    /// </summary>
    private const string NsWsdl = "http://www.portalfiscal.inf.br/nfe/wsdl/NFeDistribuicaoDFe";
    /// <summary>
    /// SOAP action passed to PostSoap together with the envelope.
    /// </summary>
    private const string SoapAction
        = "http://www.portalfiscal.inf.br/nfe/wsdl/NFeDistribuicaoDFe/nfeDistDFeInteresse";

    /// <summary>
    /// Chooses the homologation (test) endpoint or the production endpoint from the flag derived
    /// from the company's environment setting.
    /// </summary>
    private static string GetUrl(bool homologacao) =>
        homologacao
            ? "https://hom1.nfe.fazenda.gov.br/NFeDistribuicaoDFe/NFeDistribuicaoDFe.asmx"
            : "https://www1.nfe.fazenda.gov.br/NFeDistribuicaoDFe/NFeDistribuicaoDFe.asmx";

    // ─────────────────────────────────────────────────────────────────────
    public async System.Threading.Tasks.Task<DfeConsultaResult> ConsultarDistribuicaoAsync(
        Empresa empresa, long ultimoNsu)
    {
        // A null environment defaults to "2", which selects homologation. The same default feeds
        // tpAmb below, so the endpoint and the environment declared in the request always agree.
        // Any other value selects production.
        bool homolog = (empresa.AmbienteNfe ?? "2") == "2";
        // Keeps only the digits, so "12.345.678/0001-00" becomes "12345678000100". A null CNPJ
        // produces an empty CNPJ element.
        string cnpj = LimparDigitos(empresa.Cnpj ?? "");
        string tpAmb = empresa.AmbienteNfe ?? "2";
        // A company with no state falls back to SP when the numeric state code for cUFAutor is
        // resolved.
        string codUf = SefazEndpoints.GetCodUf(empresa.Uf ?? "SP");
        // ultNSU is sent as a 15-digit number padded with zeros: 42 becomes "000000000000042".
        string nsuStr = ultimoNsu.ToString("D15");
        string soapUrl = GetUrl(homolog);

        string envelope = MontarEnvelopeDistNSU(tpAmb, codUf, cnpj, nsuStr);
        string soapResp;
        try
        {
            soapResp = await SefazService.PostSoap(soapUrl, envelope, empresa, SoapAction)
                .ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // Communication failures return the input NSU as both the last and the maximum NSU, so
            // a retry starts from the same point. The message joins every nested exception
            // message.
            return new DfeConsultaResult(false,
                "Erro de comunicação com a SEFAZ: " + MensagemErro(ex),
                "999", ultimoNsu, ultimoNsu,
                new List<DfeDocumento>());
        }

        // The company id is stamped on every document parsed from the reply.
        return ParseResposta(soapResp, empresa.Id);
    }

    /// <summary>
    /// Values are inserted as raw text, so they must already be plain digits, as the caller
    /// prepares them. Only the distNSU form of the query is built.
    /// </summary>
    private static string MontarEnvelopeDistNSU(
        string tpAmb, string codUf, string cnpj, string ultNsu)
        => "<soap12:Envelope xmlns:soap12=\"http://www.w3.org/2003/05/soap-envelope\">" +
           "<soap12:Body>" +
           $"<nfeDadosMsg xmlns=\"{NsWsdl}\">" +
           $"<distDFeInt xmlns=\"{NsNFe}\" versao=\"1.01\">" +
           $"<tpAmb>{tpAmb}</tpAmb>" +
           $"<cUFAutor>{codUf}</cUFAutor>" +
           $"<CNPJ>{cnpj}</CNPJ>" +
           "<distNSU>" +
           $"<ultNSU>{ultNsu}</ultNSU>" +
           "</distNSU>" +
           "</distDFeInt>" +
           "</nfeDadosMsg>" +
           "</soap12:Body>" +
           "</soap12:Envelope>";

    // ─────────────────────────────────────────────────────────────────────
    private static DfeConsultaResult ParseResposta(string soapResp, Guid empresaId)
    {
        try
        {
            var doc = new XmlDocument();
            doc.LoadXml(soapResp);

            // Each XPath matches by local name and takes the first such element anywhere in the
            // reply, so namespace prefixes are ignored. A missing cStat becomes "999", which fails
            // the status check below, and missing NSUs end up as 0.
            string cStat = Xval(doc, "//*[local-name()='cStat']") ?? "999";
            string xMot = Xval(doc, "//*[local-name()='xMotivo']") ?? "Sem resposta";
            string ultNSU = Xval(doc, "//*[local-name()='ultNSU']") ?? "0";
            string maxNSU = Xval(doc, "//*[local-name()='maxNSU']") ?? "0";

            // A missing or non-numeric NSU becomes 0 instead of failing the whole reply.
            long ultNsu = long.TryParse(ultNSU, out var u) ? u : 0;
            long maxNsu = long.TryParse(maxNSU, out var m) ? m : 0;

            // 138 = Documento(s) localizado(s) (há notas)
            // 137 = Nenhum documento localizado (normal, nenhuma nota nova)
            if (cStat != "138" && cStat != "137")
            {
                // Any other status is returned as a failure with the code and reason in the
                // message, while still carrying the NSUs the reply reported.
                return new DfeConsultaResult(false,
                    $"[{cStat}] {xMot}", cStat, ultNsu, maxNsu,
                    new List<DfeDocumento>());
            }

            var lista = new List<DfeDocumento>();
            // Each docZip carries its NSU and schema as attributes and a base64 gzip body. A 137
            // reply with no docZip yields an empty list.
            foreach (XmlNode node in doc.GetElementsByTagName("docZip"))
            {
                // Errors are handled per document. A bad base64 string, a corrupt gzip stream or a
                // failing parser drops only that document, and the loop continues.
                try
                {
                    string nsuStr = node.Attributes?["NSU"]?.Value ?? "0";
                    string schema = node.Attributes?["schema"]?.Value ?? "";
                    string base64 = node.InnerText?.Trim() ?? "";

                    // An empty body is skipped without creating a record.
                    if (string.IsNullOrEmpty(base64)) continue;

                    long nsu = long.TryParse(nsuStr, out var n) ? n : 0;
                    // The decompressed XML is kept in a variable so it can be stored on the record
                    // below.
                    string xml = Descomprimir(base64);
                    var doc2 = ParseDocumentoXml(xml, schema, nsu, empresaId);
                    if (doc2 != null)
                    {
                        // The schema is matched by substring, so its version suffix does not
                        // matter; only one of XmlResumo/XmlCompleto is set per document.
                        doc2.XmlResumo = schema.Contains("resNFe") ? xml : null;
                        doc2.XmlCompleto = schema.Contains("procNFe") ? xml : null;
                        lista.Add(doc2);
                    }
                }
                catch (Exception) { /* documento com problema é pulado */ }
            }

            bool ok = cStat == "138" || cStat == "137";
            // For 138 the count is of documents actually parsed, which can be lower than the
            // number of docZip elements when some were skipped.
            string resumo = cStat == "137"
                ? "Nenhuma nota nova encontrada."
                : $"{lista.Count} documento(s) recebido(s).";
            return new DfeConsultaResult(ok, resumo, cStat, ultNsu, maxNsu, lista);
        }
        catch (Exception ex)
        {
            // A reply that cannot be interpreted reports 0 for both NSUs and status 999.
            return new DfeConsultaResult(false,
                "Erro ao interpretar resposta da SEFAZ: " + ex.Message,
                "999", 0, 0, new List<DfeDocumento>());
        }
    }

    /// <summary>
    /// Returns null only when the decompressed text is not well-formed XML. A schema naming neither
    /// resNFe nor procNFe still produces a record typed resumo, but with no key, issuer or value.
    /// </summary>
    private static DfeDocumento? ParseDocumentoXml(
        string xml, string indSch, long nsu, Guid empresaId)
    {
        var x = new XmlDocument();
        try { x.LoadXml(xml); } catch { return null; }

        if (indSch.Contains("resNFe"))
            return ParseResNfe(x, nsu, empresaId);
        if (indSch.Contains("procNFe"))
            return ParseProcNfe(x, nsu, empresaId);

        return new DfeDocumento
        {
            Id = Guid.NewGuid(),
            EmpresaId = empresaId,
            Nsu = nsu,
            Tipo = "resumo",
            StatusInterno = "novo",
            CriadoEm = DateTime.Now
        };
    }

    /// <summary>
    /// Reads a summary document. Each field is the text of the first element with that local name
    /// anywhere in the document. cSitNFe and cSitConf are mapped to internal status words; when
    /// they are missing, the result is autorizada and nenhuma.
    /// </summary>
    private static DfeDocumento ParseResNfe(XmlDocument x, long nsu, Guid empresaId)
    {
        string? Q(string k) => Xval(x, $"//*[local-name()='{k}']");

        return new DfeDocumento
        {
            Id = Guid.NewGuid(),
            EmpresaId = empresaId,
            Nsu = nsu,
            Chave = Q("chNFe"),
            Tipo = "resumo",
            CnpjEmitente = Q("CNPJ"),
            NomeEmitente = Q("xNome"),
            Valor = ParseDecimal(Q("vNF")),
            DataEmissao = ParseData(Q("dhEmi")),
            SituacaoNfe = MapSituacaoNfe(Q("cSitNFe") ?? ""),
            SituacaoManifesto = MapSituacaoManifesto(Q("cSitConf") ?? ""),
            StatusInterno = "novo",
            CriadoEm = DateTime.Now
        };
    }

    /// <summary>
    /// Reads a full processed NF-e. The issuer CNPJ and name are looked up under emit first; the
    /// document-wide first match is used only when emit lacks them. The NF-e status comes from the
    /// first cStat in document order, where 100 maps to autorizada. The manifest status is fixed at
    /// nenhuma.
    /// </summary>
    private static DfeDocumento ParseProcNfe(XmlDocument x, long nsu, Guid empresaId)
    {
        string? Q(string k) => Xval(x, $"//*[local-name()='{k}']");

        return new DfeDocumento
        {
            Id = Guid.NewGuid(),
            EmpresaId = empresaId,
            Nsu = nsu,
            Chave = Q("chNFe"),
            Tipo = "completo",
            // CNPJ do emitente vem dentro de <emit>
            CnpjEmitente = Xval(x, "//*[local-name()='emit']/*[local-name()='CNPJ']")
                        ?? Q("CNPJ"),
            NomeEmitente = Xval(x, "//*[local-name()='emit']/*[local-name()='xNome']")
                        ?? Xval(x, "//*[local-name()='xNome']"),
            Valor = ParseDecimal(Q("vNF")),
            DataEmissao = ParseData(Q("dhEmi")),
            SituacaoNfe = Q("cStat") == "100" ? "autorizada" : MapSituacaoNfe(Q("cStat") ?? ""),
            SituacaoManifesto = "nenhuma",
            StatusInterno = "novo",
            CriadoEm = DateTime.Now
        };
    }

    // ─────────────────────────────────────────────────────────────────────
    private static string MapSituacaoNfe(string cSit) => cSit switch
    {
        "1" => "autorizada",
        "2" => "denegada",
        "3" => "cancelada",
        "4" => "denegada",
        "100" => "autorizada",
        "101" => "cancelada",
        "151" => "cancelada",
        "155" => "cancelada",
        "110" => "denegada",
        "301" => "denegada",
        "302" => "denegada",
        "303" => "denegada",
        _ => "autorizada"
    };

    /// <summary>
    /// Maps cSitConf to the internal manifest state. Both 4 and 7 become ciencia, and empty or
    /// unknown codes become nenhuma.
    /// </summary>
    private static string MapSituacaoManifesto(string cSitConf) => cSitConf switch
    {
        "0" => "nenhuma",
        "1" => "confirmada",
        "2" => "desconhecida",
        "3" => "nao_realizada",
        "4" => "ciencia",
        "7" => "ciencia",
        _ => "nenhuma"
    };

    /// <summary>
    /// Decodes the base64, inflates the gzip stream and reads the bytes as UTF-8. Invalid input
    /// throws FormatException or InvalidDataException, and the caller's per-document catch absorbs
    /// it.
    /// </summary>
    private static string Descomprimir(string base64Gz)
    {
        var bytes = Convert.FromBase64String(base64Gz);
        using var ms = new MemoryStream(bytes);
        using var gz = new GZipStream(ms, CompressionMode.Decompress);
        using var result = new MemoryStream();
        gz.CopyTo(result);
        return Encoding.UTF8.GetString(result.ToArray());
    }

    /// <summary>
    /// Returns the untrimmed text of the first match, or null when nothing matches.
    /// </summary>
    private static string? Xval(XmlDocument doc, string xpath)
        => doc.SelectSingleNode(xpath)?.InnerText;

    /// <summary>
    /// Parses with the invariant culture, so the dot is the decimal separator: "1234.56" gives
    /// 1234.56. Null or unparseable input gives null.
    /// </summary>
    private static decimal? ParseDecimal(string? s)
        => decimal.TryParse(s, NumberStyles.Any,
            CultureInfo.InvariantCulture, out var d) ? d : null;

    /// <summary>
    /// The time and offset are dropped and only the calendar date is kept, as written in the
    /// timestamp's own offset.
    /// </summary>
    private static DateTime? ParseData(string? s)
    {
        if (string.IsNullOrEmpty(s)) return null;
        // SEFAZ retorna: "2025-09-23T08:53:58-03:00"
        if (DateTimeOffset.TryParse(s, CultureInfo.InvariantCulture,
            DateTimeStyles.None, out var d))
            return d.Date;
        return null;
    }

    private static string LimparDigitos(string s)
        => new string(Array.FindAll(s.ToCharArray(), char.IsDigit));

    /// <summary>
    /// Walks the InnerException chain from the outermost exception inward and joins the messages
    /// with an arrow, giving "outer → inner".
    /// </summary>
    private static string MensagemErro(Exception ex)
    {
        var msgs = new List<string>();
        Exception? cur = ex;
        while (cur != null) { msgs.Add(cur.Message); cur = cur.InnerException; }
        return string.Join(" → ", msgs);
    }
}
