// Stands in for the national DF-e distribution (NFeDistribuicaoDFe, nfeDistDFeInteresse, distNSU): the
// documents it holds for the asking CNPJ after the asked NSU, at most 50 a call, each gzip+base64 in a docZip.
// It holds the NF-e it authorized (Sefaz.cs) and the nfeProc/NFe XML files of the folder given at start (read
// at each call, in name order). As the real service does, a document reaches its recipient (dest) as a summary
// (resNFe) and each CNPJ/CPF named in autXML as the full nfeProc; each CNPJ has its own NSU sequence.
using System.IO.Compression;
using System.Text;
using System.Xml.Linq;

namespace ServidoresExternos;

public sealed partial class Sefaz
{
    /// <summary>
    /// Each call rebuilds nothing: it adds to in-memory per-CNPJ lists the documents not seen
    /// before, numbering each (CNPJ, key, schema) triple only once, so an NSU keeps its document
    /// across calls.
    /// </summary>
    private readonly string _pastaDfe;
    private readonly Dictionary<string, List<(long Nsu, string Schema, string Xml)>> _dfe = new();
    private readonly HashSet<string> _dfeEntregues = new();

    private XElement Distribuir(XDocument pedido)
    {
        var n = NsNfe;
        var dist = Primeiro(pedido.Root, "distDFeInt");
        string tpAmb = Valor(dist, "tpAmb") ?? "2", interessado = Valor(dist, "CNPJ") ?? Valor(dist, "CPF") ?? "";
        var dhResp = new XElement(n + "dhResp", Agora());
        // A request by consNSU or consChNFe has no ultNSU, so this stub rejects it with 215,
        // unlike the real distribution, which answers those forms; nor does it ever reject for
        // excessive querying, as the real one can with 656.
        if (!long.TryParse(Valor(dist, "ultNSU"), out var ultNsu))
            return Ret(n, "retDistDFeInt", "1.01", tpAmb, "215", "Rejeição: Falha no schema XML", null, dhResp);

        AtualizarDfe();
        var lista = _dfe.GetValueOrDefault(interessado) ?? [];
        var maxNsu = lista.Count == 0 ? 0 : lista[^1].Nsu;
        var novos = lista.Where(d => d.Nsu > ultNsu).Take(50).ToList();
        if (novos.Count == 0)
            return Ret(n, "retDistDFeInt", "1.01", tpAmb, "137", "Nenhum documento localizado", null, dhResp,
                new XElement(n + "ultNSU", maxNsu.ToString("D15")), new XElement(n + "maxNSU", maxNsu.ToString("D15")));

        return Ret(n, "retDistDFeInt", "1.01", tpAmb, "138", "Documento(s) localizado(s)", null, dhResp,
            new XElement(n + "ultNSU", novos[^1].Nsu.ToString("D15")), new XElement(n + "maxNSU", maxNsu.ToString("D15")),
            new XElement(n + "loteDistDFeInt", novos.Select(d => new XElement(n + "docZip",
                new XAttribute("NSU", d.Nsu.ToString("D15")), new XAttribute("schema", d.Schema), Compactar(d.Xml)))));
    }

    /// <summary>Gives an NSU to each (interessado, document) pair not yet seen.</summary>
    private void AtualizarDfe()
    {
        foreach (var nota in _nfe.Base.Values)
            Disponibilizar(new XElement(NsNfe + "nfeProc", new XAttribute("versao", "4.00"), nota.Documento, nota.Protocolo), nota.Cancelado);

        if (!Directory.Exists(_pastaDfe)) return;
        foreach (var arquivo in Directory.GetFiles(_pastaDfe, "*.xml").Order(StringComparer.Ordinal))
        {
            XElement? raiz;
            try { raiz = XDocument.Load(arquivo, LoadOptions.PreserveWhitespace).Root; }
            catch (Exception) { continue; }
            if (raiz?.Name.LocalName is "nfeProc" or "NFe") Disponibilizar(raiz, false);
        }
    }

    private void Disponibilizar(XElement proc, bool cancelada)
    {
        var inf = proc.Name.LocalName == "NFe" ? Primeiro(proc, "infNFe") : Primeiro(Primeiro(proc, "NFe"), "infNFe");
        var chave = ((string?)inf?.Attribute("Id") ?? "").Replace("NFe", "");
        if (inf == null || chave.Length != 44) return;

        var dest = Primeiro(inf, "dest");
        if ((Valor(dest, "CNPJ") ?? Valor(dest, "CPF")) is { } destinatario)
            Entregar(destinatario, chave, "resNFe_v1.01.xsd", () => ResumoNfe(proc, chave, cancelada));
        foreach (var aut in inf.Elements().Where(e => e.Name.LocalName == "autXML"))
            if ((Valor(aut, "CNPJ") ?? Valor(aut, "CPF")) is { } autorizado)
                Entregar(autorizado, chave, "procNFe_v4.00.xsd", () => proc.ToString(SaveOptions.DisableFormatting));
    }

    private void Entregar(string interessado, string chave, string schema, Func<string> xml)
    {
        if (!_dfeEntregues.Add($"{interessado}|{chave}|{schema}")) return;
        if (!_dfe.TryGetValue(interessado, out var lista)) _dfe[interessado] = lista = new();
        lista.Add((lista.Count + 1, schema, xml()));
    }

    private static string ResumoNfe(XElement proc, string chave, bool cancelada)
    {
        var n = NsNfe;
        XElement? emit = Primeiro(proc, "emit"), ide = Primeiro(proc, "ide"), prot = Primeiro(proc, "infProt");
        return new XElement(n + "resNFe", new XAttribute("versao", "1.01"),
            new XElement(n + "chNFe", chave),
            Valor(emit, "CNPJ") is { } cnpj ? new XElement(n + "CNPJ", cnpj) : new XElement(n + "CPF", Valor(emit, "CPF")),
            new XElement(n + "xNome", Valor(emit, "xNome")), new XElement(n + "IE", Valor(emit, "IE")),
            new XElement(n + "dhEmi", Valor(ide, "dhEmi")), new XElement(n + "tpNF", Valor(ide, "tpNF")),
            new XElement(n + "vNF", Valor(Primeiro(proc, "ICMSTot"), "vNF")),
            new XElement(n + "digVal", Valor(prot, "digVal")), new XElement(n + "dhRecbto", Valor(prot, "dhRecbto")),
            new XElement(n + "nProt", Valor(prot, "nProt")),
            new XElement(n + "cSitNFe", cancelada ? "3" : "1")).ToString(SaveOptions.DisableFormatting);
    }

    private static string Compactar(string xml)
    {
        using var saida = new MemoryStream();
        using (var gz = new GZipStream(saida, CompressionLevel.Optimal))
            gz.Write(Encoding.UTF8.GetBytes(xml));
        return Convert.ToBase64String(saida.ToArray());
    }
}
