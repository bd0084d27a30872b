/*
 * Drives the company and branch registration screen. The full list is loaded from the company
 * repository and then narrowed by the search text into the collection the grid shows. Include,
 * alter and view open a dialog bound to EmpresaAtual, which is a fresh instance for include and a
 * copy of the selected row otherwise, so edits reach the list only when save reloads it. Save
 * validates the copy, checks CNPJ uniqueness, inserts or updates it, then stores the SMTP
 * settings. It stores them before closing the dialog, because closing clears EmpresaAtual and the
 * SMTP fields. The SMTP fields, certificate (A1 file or A3 thumbprint) and logo bytes are edited
 * on the same working copy. _configSistemaOriginal carries the loaded configuration from load to
 * save.
 */
using ERP.Virtual.Helpers;
using ERP.Virtual.Models.Cadastros;
using ERP.Virtual.Models.Configuracoes;
using ERP.Virtual.Repositories.Cadastros;
using ERP.Virtual.Repositories.Configuracoes;
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Windows.Input;
using System.Windows.Media.Imaging;

namespace ERP.Virtual.ViewModels.Cadastros
{
    /// <summary>
    /// SetProperty is called with the backing field, the new value and the property name, and its
    /// boolean result decides whether dependent refreshes such as the filter or HasLogo run.
    /// </summary>
    public class EmpresaViewModel : BaseViewModel
    {
        /// <summary>
        /// These five dependencies are resolved in the constructor through App.GetService and are
        /// not replaced afterwards.
        /// </summary>
        private readonly IEmpresaRepository      _empresaRepository;
        private readonly IConfiguracaoSistemaRepository _cfgRepo;
        private readonly ERP.Virtual.Repositories.Configuracoes.IEmailEnvioLogRepository _logRepo;
        private readonly ERP.Virtual.Repositories.Fiscal.ICfopTributoRepository _cfopRepo;
        private readonly ERP.Virtual.Services.Email.IEmailService _emailService;

        /// <summary>
        /// Assigning a new collection here, as CarregarEmpresasAsync does, reruns the filter, so
        /// the grid and TotalRegistros follow the reload without a separate call.
        /// </summary>
        public ObservableCollection<Empresa> Empresas
        {
            get => _empresas;
            set
            {
                if (SetProperty(ref _empresas, value, nameof(Empresas)))
                    AtualizarListaFiltrada();
            }
        }

        /// <summary>
        /// The grid's source. AtualizarListaFiltrada replaces it with a new collection each time
        /// instead of changing its items.
        /// </summary>
        public ObservableCollection<Empresa> EmpresasFiltradas
        {
            get => _empresasFiltradas;
            set => SetProperty(ref _empresasFiltradas, value, nameof(EmpresasFiltradas));
        }

        /// <summary>
        /// The row picked in the grid. The alter and view commands can run only while it is set,
        /// and delete falls back to it when no row is passed as the parameter.
        /// </summary>
        public Empresa? EmpresaSelecionada
        {
            get => _empresaSelecionada;
            set => SetProperty(ref _empresaSelecionada, value, nameof(EmpresaSelecionada));
        }

        /// <summary>
        /// The dialog's working object. It is a new Empresa with Id Guid.Empty when including, or a
        /// copy made by ClonarEmpresa when altering or viewing. It is null while the dialog is
        /// closed.
        /// </summary>
        public Empresa? EmpresaAtual
        {
            get => _empresaAtual;
            set => SetProperty(ref _empresaAtual, value, nameof(EmpresaAtual));
        }

        /// <summary>
        /// Active companies whose TipoUnidade is "M", recomputed on each load. Include uses it to
        /// decide whether the new record defaults to "M" or "F" and to pick its default MatrizId.
        /// </summary>
        public ObservableCollection<Empresa> Matrizes
        {
            get => _matrizes;
            set => SetProperty(ref _matrizes, value, nameof(Matrizes));
        }

        /// <summary>
        /// Each change that SetProperty accepts reruns the filter immediately, so typing refreshes
        /// the grid without the search command.
        /// </summary>
        public string SearchText
        {
            get => _searchText;
            set
            {
                if (SetProperty(ref _searchText, value, nameof(SearchText)))
                    AtualizarListaFiltrada();
            }
        }

        public bool IsDialogOpen
        {
            get => _isDialogOpen;
            set => SetProperty(ref _isDialogOpen, value, nameof(IsDialogOpen));
        }

        /// <summary>
        /// True only between ExecutarIncluirAsync and FecharDialog. ExecutarSalvarAsync uses it to
        /// choose Inserir or Atualizar.
        /// </summary>
        public bool IsIncluindo
        {
            get => _isIncluindo;
            set => SetProperty(ref _isIncluindo, value, nameof(IsIncluindo));
        }

        /// <summary>
        /// While true, the certificate and logo commands report they cannot run, and cancel closes
        /// without asking for confirmation.
        /// </summary>
        public bool IsVisualizando
        {
            get => _isVisualizando;
            set => SetProperty(ref _isVisualizando, value, nameof(IsVisualizando));
        }

        public string DialogTitle
        {
            get => _dialogTitle;
            set => SetProperty(ref _dialogTitle, value, nameof(DialogTitle));
        }

        public string DialogIcon
        {
            get => _dialogIcon;
            set => SetProperty(ref _dialogIcon, value, nameof(DialogIcon));
        }

        public string CnpjStatusMsg
        {
            get => _cnpjStatusMsg;
            set => SetProperty(ref _cnpjStatusMsg, value, nameof(CnpjStatusMsg));
        }

        public bool CnpjStatusIsError
        {
            get => _cnpjStatusIsError;
            set => SetProperty(ref _cnpjStatusIsError, value, nameof(CnpjStatusIsError));
        }

        public string CertificadoStatusMsg
        {
            get => _certificadoStatusMsg;
            set => SetProperty(ref _certificadoStatusMsg, value, nameof(CertificadoStatusMsg));
        }

        public bool CertificadoStatusIsError
        {
            get => _certificadoStatusIsError;
            set => SetProperty(ref _certificadoStatusIsError, value, nameof(CertificadoStatusIsError));
        }

        /// <summary>
        /// HasLogo is computed from this property, so a change notification for HasLogo is raised
        /// by hand whenever the image actually changes.
        /// </summary>
        public BitmapImage? LogoImageSource
        {
            get => _logoImageSource;
            set
            {
                if (SetProperty(ref _logoImageSource, value, nameof(LogoImageSource)))
                    OnPropertyChanged(nameof(HasLogo));
            }
        }

        public string LogoStatusMsg
        {
            get => _logoStatusMsg;
            set => SetProperty(ref _logoStatusMsg, value, nameof(LogoStatusMsg));
        }

        public bool LogoStatusIsError
        {
            get => _logoStatusIsError;
            set => SetProperty(ref _logoStatusIsError, value, nameof(LogoStatusIsError));
        }

        public bool HasLogo => LogoImageSource != null;

