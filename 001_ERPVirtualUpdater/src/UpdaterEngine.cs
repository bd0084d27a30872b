using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;

namespace ERP.Virtual.Updater
{
    /// <summary>
    /// Resultado do <see cref="UpdaterEngine.Executar"/>. Como o Updater.exe da nova versão
    /// já vem do pacote, ele pode <em>se relançar</em> a partir do staging antes de concluir.
    /// </summary>
    public enum ResultadoUpdate
    {
        /// <summary>Atualização concluída com sucesso nesta execução.</summary>
        Sucesso = 0,
        /// <summary>Atualização falhou (e o rollback automático foi tentado).</summary>
        Falha = 1,
        /// <summary>
        /// O updater atual detectou um Updater.exe novo no pacote, copiou-o para
        /// <c>%TEMP%</c> como staging e o relançou com <c>--fase2</c>. O processo atual
        /// deve encerrar imediatamente; o novo processo termina a atualização.
        /// </summary>
        RelancadoParaFase2 = 2
    }

    /// <summary>
    /// Lógica headless da atualização — fecha o ERP, aplica o pacote e faz rollback em caso de
    /// falha. A janela de progresso (<c>MainWindow</c>) delega aqui e mantém o processo
    /// aberto até o término para exibir o resultado ao usuário.
    /// </summary>
    public class UpdaterEngine
    {
        // Tempo máximo de espera pelo fechamento do ERP — não pode aguardar infinitamente
        // (ficaria pendurado se outro processo prendesse o .exe).
        private const int TimeoutFechamentoSegundos = 60;
        // Margem após o ERP fechar, para o Windows liberar totalmente os file locks:
        // antivírus e indexador do shell costumam segurar o .exe por ~1-3s após o processo sair.
        private const int MargemPosFechamentoMs = 2000;
        // Espaçamento exponencial entre tentativas de cópia (FileShare/antivírus) — em ms.
        // Cobre ~23s no total.
        private static readonly int[] BackoffCopiaMs = { 200, 300, 500, 800, 1200, 1500, 2000, 2500, 3000, 3000, 4000, 4000 };
        // Tempo máximo que o updater NOVO (bootstrap) espera o antigo encerrar (--bootpid).
        private const int TimeoutBootPidMs = 20000;
        /// <summary>
        /// The same name locates the new updater in the package, names the staged copy, and marks
        /// the file that phase 1 skips.
        /// </summary>
        private const string NomeUpdaterExe = "ERP.Virtual.Updater.exe";

        // ---- campos comuns aos dois modos ----
        private readonly string _zipPath;          // Fase 1: caminho do ZIP; Fase 2: pode ser null
        private readonly string _appDir;
        private readonly string _versaoNova;
        private readonly string _connStr;
        private readonly int? _pidErp;             // Fase 1: PID do ERP a aguardar
        private readonly Action<string> _log;
        private readonly Action<string> _status;

        // ---- modo fase 2 (opt-in via argumentos) ----
        private readonly bool _ehFase2;
        private readonly string _extraidoDir;      // --extraido    → pasta com app/ e migrations/
        private readonly string _backupPath;       // --backup      → ZIP de backup a restaurar
        private readonly int? _bootPid;            // --bootpid     → PID do updater anterior a aguardar

        /// <summary>
        /// Construtor do modo "fase 1": o updater atual aplica a atualização
        /// e relança um staging da nova versão se o pacote trouxer <c>Updater.exe</c>.
        /// </summary>
        /// <param name="zipPath">Caminho do ZIP da atualização (pasta temp do usuário).</param>
        /// <param name="appDir">Raiz do ERP a atualizar (contém ERP.Virtual.exe e app/).</param>
        /// <param name="versaoNova">Versão alvo (ex.: "2.0.21"); usada em logs e migrations.</param>
        /// <param name="connStr">Connection string PostgreSQL (opcional — null = sem migrations).</param>
        /// <param name="pidErp">PID do processo ERP.Virtual; null = aguarda pelo nome.</param>
        /// <param name="log">Callback de log detalhado.</param>
        /// <param name="status">Callback de status curto.</param>
        public UpdaterEngine(string zipPath, string appDir, string versaoNova, string connStr,
                             int? pidErp, Action<string> log, Action<string> status)
        {
            _zipPath    = zipPath;
            _appDir     = appDir;
            _versaoNova = versaoNova;
            _connStr    = connStr;
            _pidErp     = pidErp;
            _log        = log;
            _status     = status;
            _ehFase2    = false;
        }

