/*
 * Creates, lists and prunes PostgreSQL backups by running pg_dump as a child process.
 * ExecutarBackupAsync finds pg_dump through LocalizarPgDump, takes host, port, database and
 * credentials from the stored connection string, and writes a custom-format dump named with a
 * timestamp into the given folder. ListarBackups and AplicarRetencao both consider .backup and
 * .sql files in a folder, ordered by creation time with the newest first.
 */
using System.Diagnostics;
using System.IO;
using Npgsql;
using ERP.Virtual.Helpers;
using ERP.Virtual.Models.Ferramentas;

namespace ERP.Virtual.Services.Backup;

public class BackupService : IBackupService
{
    // Lock estático para o backup não rodar em paralelo dentro do processo.
    private static readonly SemaphoreSlim _lock = new(1, 1);

    public string? LocalizarPgDump()
    {
        var customPath = ConfiguracaoConexao.CarregarCaminhoPgDump();
        if (!string.IsNullOrWhiteSpace(customPath) && File.Exists(customPath)) return customPath;

        // Without a valid configured path, install folders are probed from version 20 down to 13,
        // so the newest installed pg_dump wins.
        for (int v = 20; v >= 13; v--)
        {
            var p = $@"C:\Program Files\PostgreSQL\{v}\bin\pg_dump.exe";
            if (File.Exists(p)) return p;
        }
        return null;
    }

    public async Task<string> ExecutarBackupAsync(string destinoPasta, CancellationToken ct = default)
    {
        var pgDump = LocalizarPgDump()
            ?? throw new InvalidOperationException("pg_dump.exe não encontrado. Configure o caminho em Ferramentas → Backup.");

        if (!Directory.Exists(destinoPasta))
            Directory.CreateDirectory(destinoPasta);

        var connString = ConfiguracaoConexao.CarregarConnString()
            ?? throw new InvalidOperationException("Conexão com o banco não configurada.");

        var builder = new NpgsqlConnectionStringBuilder(connString);
        var host     = builder.Host    ?? "localhost";
        // Missing connection parts fall back to defaults; a port of 0 becomes 5432.
        var port     = builder.Port    == 0 ? 5432 : builder.Port;
        var database = builder.Database ?? "virtual_erp";
        var username = builder.Username ?? "postgres";
        var password = builder.Password ?? string.Empty;

        // The name carries the local date and time to the second, in yyyyMMdd_HHmmss form.
        var nomeArquivo = $"virtual_erp_{DateTime.Now:yyyyMMdd_HHmmss}.backup";
        var destino     = Path.Combine(destinoPasta, nomeArquivo);

        // A second call waits here until the running dump finishes; cancellation while waiting
        // throws before the try, so no Release is made for a lock never taken.
        await _lock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var psi = new ProcessStartInfo
            {
                FileName               = pgDump,
                UseShellExecute        = false,
                RedirectStandardError  = true,
                RedirectStandardOutput = false,
                CreateNoWindow         = true
            };
            // Each value is added as its own ArgumentList entry, so a value containing spaces
            // reaches pg_dump as one argument; -Fc selects the custom format.
            psi.ArgumentList.Add("-h"); psi.ArgumentList.Add(host);
            psi.ArgumentList.Add("-p"); psi.ArgumentList.Add(port.ToString());
            psi.ArgumentList.Add("-U"); psi.ArgumentList.Add(username);
            psi.ArgumentList.Add("-d"); psi.ArgumentList.Add(database);
            psi.ArgumentList.Add("-Fc");
            psi.ArgumentList.Add("-f"); psi.ArgumentList.Add(destino);
            // pg_dump reads the password from PGPASSWORD instead of prompting for it.
            psi.Environment["PGPASSWORD"] = password;

            using var process = new Process { StartInfo = psi };
            process.Start();

            // stderr is read to the end before waiting for exit, so a large error output cannot
            // fill the pipe and stall the child.
            var stderr = await process.StandardError.ReadToEndAsync(ct).ConfigureAwait(false);
            await process.WaitForExitAsync(ct).ConfigureAwait(false);

            if (process.ExitCode != 0)
            {
                // Remove arquivo parcial/inválido para não acumular lixo na pasta de backup
                if (File.Exists(destino)) File.Delete(destino);
                throw new Exception(string.IsNullOrWhiteSpace(stderr)
                    ? $"pg_dump retornou código {process.ExitCode}"
                    : stderr.Trim());
            }

            return destino;
        }
        finally
        {
            _lock.Release();
        }
    }

    public IEnumerable<BackupArquivo> ListarBackups(string pasta)
    {
        // The sequence is lazy: files are enumerated and sorted only when the caller iterates it.
        if (!Directory.Exists(pasta)) return [];

        // Inclui .sql (antigo pg_dump em texto) + .backup (formato custom)
        var arquivos = Directory.EnumerateFiles(pasta, "*.backup")
            .Concat(Directory.EnumerateFiles(pasta, "*.sql"));

        return arquivos
            .Select(f =>
            {
                var fi = new FileInfo(f);
                return new BackupArquivo
                {
                    NomeArquivo   = fi.Name,
                    CaminhoCompleto = f,
                    DataCriacao   = fi.CreationTime,
                    TamanhoBytes  = fi.Length
                };
            })
            .OrderByDescending(b => b.DataCriacao);
    }

    public void AplicarRetencao(string pasta, int quantidadeManter)
    {
        // Zero or a negative count keeps every file instead of deleting them all.
        if (quantidadeManter <= 0 || !Directory.Exists(pasta)) return;

        // Keeps the quantidadeManter newest files by creation time, so seven files with 5 to keep
        // loses the two oldest; ToList fixes the list before deletion, and a file that cannot be
        // deleted is skipped.
        foreach (var f in Directory.EnumerateFiles(pasta, "*.backup")
                                   .Concat(Directory.EnumerateFiles(pasta, "*.sql"))
                     .OrderByDescending(f => File.GetCreationTime(f))
                     .Skip(quantidadeManter)
                     .ToList())
        {
            try { File.Delete(f); } catch {}
        }
    }
}