        /// <summary>
        /// Computed from EmpresasFiltradas, so AtualizarListaFiltrada raises its change
        /// notification itself after each rebuild. An absent collection counts as 0.
        /// </summary>
        public int TotalRegistros => EmpresasFiltradas?.Count ?? 0;

        // Email / SMTP
        public string EmailSmtpHost
        {
            get => _emailSmtpHost;
            set => SetProperty(ref _emailSmtpHost, value, nameof(EmailSmtpHost));
        }

        /// <summary>
        /// Starts at 587. The same value comes back from LimparCamposEnvio and when the stored
        /// configuration has no port.
        /// </summary>
        public int EmailSmtpPorta
        {
            get => _emailSmtpPorta;
            set => SetProperty(ref _emailSmtpPorta, value, nameof(EmailSmtpPorta));
        }

        /// <summary>
        /// Starts true. The same value comes back from LimparCamposEnvio and when the stored
        /// configuration has no value.
        /// </summary>
        public bool EmailSmtpUsaSsl
        {
            get => _emailSmtpUsaSsl;
            set => SetProperty(ref _emailSmtpUsaSsl, value, nameof(EmailSmtpUsaSsl));
        }

        public string EmailSmtpUsuario
        {
            get => _emailSmtpUsuario;
            set => SetProperty(ref _emailSmtpUsuario, value, nameof(EmailSmtpUsuario));
        }

        public string EmailSmtpSenha
        {
            get => _emailSmtpSenha;
            set => SetProperty(ref _emailSmtpSenha, value, nameof(EmailSmtpSenha));
        }

        public string EmailSmtpRemetente
        {
            get => _emailSmtpRemetente;
            set => SetProperty(ref _emailSmtpRemetente, value, nameof(EmailSmtpRemetente));
        }

        public string EmailSmtpNomeRemetente
        {
            get => _emailSmtpNomeRemetente;
            set => SetProperty(ref _emailSmtpNomeRemetente, value, nameof(EmailSmtpNomeRemetente));
        }

        /// <summary>
        /// Used only as the recipient of the test message. It is not copied into the configuration
        /// that SalvarConfiguracaoEnvioAsync saves.
        /// </summary>
        public string EmailTesteDestino
        {
            get => _emailTesteDestino;
            set => SetProperty(ref _emailTesteDestino, value, nameof(EmailTesteDestino));
        }

        public string EmailSmtpStatusMsg
        {
            get => _emailSmtpStatusMsg;
            set => SetProperty(ref _emailSmtpStatusMsg, value, nameof(EmailSmtpStatusMsg));
        }

        public bool EmailSmtpStatusIsError
        {
            get => _emailSmtpStatusIsError;
            set => SetProperty(ref _emailSmtpStatusIsError, value, nameof(EmailSmtpStatusIsError));
        }

        /// <summary>
        /// Raised for the duration of a test send. The test command's CanExecute checks it, so a
        /// second test cannot start while one is running.
        /// </summary>
        public bool TestandoEmailSmtp
        {
            get => _testandoEmailSmtp;
            set => SetProperty(ref _testandoEmailSmtp, value, nameof(TestandoEmailSmtp));
        }

        /// <summary>
        /// Rebuilt as a new collection by CarregarLogEnvioAsync and emptied by LimparCamposEnvio.
        /// </summary>
        public ObservableCollection<EmailEnvioLog> EnvioLogs
        {
            get => _envioLogs;
            set => SetProperty(ref _envioLogs, value, nameof(EnvioLogs));
        }

        /// <summary>
        /// False for a new company, because its Id stays Guid.Empty until save assigns one. It has
        /// no setter that notifies, so callers raise its change event after replacing EmpresaAtual.
        /// </summary>
        public bool PodeConfigurarEnvio => EmpresaAtual != null && EmpresaAtual.Id != System.Guid.Empty;

        /// <summary>
        /// Each command gets its action and any CanExecute predicate in the constructor. Async
        /// actions are wrapped in lambdas that await the matching method.
        /// </summary>
        public ICommand IncluirCommand { get; }
        public ICommand AlterarCommand { get; }
        public ICommand VisualizarCommand { get; }
        public ICommand SalvarCommand { get; }
        public ICommand CancelarCommand { get; }
        public ICommand FecharDialogCommand { get; }
        public ICommand VoltarCommand { get; }
        public ICommand SearchCommand { get; }
        public ICommand AlternarStatusCommand { get; }
        public ICommand ExcluirCommand { get; }
        public ICommand SelecionarCertificadoCommand { get; }
        public ICommand LimparCertificadoCommand { get; }
        public ICommand SelecionarCertificadoA3Command { get; }
        public ICommand TestarCertificadoA3Command { get; }
        public ICommand SelecionarLogoCommand { get; }
        public ICommand RemoverLogoCommand { get; }
        public ICommand TestarEmailSmtpCommand { get; }

        private ObservableCollection<Empresa> _empresas = new();
        private ObservableCollection<Empresa> _empresasFiltradas = new();
        private ObservableCollection<Empresa> _matrizes = new();
        private string _searchText = string.Empty;
        private Empresa? _empresaSelecionada;
        private Empresa? _empresaAtual;
        private bool _isDialogOpen;
        private bool _isIncluindo;
        private bool _isVisualizando;
        private string _dialogTitle = string.Empty;
        private string _dialogIcon = string.Empty;
        private string _cnpjStatusMsg = string.Empty;
        private bool _cnpjStatusIsError;
        private string _certificadoStatusMsg = string.Empty;
        private bool _certificadoStatusIsError;
        private BitmapImage? _logoImageSource;
        private string _logoStatusMsg = string.Empty;
        private bool _logoStatusIsError;
        private string? _emailSmtpHost;
        private int _emailSmtpPorta = 587;
        private bool _emailSmtpUsaSsl = true;
        private string? _emailSmtpUsuario;
        private string? _emailSmtpSenha;
        private string? _emailSmtpRemetente;
        private string? _emailSmtpNomeRemetente;
        private string? _emailTesteDestino;
        private string _emailSmtpStatusMsg = string.Empty;
        private bool   _emailSmtpStatusIsError;
        private bool   _testandoEmailSmtp;
        private ObservableCollection<EmailEnvioLog> _envioLogs = new();

        // Guarda a configuração original para preservar os demais campos ao salvar
        private ERP.Virtual.Models.Configuracoes.ConfiguracaoSistema? _configSistemaOriginal;