        /// <summary>
        /// Construtor do modo "fase 2": o updater novo, já em staging, termina de
        /// aplicar a atualização e agenda a limpeza do staging ao final.
        /// </summary>
        public UpdaterEngine(string extraidoDir, string appDir, string backupPath, string versaoNova,
                             string connStr, int? bootPid, string zipPath,
                             Action<string> log, Action<string> status)
        {
            _extraidoDir = extraidoDir;
            _appDir      = appDir;
            _backupPath  = backupPath;
            _versaoNova  = versaoNova;
            _connStr     = connStr;
            _bootPid     = bootPid;
            _zipPath     = zipPath;
            _log         = log;
            _status      = status;
            _ehFase2     = true;
            // Only phase 1 waits on the ERP. Phase 2 waits on the previous updater through
            // _bootPid instead.
            _pidErp      = null; // não se aplica na fase 2
        }

        /// <summary>
        /// Executa a atualização. Em caso de falha, executa rollback automático.
        /// </summary>
        /// <returns>
        /// Na fase 1: <see cref="ResultadoUpdate.Sucesso"/> ou <see cref="ResultadoUpdate.Falha"/>;
        /// se o pacote trouxer <c>Updater.exe</c>, o staging é lançado e o resultado é
        /// <see cref="ResultadoUpdate.RelancadoParaFase2"/> (o chamador deve encerrar imediatamente).
        /// Na fase 2 (staging): <see cref="ResultadoUpdate.Sucesso"/> ou <see cref="ResultadoUpdate.Falha"/>.
        /// </returns>
        public ResultadoUpdate Executar() => _ehFase2 ? ExecutarFase2() : ExecutarFase1();

