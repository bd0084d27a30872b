/*
 * Provides throwaway folders, zip packages and PostgreSQL databases for the updater tests, and
 * removes them in Dispose. Each instance has its own temp root with an ERP app folder, a log list
 * that several threads can write, and the names of the databases it created. A package is built by
 * writing files to a staging folder under the root and zipping it. Databases are created and
 * dropped over the admin connection string from ERP_TESTE_PG.
 */
using System.IO.Compression;
using System.Text;
using Npgsql;

namespace ERP.Virtual.Updater.Tests;

/// <summary>
/// Pastas, pacotes e bancos descartáveis dos testes. O PostgreSQL vem de ERP_TESTE_PG (connection string de
/// administrador, posta pelo tests/run.sh); cada teste que usa banco cria o seu.
/// </summary>
public sealed class Ambiente : IDisposable
{
    public string Raiz { get; } = Directory.CreateTempSubdirectory("erp_upd_teste_").FullName;
    public string PastaApp { get; }
    /// <summary>
    /// Log is locked on itself for writes and reads alike, so TextoLog never reads a list that is
    /// being changed.
    /// </summary>
    public List<string> Log { get; } = new();
    private readonly List<string> _bancos = new();

    public Ambiente()
    {
        PastaApp = Path.Combine(Raiz, "ERP");
        Directory.CreateDirectory(PastaApp);
    }

    public void Logar(string msg) { lock (Log) Log.Add(msg); }

    public string TextoLog { get { lock (Log) return string.Join("\n", Log); } }

    public void Escrever(string relativo, string conteudo, string? baseDir = null)
    {
        // Paths are relative to the app folder unless another base is given, and missing parent
        // directories are created.
        var caminho = Path.Combine(baseDir ?? PastaApp, relativo);
        Directory.CreateDirectory(Path.GetDirectoryName(caminho)!);
        File.WriteAllText(caminho, conteudo);
    }

    public string Ler(string relativo) => File.ReadAllText(Path.Combine(PastaApp, relativo));

    /// <summary>Monta o ZIP do pacote a partir de (caminho no zip, conteúdo).</summary>
    public string CriarPacote(params (string Caminho, string Conteudo)[] entradas)
    {
        // Each package gets its own staging folder so entries from different packages do not mix.
        // CreateFromDirectory zips the folder's contents without the folder itself, so the zip
        // paths are the ones given.
        var origem = Path.Combine(Raiz, "pacote_" + Guid.NewGuid().ToString("N"));
        foreach (var (caminho, conteudo) in entradas)
            Escrever(caminho, conteudo, origem);
        var zip = Path.Combine(Raiz, "atualizacao_" + Guid.NewGuid().ToString("N") + ".zip");
        ZipFile.CreateFromDirectory(origem, zip);
        return zip;
    }

    public static string ConnAdmin =>
        Environment.GetEnvironmentVariable("ERP_TESTE_PG")
        ?? throw new InvalidOperationException("ERP_TESTE_PG não definida: rode os testes pelo tests/run.sh.");

    /// <summary>Cria um banco vazio e devolve a connection string dele.</summary>
    public string CriarBanco()
    {
        // The hex guid keeps the name unique and a plain identifier, so it can go into CREATE
        // DATABASE unquoted.
        var nome = "upd_" + Guid.NewGuid().ToString("N");
        using (var conn = new NpgsqlConnection(ConnAdmin))
        {
            conn.Open();
            using var cmd = new NpgsqlCommand($"CREATE DATABASE {nome}", conn);
            cmd.ExecuteNonQuery();
        }
        _bancos.Add(nome);
        // Pooling is off so that closed connections are not kept open on the new database.
        return new NpgsqlConnectionStringBuilder(ConnAdmin) { Database = nome, Pooling = false }.ConnectionString;
    }

    public static List<string> Consultar(string connStr, string sql)
    {
        using var conn = new NpgsqlConnection(connStr);
        conn.Open();
        using var cmd = new NpgsqlCommand(sql, conn);
        using var r = cmd.ExecuteReader();
        var linhas = new List<string>();
        while (r.Read())
        {
            var sb = new StringBuilder();
            // Columns are joined with '|', and a SQL null becomes an empty field.
            for (int i = 0; i < r.FieldCount; i++) sb.Append(i > 0 ? "|" : "").Append(r.GetValue(i));
            linhas.Add(sb.ToString());
        }
        return linhas;
    }

    public void Dispose()
    {
        // Cleanup errors are ignored so that one failure does not stop the rest, and WITH (FORCE)
        // drops a database even while connections remain.
        try { Directory.Delete(Raiz, true); } catch { }
        foreach (var nome in _bancos)
        {
            try
            {
                using var conn = new NpgsqlConnection(ConnAdmin);
                conn.Open();
                using var cmd = new NpgsqlCommand($"DROP DATABASE IF EXISTS {nome} WITH (FORCE)", conn);
                cmd.ExecuteNonQuery();
            }
            catch { }
        }
    }
}