        /// <summary>
        /// Resolves the services, wires the commands and then starts the first load without
        /// awaiting it, so the list fills in after the view model is constructed.
        /// </summary>
        public EmpresaViewModel()
        {
            _empresaRepository = App.GetService<IEmpresaRepository>();
            _cfgRepo           = App.GetService<IConfiguracaoSistemaRepository>();
            _logRepo           = App.GetService<IEmailEnvioLogRepository>();
            _emailService      = App.GetService<ERP.Virtual.Services.Email.IEmailService>();
            _cfopRepo          = App.GetService<ERP.Virtual.Repositories.Fiscal.ICfopTributoRepository>();

            IncluirCommand = new RelayCommand(async _ => await ExecutarIncluirAsync());
            AlterarCommand = new RelayCommand(_ => ExecutarAlterar(), _ => EmpresaSelecionada != null);
            VisualizarCommand = new RelayCommand(_ => ExecutarVisualizar(), _ => EmpresaSelecionada != null);
            SalvarCommand = new RelayCommand(async _ => await ExecutarSalvarAsync());
            CancelarCommand = new RelayCommand(_ => ExecutarCancelar());
            FecharDialogCommand = new RelayCommand(_ => FecharDialog());
            VoltarCommand = new RelayCommand(_ => ExecutarVoltar());
            SearchCommand = new RelayCommand(_ => AtualizarListaFiltrada());
            // The row bound to the command parameter is passed in. A parameter that is not an
            // Empresa becomes null, and ExecutarAlternarStatusAsync then returns without action.
            AlternarStatusCommand = new RelayCommand(async p => await ExecutarAlternarStatusAsync(p as Empresa));
            // Can run when the parameter is an Empresa or a row is selected. ExecutarExcluirAsync
            // applies the same fallback order: parameter first, then selection.
            ExcluirCommand = new RelayCommand(async p => await ExecutarExcluirAsync(p as Empresa), p => p is Empresa || EmpresaSelecionada != null);
            SelecionarCertificadoCommand = new RelayCommand(_ => ExecutarSelecionarCertificado(), _ => !IsVisualizando);
            LimparCertificadoCommand = new RelayCommand(_ => ExecutarLimparCertificado(), _ => !IsVisualizando);
            SelecionarCertificadoA3Command = new RelayCommand(_ => ExecutarSelecionarCertificadoA3(), _ => !IsVisualizando);
            // Testing an A3 token needs a thumbprint on the working copy. Selecting an A3
            // certificate sets it and clearing the certificate removes it.
            TestarCertificadoA3Command = new RelayCommand(_ => ExecutarTestarCertificadoA3(), _ => !IsVisualizando && !string.IsNullOrWhiteSpace(EmpresaAtual?.CertificadoDigitalThumbprint));
            SelecionarLogoCommand = new RelayCommand(_ => ExecutarSelecionarLogo(), _ => !IsVisualizando);
            // Enabled only when the working copy holds logo bytes and the dialog is not in view
            // mode.
            RemoverLogoCommand = new RelayCommand(_ => ExecutarRemoverLogo(), _ => !IsVisualizando && EmpresaAtual?.Logotipo != null);
            TestarEmailSmtpCommand = new RelayCommand(async _ => await ExecutarTestarEmailSmtpAsync(), _ => PodeConfigurarEnvio && !TestandoEmailSmtp);

            // Discarding the task is possible because CarregarEmpresasAsync catches its own
            // exceptions and reports them through MessageService.
            _ = CarregarEmpresasAsync();
        }

        /// <summary>
        /// Shared by startup, save, inactivation and physical delete. IsLoading is reset in the
        /// finally block even when the repository call throws.
        /// </summary>
        private async System.Threading.Tasks.Task CarregarEmpresasAsync()
        {
            try
            {
                IsLoading = true;
                LoadingMessage = "Carregando empresas...";
                var lista = await _empresaRepository.ListarTodos();
                Empresas = new ObservableCollection<Empresa>(lista);
                // For example, a company with TipoUnidade "M" and IsAtivo false is left out, so it
                // cannot be the default parent of a new branch.
                Matrizes = new ObservableCollection<Empresa>(Empresas.Where(e => e.TipoUnidade == "M" && e.IsAtivo));
            }
            catch (Exception ex)
            {
                MessageService.ShowError("Erro ao carregar empresas: " + ex.Message, "Erro");
            }
            finally
            {
                IsLoading = false;
            }
        }

        /// <summary>
        /// Also runs when Empresas is replaced. A null source yields an empty grid rather than an
        /// exception.
        /// </summary>
        private void AtualizarListaFiltrada()
        {
            if (Empresas == null)
            {
                EmpresasFiltradas = new ObservableCollection<Empresa>();
                OnPropertyChanged(nameof(TotalRegistros));
                return;
            }

            if (string.IsNullOrWhiteSpace(SearchText))
            {
                EmpresasFiltradas = new ObservableCollection<Empresa>(Empresas);
            }
            else
            {
                // The search text is lowercased and trimmed once. Text fields are lowercased
                // before Contains. Cnpj, CodigoFilial and the numeric Codigo are compared as
                // stored, so "12" matches Codigo 120 or 512. A null field counts as no match.
                var searchLower = SearchText.ToLower().Trim();
                var filtradas = Empresas.Where(e =>
                    (e.RazaoSocial?.ToLower().Contains(searchLower) ?? false) ||
                    (e.NomeFantasia?.ToLower().Contains(searchLower) ?? false) ||
                    (e.Cnpj?.Contains(searchLower) ?? false) ||
                    (e.Cidade?.ToLower().Contains(searchLower) ?? false) ||
                    (e.CodigoFilial?.Contains(searchLower) ?? false) ||
                    (e.Codigo.ToString().Contains(searchLower))
                ).ToList();
                EmpresasFiltradas = new ObservableCollection<Empresa>(filtradas);
            }

            OnPropertyChanged(nameof(TotalRegistros));
        }

        /// <summary>
        /// The next Codigo and CodigoFilial come from the repository before the dialog opens. If
        /// either call throws, the dialog stays closed and an error is shown.
        /// </summary>
        private async System.Threading.Tasks.Task ExecutarIncluirAsync()
        {
            try
            {
                var proximoCodigo = await _empresaRepository.ObterProximoCodigo();
                var proximoCodigoFilial = await _empresaRepository.ObterProximoCodigoFilial();
                // The defaults depend on Matrizes. With no active "M" company the new record
                // becomes "M" with no MatrizId. With one or more, it becomes "F" tied to the first
                // of them. Id stays Guid.Empty until ExecutarSalvarAsync assigns one.
                EmpresaAtual = new Empresa
                {
                    Id = Guid.Empty,
                    Codigo = proximoCodigo,
                    CodigoFilial = proximoCodigoFilial,
                    TipoUnidade = Matrizes.Count == 0 ? "M" : "F",
                    MatrizId = Matrizes.FirstOrDefault()?.Id,
                    AmbienteNfe = "2",
                    SerieNfe = 1,
                    ProximoNumeroNfe = 1,
                    SerieNfce = 1,
                    ProximoNumeroNfce = 1,
                    Pais = "BRASIL",
                    Status = "ativo",
                    IsAtivo = true
                };
                DialogTitle = "Incluir Empresa/Filial";
                DialogIcon = "Domain";
                IsIncluindo = true;
                IsVisualizando = false;
                IsDialogOpen = true;
                CnpjStatusMsg = string.Empty;
                LogoImageSource = null;
                LogoStatusMsg = string.Empty;
                // A new company has no stored configuration, so the SMTP fields and
                // _configSistemaOriginal are reset. Notifying PodeConfigurarEnvio afterwards
                // disables the SMTP test.
                LimparCamposEnvio();
                OnPropertyChanged(nameof(PodeConfigurarEnvio));
            }
            catch (Exception ex)
            {
                MessageService.ShowError("Erro ao preparar inclusão: " + ex.Message, "Erro");
            }
        }

