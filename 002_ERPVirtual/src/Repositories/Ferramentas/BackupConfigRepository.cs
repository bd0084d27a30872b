/*
 * Reads and writes the per-company backup schedule in backup_config using Dapper, with a new
 * connection per call. BuscarPorEmpresa and Salvar work on one company's row, BuscarAtivo picks an
 * enabled row regardless of company, and AtualizarUltimaExecucao records when a backup last ran
 * for a row identified by its integer id. Every await uses ConfigureAwait(false), so continuations
 * do not return to a captured synchronization context.
 */
using Dapper;
using ERP.Virtual.Data;
using ERP.Virtual.Models.Ferramentas;

namespace ERP.Virtual.Repositories.Ferramentas;

public class BackupConfigRepository : IBackupConfigRepository
{
    private readonly IDbConnectionFactory _dbFactory;

    public BackupConfigRepository(IDbConnectionFactory dbFactory)
    {
        _dbFactory = dbFactory;
    }

    public async Task<BackupConfig?> BuscarPorEmpresa(Guid empresaId)
    {
        using var conn = _dbFactory.CreateConnection();
        // Returns null when the company has no configuration saved yet.
        return await conn.QueryFirstOrDefaultAsync<BackupConfig>(@"
                SELECT id, empresa_id AS empresaid, habilitado, frequencia,
                       hora_agendamento AS horaagendamento,
                       dia_semana       AS diasemana,
                       destino, retencao,
                       ultima_execucao  AS ultimaexecucao
                FROM backup_config
                WHERE empresa_id = @EmpresaId", new { EmpresaId = empresaId }).ConfigureAwait(false);
    }

    public async Task<BackupConfig?> BuscarAtivo()
    {
        using var conn = _dbFactory.CreateConnection();
        // With no ORDER BY, when several companies have backups enabled the single row returned is
        // whichever the database yields first; null when none is enabled.
        return await conn.QueryFirstOrDefaultAsync<BackupConfig>(@"
                SELECT id, empresa_id AS empresaid, habilitado, frequencia,
                       hora_agendamento AS horaagendamento,
                       dia_semana       AS diasemana,
                       destino, retencao,
                       ultima_execucao  AS ultimaexecucao
                FROM backup_config
                WHERE habilitado = TRUE
                LIMIT 1").ConfigureAwait(false);
    }

    public async Task Salvar(BackupConfig config)
    {
        using var conn = _dbFactory.CreateConnection();
        // Upsert keyed on empresa_id: the first save inserts, later saves overwrite the schedule
        // fields of the existing row, which needs a unique constraint or index on empresa_id. id
        // and ultima_execucao are never written here, so saving keeps the last run time.
        await conn.ExecuteAsync(@"
                INSERT INTO backup_config
                    (empresa_id, habilitado, frequencia, hora_agendamento,
                     dia_semana, destino, retencao)
                VALUES
                    (@EmpresaId, @Habilitado, @Frequencia, @HoraAgendamento,
                     @DiaSemana, @Destino, @Retencao)
                ON CONFLICT (empresa_id) DO UPDATE SET
                    habilitado        = EXCLUDED.habilitado,
                    frequencia        = EXCLUDED.frequencia,
                    hora_agendamento  = EXCLUDED.hora_agendamento,
                    dia_semana        = EXCLUDED.dia_semana,
                    destino           = EXCLUDED.destino,
                    retencao          = EXCLUDED.retencao", config).ConfigureAwait(false);
    }

    public async Task AtualizarUltimaExecucao(int id, DateTime dataHora)
    {
        using var conn = _dbFactory.CreateConnection();
        // Updates by row id rather than by company; an unknown id changes nothing and raises no
        // error.
        await conn.ExecuteAsync(@"
                UPDATE backup_config SET ultima_execucao = @DataHora WHERE id = @Id",
            new { Id = id, DataHora = dataHora }).ConfigureAwait(false);
    }
}
