using System.IO;
using System.Text.Json;

namespace ERP.Virtual.Helpers;

/// <summary>
/// Configuração local desta máquina (não do banco): string de conexão, caminho do pg_dump e
/// pasta base de arquivos, em conexao.json na <see cref="AppFolders.RaizLocal"/>.
/// </summary>
public static class ConfiguracaoConexao
{
    private static string Caminho => Path.Combine(AppFolders.RaizLocal, "conexao.json");

    private sealed class Dados
    {
        public string? ConnString { get; set; }
        public string? CaminhoPgDump { get; set; }
        public string? PastaArquivosBase { get; set; }
    }

    public static bool ConexaoConfigurada() => !string.IsNullOrWhiteSpace(CarregarConnString());

    public static string? CarregarConnString() => Ler().ConnString;

    /// <summary>Throws when the file cannot be written; the setup window shows the error.</summary>
    public static void SalvarConnString(string connString) => Gravar(d => d.ConnString = connString);

    public static string? CarregarCaminhoPgDump() => Ler().CaminhoPgDump;

    public static void SalvarCaminhoPgDump(string caminho) => Gravar(d => d.CaminhoPgDump = caminho);

    public static string? CarregarPastaArquivosBase() => Ler().PastaArquivosBase;

    /// <summary>A missing or unreadable file counts as nothing configured.</summary>
    private static Dados Ler()
    {
        try
        {
            return File.Exists(Caminho)
                ? JsonSerializer.Deserialize<Dados>(File.ReadAllText(Caminho)) ?? new Dados()
                : new Dados();
        }
        catch { return new Dados(); }
    }

    private static void Gravar(Action<Dados> alterar)
    {
        var dados = Ler();
        alterar(dados);
        Directory.CreateDirectory(AppFolders.RaizLocal);
        File.WriteAllText(Caminho, JsonSerializer.Serialize(dados, new JsonSerializerOptions { WriteIndented = true }));
    }
}