        // =====================================================================
        //  FASE 1 — o updater atual aplica tudo.
        //  Para destravar a si mesmo: se o pacote trouxer o Updater.exe novo,
        //  ele é copiado para %TEMP%\ERPVirtualUpdBoot_<guid>\
        //  e relançado com --fase2; aí o resto é responsabilidade do novo processo.
        // =====================================================================
        private ResultadoUpdate ExecutarFase1()
        {
            // A new GUID per run keeps leftovers of earlier runs from mixing with this extraction.
            var pastaTemp = Path.Combine(Path.GetTempPath(), "ERPVirtualUpdate_" + Guid.NewGuid().ToString("N"));
            string? caminhoBackup = null;

            try
            {
                // 1) Aguarda o ERP fechar (_pidErp).
                _status("Aguardando o ERP fechar...");
                if (!AguardarErpFechar(TimeoutFechamentoSegundos, out var motivo))
                {
                    _log($"ERRO: {motivo}");
                    _log("A atualização foi cancelada. Feche o ERP.Virtual manualmente e tente novamente.");
                    return ResultadoUpdate.Falha;
                }

                _log($"Processo encerrado. Aguardando {MargemPosFechamentoMs} ms para liberação de arquivos...");
                // This runs whether the ERP exited by PID or was never found, so every path that
                // continues waits the full margin.
                Thread.Sleep(MargemPosFechamentoMs);

                // 2) Valida e extrai o pacote.
                _status("Validando pacote...");
                if (!File.Exists(_zipPath))
                {
                    _log($"ERRO: pacote não encontrado em {_zipPath}");
                    return ResultadoUpdate.Falha;
                }

                _status("Extraindo pacote...");
                _log($"Extraindo {Path.GetFileName(_zipPath)}...");
                Directory.CreateDirectory(pastaTemp);
                // pastaTemp is new for each run, so overwriteFiles only matters when the archive
                // itself repeats an entry.
                ZipFile.ExtractToDirectory(_zipPath, pastaTemp, overwriteFiles: true);

                var pastaApp = Path.Combine(pastaTemp, "app");
                if (!Directory.Exists(pastaApp))
                {
                    _log("ERRO: pacote sem a pasta 'app/'. Estrutura inválida.");
                    // Only this early return follows extraction, so it must delete pastaTemp
                    // itself. The earlier returns happen before the folder exists.
                    LimparSilencioso(pastaTemp);
                    return ResultadoUpdate.Falha;
                }

                // 3) Backup ANTES de tocar em qualquer coisa.
                _status("Criando backup da versão atual...");
                var backupMgr = new BackupManager(_appDir, _log);
                // The backup must exist before the staging copy and before any file copy, since
                // every later failure path restores from it.
                caminhoBackup = backupMgr.CriarBackup();
                _log($"Backup criado: {caminhoBackup}");

                // 4) Se o pacote traz um Updater.exe novo, ele é copiado para uma pasta de
                //    staging e relançado — a partir daí quem aplica é a versão nova do updater.
                //    Sem Updater.exe no pacote (legado), aplica tudo aqui.
                var updaterNovoSrc = Path.Combine(pastaApp, NomeUpdaterExe);
                if (File.Exists(updaterNovoSrc))
                {
                    _status("Preparando o atualizador...");

                    var bootstrapDir = Path.Combine(Path.GetTempPath(), "ERPVirtualUpdBoot_" + Guid.NewGuid().ToString("N"));
                    Directory.CreateDirectory(bootstrapDir);
                    var updaterStagingExe = Path.Combine(bootstrapDir, NomeUpdaterExe);
                    File.Copy(updaterNovoSrc, updaterStagingExe, overwrite: true);
                    _log($"Atualizador novo preparado em: {updaterStagingExe}");

                    // On a successful relaunch nothing here deletes pastaTemp or the backup. Phase
                    // 2 receives both paths and owns them: it applies from pastaTemp, deletes it,
                    // and restores from the backup on failure.
                    if (RelancarFase2(updaterStagingExe, pastaTemp, caminhoBackup))
                    {
                        _log("Atualizador novo iniciado. Esta janela será fechada; " +
                             "a atualização continua na nova janela.");
                        return ResultadoUpdate.RelancadoParaFase2;
                    }

                    // Falha ao relançar → continua no modo legado.
                    _log("AVISO: não foi possível relançar o atualizador novo. Aplicando neste processo (modo legado).");
                }
                else
                {
                    _log("Pacote sem atualizador novo — aplicando tudo neste processo (modo legado).");
                }

                // AplicarMonolitico handles its own rollback and always deletes pastaTemp. Its
                // false result never reaches the catch below, so no rollback runs twice.
                return AplicarMonolitico(pastaApp, pastaTemp, caminhoBackup)
                    ? ResultadoUpdate.Sucesso
                    : ResultadoUpdate.Falha;
            }
            catch (Exception ex)
            {
                _log($"ERRO durante a atualização: {ex.Message}");
                _log($"Detalhes: {ex}");
                // If the failure came before CriarBackup returned, caminhoBackup is still null and
                // TentarRollback does nothing, which fits because no application file has been
                // touched yet.
                TentarRollback(caminhoBackup);
                LimparSilencioso(pastaTemp);
                return ResultadoUpdate.Falha;
            }
        }

        // Inicia o Updater.exe novo (em staging) passando o caminho da pasta extraída, do
        // backup, da versão e o PID deste processo. Usa UseShellExecute=true para abrir uma
        // janela separada.
        //
        // IMPORTANTE: os caminhos são passados como ArgumentList (NÃO concatenados em uma
        // string Arguments única). .NET monta a linha de comando do Windows aplicando a
        // convenção C-runtime de aspas — caminhos com espaço chegam inteiros em vez de
        // virarem tokens independentes.
        private bool RelancarFase2(string updaterStagingExe, string pastaTemp, string caminhoBackup)
        {
            try
            {
                var psi = new ProcessStartInfo
                {
                    FileName         = updaterStagingExe,
                    UseShellExecute  = true,
                    WorkingDirectory = Path.GetDirectoryName(updaterStagingExe)!
                };
                psi.ArgumentList.Add("--fase2");
                psi.ArgumentList.Add("--extraido");
                psi.ArgumentList.Add(pastaTemp);                              // .NET cita se tiver espaço
                psi.ArgumentList.Add("--app");
                // For a drive root like "C:\" the trim leaves "C:".
                psi.ArgumentList.Add(_appDir.TrimEnd('\\', '/'));             // sem trailing slash — evita `"C:\x\"` virar escape do C-runtime
                psi.ArgumentList.Add("--backup");
                psi.ArgumentList.Add(caminhoBackup);
                psi.ArgumentList.Add("--versao");
                psi.ArgumentList.Add(_versaoNova);
                psi.ArgumentList.Add("--bootpid");
                // Phase 2 waits for this PID before copying, so the Updater.exe this process was
                // started from is not replaced while it runs.
                psi.ArgumentList.Add(Environment.ProcessId.ToString());
                psi.ArgumentList.Add("--zip");
                psi.ArgumentList.Add(_zipPath);
                // Without --connStr the new process gets no connection string, and migrations are
                // skipped there just as they are in this process.
                if (!string.IsNullOrWhiteSpace(_connStr))
                {
                    psi.ArgumentList.Add("--connStr");
                    psi.ArgumentList.Add(_connStr);
                }

                // A null return means no process was started. It counts as a failed relaunch and
                // falls back to the in-process flow.
                return Process.Start(psi) != null;
            }
            catch (Exception ex)
            {
                _log($"Falha ao iniciar o atualizador novo: {ex.Message}");
                return false;
            }
        }

