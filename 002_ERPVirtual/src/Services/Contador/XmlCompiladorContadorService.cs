/*
 * Packs a company's authorized fiscal documents for one calendar month into a ZIP for the
 * accountant, with one folder per document type. CompilarAsync resolves the company and builds the
 * month range and the archive path. It then opens one database connection and one archive, which
 * every per-type compiler writes into. Each compiler returns an ItemCompilacaoTipo with the count
 * found, the count whose XML is missing, and a warning. NF-e XML comes from files on disk and
 * NFS-e XML from the table, while cupom fiscal reuses the NF-e path with model 65.
 */
using System.IO;
using System.IO.Compression;
using Dapper;
using ERP.Virtual.Data;
using ERP.Virtual.Helpers;
using ERP.Virtual.Models.Contador;
using ERP.Virtual.Repositories.Cadastros;

namespace ERP.Virtual.Services.Contador;

public class XmlCompiladorContadorService : IXmlCompiladorContadorService
{
    private readonly IDbConnectionFactory _dbf;
    private readonly IEmpresaRepository _empresaRepo;

    public XmlCompiladorContadorService(IDbConnectionFactory dbf, IEmpresaRepository empresaRepo)
    {
        _dbf = dbf;
        _empresaRepo = empresaRepo;
    }

    public async Task<ResultadoCompilacaoXml> CompilarAsync(Guid empresaId, int ano, int mes,
        IEnumerable<TipoDocumentoContador> tipos)
    {
        var empresa = await _empresaRepo.BuscarPorId(empresaId)
            ?? throw new InvalidOperationException("Empresa não encontrada.");

        // The range runs from midnight on the first day to one tick before the next month begins,
        // so BETWEEN covers the whole month. A mes outside 1 to 12 makes the DateTime constructor
        // throw.
        var inicio = new DateTime(ano, mes, 1);
        var fim = inicio.AddMonths(1).AddTicks(-1);

        var tempDir = Path.Combine(Path.GetTempPath(), "ERP.Virtual_Contador");
        Directory.CreateDirectory(tempDir);
        var cnpjSo = Formatters.ApenasNumeros(empresa.Cnpj);
        // The name uses only the CNPJ digits, or "empresa" when none remain, plus the year and
        // month padded as yyyyMM. Rerunning the same company and month therefore targets the same
        // path.
        var nomeZip = $"Contador_{(string.IsNullOrEmpty(cnpjSo) ? "empresa" : cnpjSo)}_{ano:D4}{mes:D2}.zip";
        var caminhoZip = Path.Combine(tempDir, nomeZip);

        // ZipFile.Open in Create mode fails if the file already exists, so a previous run's
        // archive is removed first.
        if (File.Exists(caminhoZip)) File.Delete(caminhoZip);

        var resultado = new ResultadoCompilacaoXml { CaminhoZip = caminhoZip };

        using (var db = _dbf.CreateConnection())
        using (var zip = ZipFile.Open(caminhoZip, ZipArchiveMode.Create))
        {
            // Distinct keeps a type requested twice from being compiled twice into the archive.
            // Types without a compiler get only a warning item.
            foreach (var tipo in tipos.Distinct())
            {
                ItemCompilacaoTipo item = tipo switch
                {
                    TipoDocumentoContador.NFe        => await CompilarNFeAsync(db, zip, empresaId, inicio, fim, modelo: "55", pastaTipo: "NFe"),
                    TipoDocumentoContador.NFSe       => await CompilarNFSeAsync(db, zip, empresaId, inicio, fim),
                    TipoDocumentoContador.CupomFiscal => await CompilarCupomFiscalAsync(db, zip, empresaId, inicio, fim),
                    _ => new ItemCompilacaoTipo { Tipo = tipo, Aviso = "Tipo de documento não implementado nesta fase." },
                };
                resultado.PorTipo.Add(item);
            }
        }

        // The size is read after the using block, once disposing the archive has finished writing
        // it to disk.
        resultado.TamanhoBytes = new FileInfo(caminhoZip).Length;
        return resultado;
    }