        /// <summary>
        /// Works on a copy of the selected row, so cancelling leaves the grid object untouched.
        /// </summary>
        private void ExecutarAlterar()
        {
            if (EmpresaSelecionada == null)
            {
                MessageService.ShowWarning("Selecione uma empresa para alterar.", "Aviso");
                return;
            }
            EmpresaAtual = ClonarEmpresa(EmpresaSelecionada);
            DialogTitle = "Alterar Empresa/Filial";
            DialogIcon = "DomainPlus";
            IsIncluindo = false;
            IsVisualizando = false;
            IsDialogOpen = true;
            CnpjStatusMsg = string.Empty;
            // Rebuilds the preview from the copied logo bytes. A company without a logo gets a
            // null image.
            CarregarLogoPreview();
            OnPropertyChanged(nameof(PodeConfigurarEnvio));
            // Not awaited, so the dialog opens while the SMTP configuration and log load. That
            // method pushes its field updates through RunOnUI.
            _ = CarregarConfiguracaoEnvioAsync();
        }

        /// <summary>
        /// Same setup as alter, except that IsVisualizando is true. That disables the edit commands
        /// and lets cancel close without confirmation.
        /// </summary>
        private void ExecutarVisualizar()
        {
            if (EmpresaSelecionada == null)
            {
                MessageService.ShowWarning("Selecione uma empresa para visualizar.", "Aviso");
                return;
            }
            EmpresaAtual = ClonarEmpresa(EmpresaSelecionada);
            DialogTitle = "Visualizar Empresa/Filial";
            DialogIcon = "DomainPlus";
            IsIncluindo = false;
            IsVisualizando = true;
            IsDialogOpen = true;
            CarregarLogoPreview();
            OnPropertyChanged(nameof(PodeConfigurarEnvio));
            _ = CarregarConfiguracaoEnvioAsync();
        }

        /// <summary>
        /// Dropping _configSistemaOriginal makes the next SalvarConfiguracaoEnvioAsync create a new
        /// ConfiguracaoSistema with a new Id instead of updating a loaded one.
        /// </summary>
        private void LimparCamposEnvio()
        {
            _configSistemaOriginal    = null;
            EmailSmtpHost             = null;
            EmailSmtpPorta            = 587;
            EmailSmtpUsaSsl           = true;
            EmailSmtpUsuario          = null;
            EmailSmtpSenha            = null;
            EmailSmtpRemetente        = null;
            EmailSmtpNomeRemetente    = null;
            EmailTesteDestino         = null;
            EmailSmtpStatusMsg        = string.Empty;
            EmailSmtpStatusIsError    = false;
            EnvioLogs                 = new ObservableCollection<EmailEnvioLog>();
        }

        /// <summary>
        /// Unsaved companies have nothing to load, so the fields are reset instead.
        /// </summary>
        private async System.Threading.Tasks.Task CarregarConfiguracaoEnvioAsync()
        {
            if (EmpresaAtual == null || EmpresaAtual.Id == Guid.Empty)
            {
                LimparCamposEnvio();
                return;
            }
            try
            {
                var cfg = await _cfgRepo.ObterPorEmpresa(EmpresaAtual.Id);
                // Kept so that a later save writes only the SMTP fields onto this object and
                // leaves its other settings as loaded.
                _configSistemaOriginal = cfg;
                RunOnUI(() =>
                {
                    EmailSmtpHost             = cfg?.SmtpHost;
                    // When no configuration exists, cfg is null and each field falls back to null,
                    // or to 587 and true for port and SSL.
                    EmailSmtpPorta            = cfg?.SmtpPorta      ?? 587;
                    EmailSmtpUsaSsl           = cfg?.SmtpUsaSsl     ?? true;
                    EmailSmtpUsuario          = cfg?.SmtpUsuario;
                    EmailSmtpSenha            = cfg?.SmtpSenha;
                    EmailSmtpRemetente        = cfg?.SmtpRemetente;
                    EmailSmtpNomeRemetente    = cfg?.SmtpNomeRemetente;
                    EmailSmtpStatusMsg        = string.Empty;
                    EmailSmtpStatusIsError    = false;
                });
                // The log loads only after the configuration succeeds. A failure in either is
                // shown as an error message on the UI thread.
                await CarregarLogEnvioAsync();
            }
            catch (Exception ex)
            {
                RunOnUI(() =>
                    MessageService.ShowError("Erro ao carregar configuração de e-mail: " + ex.Message, "Erro"));
            }
        }

        /// <summary>
        /// Asks the log repository for the current company's entries, with 50 as the second
        /// argument. Unsaved companies are skipped.
        /// </summary>
        private async System.Threading.Tasks.Task CarregarLogEnvioAsync()
        {
            if (EmpresaAtual == null || EmpresaAtual.Id == Guid.Empty)
                return;
            try
            {
                var logs = await _logRepo.ListarPorEmpresaAsync(EmpresaAtual.Id, 50);
                RunOnUI(() => EnvioLogs = new ObservableCollection<EmailEnvioLog>(logs));
            }
            catch (Exception ex)
            {
                RunOnUI(() =>
                    MessageService.ShowError("Erro ao carregar log de envio: " + ex.Message, "Erro"));
            }
        }

        /// <summary>
        /// Called by ExecutarSalvarAsync after insert or update, when EmpresaAtual.Id is no longer
        /// Guid.Empty. Including a company therefore also creates its configuration.
        /// </summary>
        private async System.Threading.Tasks.Task SalvarConfiguracaoEnvioAsync()
        {
            if (EmpresaAtual == null || EmpresaAtual.Id == Guid.Empty)
                return;
            // Reuses the loaded configuration when there is one. Otherwise a new one is created
            // with a fresh Guid.
            var cfg = _configSistemaOriginal ?? new Models.Configuracoes.ConfiguracaoSistema { Id = Guid.NewGuid() };
            cfg.EmpresaId          = EmpresaAtual.Id;
            cfg.SmtpHost           = EmailSmtpHost;
            cfg.SmtpPorta          = EmailSmtpPorta;
            cfg.SmtpUsaSsl         = EmailSmtpUsaSsl;
            cfg.SmtpUsuario        = EmailSmtpUsuario;
            cfg.SmtpSenha          = EmailSmtpSenha;
            cfg.SmtpRemetente      = EmailSmtpRemetente;
            cfg.SmtpNomeRemetente  = EmailSmtpNomeRemetente;
            await _cfgRepo.Salvar(cfg);
            // Keeping the saved object means a second save in the same session updates that record
            // instead of creating another one.
            _configSistemaOriginal = cfg;
        }