        // Fluxo legado: aplica tudo neste processo. Usado quando o pacote NÃO traz um
        // Updater.exe novo ou quando o relançamento falhou; o Updater.exe em uso não é substituído.
        private bool AplicarMonolitico(string pastaApp, string pastaTemp, string caminhoBackup)
        {
            try
            {
                _status("Aplicando arquivos da nova versão...");
                // The updater executable is left out here, so in this flow it keeps its current
                // version until a phase 2 run replaces it.
                var copiados = CopiarArquivosRecursivo(pastaApp, _appDir, incluirUpdaterExe: false);
                _log($"Arquivos da aplicação atualizados ({copiados} arquivos).");

                AplicarMigrationsSeHouver(pastaTemp);

                _status("Finalizando...");
                // The ZIP is deleted only on success. On failure it stays so the update can be
                // retried.
                try { File.Delete(_zipPath); } catch { /* ignora */ }

                _log($"Atualização para a versão {_versaoNova} concluída com sucesso.");
                return true;
            }
            catch (Exception ex)
            {
                _log($"ERRO durante a atualização: {ex.Message}");
                _log($"Detalhes: {ex}");
                TentarRollback(caminhoBackup);
                return false;
            }
            finally
            {
                LimparSilencioso(pastaTemp);
            }
        }

        // =====================================================================
        //  FASE 2 — atualizador já em staging (%TEMP%); usa a pasta com o ZIP já extraído.
        //  Aguarda o processo anterior encerrar, aplica arquivos (agora com o
        //  Updater.exe novo incluído), migrations e agenda a limpeza do staging.
        // =====================================================================
        private ResultadoUpdate ExecutarFase2()
        {
            _status("Concluindo a atualização...");

            try
            {
                // 1) Aguarda o updater anterior encerrar — ele relançou e saiu assim que começamos.
                if (_bootPid is { } p && p > 0)
                {
                    try
                    {
                        using var procAntigo = Process.GetProcessById(p);
                        _log($"Aguardando o atualizador anterior (PID {p}) encerrar...");
                        procAntigo.WaitForExit(TimeoutBootPidMs);
                    }
                    catch (ArgumentException) { /* já saiu */ }
                    catch (InvalidOperationException) { /* já saiu */ }
                }

                // Liberação de arquivo no Windows pode demorar mais do que o WaitForExit acima —
                // margem curta evita falha no 1º .exe.
                Thread.Sleep(1500);

                // 2) Pasta extraída já existe (fase 1 extraiu). Estrutura: { app/, migrations/ }.
                var pastaApp = Path.Combine(_extraidoDir, "app");
                if (!Directory.Exists(pastaApp))
                {
                    _log($"ERRO: pasta extraída não encontrada ({pastaApp}).");
                    // Nothing has been copied yet. The restore only returns the application folder
                    // to the state saved in the backup.
                    TentarRollback(_backupPath);
                    return ResultadoUpdate.Falha;
                }

                // 3) Aplica arquivos — nesta etapa o Updater.exe é incluído.
                _status("Aplicando arquivos da nova versão...");
                var copiados = CopiarArquivosRecursivo(pastaApp, _appDir, incluirUpdaterExe: true);
                _log($"Arquivos da aplicação atualizados ({copiados} arquivos, incluindo o atualizador).");

                // 4) Migrations em _extraidoDir/migrations/.
                AplicarMigrationsSeHouver(_extraidoDir);

                // 5) Limpa o pacote baixado.
                _status("Finalizando...");
                // In phase 2 the ZIP path is optional and may be null or empty.
                try { if (!string.IsNullOrEmpty(_zipPath)) File.Delete(_zipPath); }
                catch { /* ignora */ }

                // This deletes the extracted package folder from phase 1, not the staging folder
                // this process runs from.
                LimparSilencioso(_extraidoDir);
                // The staging folder holds the running executable, so it can only be removed by a
                // child process after this one exits.
                AgendarLimpezaStaging(); // a pasta atual (staging) é apagada após este processo sair
                _log($"Atualização para a versão {_versaoNova} concluída com sucesso.");
                return ResultadoUpdate.Sucesso;
            }
            catch (Exception ex)
            {
                _log($"ERRO durante a atualização (fase 2): {ex.Message}");
                _log($"Detalhes: {ex}");
                TentarRollback(_backupPath);
                LimparSilencioso(_extraidoDir);
                // Cleanup also runs on failure, after the rollback, so a failed phase 2 leaves no
                // extracted folder behind. The staging folder is scheduled for removal too.
                AgendarLimpezaStaging();
                return ResultadoUpdate.Falha;
            }
        }

