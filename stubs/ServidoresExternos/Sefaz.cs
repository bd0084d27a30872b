// Stands in for the SEFAZ web services (SOAP 1.2) the ERP calls: NF-e authorization, events (cancelamento 110111,
// carta de correção 110110), consultation and service status, and the same four for CT-e. A call is dispatched
// on the operation named by the action parameter of its Content-Type, whatever host it reached. Authorization
// issues a protocol for the access key of the document it receives and remembers it; the other calls answer
// from what it remembers. The DF-e distribution is in SefazDistribuicao.cs.
using System.Text;
using System.Xml;
using System.Xml.Linq;
using Microsoft.Net.Http.Headers;

namespace ServidoresExternos;

public sealed partial class Sefaz
{
    private static readonly XNamespace Soap = "http://www.w3.org/2003/05/soap-envelope";
    private static readonly XNamespace NsNfe = "http://www.portalfiscal.inf.br/nfe";
    private static readonly XNamespace NsCte = "http://www.portalfiscal.inf.br/cte";
    private const string VerAplic = "ServidoresExternos_1.0";

    /// <summary>The names that differ between NF-e and CT-e, and what each has authorized, by access key.</summary>
    private sealed record Modelo(XNamespace Ns, string Doc, string Inf, string Ch, string Sigla, string A,
                                 string RetEnvi, string RetConsSit, string RetStatus)
    {
        /// <summary>
        /// Authorized documents are held only in memory. After a restart every earlier key is
        /// unknown (217) and may be authorized again, which SEFAZ, keeping them, would not allow.
        /// </summary>
        public Dictionary<string, Autorizado> Base { get; } = new();
    }

    private sealed class Autorizado
    {
        public required string NProt { get; init; }
        public required XElement Documento { get; init; }
        public required XElement Protocolo { get; init; }
        public bool Cancelado { get; set; }
        public HashSet<string> SequenciasCce { get; } = new();
    }

    private readonly Modelo _nfe = new(NsNfe, "NFe", "infNFe", "chNFe", "NF-e", "a", "retEnviNFe", "retConsSitNFe", "retConsStatServ");
    private readonly Modelo _cte = new(NsCte, "CTe", "infCte", "chCTe", "CT-e", "o", "retEnviCte", "retConsSitCTe", "retConsStatServCte");
    private readonly object _trava = new();
    private long _sequenciaProtocolo;

    public Sefaz(string pastaDfe) => _pastaDfe = pastaDfe;

    public async Task Atender(HttpContext ctx)
    {
        var tipo = MediaTypeHeaderValue.Parse(ctx.Request.ContentType);
        var acao = tipo.Parameters.FirstOrDefault(p => p.Name.Equals("action", StringComparison.OrdinalIgnoreCase))
                       ?.Value.ToString().Trim('"') ?? "";
        var operacao = acao[(acao.LastIndexOf('/') + 1)..];
        var nsWsdl = acao[..Math.Max(0, acao.LastIndexOf('/'))];

        XDocument pedido;
        try { pedido = XDocument.Parse(await new StreamReader(ctx.Request.Body, Encoding.UTF8).ReadToEndAsync(), LoadOptions.PreserveWhitespace); }
        catch (XmlException ex) { await Falha(ctx, "XML mal formado: " + ex.Message); return; }

        XElement? retorno;
        lock (_trava)
            retorno = operacao switch
            {
                "nfeAutorizacaoLote" => Autorizar(_nfe, pedido),
                "nfeRecepcaoEvento" => RegistrarEventos(_nfe, pedido),
                "nfeConsultaNF" => Consultar(_nfe, pedido),
                "nfeStatusServicoNF" => Status(_nfe, pedido),
                "nfeDistDFeInteresse" => Distribuir(pedido),
                "cteAutorizacaoLote" => Autorizar(_cte, pedido),
                "cteRecepcaoEvento" => RegistrarEventos(_cte, pedido),
                "cteConsultaCT" => Consultar(_cte, pedido),
                "cteStatusServicoCT" => Status(_cte, pedido),
                _ => null
            };
        if (retorno == null) { await Falha(ctx, "Operação desconhecida: " + acao); return; }

        XNamespace w = nsWsdl;
        var corpo = operacao == "nfeDistDFeInteresse"
            ? new XElement(w + "nfeDistDFeInteresseResponse", new XElement(w + "nfeDistDFeInteresseResult", retorno))
            : new XElement(w + (operacao[..3] + "ResultMsg"), retorno);
        await Responder(ctx, 200, corpo);
    }

    private static Task Falha(HttpContext ctx, string motivo) => Responder(ctx, 500,
        new XElement(Soap + "Fault",
            new XElement(Soap + "Code", new XElement(Soap + "Value", "soap:Sender")),
            new XElement(Soap + "Reason", new XElement(Soap + "Text", new XAttribute(XNamespace.Xml + "lang", "pt-BR"), motivo))));