        /// <summary>
        /// The send uses the values currently on screen, unsaved edits included, not the stored
        /// configuration. The guards run in order: saved company, then recipient, then
        /// EstaConfigurado.
        /// </summary>
        private async System.Threading.Tasks.Task ExecutarTestarEmailSmtpAsync()
        {
            if (EmpresaAtual == null || EmpresaAtual.Id == Guid.Empty)
            {
                MessageService.ShowWarning("Salve a empresa antes de testar o envio de e-mail.", "Aviso");
                return;
            }
            if (string.IsNullOrWhiteSpace(EmailTesteDestino))
            {
                MessageService.ShowWarning("Informe um e-mail de destino para o teste.", "Aviso");
                return;
            }

            var smtp = new ERP.Virtual.Services.Email.ConfiguracaoSmtp
            {
                Host          = EmailSmtpHost,
                Porta         = EmailSmtpPorta,
                UsaSsl        = EmailSmtpUsaSsl,
                Usuario       = EmailSmtpUsuario,
                Senha         = EmailSmtpSenha,
                Remetente     = EmailSmtpRemetente,
                NomeRemetente = EmailSmtpNomeRemetente
            };

            if (!smtp.EstaConfigurado)
            {
                MessageService.ShowWarning("Preencha servidor, usuário e remetente antes de testar.", "Aviso");
                return;
            }

            // Raising TestandoEmailSmtp disables the test command until the finally block clears
            // it, including when EnviarAsync throws.
            TestandoEmailSmtp         = true;
            EmailSmtpStatusMsg        = "Enviando e-mail de teste...";
            EmailSmtpStatusIsError    = false;

            try
            {
                // Passes the company Id, a one-element recipient array, a fixed subject and HTML
                // body, the string "teste", and the logged-in user's name, or "Sistema" when there
                // is none.
                var resultado = await _emailService.EnviarAsync(
                    smtp,
                    EmpresaAtual.Id,
                    new[] { EmailTesteDestino },
                    "Teste de conexão SMTP — ERP.Virtual",
                    "<p>Se você recebeu este e-mail, a configuração SMTP está correta. ✅</p>",
                    null,
                    "teste",
                    App.UsuarioLogado?.Nome ?? "Sistema",
                    null,
                    null,
                    null);

                // The outcome is shown both in the inline status text and in a message box.
                // MensagemErro is appended to the failure text.
                if (resultado.Sucesso)
                {
                    EmailSmtpStatusMsg     = $"E-mail de teste enviado para {EmailTesteDestino} com sucesso.";
                    EmailSmtpStatusIsError = false;
                    MessageService.ShowSuccess(EmailSmtpStatusMsg, "Sucesso");
                }
                else
                {
                    EmailSmtpStatusMsg     = "Falha no teste: " + resultado.MensagemErro;
                    EmailSmtpStatusIsError = true;
                    MessageService.ShowError(EmailSmtpStatusMsg, "Erro");
                }

                // Recarrega log para mostrar a entrada do teste
                await CarregarLogEnvioAsync();
            }
            finally
            {
                TestandoEmailSmtp = false;
            }
        }

        /// <summary>
        /// Validation runs before IsLoading is set. An invalid record shows the message returned by
        /// Validar and leaves the dialog open for correction.
        /// </summary>
        private async System.Threading.Tasks.Task ExecutarSalvarAsync()
        {
            if (EmpresaAtual == null) return;

            var (valido, erro) = EmpresaAtual.Validar();
            if (!valido)
            {
                MessageService.ShowWarning(erro, "Aviso");
                return;
            }

            try
            {
                IsLoading = true;
                LoadingMessage = "Salvando empresa...";

                // Keeps the Status string in step with the IsAtivo checkbox. For example, IsAtivo
                // false is saved as "inativo".
                EmpresaAtual.Status = EmpresaAtual.IsAtivo ? "ativo" : "inativo";

                if (IsIncluindo)
                {
                    if (!string.IsNullOrWhiteSpace(EmpresaAtual.Cnpj))
                    {
                        // Passing null as the second argument checks every company. The update
                        // branch passes its own Id so the record does not conflict with itself.
                        var existe = await _empresaRepository.CnpjExiste(EmpresaAtual.Cnpj, null);
                        if (existe)
                        {
                            MessageService.ShowWarning("Já existe uma empresa com este CNPJ cadastrado.", "Aviso");
                            return;
                        }
                    }
                    // The Id is assigned only after the CNPJ check passes, so a rejected insert
                    // leaves the working copy at Guid.Empty and still in include mode.
                    EmpresaAtual.Id = Guid.NewGuid();
                    EmpresaAtual.CreatedAt = DateTime.Now;
                    EmpresaAtual.CriadoPor = App.UsuarioLogado?.Nome ?? "Sistema";
                    await _empresaRepository.Inserir(EmpresaAtual);

                    // Carrega o catálogo padrão de CFOPs para a nova empresa.
                    try
                    {
                        // The catalog is keyed by the new Id, so it can only be loaded after
                        // Inserir succeeds.
                        await _cfopRepo.CarregarCatalogoPadrao(EmpresaAtual.Id);
                    }
                    catch (Exception)
                    {
                        // Não bloqueia a inclusão se o catálogo falhar.
                    }

                    MessageService.ShowSuccess("Empresa incluída com sucesso!", "Sucesso");
                }
                else
                {
                    if (!string.IsNullOrWhiteSpace(EmpresaAtual.Cnpj))
                    {
                        // Passes the record's own Id so that only another company with the same
                        // CNPJ counts as a duplicate.
                        var existe = await _empresaRepository.CnpjExiste(EmpresaAtual.Cnpj, EmpresaAtual.Id);
                        if (existe)
                        {
                            MessageService.ShowWarning("Já existe outra empresa com este CNPJ.", "Aviso");
                            return;
                        }
                    }
                    EmpresaAtual.UpdatedAt = DateTime.Now;
                    EmpresaAtual.AlteradoPor = App.UsuarioLogado?.Nome ?? "Sistema";
                    await _empresaRepository.Atualizar(EmpresaAtual);
                    MessageService.ShowSuccess("Empresa alterada com sucesso!", "Sucesso");
                }

                // Salva também as configurações de envio de e-mail ligadas à empresa
                await SalvarConfiguracaoEnvioAsync();

                // Reloading replaces Empresas and Matrizes, so the grid shows the saved values and
                // a new "M" company becomes available as a default parent.
                await CarregarEmpresasAsync();
                // Must come after SalvarConfiguracaoEnvioAsync, because closing nulls EmpresaAtual
                // and clears the SMTP fields that the save reads.
                FecharDialog();

                // Recarrega os metadados da empresa ativa na tela principal
                try
                {
                    // Refreshes the company data on the main view model. Any exception is
                    // swallowed so the confirmed save is not reported as a failure.
                    var mainVM = App.GetService<ERP.Virtual.ViewModels.MainViewModel>();
                    await mainVM.CarregarDadosEmpresaAsync();
                }
                catch { }
            }
            catch (Exception ex)
            {
                MessageService.ShowError("Erro ao salvar empresa: " + ex.Message, "Erro");
            }
            finally
            {
                IsLoading = false;
            }
        }