        // Aplica migrations de <pastaBase>/migrations/ se existirem e houver connection string.
        private void AplicarMigrationsSeHouver(string pastaBase)
        {
            var pastaMigrations = Path.Combine(pastaBase, "migrations");
            if (Directory.Exists(pastaMigrations) && !string.IsNullOrWhiteSpace(_connStr))
            {
                _status("Aplicando migrations do banco de dados...");
                var runner = new MigrationRunner(_connStr, _versaoNova, _log);
                runner.AplicarMigrations(pastaMigrations);
            }
            else
            {
                _log("Sem migrations para aplicar.");
            }
        }

        // Tenta restaurar o backup. Se falhar, loga mas não relança — queremos propagar o ERRO ORIGINAL.
        private void TentarRollback(string? caminhoBackup)
        {
            // A missing or absent backup makes rollback a no-op. The caller still reports failure.
            if (string.IsNullOrEmpty(caminhoBackup) || !File.Exists(caminhoBackup)) return;
            try
            {
                _status("Restaurando versão anterior...");
                _log("Iniciando rollback a partir do backup...");
                var backupMgr = new BackupManager(_appDir, _log);
                backupMgr.RestaurarBackup(caminhoBackup);
                _log("Rollback concluído. ERP restaurado para a versão anterior.");
            }
            catch (Exception ex)
            {
                // The rollback error is only logged, so the caller's original error stays the one
                // reported.
                _log($"ERRO CRÍTICO no rollback: {ex.Message}");
                _log($"O ERP pode estar em estado inconsistente. Backup disponível em: {caminhoBackup}");
            }
        }

        /// <summary>Remove a pasta (recursivamente), ignorando ausência e qualquer erro.</summary>
        private static void LimparSilencioso(string? pasta)
        {
            try
            {
                if (!string.IsNullOrEmpty(pasta) && Directory.Exists(pasta))
                    Directory.Delete(pasta, recursive: true);
            }
            catch { /* ignora */ }
        }

        // Agenda, em um processo cmd.exe FILHO que sobrevive a este updater, a remoção da pasta
        // de staging de onde este processo está rodando (%TEMP%\ERPVirtualUpdBoot_<guid>\).
        // A espera de 3s dá tempo para este processo sair e liberar o executável.
        private void AgendarLimpezaStaging()
        {
            try
            {
                // AppContext.BaseDirectory normally ends with a separator. Without the trim,
                // GetFileName of "...\ERPVirtualUpdBoot_x\" returns an empty string and the prefix
                // check below would never match.
                var currentExeDir = AppContext.BaseDirectory.TrimEnd('\\', '/');

                // Guard-rail: só limpa se a pasta atual for de fato um staging do updater.
                // Execução em qualquer outra pasta é ignorada — sem cleanup é preferível a apagar pasta do usuário.
                var exeFileName = Path.GetFileName(currentExeDir);
                // The prefix is the one used when the staging folder is created in phase 1. Any
                // other base directory, including the application folder itself, is never deleted.
                if (!exeFileName.StartsWith("ERPVirtualUpdBoot_", StringComparison.OrdinalIgnoreCase))
                {
                    return;
                }

                // O caminho entra na linha de comando do cmd: recusa caracteres que o cmd interpretaria mesmo entre aspas.
                if (currentExeDir.IndexOfAny(new[] { '"', '%' }) >= 0)
                {
                    return;
                }

                var psi = new ProcessStartInfo
                {
                    FileName        = "cmd.exe",
                    Arguments       = "/C timeout /T 3 /NOBREAK >nul & rmdir /S /Q \"" + currentExeDir + "\"",
                    UseShellExecute = false,
                    CreateNoWindow  = true
                };
                Process.Start(psi);
            }
            catch { /* best-effort — agendamento falhou, o staging fica no Temp. */ }
        }

