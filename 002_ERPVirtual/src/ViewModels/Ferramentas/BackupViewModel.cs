/*
 * Runs the database backup screen. It has two parts: an immediate backup into Destino through
 * IBackupService, and a per-company schedule stored through IBackupConfigRepository.
 * InicializarAsync starts unawaited from the constructor. It fills the default folder, the saved
 * pg_dump path and the detection text, loads the company's schedule when the company id is not
 * empty, and lists the existing backup files. Folder selection is delegated to actions set by the
 * view. ExecutandoBackup gates FazerBackupAgoraCommand through PodeExecutar, and _configId carries
 * the loaded record's Id into the saved config.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Runtime.CompilerServices;
using System.Windows.Input;
using ERP.Virtual.Models.Ferramentas;
using ERP.Virtual.Repositories.Ferramentas;
using ERP.Virtual.Services;
using ERP.Virtual.Services.Backup;
using ERP.Virtual.Helpers;

namespace ERP.Virtual.ViewModels.Ferramentas;

public class BackupViewModel : BaseViewModel
{
    private readonly IBackupService _backupSvc;
    private readonly IBackupConfigRepository _configRepo;
    private readonly IMessageService _msg;

    /// <summary>
    /// This stays 0 until InicializarAsync finds a stored config, so a save without one sends Id 0.
    /// </summary>
    private int _configId;
    /// <summary>
    /// The company id is captured once in the constructor. Guid.Empty skips loading the schedule
    /// and blocks saving it.
    /// </summary>
    private Guid _empresaId;

    // ── Estado geral ──────────────────────────────────────────────────────

    private bool _carregando;
    /// <summary>
    /// These setters raise PropertyChanged on every assignment, even when the value is unchanged.
    /// </summary>
    public bool Carregando { get => _carregando; set { _carregando = value; OnPropertyChanged(); } }

    private bool _executandoBackup;
    public bool ExecutandoBackup
    {
        get => _executandoBackup;
        // PodeExecutar is derived from this flag, so its change is announced here as well.
        set { _executandoBackup = value; OnPropertyChanged(); OnPropertyChanged(nameof(PodeExecutar)); }
    }

    private string _statusMensagem = string.Empty;
    public string StatusMensagem
    {
        get => _statusMensagem;
        // TemStatus depends on StatusMensagem, so it is notified from this setter.
        set { _statusMensagem = value; OnPropertyChanged(); OnPropertyChanged(nameof(TemStatus)); }
    }
    public bool TemStatus => !string.IsNullOrEmpty(StatusMensagem);
    public bool PodeExecutar => !ExecutandoBackup;

    // ── Bloco 1: Backup Imediato ──────────────────────────────────────────

    private string _destino = string.Empty;
    public string Destino
    {
        get => _destino;
        set { _destino = value; OnPropertyChanged(); }
    }

    private string _caminhoPgDump = string.Empty;
    public string CaminhoPgDump
    {
        get => _caminhoPgDump;
        set { _caminhoPgDump = value; OnPropertyChanged(); }
    }

    private string _pgDumpDetectado = string.Empty;
    public string PgDumpDetectado
    {
        get => _pgDumpDetectado;
        set { _pgDumpDetectado = value; OnPropertyChanged(); }
    }

    private ObservableCollection<BackupArquivo> _backups = new();
    public ObservableCollection<BackupArquivo> Backups
    {
        get => _backups;
        set { _backups = value; OnPropertyChanged(); }
    }

    // ── Bloco 2: Agendamento ──────────────────────────────────────────────

    private bool _agendamentoHabilitado;
    public bool AgendamentoHabilitado
    {
        get => _agendamentoHabilitado;
        set { _agendamentoHabilitado = value; OnPropertyChanged(); }
    }

    private string _frequencia = "diario";
    public string Frequencia
    {
        get => _frequencia;
        // EhSemanal is true only for the exact value "semanal" and is re-announced on each change.
        set { _frequencia = value; OnPropertyChanged(); OnPropertyChanged(nameof(EhSemanal)); }
    }
    public bool EhSemanal => Frequencia == "semanal";

    /// <summary>
    /// The defaults for hour, weekday and retention hold until InicializarAsync loads a stored
    /// config.
    /// </summary>
    private int _horaAgendamento = 2;
    public int HoraAgendamento
    {
        get => _horaAgendamento;
        set { _horaAgendamento = value; OnPropertyChanged(); }
    }

    private int _diaSemana = 1;
    public int DiaSemana
    {
        get => _diaSemana;
        set { _diaSemana = value; OnPropertyChanged(); }
    }

    private int _retencao = 7;
    public int Retencao
    {
        get => _retencao;
        set { _retencao = value; OnPropertyChanged(); }
    }

    private string _destinoAgendado = string.Empty;
    public string DestinoAgendado
    {
        get => _destinoAgendado;
        set { _destinoAgendado = value; OnPropertyChanged(); }
    }

    // ── Commands ──────────────────────────────────────────────────────────

    public ICommand VoltarCommand { get; }
    public ICommand SelecionarDestinoCommand { get; }
    public ICommand SelecionarDestinoAgendadoCommand { get; }
    public ICommand FazerBackupAgoraCommand { get; }
    public ICommand AbrirPastaCommand { get; }
    public ICommand SalvarAgendamentoCommand { get; }
    public ICommand SalvarPgDumpCommand { get; }
    public ICommand ExcluirBackupCommand { get; }
    public ICommand RecarregarListaCommand { get; }

    /// <summary>Ação disparada pelo code-behind para abrir o seletor de pasta (destino imediato).</summary>
    public Action? AbrirSeletorPasta { get; set; }
    /// <summary>Ação disparada pelo code-behind para abrir o seletor de pasta (destino agendado).</summary>
    public Action? AbrirSeletorPastaAgendado { get; set; }

    public BackupViewModel(IBackupService backupSvc, IBackupConfigRepository configRepo, IMessageService msg)
    {
        _backupSvc   = backupSvc;
        _configRepo  = configRepo;
        _msg         = msg;
        _empresaId   = App.UsuarioLogado?.EmpresaId ?? EmpresaAtualId;

        VoltarCommand = new RelayCommand(_ =>
        {
            if (NavigationService.CanGoBack)
                NavigationService.GoBack();
            else
                NavigationService.NavigateTo<ViewModels.DashboardViewModel>();
        });

        // If the view has not assigned the action, the command does nothing.
        SelecionarDestinoCommand = new RelayCommand(_ => AbrirSeletorPasta?.Invoke());
        SelecionarDestinoAgendadoCommand = new RelayCommand(_ => AbrirSeletorPastaAgendado?.Invoke());

        FazerBackupAgoraCommand = new AsyncRelayCommand(_ => FazerBackupAsync(), _ => PodeExecutar);

        AbrirPastaCommand = new RelayCommand(_ =>
        {
            // A blank Destino falls back to AppFolders.Backup, as RecarregarLista does. A missing
            // folder only produces a warning.
            var dir = string.IsNullOrWhiteSpace(Destino) ? AppFolders.Backup : Destino;
            if (Directory.Exists(dir))
            {
                Process.Start("explorer.exe", dir);
            }
            else
                _msg.ShowWarning("A pasta de destino não existe.", "Aviso");
        });

        SalvarAgendamentoCommand = new AsyncRelayCommand(_ => SalvarAgendamentoAsync());

        SalvarPgDumpCommand = new RelayCommand(_ =>
        {
            // The path is saved first, then detection runs again so that PgDumpDetectado is
            // refreshed after the change.
            ConfiguracaoConexao.SalvarCaminhoPgDump(CaminhoPgDump);
            AtualizarPgDumpDetectado();
            _msg.ShowSuccess("Caminho do pg_dump salvo.", "Sucesso");
        });

        ExcluirBackupCommand = new RelayCommand(p =>
        {
            // A command parameter that is not a BackupArquivo is ignored.
            if (p is not BackupArquivo arquivo) return;
            if (!_msg.Confirm($"Excluir o arquivo '{arquivo.NomeArquivo}'?", "Excluir backup"))
                return;
            try
            {
                // The item leaves Backups only after File.Delete returns. If it throws, the list
                // keeps the entry and the error is shown.
                File.Delete(arquivo.CaminhoCompleto);
                Backups.Remove(arquivo);
                StatusMensagem = $"Arquivo '{arquivo.NomeArquivo}' excluído.";
            }
            catch (Exception ex)
            {
                _msg.ShowError($"Erro ao excluir: {ex.Message}", "Erro");
            }
        });

        RecarregarListaCommand = new RelayCommand(_ => RecarregarLista());

        // The task is discarded; InicializarAsync handles its own exceptions.
        _ = InicializarAsync();
    }

    private async Task InicializarAsync()
    {
        // Any exception during initialization is swallowed, and Carregando is reset in the finally
        // block, so a failed load leaves the defaults in place.
        try
        {
            Carregando = true;
            Destino = ERP.Virtual.Helpers.AppFolders.Backup;
            // A null saved path becomes an empty string, so CaminhoPgDump never holds null.
            CaminhoPgDump = ERP.Virtual.Helpers.ConfiguracaoConexao.CarregarCaminhoPgDump() ?? string.Empty;
            AtualizarPgDumpDetectado();

            // With no company id the schedule is not loaded, and DestinoAgendado stays empty.
            if (_empresaId != Guid.Empty)
            {
                var cfg = await _configRepo.BuscarPorEmpresa(_empresaId);
                if (cfg != null)
                {
                    _configId        = cfg.Id;
                    AgendamentoHabilitado = cfg.Habilitado;
                    Frequencia       = cfg.Frequencia;
                    HoraAgendamento  = cfg.HoraAgendamento;
                    DiaSemana        = cfg.DiaSemana;
                    Retencao         = cfg.Retencao;
                    // A stored config with a null Destino falls back to the default backup folder.
                    DestinoAgendado  = cfg.Destino ?? ERP.Virtual.Helpers.AppFolders.Backup;
                }
                else
                {
                    // Primeira configuração: pré-preenche destino com a mesma pasta do backup imediato.
                    DestinoAgendado = ERP.Virtual.Helpers.AppFolders.Backup;
                }
            }

            // The file list is read last, from the Destino assigned above.
            RecarregarLista();
        }
        catch { /* ignora falhas na inicialização */ }
        finally { Carregando = false; }
    }

    private void AtualizarPgDumpDetectado()
    {
        var detectado = _backupSvc.LocalizarPgDump();
        // A null result from LocalizarPgDump means detection failed, and a fixed message is shown
        // in its place.
        PgDumpDetectado = detectado == null
            ? "pg_dump não encontrado automaticamente"
            : $"Detectado: {detectado}";
    }

    private void RecarregarLista()
    {
        // The list follows the current Destino, so reloading after a folder change shows the new
        // folder's files.
        var dir   = string.IsNullOrWhiteSpace(Destino) ? ERP.Virtual.Helpers.AppFolders.Backup : Destino;
        var lista = _backupSvc.ListarBackups(dir);
        Backups   = new ObservableCollection<BackupArquivo>(lista);
    }

    private async Task FazerBackupAsync()
    {
        // Unlike AbrirPastaCommand, the backup does not fall back to the default folder when
        // Destino is blank.
        if (string.IsNullOrWhiteSpace(Destino))
        {
            _msg.ShowWarning("Informe o diretório de destino para o backup.", "Aviso");
            return;
        }

        // The flag is raised before the await so PodeExecutar is false for the whole run. The
        // finally block lowers it even when the backup throws.
        ExecutandoBackup  = true;
        StatusMensagem    = "Executando backup, aguarde...";

        try
        {
            var caminho = await _backupSvc.ExecutarBackupAsync(Destino);
            RecarregarLista();
            // Only the file name of the returned path is shown in the status.
            StatusMensagem = $"Backup concluído: {Path.GetFileName(caminho)}";
        }
        catch (Exception ex)
        {
            // Clearing the status makes TemStatus false, and the error is reported through the
            // message service instead.
            StatusMensagem = string.Empty;
            _msg.ShowError($"Erro ao executar backup: {ex.Message}", "Erro");
        }
        finally
        {
            ExecutandoBackup = false;
        }
    }

    private async Task SalvarAgendamentoAsync()
    {
        // Without a company id there is no company to attach the schedule to, so saving is
        // refused.
        if (_empresaId == Guid.Empty)
        {
            _msg.ShowWarning("Empresa não identificada. Faça login novamente.", "Aviso");
            return;
        }

        try
        {
            // A blank DestinoAgendado is replaced by the immediate Destino. Id reuses _configId,
            // which is 0 when no config was loaded.
            var config = new BackupConfig
            {
                Id              = _configId,
                EmpresaId       = _empresaId,
                Habilitado      = AgendamentoHabilitado,
                Frequencia      = Frequencia,
                HoraAgendamento = HoraAgendamento,
                DiaSemana       = DiaSemana,
                Retencao        = Retencao,
                Destino         = string.IsNullOrWhiteSpace(DestinoAgendado) ? Destino : DestinoAgendado
            };

            await _configRepo.Salvar(config);
            _msg.ShowSuccess("Configuração de agendamento salva com sucesso.", "Sucesso");
        }
        catch (Exception ex)
        {
            _msg.ShowError($"Erro ao salvar agendamento: {ex.Message}", "Erro");
        }
    }
}