        /// <summary>
        /// The target is the row passed as the parameter, or the selected row otherwise. The
        /// vínculo check decides between inactivation and physical deletion.
        /// </summary>
        private async System.Threading.Tasks.Task ExecutarExcluirAsync(Empresa empresa)
        {
            if (empresa == null) empresa = EmpresaSelecionada;
            if (empresa == null)
            {
                MessageService.ShowWarning("Selecione uma empresa para excluir.", "Aviso");
                return;
            }

            try
            {
                IsLoading = true;
                LoadingMessage = "Verificando vínculos...";

                var possuiVinculos = await _empresaRepository.PossuiVinculos(empresa.Id);
                // A company with vínculos cannot be deleted. The user may inactivate it through
                // AlterarStatus with "inativo" or decline, and declining leaves it unchanged.
                if (possuiVinculos)
                {
                    if (!MessageService.Confirm(
                        $"A empresa '{empresa.RazaoSocial}' possui vínculos com cadastros ou transações e NÃO pode ser excluída fisicamente.\n\n" +
                        "Deseja inativá-la em vez de excluir?\n\n" +
                        "A empresa continuará visível nos registros históricos.",
                        "Exclusão não permitida — Inativar?"))
                        return;

                    IsLoading = true;
                    // The overlay text changes per phase, so the user sees inactivation here or
                    // deletion below after the confirmation.
                    LoadingMessage = "Inativando empresa...";
                    await _empresaRepository.AlterarStatus(empresa.Id, "inativo");
                    await CarregarEmpresasAsync();
                    MessageService.ShowSuccess($"Empresa '{empresa.RazaoSocial}' inativada com sucesso.", "Sucesso");
                    return;
                }

                // Without vínculos, a second confirmation is needed before ExcluirFisico runs.
                // Both paths reload the list afterwards.
                if (!MessageService.Confirm(
                    $"Deseja excluir permanentemente a empresa '{empresa.RazaoSocial}'?\n\n⚠ Esta ação é irreversível e não poderá ser desfeita.",
                    "Confirmar Exclusão Permanente"))
                    return;

                IsLoading = true;
                LoadingMessage = "Excluindo empresa...";
                await _empresaRepository.ExcluirFisico(empresa.Id);
                await CarregarEmpresasAsync();
                MessageService.ShowSuccess($"Empresa '{empresa.RazaoSocial}' excluída permanentemente.", "Sucesso");
            }
            catch (Exception ex)
            {
                MessageService.ShowError("Erro ao excluir empresa: " + ex.Message, "Erro");
            }
            finally
            {
                IsLoading = false;
            }
        }

        /// <summary>
        /// Changes the grid row object itself, not a copy. If the repository throws, the catch
        /// block flips IsAtivo back and rebuilds Status. For example, an active company becomes
        /// false and "inativo", and returns to true and "ativo" on failure.
        /// </summary>
        private async System.Threading.Tasks.Task ExecutarAlternarStatusAsync(Empresa empresa)
        {
            if (empresa == null) return;

            // The verb comes from the state before the flip, so an active company is offered
            // "inativar".
            var acao = empresa.IsAtivo ? "inativar" : "ativar";

            if (!MessageService.Confirm($"Deseja realmente {acao} a empresa '{empresa.RazaoSocial}'?", "Confirmação"))
                return;

            try
            {
                IsLoading = true;
                LoadingMessage = empresa.IsAtivo ? "Inativando empresa..." : "Ativando empresa...";
                empresa.IsAtivo = !empresa.IsAtivo;
                empresa.Status = empresa.IsAtivo ? "ativo" : "inativo";
                await _empresaRepository.AlterarStatus(empresa.Id, empresa.Status);
                // The row object changed in place, so a change notification for the collection
                // property prompts the bound view to refresh it.
                OnPropertyChanged(nameof(EmpresasFiltradas));
                MessageService.ShowSuccess("Empresa " + (empresa.IsAtivo ? "ativada" : "inativada") + " com sucesso!", "Sucesso");
            }
            catch (Exception ex)
            {
                empresa.IsAtivo = !empresa.IsAtivo;
                empresa.Status = empresa.IsAtivo ? "ativo" : "inativo";
                MessageService.ShowError("Erro ao alterar status: " + ex.Message, "Erro");
            }
            finally
            {
                IsLoading = false;
            }
        }

        /// <summary>
        /// In edit or include mode the dialog closes only after confirmation. Declining leaves both
        /// branches false and the dialog stays open. In view mode it closes directly.
        /// </summary>
        private void ExecutarCancelar()
        {
            if (!IsVisualizando && MessageService.Confirm("Deseja realmente cancelar? As alterações não salvas serão perdidas.", "Confirmação"))
                FecharDialog();
            else if (IsVisualizando)
                FecharDialog();
        }

        /// <summary>
        /// Loads an A1 certificate file into the working copy. Nothing is persisted until save.
        /// </summary>
        private void ExecutarSelecionarCertificado()
        {
            if (EmpresaAtual == null) return;

            var dialog = new Microsoft.Win32.OpenFileDialog
            {
                Title = "Selecionar Certificado Digital (.pfx / .p12)",
                Filter = "Certificados Digitais (*.pfx;*.p12)|*.pfx;*.p12|Todos os Arquivos (*.*)|*.*",
                CheckFileExists = true,
                Multiselect = false
            };

            if (dialog.ShowDialog() != true) return;

            try
            {
                // The whole file is read into memory, because the bytes themselves are stored on
                // the company as CertificadoDigitalConteudo.
                var bytes = File.ReadAllBytes(dialog.FileName);

                // Validação mínima: certificado PKCS#12 começa com sequência DER (SEQ = 0x30)
                if (bytes.Length < 4 || bytes[0] != 0x30)
                {
                    CertificadoStatusIsError = true;
                    CertificadoStatusMsg = "✗ Arquivo inválido. Selecione um certificado .pfx ou .p12 válido.";
                    return;
                }

                EmpresaAtual.CertificadoDigitalConteudo  = bytes;
                EmpresaAtual.CertificadoDigitalNomeArquivo = Path.GetFileName(dialog.FileName);
                EmpresaAtual.CertificadoDigitalCaminho   = dialog.FileName;
                // The type becomes "A1" and the bytes, name and path are replaced. The previous
                // certificate data on the copy is overwritten.
                EmpresaAtual.CertificadoDigitalTipo      = "A1";

                // Tenta ler a data de validade sem senha (parcial, pode falhar se protegido)
                TentarLerValidadeCertificado(bytes);

                CertificadoStatusIsError = false;
                // The size uses integer division, so a 3,500-byte file is shown as 3 KB and a file
                // under 1,024 bytes as 0 KB.
                CertificadoStatusMsg = $"✓ Certificado carregado: {EmpresaAtual.CertificadoDigitalNomeArquivo} ({bytes.Length / 1024} KB)";
            }
            catch (Exception ex)
            {
                CertificadoStatusIsError = true;
                CertificadoStatusMsg = "✗ Erro ao carregar certificado: " + ex.Message;
            }
        }

