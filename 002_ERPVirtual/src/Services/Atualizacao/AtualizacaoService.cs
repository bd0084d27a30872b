/*
 * Checks a licence server for a newer application version and downloads its package into the
 * user's local application data folder, with a separate database lookup for a stored server
 * version. VerificarAsync returns the server's latest release only when CompararVersoes finds it
 * newer than the running version. That VersaoDisponivel then feeds BaixarAsync, which takes its
 * version, file name, size and hash from it. Both HTTP calls share one HttpClient and the same
 * base address, and append the optional cnpj as a query parameter.
 */
using System.Configuration;
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json.Serialization;
using Dapper;

namespace ERP.Virtual.Services.Atualizacao;

public class AtualizacaoService : IAtualizacaoService
{
    private readonly HttpClient _http;
    private readonly Data.IDbConnectionFactory _dbFactory;

    public AtualizacaoService(Data.IDbConnectionFactory dbFactory)
    {
        _dbFactory = dbFactory;
        _http = new HttpClient { Timeout = TimeSpan.FromMinutes(10) };
    }

    /// <summary>
    /// Read from app settings on every use, so a changed key takes effect on the next call; the
    /// literal applies only when the key is absent.
    /// </summary>
    private static string BaseUrl
        => ConfigurationManager.AppSettings["LicencaServerPublicUrl"]
           ?? "https://updates.example/licmensal";

    public async Task<VersaoDisponivel?> VerificarAsync(string versaoAtual, string? cnpj)
    {
        var url = BaseUrl.TrimEnd('/') + "/api/versao/mais-recente";
        if (!string.IsNullOrWhiteSpace(cnpj)) url += "?cnpj=" + Uri.EscapeDataString(cnpj);

        using var resp = await _http.GetAsync(url);
        // 204 means the server has no release to offer, which is handled the same as having no
        // newer version.
        if (resp.StatusCode == System.Net.HttpStatusCode.NoContent) return null;

        // 403 = licença vencida → propaga mensagem amigável para a UI exibir
        if (resp.StatusCode == System.Net.HttpStatusCode.Forbidden)
            throw new InvalidOperationException(
                "Atualização disponível apenas para licenças ativas. Renove sua licença para receber novas versões.");

        // 403 is tested first so it reaches the UI as the licence message; any other non-success
        // status throws HttpRequestException here.
        resp.EnsureSuccessStatusCode();

        var info = await resp.Content.ReadFromJsonAsync<VersaoDisponivel>();
        if (info == null) return null;
        // Only a strictly newer release is returned: server "1.4.0" against current "1.4.0"
        // compares to 0 and gives null.
        if (CompararVersoes(info.Versao, versaoAtual) <= 0) return null;
        return info;
    }

    public async Task<string> BaixarAsync(
        VersaoDisponivel versao,
        string? cnpj,
        IProgress<int>? progresso,
        CancellationToken ct)
    {
        var pasta = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "ERP.Virtual", "updates");
        Directory.CreateDirectory(pasta);

