// Stands in for the update server at LicencaServerPublicUrl: GET /api/versao/mais-recente gives the newest version
// among the zips of the folder given at start (the version is read from the file name, e.g. ERP.Virtual_1.2.0.zip;
// notes from a .txt of the same name), with its size and SHA-256, or 204 when there is none;
// GET /api/versao/download/{versao} sends that zip.
using System.Security.Cryptography;
using System.Text.RegularExpressions;

namespace ServidoresExternos;

public sealed class ServidorAtualizacoes(string? pasta)
{
    public void Mapear(WebApplication app)
    {
        var api = app.MapGroup("/api/versao").RequireHost(ServidorLicencas.Hosts);

        api.MapGet("/mais-recente", (HttpRequest req) =>
        {
            if (Pacotes().OrderByDescending(p => p.Versao).FirstOrDefault() is not { Arquivo: not null } maior)
                return Results.NoContent();
            using var arquivo = File.OpenRead(maior.Arquivo);
            var notas = Path.ChangeExtension(maior.Arquivo, ".txt");
            return Results.Json(new
            {
                versao = maior.Versao.ToString(),
                dataLancamento = File.GetLastWriteTimeUtc(maior.Arquivo),
                arquivoNome = Path.GetFileName(maior.Arquivo),
                arquivoHash = Convert.ToHexString(SHA256.HashData(arquivo)),
                tamanhoBytes = arquivo.Length,
                obrigatoria = false,
                notas = File.Exists(notas) ? File.ReadAllText(notas) : null,
                urlDownload = $"{req.Scheme}://{req.Host}{req.PathBase}/api/versao/download/{maior.Versao}"
            });
        });

        api.MapGet("/download/{versao}", (string versao) =>
            Version.TryParse(versao.TrimStart('v', 'V'), out var v) && Pacotes().FirstOrDefault(p => p.Versao == v) is { Arquivo: not null } p
                ? Results.File(p.Arquivo, "application/zip", Path.GetFileName(p.Arquivo))
                : Results.NotFound());
    }

    private List<(Version Versao, string Arquivo)> Pacotes()
    {
        var lista = new List<(Version, string)>();
        if (pasta == null || !Directory.Exists(pasta)) return lista;
        foreach (var arquivo in Directory.GetFiles(pasta, "*.zip"))
            if (Regex.Match(Path.GetFileNameWithoutExtension(arquivo), @"\d+(\.\d+){1,3}") is { Success: true } m
                && Version.TryParse(m.Value, out var v))
                lista.Add((v, arquivo));
        return lista;
    }
}
