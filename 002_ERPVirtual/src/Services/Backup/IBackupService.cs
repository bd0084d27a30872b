/*
 * Declares backup operations: locate pg_dump, run a cancellable backup into a folder, list a
 * folder's backups, and apply retention by a count to keep.
 */
using System.Collections.Generic;
using ERP.Virtual.Models.Ferramentas;

namespace ERP.Virtual.Services.Backup;

public interface IBackupService
{
    string LocalizarPgDump();
    Task<string> ExecutarBackupAsync(string destinoPasta, CancellationToken ct = default);
    IEnumerable<BackupArquivo> ListarBackups(string pasta);
    void AplicarRetencao(string pasta, int quantidadeManter);
}