        // Path.GetFileName drops any directory part of the server-supplied name; with no name
        // sent, version 2.3.1 becomes ERP_2.3.1.zip.
        var nomeArquivo  = Path.GetFileName(versao.ArquivoNome ?? $"ERP_{versao.Versao}.zip");
        var arquivoLocal = Path.GetFullPath(Path.Combine(pasta, nomeArquivo));
        var pastaCompleta = Path.GetFullPath(pasta).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        // The resolved file must sit directly in the updates folder; an empty name or one
        // resolving elsewhere throws before any request is made.
        if (string.IsNullOrWhiteSpace(nomeArquivo)
            || !string.Equals(Path.GetDirectoryName(arquivoLocal), pastaCompleta, StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("Nome de arquivo de atualização inválido.");

        var url = BaseUrl.TrimEnd('/') + $"/api/versao/download/{versao.Versao}";
        if (!string.IsNullOrWhiteSpace(cnpj)) url += "?cnpj=" + Uri.EscapeDataString(cnpj);

        // ResponseHeadersRead returns once headers arrive, so the body is streamed to disk in
        // chunks instead of being held in memory.
        using var resp = await _http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct);
        resp.EnsureSuccessStatusCode();

        // Content-Length takes precedence over the announced size; when both are missing or zero,
        // no progress is reported.
        var total = resp.Content.Headers.ContentLength ?? versao.TamanhoBytes;
        var lido  = 0L;
        var lastPct = -1;

        await using (var stream = await resp.Content.ReadAsStreamAsync(ct))
        await using (var fs = new FileStream(arquivoLocal, FileMode.Create, FileAccess.Write))
        {
            var buf = new byte[81_920];
            int n;
            while ((n = await stream.ReadAsync(buf, 0, buf.Length, ct)) > 0)
            {
                await fs.WriteAsync(buf, 0, n, ct);
                lido += n;
                if (total > 0 && progresso != null)
                {
                    // Integer percentage, reported only when it changes: with a total of 1,000,000
                    // bytes, the first 81,920-byte chunk gives 8 and the second gives 16.
                    var pct = (int)(lido * 100 / total);
                    if (pct != lastPct) { progresso.Report(pct); lastPct = pct; }
                }
            }
        }

        // valida hash se servidor informou
        if (!string.IsNullOrWhiteSpace(versao.ArquivoHash))
        {
            // The file is reopened after the write streams close, so the hash covers what is on
            // disk; the hex text is compared case-insensitively.
            using var sha = SHA256.Create();
            await using var fs = File.OpenRead(arquivoLocal);
            var hashLocal = Convert.ToHexString(sha.ComputeHash(fs));
            if (!hashLocal.Equals(versao.ArquivoHash, StringComparison.OrdinalIgnoreCase))
            {
                // A failed delete is ignored so that the caller sees the hash error.
                try { File.Delete(arquivoLocal); } catch { }
                throw new InvalidOperationException(
                    "Falha na validação do arquivo baixado (hash não confere). Tente novamente.");
            }
        }

        return arquivoLocal;
    }

    public async Task<string?> LerVersaoServidorNoBancoAsync()
    {
        try
        {
            using var conn = _dbFactory.CreateConnection();
            // Reads the single row with id 1; the result is null when that row or its value is
            // missing.
            var versao = await conn.ExecuteScalarAsync<string?>(
                "SELECT versao FROM public.app_versao WHERE id = 1").ConfigureAwait(false);
            return versao;
        }
        catch
        {
            // tabela pode não existir em bancos antigos — fallback silencioso
            return null;
        }
    }

    // Compara versões; texto que não é uma versão válida conta como 0.0.0
    public static int CompararVersoes(string? a, string? b)
    {
        // A leading v or V is dropped, so "v2.10.0" against "2.9.5" compares 10 to 9 and returns a
        // positive value; "2" alone lacks a minor part and also becomes 0.0.0.
        static Version Parse(string? v)
        {
            v = (v ?? "").TrimStart('v', 'V');
            return Version.TryParse(v, out var r) ? r : new Version(0, 0, 0);
        }
        return Parse(a).CompareTo(Parse(b));
    }
}

/// <summary>
/// Release description deserialized from the server's JSON, with each property mapped to the
/// camelCase key shown beside it.
/// </summary>
public class VersaoDisponivel
{
    [JsonPropertyName("versao")]        public string Versao { get; set; } = "";
    [JsonPropertyName("dataLancamento")] public DateTime DataLancamento { get; set; }
    [JsonPropertyName("arquivoNome")]   public string? ArquivoNome { get; set; }
    [JsonPropertyName("arquivoHash")]   public string? ArquivoHash { get; set; }
    [JsonPropertyName("tamanhoBytes")]  public long TamanhoBytes { get; set; }
    [JsonPropertyName("obrigatoria")]   public bool Obrigatoria { get; set; }
    [JsonPropertyName("notas")]         public string? Notas { get; set; }
    [JsonPropertyName("urlDownload")]   public string? UrlDownload { get; set; }
}
