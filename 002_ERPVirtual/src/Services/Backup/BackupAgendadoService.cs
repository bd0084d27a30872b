/*
 * Runs the automatic backup in the background. After an initial 2-minute wait, it wakes every 5
 * minutes and reads the active backup configuration in a fresh DI scope. It asks DeveFazerBackup
 * whether the configured hour and day have arrived and no backup has run yet today. If so, it runs
 * the backup, applies retention and records the run time, so the same day is not backed up twice.
 * Failures are logged and retried on later wake-ups.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using ERP.Virtual.Repositories.Ferramentas;
using ERP.Virtual.Services.Auditoria;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace ERP.Virtual.Services.Backup;

/// <summary>
/// Serviço de fundo que executa o backup automático diário ou semanal.
/// Verifica a cada 5 minutos se a hora de agendamento foi atingida.
/// </summary>
public class BackupAgendadoService : BackgroundService
{
    private readonly IServiceProvider _sp;
    private readonly ILogger<BackupAgendadoService> _logger;

    public BackupAgendadoService(IServiceProvider sp, ILogger<BackupAgendadoService> logger)
    {
        _sp     = sp;
        _logger = logger;
    }

    /// <summary>
    /// Every wait uses stoppingToken, so shutdown cancels the delay and ends the method. Exceptions
    /// other than cancellation are logged, and the loop keeps running.
    /// </summary>
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Aguarda o banco ficar disponível após o start do app
        await Task.Delay(TimeSpan.FromMinutes(2), stoppingToken).ConfigureAwait(false);

        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                await VerificarEExecutarAsync(stoppingToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Erro inesperado no ciclo do BackupAgendadoService");
            }

            // Verifica a cada 5 minutos
            await Task.Delay(TimeSpan.FromMinutes(5), stoppingToken).ConfigureAwait(false);
        }
    }

    private async Task VerificarEExecutarAsync(CancellationToken ct)
    {
        // A new scope per cycle lets scoped repositories and services be resolved and then
        // disposed with it.
        using var scope    = _sp.CreateScope();
        var repo           = scope.ServiceProvider.GetService<IBackupConfigRepository>();
        var backupSvc      = scope.ServiceProvider.GetService<IBackupService>();
        var logSvc         = scope.ServiceProvider.GetService<ILogSistemaService>();

        // GetService returns null for unregistered services, so the cycle just does nothing
        // instead of throwing.
        if (repo == null || backupSvc == null) return;

        var config = await repo.BuscarAtivo().ConfigureAwait(false);
        if (config == null || !config.Habilitado) return;
        if (string.IsNullOrWhiteSpace(config.Destino)) return;

        // Uses local time, so HoraAgendamento is compared against the machine's clock hour.
        var agora = DateTime.Now;

        if (!DeveFazerBackup(config, agora)) return;

        try
        {
            var caminhoArquivo = await backupSvc.ExecutarBackupAsync(config.Destino, ct).ConfigureAwait(false);

            backupSvc.AplicarRetencao(config.Destino, config.Retencao);
            // Reached only if the backup and retention did not throw. After a failure
            // UltimaExecucao is unchanged, so the next 5-minute check within the same hour tries
            // again.
            await repo.AtualizarUltimaExecucao(config.Id, agora).ConfigureAwait(false);

            _logger.LogInformation("Backup agendado concluído: {Arquivo}", caminhoArquivo);
            logSvc?.Registrar("INFO", "Sistema", "Backup agendado concluído", Path.GetFileName(caminhoArquivo));
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Backup agendado falhou");
            logSvc?.Registrar("ERRO", "Sistema", "Backup agendado falhou", ex.Message);
        }
    }

    /// <summary>
    /// Example: HoraAgendamento 3, last run yesterday 03:04, now today 03:02 gives 3 == 3 and
    /// yesterday &lt; today, so it returns true. At 03:07, after today's run, the dates are equal,
    /// so it returns false.
    /// </summary>
    private static bool DeveFazerBackup(Models.Ferramentas.BackupConfig config, DateTime agora)
    {
        // Verifica se é a hora certa
        if (agora.Hour != config.HoraAgendamento) return false;

        // A missing last run becomes MinValue, so the first run happens at the first matching
        // hour.
        var ultima = config.UltimaExecucao ?? DateTime.MinValue;

        // Se for backup semanal, verifica o dia da semana
        if (config.Frequencia == "semanal")
        {
            // DiaSemana must use the DayOfWeek numbering, starting at 0 for Sunday.
            var diaAtual = (int)agora.DayOfWeek; // 0=Dom, 1=Seg, ..., 6=Sab
            return diaAtual == config.DiaSemana && ultima.Date < agora.Date;
        }

        // Backup diário: executa se ainda não rodou hoje
        return ultima.Date < agora.Date;
    }
}