    private static Task Responder(HttpContext ctx, int status, XElement corpo)
    {
        var envelope = new XElement(Soap + "Envelope", new XAttribute(XNamespace.Xmlns + "soap", Soap.NamespaceName),
            new XElement(Soap + "Body", corpo));
        ctx.Response.StatusCode = status;
        ctx.Response.ContentType = "application/soap+xml; charset=utf-8";
        return ctx.Response.WriteAsync("<?xml version=\"1.0\" encoding=\"utf-8\"?>" + envelope.ToString(SaveOptions.DisableFormatting));
    }

    // ── Autorização ──────────────────────────────────────────────────────────

    private XElement Autorizar(Modelo m, XDocument pedido)
    {
        var n = m.Ns;
        // Only the first document in the lot is read, while a real asynchronous lot may carry up
        // to 50, each answered. indSinc is ignored and the reply is always synchronous (104 with
        // the protocol), never the 103 receipt that a real asynchronous lot gets.
        var doc = Primeiro(pedido.Root, m.Doc);
        var ide = Primeiro(doc, "ide");
        string tpAmb = Valor(ide, "tpAmb") ?? "2", cUF = Valor(ide, "cUF") ?? "";
        if (doc == null)
            return Ret(n, m.RetEnvi, "4.00", tpAmb, "225", "Rejeição: Falha no Schema XML do lote", cUF);

        var id = (string?)Primeiro(doc, m.Inf)?.Attribute("Id") ?? "";
        var chave = id.StartsWith(m.Doc) ? id[m.Doc.Length..] : id;
        var (cStat, xMotivo) =
            chave.Length != 44 || !chave.All(char.IsAsciiDigit)
                ? ("502", "Rejeição: Erro na Chave de Acesso - Campo Id não corresponde à concatenação dos campos correspondentes")
            : Documentos.DigitoMod11(chave[..43]) != chave[43] - '0'
                ? ("236", "Rejeição: Chave de Acesso com dígito verificador inválido")
            : m.Base.TryGetValue(chave, out var existente)
                ? ("204", $"Rejeição: Duplicidade de {m.Sigla} [nProt:{existente.NProt}]")
            : ("100", $"Autorizado o uso d{m.A} {m.Sigla}");

        var dhRecbto = Agora();
        var nProt = cStat == "100" ? NovoProtocolo(cUF) : null;
        // The signature is not verified: its DigestValue is copied into digVal as received.
        // Schema, emitter and dates are not checked either, so only the key's form, check digit
        // and duplication decide the outcome.
        var digVal = Valor(doc, "DigestValue");
        var prot = new XElement(n + ("prot" + m.Doc), new XAttribute("versao", "4.00"),
            new XElement(n + "infProt",
                new XElement(n + "tpAmb", tpAmb), new XElement(n + "verAplic", VerAplic),
                new XElement(n + m.Ch, chave), new XElement(n + "dhRecbto", dhRecbto),
                nProt == null ? null : new XElement(n + "nProt", nProt),
                digVal == null ? null : new XElement(n + "digVal", digVal),
                new XElement(n + "cStat", cStat), new XElement(n + "xMotivo", xMotivo)));
        if (nProt != null)
            m.Base[chave] = new Autorizado { NProt = nProt, Documento = new XElement(doc), Protocolo = new XElement(prot) };

        return Ret(n, m.RetEnvi, "4.00", tpAmb, "104", "Lote processado", cUF, new XElement(n + "dhRecbto", dhRecbto), prot);
    }

    // ── Eventos: cancelamento (NF-e e CT-e) e carta de correção (NF-e) ─────────

    private XElement RegistrarEventos(Modelo m, XDocument pedido)
    {
        var n = m.Ns;
        var eventos = pedido.Descendants().Where(e => e.Name.LocalName == "infEvento").ToList();
        string tpAmb = Valor(eventos.FirstOrDefault(), "tpAmb") ?? "2", cOrgao = Valor(eventos.FirstOrDefault(), "cOrgao") ?? "";

        if (m == _cte)
            return new XElement(n + "retEventoCTe", new XAttribute("versao", "4.00"), eventos.Count == 0
                ? new XElement(n + "infEvento", new XElement(n + "tpAmb", tpAmb), new XElement(n + "verAplic", VerAplic),
                    new XElement(n + "cStat", "215"), new XElement(n + "xMotivo", "Rejeição: Falha no schema XML"))
                : RegistrarEvento(m, eventos[0]));

        return new XElement(n + "retEnvEvento", new XAttribute("versao", "1.00"),
            new XElement(n + "idLote", Valor(pedido.Root, "idLote")),
            new XElement(n + "tpAmb", tpAmb), new XElement(n + "verAplic", VerAplic), new XElement(n + "cOrgao", cOrgao),
            new XElement(n + "cStat", eventos.Count == 0 ? "215" : "128"),
            new XElement(n + "xMotivo", eventos.Count == 0 ? "Rejeição: Falha no schema XML" : "Lote de Evento Processado"),
            eventos.Select(inf => new XElement(n + "retEvento", new XAttribute("versao", "1.00"), RegistrarEvento(m, inf))));
    }