        /// <summary>
        /// Opening the bytes without a password only works for unprotected files. On failure the
        /// previous CertificadoDigitalValidade is kept.
        /// </summary>
        private void TentarLerValidadeCertificado(byte[] bytes)
        {
            if (EmpresaAtual == null) return;
            try
            {
                // Tentativa sem senha (funciona apenas para certs não protegidos por senha)
                var certInfo = new System.Security.Cryptography.X509Certificates.X509Certificate2(bytes);
                EmpresaAtual.CertificadoDigitalValidade = certInfo.NotAfter;
            }
            catch { /* senha necessária */ }
        }

        /// <summary>
        /// Tenta ler a validade do certificado usando a senha informada.
        /// </summary>
        public void TentarLerValidadeCertificadoComSenha(string senha)
        {
            // Public so the view can call it once a password is entered. It needs bytes already
            // loaded by ExecutarSelecionarCertificado or copied by ClonarEmpresa.
            if (EmpresaAtual?.CertificadoDigitalConteudo == null) return;
            try
            {
                var certInfo = new System.Security.Cryptography.X509Certificates.X509Certificate2(
                    EmpresaAtual.CertificadoDigitalConteudo, senha);
                EmpresaAtual.CertificadoDigitalValidade = certInfo.NotAfter;
                CertificadoStatusIsError = false;
                // CertificadoStatusDescricao is read from the model after
                // CertificadoDigitalValidade is updated, so the message reflects the new date.
                CertificadoStatusMsg = $"✓ Certificado válido — {EmpresaAtual.CertificadoStatusDescricao}";
            }
            catch
            {
                // A wrong password and a corrupt file give the same message, and the stored
                // validity is left unchanged.
                CertificadoStatusIsError = true;
                CertificadoStatusMsg = "⚠ Senha incorreta ou certificado inválido.";
            }
        }

        /// <summary>
        /// Clears content, file name, path, password, validity and thumbprint on the working copy
        /// only. The stored record changes on the next save.
        /// </summary>
        private void ExecutarLimparCertificado()
        {
            if (EmpresaAtual == null) return;
            if (!MessageService.Confirm("Deseja remover o certificado digital vinculado?", "Remover Certificado"))
                return;

            EmpresaAtual.CertificadoDigitalConteudo   = null;
            EmpresaAtual.CertificadoDigitalNomeArquivo = null;
            EmpresaAtual.CertificadoDigitalCaminho    = null;
            EmpresaAtual.CertificadoDigitalSenha      = null;
            EmpresaAtual.CertificadoDigitalValidade   = null;
            EmpresaAtual.CertificadoDigitalThumbprint = null;
            CertificadoStatusMsg = string.Empty;
        }

        /// <summary>
        /// Opens the A3 picker as a modal window. Owner is the active window if there is one,
        /// otherwise the main window, so the picker opens over the dialog.
        /// </summary>
        private void ExecutarSelecionarCertificadoA3()
        {
            if (EmpresaAtual == null) return;

            var janela = new ERP.Virtual.Views.Cadastros.SelecionarCertificadoA3Window();

            // Busca a window com foco (diálogo ativo ou janela principal) como owner explícito.
            var ownerAtivo = System.Windows.Application.Current.Windows
                .OfType<System.Windows.Window>()
                .FirstOrDefault(w => w.IsActive)
                ?? System.Windows.Application.Current.MainWindow;

            // The check keeps the picker from being assigned as its own owner, which WPF rejects.
            if (ownerAtivo != null && ownerAtivo != janela)
                janela.Owner = ownerAtivo;

            var resultado = janela.ShowDialog();

            // A thumbprint replaces the A1 data. Content, password and path are cleared, the
            // holder name is stored as the file name, and the type is set to "A3".
            if (resultado == true && janela.ThumbprintSelecionado != null)
            {
                EmpresaAtual.CertificadoDigitalThumbprint = janela.ThumbprintSelecionado;
                EmpresaAtual.CertificadoDigitalNomeArquivo = janela.TitularSelecionado;
                EmpresaAtual.CertificadoDigitalValidade = janela.ValidadeSelecionada;
                EmpresaAtual.CertificadoDigitalTipo = "A3";
                EmpresaAtual.CertificadoDigitalConteudo = null;
                EmpresaAtual.CertificadoDigitalSenha = null;
                EmpresaAtual.CertificadoDigitalCaminho = null;
                CertificadoStatusIsError = false;
                CertificadoStatusMsg = "✓ Certificado A3 selecionado: " + janela.TitularSelecionado;
            }
        }

        /// <summary>
        /// Success means LocalizarA3PorThumbprint returned without throwing. The exception message
        /// becomes both the status text and the warning.
        /// </summary>
        private void ExecutarTestarCertificadoA3()
        {
            if (EmpresaAtual == null || string.IsNullOrWhiteSpace(EmpresaAtual.CertificadoDigitalThumbprint))
                return;

            try
            {
                ERP.Virtual.Services.Fiscal.CertificadoService.LocalizarA3PorThumbprint(EmpresaAtual.CertificadoDigitalThumbprint);
                CertificadoStatusIsError = false;
                CertificadoStatusMsg = "✓ Token conectado — certificado A3 localizado com sucesso.";
                MessageService.ShowSuccess("Token conectado! Certificado A3 encontrado no repositório do Windows.", "Sucesso");
            }
            catch (Exception ex)
            {
                CertificadoStatusIsError = true;
                CertificadoStatusMsg = "✗ " + ex.Message;
                MessageService.ShowWarning(ex.Message, "Aviso");
            }
        }

        /// <summary>
        /// The size is checked from FileInfo before the file is read, so an oversized image is
        /// rejected without loading it.
        /// </summary>
        private void ExecutarSelecionarLogo()
        {
            if (EmpresaAtual == null) return;

            var dialog = new Microsoft.Win32.OpenFileDialog
            {
                Title = "Selecionar Logo da Empresa",
                Filter = "Imagens (*.png;*.jpg;*.jpeg;*.bmp)|*.png;*.jpg;*.jpeg;*.bmp|Todos os Arquivos (*.*)|*.*",
                CheckFileExists = true,
                Multiselect = false
            };

            if (dialog.ShowDialog() != true) return;

            try
            {
                var fileInfo = new FileInfo(dialog.FileName);
                // The limit is 2 * 1024 * 1024 = 2,097,152 bytes. A file of exactly that size is
                // accepted.
                if (fileInfo.Length > 2 * 1024 * 1024)
                {
                    LogoStatusIsError = true;
                    LogoStatusMsg = "✗ Arquivo muito grande. O logo deve ter no máximo 2 MB.";
                    return;
                }

                var bytes = File.ReadAllBytes(dialog.FileName);
                EmpresaAtual.Logotipo = bytes;

                // The preview is rebuilt from the stored bytes. If they cannot be decoded,
                // CarregarLogoPreview sets a null image while the bytes stay on the copy.
                CarregarLogoPreview();

                LogoStatusIsError = false;
                LogoStatusMsg = $"✓ Logo carregado: {fileInfo.Name} ({fileInfo.Length / 1024} KB)";
            }
            catch (Exception ex)
            {
                LogoStatusIsError = true;
                LogoStatusMsg = "✗ Erro ao carregar logo: " + ex.Message;
            }
        }

