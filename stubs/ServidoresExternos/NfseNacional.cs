// Stands in for the NFS-e Nacional emitter (hml.nfse.gov.br / www.nfse.gov.br) in the contract ERP.Virtual's
// NfseNacionalService speaks: POST /api/v1/nfse with the signed DPS XML emits an NFS-e (a number per emitter CNPJ
// and a 50-digit access key), GET /api/v1/nfse/{chave} consults it, DELETE /api/v1/nfse/{chave} with
// {"motivo"} cancels it, GET /api/v1/status answers while the service is up. Replies are JSON with the names the
// service reads (chNFSe, nNFSe, nVerif, xmlNFSe in base64, urlNFSe, urlQrCode, cStat, xMotivo).
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using System.Xml;
using System.Xml.Linq;

namespace ServidoresExternos;

public sealed class NfseNacional
{
    private sealed record Nfse(string Chave, string Numero, string CodigoVerificacao, string Xml, string Url)
    {
        public bool Cancelada { get; set; }
    }

    private readonly object _trava = new();
    private readonly Dictionary<string, Nfse> _notas = new();
    private readonly Dictionary<string, string> _chavePorDps = new();
    private readonly Dictionary<string, long> _ultimoNumero = new();

    public void Mapear(WebApplication app)
    {
        var api = app.MapGroup("/api/v1").RequireHost("hml.nfse.gov.br", "www.nfse.gov.br");
        api.MapPost("/nfse", Emitir);
        api.MapGet("/nfse/{chave}", (string chave) =>
        {
            lock (_trava)
                return _notas.TryGetValue(chave, out var nota) ? Results.Json(Dados(nota)) : NaoEncontrada(chave);
        });
        api.MapDelete("/nfse/{chave}", async (string chave, HttpRequest req) =>
        {
            string? motivo = null;
            try { motivo = JsonNode.Parse(await new StreamReader(req.Body).ReadToEndAsync())?["motivo"]?.GetValue<string>(); }
            catch (Exception) { }
            if (string.IsNullOrWhiteSpace(motivo) || motivo.Trim().Length < 15)
                return Erro(400, "E0439", "Motivo do cancelamento deve ter entre 15 e 255 caracteres.");
            lock (_trava)
            {
                if (!_notas.TryGetValue(chave, out var nota)) return NaoEncontrada(chave);
                if (nota.Cancelada) return Erro(409, "E0840", "NFS-e já cancelada.");
                nota.Cancelada = true;
                return Results.Json(Dados(nota));
            }
        });
        api.MapGet("/status", () => Results.Json(new JsonObject { ["status"] = "operacional", ["dhResp"] = DateTimeOffset.Now.ToString("O") }));
    }

    private async Task<IResult> Emitir(HttpRequest req)
    {
        XElement dps;
        try { dps = XDocument.Parse(await new StreamReader(req.Body, Encoding.UTF8).ReadToEndAsync(), LoadOptions.PreserveWhitespace).Root!; }
        catch (XmlException ex) { return Erro(400, "E0001", "XML da DPS mal formado: " + ex.Message); }

        // No signature, schema or client certificate is checked. Any DPS with infDPS/Id, an 11- or
        // 14-digit emitter document and a 7-character cLocEmi is accepted, where the real emitter
        // rejects an unsigned or off-schema DPS.
        var inf = Sefaz.Primeiro(dps, "infDPS");
        var emitente = Sefaz.Primeiro(inf, "emit");
        var documento = Sefaz.Valor(emitente, "CNPJ") ?? Sefaz.Valor(emitente, "CPF") ?? "";
        var municipio = Sefaz.Valor(inf, "cLocEmi") ?? "";
        var tpAmb = Sefaz.Valor(inf, "tpAmb") ?? "2";
        var idDps = (string?)inf?.Attribute("Id") ?? "";
        if (inf == null || documento.Length is not (11 or 14) || municipio.Length != 7 || idDps.Length == 0)
            return Erro(400, "E0002", "DPS sem infDPS/Id, emitente (CNPJ ou CPF) ou cLocEmi válidos.");

        lock (_trava)
        {
            if (_chavePorDps.TryGetValue(documento + "|" + idDps, out var existente))
                return Erro(409, "E0014", $"DPS já convertida na NFS-e de chave {existente}.");

            // Numbers and stored notes live only in memory. After a restart each emitter's
            // numbering begins again at 1 and earlier keys are unknown (404), unlike the real
            // service.
            var numero = _ultimoNumero[documento] = _ultimoNumero.GetValueOrDefault(documento) + 1;
            var corpo = $"{municipio}{tpAmb}{(documento.Length == 14 ? "2" : "1")}{documento.PadLeft(14, '0')}" +
                        $"{numero:D13}{DateTime.Now:yyMM}{RandomNumberGenerator.GetInt32(100_000_000, 1_000_000_000)}";
            var chave = corpo + Documentos.DigitoMod11(corpo);
            var verificacao = Convert.ToHexString(SHA256.HashData(Encoding.ASCII.GetBytes(chave)))[..8];

            XNamespace ns = dps.Name.Namespace;
            var xml = new XElement(ns + "NFSe", new XAttribute("versao", "1.00"),
                new XElement(ns + "infNFSe", new XAttribute("Id", "NFS" + chave),
                    new XElement(ns + "nNFSe", numero), new XElement(ns + "cVerif", verificacao),
                    new XElement(ns + "dhProc", DateTimeOffset.Now.ToString("yyyy-MM-ddTHH:mm:sszzz")),
                    new XElement(ns + "cStat", "100"), dps)).ToString(SaveOptions.DisableFormatting);

            var nota = new Nfse(chave, numero.ToString(), verificacao, xml,
                $"https://{req.Host.Host}/ConsultaPublica/?tpc=1&chave={chave}");
            _notas[chave] = nota;
            _chavePorDps[documento + "|" + idDps] = chave;
            return Results.Json(Dados(nota), statusCode: 201);
        }
    }

    private static JsonObject Dados(Nfse nota) => new()
    {
        ["chNFSe"] = nota.Chave,
        ["nNFSe"] = nota.Numero,
        ["nVerif"] = nota.CodigoVerificacao,
        ["xmlNFSe"] = Convert.ToBase64String(Encoding.UTF8.GetBytes(nota.Xml)),
        ["urlNFSe"] = nota.Url,
        ["urlQrCode"] = nota.Url,
        ["cStat"] = nota.Cancelada ? "101" : "100",
        ["xMotivo"] = nota.Cancelada ? "NFS-e cancelada" : "NFS-e autorizada",
    };

    private static IResult NaoEncontrada(string chave) => Erro(404, "E0404", $"NFS-e {chave} não encontrada.");

    private static IResult Erro(int status, string codigo, string mensagem)
        => Results.Json(new JsonObject { ["codigo"] = codigo, ["mensagem"] = mensagem }, statusCode: status);
}