    // ── NF-e (modelo 55) ─────────────────────────────────────────────────────────
    private static async Task<ItemCompilacaoTipo> CompilarNFeAsync(
        System.Data.IDbConnection db, ZipArchive zip, Guid empresaId,
        DateTime inicio, DateTime fim, string modelo, string pastaTipo)
    {
        var nfs = (await db.QueryAsync<(int numero, string serie, string chaveAcesso)>(@"
                SELECT numero, serie, chave_acesso AS chaveAcesso
                  FROM notas_fiscais
                 WHERE empresa_id = @EmpresaId AND modelo = @Modelo AND status = 'autorizada'
                   AND data_emissao BETWEEN @Inicio AND @Fim
                   AND chave_acesso IS NOT NULL
                 ORDER BY data_emissao",
            new { EmpresaId = empresaId, Modelo = modelo, Inicio = inicio, Fim = fim })).ToList();

        var item = new ItemCompilacaoTipo { Tipo = TipoDocumentoContador.NFe, QuantidadeEncontrada = nfs.Count };

        foreach (var nf in nfs)
        {
            // A null path, or one that does not exist, counts as missing and the note is skipped.
            // QuantidadeEncontrada still includes that note.
            var caminhoXml = AppFolders.FindXmlNFe(nf.chaveAcesso);
            if (caminhoXml == null || !File.Exists(caminhoXml))
            {
                item.QuantidadeXmlAusente++;
                continue;
            }
            // Entry name example: folder NFe, number 10 and series 1 give NFe/10-1-<key>.xml.
            zip.CreateEntryFromFile(caminhoXml, $"{pastaTipo}/{nf.numero}-{nf.serie}-{nf.chaveAcesso}.xml");
        }

        if (item.QuantidadeXmlAusente > 0)
            item.Aviso = $"{item.QuantidadeXmlAusente} nota(s) autorizada(s) no período sem o arquivo XML físico localizado em disco.";

        return item;
    }

    // ── Cupom Fiscal ─────────────────────────────────────────────────────────────
    // Não há módulo de PDV/SAT/ECF no ERP.Virtual; aqui o "Cupom Fiscal" é tratado como
    // NFC-e (modelo 65).
    private static async Task<ItemCompilacaoTipo> CompilarCupomFiscalAsync(
        System.Data.IDbConnection db, ZipArchive zip, Guid empresaId, DateTime inicio, DateTime fim)
    {
        // CompilarNFeAsync labels the item as NFe, so the type is overwritten afterwards. Any
        // missing-XML warning it set is appended after the base text.
        var item = await CompilarNFeAsync(db, zip, empresaId, inicio, fim, modelo: "65", pastaTipo: "CupomFiscal");
        item.Tipo = TipoDocumentoContador.CupomFiscal;

        var avisoBase = "Não há módulo de PDV/SAT/ECF no ERP.Virtual — \"Cupom Fiscal\" aqui é tratado como " +
                        "NFC-e (modelo 65), que compartilha a mesma tabela/armazenamento da NF-e. " +
                        (item.QuantidadeEncontrada == 0
                            ? "Nenhum documento encontrado neste período (não há fluxo de emissão de NFC-e implementado)."
                            : $"{item.QuantidadeEncontrada} documento(s) NFC-e encontrado(s) no período.");
        item.Aviso = item.Aviso == null ? avisoBase : $"{avisoBase} {item.Aviso}";
        return item;
    }

    // ── NFS-e ────────────────────────────────────────────────────────────────────
    private static async Task<ItemCompilacaoTipo> CompilarNFSeAsync(
        System.Data.IDbConnection db, ZipArchive zip, Guid empresaId,
        DateTime inicio, DateTime fim)
    {
        var notas = (await db.QueryAsync<(int numero, string? xmlNfse, string? xmlDps)>(@"
                SELECT numero, xml_nfse AS xmlNfse, xml_dps AS xmlDps
                  FROM nfse
                 WHERE empresa_id = @EmpresaId AND status = 'autorizada'
                   AND data_emissao BETWEEN @Inicio AND @Fim
                 ORDER BY data_emissao",
            new { EmpresaId = empresaId, Inicio = inicio, Fim = fim })).ToList();

        var item = new ItemCompilacaoTipo { Tipo = TipoDocumentoContador.NFSe, QuantidadeEncontrada = notas.Count };

        foreach (var nfse in notas)
        {
            // The stored NFS-e XML is preferred, with the DPS XML as fallback. Blank content
            // counts as missing.
            var conteudo = nfse.xmlNfse ?? nfse.xmlDps;
            if (string.IsNullOrWhiteSpace(conteudo))
            {
                item.QuantidadeXmlAusente++;
                continue;
            }

            var entry = zip.CreateEntry($"NFSe/{nfse.numero}.xml");
            // The stream and writer are disposed at the end of each iteration, which flushes the
            // entry before the next one is created. In Create mode an archive accepts writing into
            // only one entry at a time.
            using var s = entry.Open();
            // UTF8Encoding(false) writes the XML with no byte-order mark.
            using var sw = new StreamWriter(s, new System.Text.UTF8Encoding(false));
            sw.Write(conteudo);
        }

        if (item.QuantidadeXmlAusente > 0)
            item.Aviso = $"{item.QuantidadeXmlAusente} NFS-e autorizada(s) no período sem XML gravado no banco.";

        return item;
    }
}
