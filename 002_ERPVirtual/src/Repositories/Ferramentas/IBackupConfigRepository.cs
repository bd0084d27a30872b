/*
 * Backup settings storage: lookup per company or of the active configuration, saving, and stamping
 * the last run time by an integer id.
 */
using ERP.Virtual.Models.Ferramentas;

namespace ERP.Virtual.Repositories.Ferramentas;

public interface IBackupConfigRepository
{
    Task<BackupConfig?> BuscarPorEmpresa(Guid empresaId);
    Task<BackupConfig?> BuscarAtivo();
    Task Salvar(BackupConfig config);
    Task AtualizarUltimaExecucao(int id, DateTime dataHora);
}