        /// <summary>
        /// Clears the bytes on the working copy and the preview. The stored record changes only on
        /// save.
        /// </summary>
        private void ExecutarRemoverLogo()
        {
            if (EmpresaAtual == null) return;
            if (!MessageService.Confirm("Deseja remover o logotipo da empresa?", "Remover Logo"))
                return;

            EmpresaAtual.Logotipo = null;
            LogoImageSource = null;
            LogoStatusMsg = string.Empty;
        }

        /// <summary>
        /// Public so the view can refresh the preview. Missing or empty bytes and decode failures
        /// all end with a null image rather than an error.
        /// </summary>
        public void CarregarLogoPreview()
        {
            if (EmpresaAtual?.Logotipo == null || EmpresaAtual.Logotipo.Length == 0)
            {
                LogoImageSource = null;
                return;
            }
            try
            {
                LogoImageSource = BytesToBitmapImage(EmpresaAtual.Logotipo);
            }
            catch
            {
                LogoImageSource = null;
            }
        }

        /// <summary>
        /// Static and public so other screens can turn stored logo bytes into an image. Null, empty
        /// or undecodable input returns null.
        /// </summary>
        public static BitmapImage? BytesToBitmapImage(byte[]? bytes, int decodeWidth = 400)
        {
            if (bytes == null || bytes.Length == 0) return null;
            try
            {
                var image = new BitmapImage();
                using (var ms = new MemoryStream(bytes))
                {
                    image.BeginInit();
                    // OnLoad decodes the whole stream during EndInit, so the MemoryStream can be
                    // disposed when the using block ends.
                    image.CacheOption = BitmapCacheOption.OnLoad;
                    image.StreamSource = ms;
                    // Only the width is fixed, so the height scales to keep the aspect ratio. With
                    // the default, a 1,600×800 logo decodes to 400×200.
                    image.DecodePixelWidth = decodeWidth;
                    image.EndInit();
                    // Freezing makes the image read-only, so it can be used from threads other
                    // than the one that created it.
                    image.Freeze();
                }
                return image;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Resets every piece of dialog state, including the SMTP fields and
        /// _configSistemaOriginal. The next dialog therefore starts clean whichever mode it opens
        /// in.
        /// </summary>
        private void FecharDialog()
        {
            IsDialogOpen = false;
            EmpresaAtual = null;
            IsIncluindo = false;
            IsVisualizando = false;
            CnpjStatusMsg = string.Empty;
            CertificadoStatusMsg = string.Empty;
            LogoImageSource = null;
            LogoStatusMsg = string.Empty;
            LimparCamposEnvio();
        }

        /// <summary>
        /// Returns to the previous page when the navigation history has one. Otherwise it goes to
        /// the dashboard.
        /// </summary>
        private void ExecutarVoltar()
        {
            if (NavigationService.CanGoBack)
                NavigationService.GoBack();
            else
                NavigationService.NavigateTo<DashboardViewModel>();
        }

        /// <summary>
        /// Builds the dialog's working copy field by field. The logo array is cloned, so changes to
        /// the copy's logo bytes do not reach the grid row. Other reference values, such as
        /// CertificadoDigitalConteudo, are assigned as they are.
        /// </summary>
        private Empresa ClonarEmpresa(Empresa original)
        {
            return new Empresa
            {
                Id = original.Id,
                Codigo = original.Codigo,
                CodigoFilial = original.CodigoFilial,
                MatrizId = original.MatrizId,
                TipoUnidade = original.TipoUnidade,
                RazaoSocial = original.RazaoSocial,
                NomeFantasia = original.NomeFantasia,
                Cnpj = original.Cnpj,
                InscricaoEstadual = original.InscricaoEstadual,
                InscricaoMunicipal = original.InscricaoMunicipal,
                Cep = original.Cep,
                Logradouro = original.Logradouro,
                Numero = original.Numero,
                Complemento = original.Complemento,
                Bairro = original.Bairro,
                Cidade = original.Cidade,
                Uf = original.Uf,
                Pais = original.Pais,
                CodigoIbge = original.CodigoIbge,
                Telefone = original.Telefone,
                Celular = original.Celular,
                Email = original.Email,
                EmailNfe = original.EmailNfe,
                Website = original.Website,
                Contato = original.Contato,
                Cnae = original.Cnae,
                AtividadePrincipal = original.AtividadePrincipal,
                RegimeTributario = original.RegimeTributario,
                Suframa = original.Suframa,
                SegmentoEmpresaCodigo = original.SegmentoEmpresaCodigo,
                CertificadoDigitalCaminho = original.CertificadoDigitalCaminho,
                CertificadoDigitalSenha = original.CertificadoDigitalSenha,
                CertificadoDigitalValidade = original.CertificadoDigitalValidade,
                CertificadoDigitalTipo = original.CertificadoDigitalTipo,
                CertificadoDigitalConteudo = original.CertificadoDigitalConteudo,
                CertificadoDigitalNomeArquivo = original.CertificadoDigitalNomeArquivo,
                CertificadoDigitalThumbprint = original.CertificadoDigitalThumbprint,
                AmbienteNfe = original.AmbienteNfe,
                SerieNfe = original.SerieNfe,
                ProximoNumeroNfe = original.ProximoNumeroNfe,
                SerieNfce = original.SerieNfce,
                ProximoNumeroNfce = original.ProximoNumeroNfce,
                CscIdNfce = original.CscIdNfce,
                CscTokenNfce = original.CscTokenNfce,
                CodigoContabil = original.CodigoContabil,
                CentroCusto = original.CentroCusto,
                ContadorNome = original.ContadorNome,
                ContadorCpf = original.ContadorCpf,
                ContadorCrc = original.ContadorCrc,
                Logotipo = original.Logotipo != null ? (byte[])original.Logotipo.Clone() : null,
                Status = original.Status,
                IsAtivo = original.IsAtivo,
                Observacoes = original.Observacoes,
                CreatedAt = original.CreatedAt,
                UpdatedAt = original.UpdatedAt,
                CriadoPor = original.CriadoPor,
                AlteradoPor = original.AlteradoPor
            };
        }
    }
}
