/*
 * Takes a zip snapshot of an application folder and later extracts it back over that folder.
 * CriarBackup copies the folder, minus its backups and updates subtrees, into a unique temp
 * directory, zips that into backups/backup_<timestamp>.zip, deletes the temp copy and prunes old
 * zips down to five. RestaurarBackup reads such a zip and writes each file entry back under the
 * same folder with its relative path intact, retrying locked files after growing pauses. The
 * folder and log callback given at construction are the only state the methods share.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;

namespace ERP.Virtual.Updater;

/// <summary>
/// Gerencia backup dos arquivos do ERP antes da atualização e o rollback
/// quando algo dá errado. Mantém no máximo 5 backups.
/// </summary>
public class BackupManager
{
    /// <summary>
    /// Pause before each retry: seven entries give eight extraction attempts per file, waiting
    /// 250+500+800+1200+2000+3000+3000 = 10750 ms in total before giving up on that file.
    /// </summary>
    private static readonly int[] BackoffMs = { 250, 500, 800, 1200, 2000, 3000, 3000 };

    private readonly string _appDir;
    private readonly Action<string> _log;

    public BackupManager(string appDir, Action<string> log)
    {
        _appDir = appDir;
        _log = log;
    }

    /// <summary>
    /// Cria backup zip dos arquivos do ERP na subpasta backups.
    /// Retorna o caminho do arquivo criado.
    /// </summary>
    public string CriarBackup()
    {
        string pastaBackups = Path.Combine(_appDir, "backups");
        Directory.CreateDirectory(pastaBackups);

        string arquivoDestino = Path.Combine(pastaBackups,
            $"backup_{DateTime.Now:yyyyMMdd_HHmmss}.zip");

        // Copiar arquivos para pasta temporária excluindo backups e updates
        string pastTemp = Path.Combine(Path.GetTempPath(), "ERPBackupTmp_" + Guid.NewGuid().ToString("N"));
        // The GUID-named temp folder keeps separate runs from mixing files, and the finally block
        // below deletes it whether zipping succeeds or throws.
        Directory.CreateDirectory(pastTemp);

        try
        {
            CopiarParaTemp(_appDir, pastTemp);

            // The name has only one-second resolution, so a second backup in the same second
            // replaces the first instead of making CreateFromDirectory fail on an existing file.
            if (File.Exists(arquivoDestino))
                File.Delete(arquivoDestino);

            // includeBaseDirectory false keeps entry paths relative to the app folder, which is
            // exactly what RestaurarBackup combines with _appDir.
            ZipFile.CreateFromDirectory(pastTemp, arquivoDestino, CompressionLevel.Fastest, false);
        }
        finally
        {
            // Limpar temp
            try { Directory.Delete(pastTemp, true); } catch { }
        }

        // Pruning runs only after a successful zip; an exception above propagates before any older
        // backup is deleted.
        LimparBackupsAntigos(pastaBackups, 5);
        return arquivoDestino;
    }

    /// <summary>Restaura o ERP a partir do backup.</summary>
    public void RestaurarBackup(string caminhoBackup)
    {
        if (!File.Exists(caminhoBackup))
            throw new FileNotFoundException("Backup não encontrado.", caminhoBackup);

        _log($"Restaurando arquivos do backup {Path.GetFileName(caminhoBackup)}...");
        using var archive = ZipFile.OpenRead(caminhoBackup);
        foreach (var entry in archive.Entries)
        {
            // An entry with an empty Name is a folder entry whose path ends in a separator, so it
            // has no content to extract.
            if (string.IsNullOrEmpty(entry.Name)) continue;
            string destino = Path.Combine(_appDir, entry.FullName);
            Directory.CreateDirectory(Path.GetDirectoryName(destino)!);

            // Pular o Updater no rollback
            if (Path.GetFileName(destino).Equals("ERP.Virtual.Updater.exe", StringComparison.OrdinalIgnoreCase))
                continue;

            RestaurarArquivoComRetry(entry, destino);
        }
    }

    /// <summary>
    /// Restaura um arquivo individual com retry, para o caso de o arquivo
    /// ainda estar em uso no momento do rollback.
    /// </summary>
    private void RestaurarArquivoComRetry(System.IO.Compression.ZipArchiveEntry entry, string destino)
    {
        // Runs BackoffMs.Length + 1 times: while attempts remain, IO and access errors sleep and
        // retry; on the final pass (tentativa == 7) the filter is false, so the second catch logs
        // a warning and leaves that file as it was without failing the whole restore.
        for (int tentativa = 0; tentativa <= BackoffMs.Length; tentativa++)
        {
            try
            {
                entry.ExtractToFile(destino, overwrite: true);
                if (tentativa > 0)
                    _log($"  {entry.FullName} restaurado na tentativa {tentativa + 1}.");
                return;
            }
            catch (Exception ex) when ((ex is IOException || ex is UnauthorizedAccessException)
                                       && tentativa < BackoffMs.Length)
            {
                Thread.Sleep(BackoffMs[tentativa]);
            }
            catch (Exception ex)
            {
                _log($"AVISO ao restaurar {entry.FullName}: {ex.Message}");
                return; // não-retentável
            }
        }
    }

    private void CopiarParaTemp(string origem, string temp)
    {
        foreach (string pasta in Directory.GetDirectories(origem, "*", SearchOption.AllDirectories))
        {
            string relativa = Path.GetRelativePath(origem, pasta);
            // Any relative path beginning with these letters, compared case-insensitively, is left
            // out, which keeps the backup zips and update files out of the snapshot.
            if (relativa.StartsWith("backups", StringComparison.OrdinalIgnoreCase) ||
                relativa.StartsWith("updates", StringComparison.OrdinalIgnoreCase))
                continue;
            Directory.CreateDirectory(Path.Combine(temp, relativa));
        }

        foreach (string arquivo in Directory.GetFiles(origem, "*", SearchOption.AllDirectories))
        {
            string relativo = Path.GetRelativePath(origem, arquivo);
            if (relativo.StartsWith("backups", StringComparison.OrdinalIgnoreCase) ||
                relativo.StartsWith("updates", StringComparison.OrdinalIgnoreCase))
                continue;

            string destino = Path.Combine(temp, relativo);
            Directory.CreateDirectory(Path.GetDirectoryName(destino)!);

            // A file that cannot be copied, for example one held open by another process, is
            // silently left out of the snapshot instead of aborting the backup.
            try { File.Copy(arquivo, destino, true); } catch { /* arquivo em uso */ }
        }
    }

    private void LimparBackupsAntigos(string pasta, int manter)
    {
        try
        {
            // Newest first by creation time, so indices from manter onward are the oldest; with
            // seven zips and manter = 5 the two oldest are deleted, and any listing or delete
            // error is swallowed.
            var backups = new DirectoryInfo(pasta)
                .GetFiles("backup_*.zip")
                .OrderByDescending(f => f.CreationTime)
                .ToArray();
            for (int i = manter; i < backups.Length; i++)
            {
                try { backups[i].Delete(); } catch { }
            }
        }
        catch { }
    }
}