    private XElement RegistrarEvento(Modelo m, XElement inf)
    {
        var n = m.Ns;
        string tpEvento = Valor(inf, "tpEvento") ?? "", chave = Valor(inf, m.Ch) ?? "", seq = Valor(inf, "nSeqEvento") ?? "";
        string cOrgao = Valor(inf, "cOrgao") ?? "";
        m.Base.TryGetValue(chave, out var doc);

        // No cancellation deadline or limit on the number of correction letters is applied here.
        // SEFAZ rejects a late cancellation and a correction sequence above 20.
        var (cStat, xMotivo) =
            tpEvento != "110111" && !(tpEvento == "110110" && m == _nfe)
                ? ("491", "Rejeição: Tipo de evento não atendido por este serviço")
            : doc == null ? ("217", $"Rejeição: {m.Sigla} não consta na base de dados da SEFAZ")
            : doc.Cancelado ? ("218", $"Rejeição: {m.Sigla} já está cancelad{m.A} na base de dados da SEFAZ")
            : tpEvento == "110111" && Valor(inf, "nProt") != doc.NProt
                ? ("222", "Rejeição: Protocolo de Autorização de Uso difere do cadastrado")
            : tpEvento == "110110" && doc.SequenciasCce.Contains(seq) ? ("573", "Rejeição: Duplicidade de Evento")
            : ("135", $"Evento registrado e vinculado a {m.Sigla}");

        if (cStat == "135")
        {
            if (tpEvento == "110111") doc!.Cancelado = true;
            else doc!.SequenciasCce.Add(seq);
        }

        return new XElement(n + "infEvento",
            new XElement(n + "tpAmb", Valor(inf, "tpAmb") ?? "2"), new XElement(n + "verAplic", VerAplic),
            new XElement(n + "cOrgao", cOrgao), new XElement(n + "cStat", cStat), new XElement(n + "xMotivo", xMotivo),
            new XElement(n + m.Ch, chave), new XElement(n + "tpEvento", tpEvento),
            new XElement(n + "xEvento", Valor(inf, "descEvento")), new XElement(n + "nSeqEvento", seq),
            new XElement(n + "dhRegEvento", Agora()),
            cStat == "135" ? new XElement(n + "nProt", NovoProtocolo(cOrgao)) : null);
    }

    // ── Consulta e status ────────────────────────────────────────────────────

    private static XElement Consultar(Modelo m, XDocument pedido)
    {
        var chave = Valor(pedido.Root, m.Ch) ?? "";
        m.Base.TryGetValue(chave, out var doc);
        var (cStat, xMotivo) =
            doc == null ? ("217", $"Rejeição: {m.Sigla} não consta na base de dados da SEFAZ")
            : doc.Cancelado ? ("101", $"Cancelamento de {m.Sigla} homologado")
            : ("100", $"Autorizado o uso d{m.A} {m.Sigla}");
        // The reply carries only the authorization protocol, even for a cancelled document. The
        // real consultation also returns the registered events.
        return Ret(m.Ns, m.RetConsSit, "4.00", Valor(pedido.Root, "tpAmb") ?? "2", cStat, xMotivo,
            chave.Length >= 2 ? chave[..2] : "", new XElement(m.Ns + "dhRecbto", Agora()),
            new XElement(m.Ns + m.Ch, chave), doc?.Protocolo);
    }

    /// <summary>
    /// Always 107 with tMed 1, whatever the request. The real service also reports stoppages and
    /// its actual mean response time.
    /// </summary>
    private static XElement Status(Modelo m, XDocument pedido)
        => Ret(m.Ns, m.RetStatus, "4.00", Valor(pedido.Root, "tpAmb") ?? "2", "107", "Serviço em Operação",
            Valor(pedido.Root, "cUF") ?? "", new XElement(m.Ns + "dhRecbto", Agora()), new XElement(m.Ns + "tMed", "1"));

    // ── Auxiliares ───────────────────────────────────────────────────────────

    private static XElement Ret(XNamespace n, string nome, string versao, string tpAmb, string cStat, string xMotivo,
                                string? cUF, params object?[] resto)
        => new(n + nome, new XAttribute("versao", versao),
            new XElement(n + "tpAmb", tpAmb), new XElement(n + "verAplic", VerAplic),
            new XElement(n + "cStat", cStat), new XElement(n + "xMotivo", xMotivo),
            cUF == null ? null : new XElement(n + "cUF", cUF), resto);

    /// <summary>15 digits: 1 + cUF + year + a sequence, the form of a SEFAZ protocol number.</summary>
    private string NovoProtocolo(string cUF)
        => $"1{cUF.PadLeft(2, '0')[^2..]}{DateTime.Now:yy}{++_sequenciaProtocolo:D10}";

    private static string Agora() => DateTimeOffset.Now.ToString("yyyy-MM-ddTHH:mm:sszzz");

    internal static XElement? Primeiro(XElement? raiz, string nome)
        => raiz?.Descendants().FirstOrDefault(e => e.Name.LocalName == nome);

    internal static string? Valor(XElement? raiz, string nome) => Primeiro(raiz, nome)?.Value;
}