        // Aguarda o processo do ERP.Virtual encerrar (PID preferido; depois verifica pelo nome).
        // Retorna false (com o motivo) se o ERP não encerrar dentro do tempo informado —
        // o updater nunca fica pendurado para sempre.
        private bool AguardarErpFechar(int segundos, out string motivo)
        {
            // motivo only has meaning when the method returns false.
            motivo = null!;
            // A single deadline covers both the PID wait and the name polling, so the whole wait
            // stays within the given seconds, plus at most one 500 ms poll.
            var deadline = DateTime.Now.AddSeconds(segundos);

            // 1) PID preferido — WaitForExit(ms) gasta exatamente o que sobra, sem estourar o timeout.
            if (_pidErp is { } p && p > 0)
            {
                try
                {
                    using var proc = Process.GetProcessById(p);
                    _log($"Aguardando o processo ERP.Virtual (PID {p}) encerrar...");
                    // Clamped at 0 so a deadline already past turns into an immediate check
                    // instead of a negative timeout.
                    var restante = Math.Max(0, (int)(deadline - DateTime.Now).TotalMilliseconds);
                    if (!proc.WaitForExit(restante))
                    {
                        motivo = $"o ERP.Virtual (PID {p}) não encerrou em {segundos}s. Verifique se há alguma janela/operação impedindo o fechamento.";
                        return false;
                    }
                    _log($"Processo PID {p} encerrado.");
                }
                catch (ArgumentException)
                {
                    _log($"Processo PID {p} já havia encerrado.");
                }
                catch (InvalidOperationException)
                {
                    _log($"Processo PID {p} já havia encerrado.");
                }
            }
            else
            {
                // Sem PID: polling pelo NOME.
                _log("PID do ERP não informado — aguardando por nome do processo.");
            }

            // 2) Garantia final (cobre PID ausente e outras instâncias do ERP):
            //    aguarda não haver nenhum "ERP.Virtual" vivo até o prazo.
            while (DateTime.Now < deadline)
            {
                // GetProcessesByName takes the name without ".exe". This also catches other ERP
                // instances that the PID wait does not cover.
                var processos = Process.GetProcessesByName("ERP.Virtual");
                try
                {
                    if (processos.Length == 0)
                        return true;
                }
                finally
                {
                    foreach (var processo in processos) processo.Dispose();
                }
                Thread.Sleep(500);
            }

            // One last check after the deadline, so a process that exited during the final sleep
            // is not reported as still running.
            var aindaVivos = Process.GetProcessesByName("ERP.Virtual");
            try
            {
                if (aindaVivos.Length == 0) return true;
                motivo = $"ainda há {aindaVivos.Length} processo(s) 'ERP.Virtual' em execução após {segundos}s. " +
                         "Feche todas as janelas do ERP e tente novamente.";
            }
            finally
            {
                foreach (var processo in aindaVivos) processo.Dispose();
            }
            return false;
        }

        // Copia recursivamente a pasta de origem para o destino, sobrescrevendo.
        // fase 1: o Updater.exe em uso é o CALLER deste método — fica de fora.
        // fase 2 (staging): recebe true e o Updater.exe novo também é copiado;
        //   se estiver bloqueado, o arquivo antigo é renomeado para liberar o nome.
        private int CopiarArquivosRecursivo(string origem, string destino, bool incluirUpdaterExe)
        {
            // Cria os subdiretórios antes das cópias.
            foreach (var subdir in Directory.GetDirectories(origem, "*", SearchOption.AllDirectories))
            {
                var relativo = Path.GetRelativePath(origem, subdir);
                Directory.CreateDirectory(Path.Combine(destino, relativo));
            }

            int total = 0;
            foreach (var arquivo in Directory.GetFiles(origem, "*", SearchOption.AllDirectories))
            {
                var relativo = Path.GetRelativePath(origem, arquivo);
                var destFinal = Path.Combine(destino, relativo);
                // IMPORTANTE: o Updater.exe só é substituído pelo staging da fase 2 (incluirUpdaterExe=true).
                bool ehUpdaterExeNoPacote =
                    Path.GetFileName(destFinal).Equals(NomeUpdaterExe, StringComparison.OrdinalIgnoreCase);
                // In phase 1 the updater's own executable is left out, so the copy never tries to
                // overwrite the running file.
                if (ehUpdaterExeNoPacote && !incluirUpdaterExe)
                    continue;

                var pastaDestino = Path.GetDirectoryName(destFinal)!;
                Directory.CreateDirectory(pastaDestino);

                // Retry com backoff em bloqueios transitórios: antivírus mantém handles
                // abertos por alguns segundos após o scan.
                CopiarArquivoComRetry(arquivo, destFinal, relativo, permitirRenomearAntigo: ehUpdaterExeNoPacote);
                total++;
            }
            return total;
        }

        /// <summary>
        /// Copia o arquivo com retry e espera crescente enquanto o destino estiver bloqueado
        /// (FileShare, antivírus, etc.). Se o destino não puder ser substituído após todas as
        /// tentativas e <paramref name="permitirRenomearAntigo"/> for true, renomeia o destino
        /// para <c>.old</c> e grava o novo arquivo no lugar.
        /// </summary>
        private void CopiarArquivoComRetry(string origem, string destino, string nomeRelativo, bool permitirRenomearAntigo = false)
        {
            // 13 attempts against 12 delays: every failed attempt but the last waits once, which
            // adds up to 23000 ms (200+300+...+4000+4000).
            int tentativas = BackoffCopiaMs.Length + 1;  // BackoffCopiaMs.Length + 1 tentativas no total

            for (int i = 0; i < tentativas; i++)
            {
                try
                {
                    File.Copy(origem, destino, overwrite: true);
                    if (i > 0)
                        _log($"     '{nomeRelativo}' substituído na tentativa {i + 1}.");
                    return; // Sucesso
                }
                catch (Exception ex) when ((ex is IOException || ex is UnauthorizedAccessException) && i < tentativas - 1)
                {
                    // The filter above leaves i at 11 or less here, so the index never runs past
                    // the 12 delays.
                    int milliseconds = BackoffCopiaMs[i];
                    _log($"     '{nomeRelativo}' em uso — nova tentativa em {milliseconds} ms ({i + 1}/{tentativas}).");
                    Thread.Sleep(milliseconds);
                }
                catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)  // Última tentativa falhou.
                {
                    // Renomear-em-vez-de-excluir: libera o nome do arquivo bloqueado para o destino
                    // conseguir ser gravado.
                    if (permitirRenomearAntigo && File.Exists(destino))
                    {
                        try
                        {
                            var destinoAntigo = destino + ".old";

                            try
                            {
                                if (File.Exists(destinoAntigo))
                                    File.Delete(destinoAntigo);
                            }
                            catch { /* best-effort */ }

                            // File.Move without overwrite throws if a .old left behind could not
                            // be deleted above. That lands in the catch below and ends in the
                            // original error.
                            File.Move(destino, destinoAntigo);
                            File.Copy(origem, destino, overwrite: true);
                            _log($"     '{nomeRelativo}' substituído via renomear-antigo ({Path.GetFileName(destinoAntigo)}).");
                            // Tenta apagar o .old; se falhar, não interrompe o sucesso
                            try { File.Delete(destinoAntigo); } catch { /* best-effort */ }
                            return; // Sucesso com rename
                        }
                        catch (Exception rex)
                        {
                            _log($"     renomear-antigo de '{nomeRelativo}' falhou: {rex.Message}");
                            // Segue para o erro original
                        }
                    }

                    // Sums the same delays the loop slept: 23000 ms, shown as "~23s" by integer
                    // division.
                    int totalMs = 0;
                    foreach (var ms in BackoffCopiaMs) totalMs += ms;
                    throw new IOException(
                        $"Não foi possível substituir o arquivo '{nomeRelativo}' após {tentativas} tentativas " +
                        $"(~{totalMs / 1000}s de espera). O arquivo continua bloqueado por outro processo " +
                        $"(antivírus, o próprio ERP ainda encerrando, ou um Explorer/terminal aberto na pasta). " +
                        $"Caminho: {destino}. Detalhe do SO: {ex.Message}",
                        ex);
                }
            }
        }
    }
}
