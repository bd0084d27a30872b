/*
 * Backs the system settings screen. It loads the stored per-company configuration into bindable
 * properties, writes them back on save, and refreshes the in-memory copy in
 * App.ConfiguracaoSistema. It also sends a test e-mail over SMTP, probes the database with a
 * repository read, and shows runtime and license details. It can check for an update, download it,
 * start the external updater and shut the app down. It manages the base folder for shared files.
 * The company id always comes from the logged-in user, then the current company, then Guid.Empty.
 * The constructor loads local values first and the database values last, so stored values win.
 */
using System.Windows;
using System.Windows.Input;
using ERP.Virtual.Helpers;
using ERP.Virtual.Models.Cadastros;
using ERP.Virtual.Models.Configuracoes;
using ERP.Virtual.Repositories.Cadastros;
using ERP.Virtual.Repositories.Configuracoes;
using ERP.Virtual.Services;
using ERP.Virtual.Services.Atualizacao;

namespace ERP.Virtual.ViewModels.Configuracoes;

/// <summary>
/// Properties are raised through SetProperty from BaseViewModel. Read-only properties use private
/// setters so that only this class fills them.
/// </summary>
public class ConfiguracaoSistemaViewModel : BaseViewModel
{
    /// <summary>
    /// Loads and saves the configuration row for a company, including the separate write that
    /// stores only the shared-folder path.
    /// </summary>
    private readonly IConfiguracaoSistemaRepository _repo;
    /// <summary>
    /// Finds, downloads and version-checks updates. The update flow uses it and DispararUpdater
    /// passes its output on.
    /// </summary>
    private readonly IAtualizacaoService _atualizacaoService;
    /// <summary>
    /// Used only to read the head-office company's CNPJ for the update check. Any failure there is
    /// ignored.
    /// </summary>
    private readonly IEmpresaRepository  _empresaRepo;

    // ─── SMTP ─────────────────────────────────────────────────────
    private string _smtpHost;
    public string SmtpHost { get => _smtpHost; set => SetProperty(ref _smtpHost, value); }

    /// <summary>
    /// 587 and the other initializers are shown only when no stored configuration exists, because
    /// CarregarAsync returns early on null.
    /// </summary>
    private int _smtpPorta = 587;
    public int SmtpPorta { get => _smtpPorta; set => SetProperty(ref _smtpPorta, value); }

    private bool _smtpUsaSsl = true;
    public bool SmtpUsaSsl { get => _smtpUsaSsl; set => SetProperty(ref _smtpUsaSsl, value); }

    private string _smtpUsuario;
    public string SmtpUsuario { get => _smtpUsuario; set => SetProperty(ref _smtpUsuario, value); }

    private string _smtpSenha;
    public string SmtpSenha { get => _smtpSenha; set => SetProperty(ref _smtpSenha, value); }

    private string _smtpRemetente;
    public string SmtpRemetente { get => _smtpRemetente; set => SetProperty(ref _smtpRemetente, value); }

    private string _smtpNomeRemetente;
    public string SmtpNomeRemetente { get => _smtpNomeRemetente; set => SetProperty(ref _smtpNomeRemetente, value); }

    // ─── Email NF-e ───────────────────────────────────────────────
    private string _nfeAssunto = "NF-e {numero} — {empresa}";
    /// <summary>
    /// The initializer is the subject template used until a stored value replaces it. CarregarAsync
    /// assigns the stored value even when it is null.
    /// </summary>
    public string NfeAssunto { get => _nfeAssunto; set => SetProperty(ref _nfeAssunto, value); }

    private string _nfeCorpoEmail;
    public string NfeCorpoEmail { get => _nfeCorpoEmail; set => SetProperty(ref _nfeCorpoEmail, value); }

    // ─── Sistema ──────────────────────────────────────────────────
    private bool _menuFixo = false;
    public bool MenuFixo { get => _menuFixo; set => SetProperty(ref _menuFixo, value); }

    private int _alertaVencimentoDias = 5;
    /// <summary>
    /// A default of 5 days stays in effect unless a stored configuration loads.
    /// </summary>
    public int AlertaVencimentoDias { get => _alertaVencimentoDias; set => SetProperty(ref _alertaVencimentoDias, value); }

    private bool _alertaEstoqueMinimo = true;
    public bool AlertaEstoqueMinimo { get => _alertaEstoqueMinimo; set => SetProperty(ref _alertaEstoqueMinimo, value); }

    private int _logoutInativiadadMin;
    /// <summary>
    /// Starts at 0 because it has no initializer. The name is used as it stands and matches the
    /// model property it maps to.
    /// </summary>
    public int LogoutInativiadadMin { get => _logoutInativiadadMin; set => SetProperty(ref _logoutInativiadadMin, value); }

    private bool _abrirPdfAutomaticamente = true;
    public bool AbrirPdfAutomaticamente { get => _abrirPdfAutomaticamente; set => SetProperty(ref _abrirPdfAutomaticamente, value); }

    private string _emailTeste;
    public string EmailTeste { get => _emailTeste; set => SetProperty(ref _emailTeste, value); }

    // ─── Informações do Sistema ───────────────────────────────────
    private string _versaoApp = string.Empty;
    /// <summary>
    /// Filled once by CarregarInfoSistema with a "v" prefix, so for example "2.3.1" is shown as
    /// "v2.3.1".
    /// </summary>
    public string VersaoApp { get => _versaoApp; private set => SetProperty(ref _versaoApp, value); }

    private string _versaoDotNet = string.Empty;
    public string VersaoDotNet { get => _versaoDotNet; private set => SetProperty(ref _versaoDotNet, value); }

    private string _sistemaOperacional = string.Empty;
    public string SistemaOperacional { get => _sistemaOperacional; private set => SetProperty(ref _sistemaOperacional, value); }

    private string _hardwareId = string.Empty;
    public string HardwareId { get => _hardwareId; private set => SetProperty(ref _hardwareId, value); }

    private string _serialLicenca = string.Empty;
    public string SerialLicenca { get => _serialLicenca; private set => SetProperty(ref _serialLicenca, value); }

    // ─── Status Banco ─────────────────────────────────────────────
    private string _statusBancoCor   = "#6B7280";
    private string _statusBancoTexto = "Não verificado";
    /// <summary>
    /// The color string and text start as a neutral "not checked" pair. ExecutarTestarBanco
    /// replaces both, first with a pending pair and then with a success or error pair.
    /// </summary>
    public string StatusBancoCor   { get => _statusBancoCor;   private set => SetProperty(ref _statusBancoCor, value); }
    public string StatusBancoTexto { get => _statusBancoTexto; private set => SetProperty(ref _statusBancoTexto, value); }

    private string _statusAtualizacao = "";
    /// <summary>
    /// Holds the step-by-step text of the update flow. It is shown only after
    /// MostrarStatusAtualizacao becomes true.
    /// </summary>
    public string StatusAtualizacao { get => _statusAtualizacao; private set => SetProperty(ref _statusAtualizacao, value); }

    // ─── Atualização ──────────────────────────────────────────────
    private bool _mostrarStatusAtualizacao;
    public bool MostrarStatusAtualizacao { get => _mostrarStatusAtualizacao; private set => SetProperty(ref _mostrarStatusAtualizacao, value); }

    private int _progressoAtualizacao;
    /// <summary>
    /// A percentage from 0 to 100, fed by the Progress&lt;int&gt; callback during the download.
    /// </summary>
    public int ProgressoAtualizacao { get => _progressoAtualizacao; private set => SetProperty(ref _progressoAtualizacao, value); }

    private bool _mostrarProgressoAtualizacao;
    public bool MostrarProgressoAtualizacao { get => _mostrarProgressoAtualizacao; private set => SetProperty(ref _mostrarProgressoAtualizacao, value); }

    private bool _verificandoAtualizacao;
    /// <summary>
    /// Is true while an update check runs. The VerificarAtualizacaoCommand predicate returns false
    /// for that time, which blocks a second run. The finally block in ExecutarVerificarAtualizacao
    /// resets it.
    /// </summary>
    public bool VerificandoAtualizacao
    {
        get => _verificandoAtualizacao;
        private set => SetProperty(ref _verificandoAtualizacao, value);
    }

    /// <summary>
    /// These are computed on every read by calling ConfiguracaoModo.Carregar(). Two of them share
    /// the same test, and none raises a change notification.
    /// </summary>
    public bool MostrarDadosEstacao => ConfiguracaoModo.Carregar() != ModoInstalacao.Estacao;
    public bool EhServidor          => ConfiguracaoModo.Carregar() != ModoInstalacao.Estacao;
    public bool NaoEhServidor       => !EhServidor;

    // ─── Pasta Base de Arquivos Compartilhados ────────────────────

    private string _pastaArquivosBase;
    /// <summary>
    /// Has two sources: the local connection config at construction and the stored company
    /// configuration, which overrides it only when not blank. Browsing changes it, while only the
    /// save commands persist it.
    /// </summary>
    public string PastaArquivosBase
    {
        get => _pastaArquivosBase;
        set => SetProperty(ref _pastaArquivosBase, value);
    }

    private string _statusPastaArquivos = string.Empty;
    /// <summary>
    /// The message and color for the last folder test, set only by ExecutarTestarPasta.
    /// </summary>
    public string StatusPastaArquivos
    {
        get => _statusPastaArquivos;
        private set => SetProperty(ref _statusPastaArquivos, value);
    }

    private string _statusPastaArquivosCor = "#6B7280";
    public string StatusPastaArquivosCor
    {
        get => _statusPastaArquivosCor;
        private set => SetProperty(ref _statusPastaArquivosCor, value);
    }

    // ─── Commands ─────────────────────────────────────────────────
    public ICommand SalvarCommand               { get; }
    /// <summary>
    /// Each command delegates to one private method below. Async commands wrap Task-returning
    /// methods.
    /// </summary>
    public ICommand TestarSmtpCommand           { get; }
    public ICommand TestarBancoCommand          { get; }
    public ICommand VoltarCommand               { get; }
    public ICommand CopiarHardwareIdCommand     { get; }
    public ICommand CopiarSerialCommand         { get; }
    public ICommand VerificarAtualizacaoCommand { get; }
    public ICommand DadosEstacaoCommand         { get; }
    public ICommand ProcurarPastaCommand        { get; }
    public ICommand SalvarPastaCommand          { get; }
    public ICommand TestarPastaCommand          { get; }

    /// <summary>
    /// The dependencies are injected. Navigation, messages, the clipboard and the static helpers
    /// are reached directly instead.
    /// </summary>
    public ConfiguracaoSistemaViewModel(
        IConfiguracaoSistemaRepository repo,
        IAtualizacaoService atualizacaoService,
        IEmpresaRepository  empresaRepo)
    {
        _repo               = repo;
        _atualizacaoService = atualizacaoService;
        _empresaRepo        = empresaRepo;

        SalvarCommand               = new AsyncRelayCommand(async _ => await ExecutarSalvar());
        TestarSmtpCommand           = new AsyncRelayCommand(async _ => await ExecutarTestarSmtp());
        TestarBancoCommand          = new AsyncRelayCommand(async _ => await ExecutarTestarBanco());
        VoltarCommand               = new RelayCommand(_ => ExecutarVoltar());
        CopiarHardwareIdCommand     = new RelayCommand(_ => Copiar(HardwareId, "Hardware ID copiado!"));
        CopiarSerialCommand         = new RelayCommand(_ => Copiar(SerialLicenca, "Serial copiado!"));
        // The predicate keeps the check from starting again while VerificandoAtualizacao is true.
        VerificarAtualizacaoCommand = new AsyncRelayCommand(
            async _ => await ExecutarVerificarAtualizacao(),
            _ => !VerificandoAtualizacao);
        DadosEstacaoCommand         = new RelayCommand(_ => NavigationService.NavigateTo<DadosEstacaoViewModel>());
        // Browsing and saving the folder are allowed only outside station mode. Testing the folder
        // has no such limit.
        ProcurarPastaCommand    = new RelayCommand(_ => ExecutarProcurarPasta(),  _ => EhServidor);
        SalvarPastaCommand      = new AsyncRelayCommand(async _ => await ExecutarSalvarPastaAsync(), _ => EhServidor);
        TestarPastaCommand      = new RelayCommand(_ => ExecutarTestarPasta());

        // Synchronous loads run first. CarregarAsync is started without being awaited, so its
        // values arrive later and can overwrite PastaArquivosBase when a stored path exists.
        CarregarInfoSistema();
        CarregarPastaArquivosBase();
        CarregarAsync();
    }

    /// <summary>
    /// Reads the runtime description, the OS description with its architecture, and the hardware
    /// hash and serial from LicencaService.
    /// </summary>
    private void CarregarInfoSistema()
    {
        VersaoApp           = "v" + MainViewModel.VersaoApp;
        VersaoDotNet        = System.Runtime.InteropServices.RuntimeInformation.FrameworkDescription;
        SistemaOperacional  = $"{System.Runtime.InteropServices.RuntimeInformation.OSDescription} ({System.Runtime.InteropServices.RuntimeInformation.OSArchitecture})";
        HardwareId          = LicencaService.ObterHardwareHash();
        // A null serial shows the text "Não configurado" in place of a value.
        SerialLicenca       = LicencaService.LerSerialLocal() ?? "Não configurado";
    }

    /// <summary>
    /// Public so callers can reload. It resolves the company, fetches its configuration and copies
    /// every field into the properties.
    /// </summary>
    public async Task CarregarAsync()
    {
        await ExecuteAsync(async () =>
        {
            var usuario   = App.UsuarioLogado;
            // The fallback chain is repeated in each database action. With neither a user nor a
            // company, Guid.Empty is queried.
            var empresaId = usuario?.EmpresaId ?? App.EmpresaAtual?.Id ?? Guid.Empty;
            var cfg       = await _repo.ObterPorEmpresa(empresaId);

            // With no stored row, every property keeps its initializer or earlier value.
            if (cfg == null) return;

            // The property assignments are sent through RunOnUI so change notifications are raised
            // from the UI context after the await.
            RunOnUI(() =>
            {
                SmtpHost                = cfg.SmtpHost;
                SmtpPorta               = cfg.SmtpPorta;
                SmtpUsaSsl              = cfg.SmtpUsaSsl;
                SmtpUsuario             = cfg.SmtpUsuario;
                SmtpSenha               = cfg.SmtpSenha;
                SmtpRemetente           = cfg.SmtpRemetente;
                SmtpNomeRemetente       = cfg.SmtpNomeRemetente;
                NfeAssunto              = cfg.NfeAssunto;
                NfeCorpoEmail           = cfg.NfeCorpoEmail;
                MenuFixo                = cfg.MenuFixo;
                AlertaVencimentoDias    = cfg.AlertaVencimentoDias;
                AlertaEstoqueMinimo     = cfg.AlertaEstoqueMinimo;
                LogoutInativiadadMin    = cfg.LogoutInativiadadMin;
                AbrirPdfAutomaticamente = cfg.AbrirPdfAutomaticamente;
                // A blank stored path does not erase the path loaded from the local connection
                // config.
                if (!string.IsNullOrWhiteSpace(cfg.PastaArquivosBase))
                    PastaArquivosBase = cfg.PastaArquivosBase!;
            });
        });
    }

    /// <summary>
    /// Sets the password through the property, so SetProperty and its notification run as for a
    /// bound field.
    /// </summary>
    public void AtualizarSenha(string senha) => SmtpSenha = senha;

    // ─── Métodos ──────────────────────────────────────────────────
    private async Task ExecutarSalvar()
    {
        // Every field is copied into a new ConfiguracaoSistema, including PastaArquivosBase.
        // Saving therefore also stores the folder shown on screen.
        await ExecuteAsync(async () =>
        {
            var usuario   = App.UsuarioLogado;
            var empresaId = usuario?.EmpresaId ?? App.EmpresaAtual?.Id ?? Guid.Empty;

            var cfg = new ConfiguracaoSistema
            {
                EmpresaId               = empresaId,
                SmtpHost                = SmtpHost,
                SmtpPorta               = SmtpPorta,
                SmtpUsaSsl              = SmtpUsaSsl,
                SmtpUsuario             = SmtpUsuario,
                SmtpSenha               = SmtpSenha,
                SmtpRemetente           = SmtpRemetente,
                SmtpNomeRemetente       = SmtpNomeRemetente,
                NfeAssunto              = NfeAssunto,
                NfeCorpoEmail           = NfeCorpoEmail,
                MenuFixo                = MenuFixo,
                AlertaVencimentoDias    = AlertaVencimentoDias,
                AlertaEstoqueMinimo     = AlertaEstoqueMinimo,
                LogoutInativiadadMin    = LogoutInativiadadMin,
                AbrirPdfAutomaticamente = AbrirPdfAutomaticamente,
                PastaArquivosBase       = PastaArquivosBase
            };

            // If Salvar throws, the next two lines do not run, so App.ConfiguracaoSistema keeps
            // its earlier object.
            await _repo.Salvar(cfg);
            // Replaces the app-wide cache with this new object instead of changing the old one.
            App.ConfiguracaoSistema = cfg;

            MessageService.ShowSuccess("Configurações salvas com sucesso.", "Sucesso");
        });
    }

    /// <summary>
    /// Checks the inputs before ExecuteAsync, then builds a message and a client from the current
    /// unsaved field values and sends them.
    /// </summary>
    private async Task ExecutarTestarSmtp()
    {
        // Both guards return with a warning and never reach the network. A blank host or user is
        // enough to stop the test.
        if (string.IsNullOrWhiteSpace(EmailTeste))
        {
            MessageService.ShowWarning("Informe um e-mail para o teste.", "Aviso");
            return;
        }
        if (string.IsNullOrWhiteSpace(SmtpHost) || string.IsNullOrWhiteSpace(SmtpUsuario))
        {
            MessageService.ShowWarning("Configure o servidor SMTP antes de testar.", "Aviso");
            return;
        }

        await ExecuteAsync(async () =>
        {
            try
            {
                // The sender address falls back to SmtpUsuario when SmtpRemetente is blank. The
                // display name falls back to "ERP.Virtual" only when it is null, so an empty name
                // stays empty.
                using var msg = new System.Net.Mail.MailMessage
                {
                    From       = new System.Net.Mail.MailAddress(string.IsNullOrWhiteSpace(SmtpRemetente) ? SmtpUsuario : SmtpRemetente, SmtpNomeRemetente ?? "ERP.Virtual"),
                    Subject    = "Teste de SMTP — ERP.Virtual",
                    Body       = "<p>Configuração SMTP validada com sucesso! ✅</p>",
                    IsBodyHtml = true
                };
                // An invalid recipient throws here, and the catch below reports it like a send
                // failure.
                msg.To.Add(EmailTeste);

                // The timeout is in milliseconds, so 20000 allows 20 seconds for the send.
                using var smtp = new System.Net.Mail.SmtpClient(SmtpHost, SmtpPorta)
                {
                    EnableSsl      = SmtpUsaSsl,
                    Credentials    = new System.Net.NetworkCredential(SmtpUsuario, SmtpSenha),
                    DeliveryMethod = System.Net.Mail.SmtpDeliveryMethod.Network,
                    Timeout        = 20000
                };

                await smtp.SendMailAsync(msg);
                MessageService.ShowSuccess($"E-mail de teste enviado para {EmailTeste}.", "Sucesso");
            }
            catch (Exception ex)
            {
                // Only the exception message is shown. Every failure, from address parsing to
                // authentication, ends up here.
                MessageService.ShowError($"Falha no teste SMTP: {ex.Message}", "Erro");
            }
        });
    }

    /// <summary>
    /// Checks database access by running the same configuration read as CarregarAsync and ignoring
    /// its result. Reaching the next step without an exception counts as connected.
    /// </summary>
    private async Task ExecutarTestarBanco()
    {
        await ExecuteAsync(async () =>
        {
            // Sets the pending color and text before the query so the screen shows that the test
            // is running.
            RunOnUI(() => { StatusBancoCor = "#D97706"; StatusBancoTexto = "Testando..."; });

            try
            {
                // This repository is taken from App.GetService and not from the injected _repo
                // field.
                var repo      = App.GetService<IConfiguracaoSistemaRepository>();
                var usuario   = App.UsuarioLogado;
                var empresaId = usuario?.EmpresaId ?? App.EmpresaAtual?.Id ?? Guid.Empty;
                await repo.ObterPorEmpresa(empresaId);

                RunOnUI(() =>
                {
                    StatusBancoCor   = "#059669";
                    // The time of the success is added so that repeated tests can be told apart.
                    StatusBancoTexto = $"Conectado — {DateTime.Now:HH:mm:ss}";
                });
            }
            catch (Exception ex)
            {
                RunOnUI(() =>
                {
                    StatusBancoCor   = "#EF4444";
                    // Cuts the message to at most 60 characters. A 150-character message shows
                    // only its first 60, while a 40-character one shows in full.
                    StatusBancoTexto = $"Erro: {ex.Message[..Math.Min(60, ex.Message.Length)]}";
                });
            }
        });
    }

    /// <summary>
    /// Copies text and confirms with a message. Any clipboard exception is swallowed, so a failure
    /// shows nothing.
    /// </summary>
    private void Copiar(string texto, string mensagem)
    {
        try
        {
            Clipboard.SetText(texto);
            MessageService.ShowSuccess(mensagem, "Sucesso");
        }
        catch { }
    }

    /// <summary>
    /// Update flow: check the server, then in station mode require the server to be updated first,
    /// ask the user, download with progress, start the updater and shut down. Each early return and
    /// each failure leaves a status text, and finally clears the busy flag.
    /// </summary>
    private async Task ExecutarVerificarAtualizacao()
    {
        VerificandoAtualizacao     = true;
        MostrarStatusAtualizacao   = true;
        MostrarProgressoAtualizacao = false;
        StatusAtualizacao          = "Verificando no servidor...";

        try
        {
            var versaoAtual = MainViewModel.VersaoApp;
            string? cnpj = null;
            // CNPJ lookup errors are ignored, so the check continues with a null CNPJ.
            try
            {
                var empresa = await _empresaRepo.BuscarMatriz();
                cnpj = empresa?.Cnpj;
            }
            catch { }

            // A null result means no newer version is offered, and the flow stops with an
            // up-to-date message.
            var versao = await _atualizacaoService.VerificarAsync(versaoAtual, cnpj);

            if (versao == null)
            {
                StatusAtualizacao = "Você já está com a versão mais recente.";
                return;
            }

            // In station mode, the server's version as stored in the database is compared with the
            // offered version. A negative result from CompararVersoes blocks the update, for
            // example 1.4.0 stored against 1.5.0 offered.
            if (ConfiguracaoModo.EhEstacao())
            {
                var versaoNoBanco = await _atualizacaoService.LerVersaoServidorNoBancoAsync();
                // A missing stored version counts as "0.0.0", so it is behind any offered version
                // above that.
                var servidorDefasado = AtualizacaoService.CompararVersoes(versaoNoBanco ?? "0.0.0", versao.Versao) < 0;
                if (servidorDefasado)
                {
                    StatusAtualizacao = "Aguardando atualização do servidor.";
                    MessageService.ShowWarning(
                        $"Atualização {versao.Versao} disponível, mas o servidor ainda está " +
                        $"na versão {versaoNoBanco ?? "desconhecida"}.\n\n" +
                        $"Aguardando o servidor ser atualizado primeiro. Contate o administrador.",
                        "Atualização disponível");
                    return;
                }
            }

            // Converts bytes to megabytes with one decimal place: 15,728,640 bytes gives 15.0 MB
            // and 5,500,000 bytes gives 5.2 MB.
            var tamanhoMb = Math.Round(versao.TamanhoBytes / 1024d / 1024d, 1);
            var msg = $"Nova versão disponível: {versao.Versao}\n" +
                      $"Tamanho: {tamanhoMb} MB\n\n" +
                      $"{(string.IsNullOrWhiteSpace(versao.Notas) ? "" : versao.Notas + "\n\n")}" +
                      $"Deseja baixar e instalar agora?\n\nO ERP será fechado durante a atualização e reaberto automaticamente.";

            // If the user declines, the flow stops with a postponed status and nothing is
            // downloaded.
            if (!MessageService.Confirm(msg, "Atualização disponível"))
            {
                StatusAtualizacao = "Atualização adiada.";
                return;
            }

            MostrarProgressoAtualizacao = true;
            ProgressoAtualizacao        = 0;
            StatusAtualizacao           = "Baixando atualização...";

            // Progress<int> is created here on the calling context, so each report updates the bar
            // and the text through that context.
            var progress = new Progress<int>(pct =>
            {
                ProgressoAtualizacao = pct;
                StatusAtualizacao    = $"Baixando atualização... {pct}%";
            });

            using var cts = new CancellationTokenSource();
            // The token passed to the download comes from a source that nothing in this method
            // cancels.
            var zipPath = await _atualizacaoService.BaixarAsync(versao, cnpj, progress, cts.Token);

            StatusAtualizacao = "Download concluído. Iniciando atualização...";
            // The updater starts before the shutdown. If it is missing, the FileNotFoundException
            // goes to the catch below and the app stays open.
            DispararUpdater(zipPath, versao.Versao);

            // The flag is set before Shutdown so it is already in place during the shutdown.
            App.AtualizacaoEmAndamento = true;
            Application.Current.Shutdown();
        }
        catch (Exception ex)
        {
            MessageService.ShowError($"Erro ao verificar/aplicar atualização:\n{ex.Message}", "Erro");
            StatusAtualizacao = "Falha. Tente novamente.";
            MostrarProgressoAtualizacao = false;
        }
        finally
        {
            // Runs on every path, including early returns and failures, so the command can run
            // again.
            VerificandoAtualizacao = false;
        }
    }

    /// <summary>
    /// Starts the updater executable from the app folder and passes it the zip, the app folder, the
    /// new version and this process id as named arguments.
    /// </summary>
    private static void DispararUpdater(string zipPath, string versaoNova)
    {
        var appDir   = AppContext.BaseDirectory;
        var updater  = System.IO.Path.Combine(appDir, "ERP.Virtual.Updater.exe");

        // A missing updater throws instead of returning, so the caller's error handling reports it
        // and the shutdown is skipped.
        if (!System.IO.File.Exists(updater))
            throw new System.IO.FileNotFoundException(
                "ERP.Virtual.Updater.exe não encontrado. Reinstale o ERP ou contate o suporte.", updater);

        // ArgumentList quotes each entry separately, so paths with spaces reach the updater as
        // single arguments.
        var psi = new System.Diagnostics.ProcessStartInfo
        {
            FileName         = updater,
            UseShellExecute  = true,
            WorkingDirectory = appDir,
        };
        psi.ArgumentList.Add("--zip");
        psi.ArgumentList.Add(zipPath);
        psi.ArgumentList.Add("--app");
        // Trailing separators are removed from the base directory, so "C:\ERP\" is passed as
        // "C:\ERP".
        psi.ArgumentList.Add(appDir.TrimEnd('\\', '/'));
        psi.ArgumentList.Add("--versao");
        psi.ArgumentList.Add(versaoNova);
        psi.ArgumentList.Add("--pid");
        psi.ArgumentList.Add(Environment.ProcessId.ToString());

        // The connection string is passed only outside station mode. A missing one is sent as an
        // empty string.
        if (!ConfiguracaoModo.EhEstacao())
        {
            var connStr = ConfiguracaoConexao.CarregarConnString() ?? "";
            psi.ArgumentList.Add("--connStr");
            psi.ArgumentList.Add(connStr);
        }

        System.Diagnostics.Process.Start(psi);
    }

    /// <summary>
    /// Goes back when history exists, otherwise opens the dashboard so the screen is never left
    /// without a target.
    /// </summary>
    private void ExecutarVoltar()
    {
        if (NavigationService.CanGoBack)
            NavigationService.GoBack();
        else
            NavigationService.NavigateTo<DashboardViewModel>();
    }

    /// <summary>
    /// Reads the locally configured folder. Null becomes an empty string so the bound field always
    /// holds text.
    /// </summary>
    private void CarregarPastaArquivosBase()
    {
        var pasta = ERP.Virtual.Helpers.ConfiguracaoConexao.CarregarPastaArquivosBase();
        PastaArquivosBase = pasta ?? string.Empty;
    }

    /// <summary>
    /// Cancelling the dialog leaves PastaArquivosBase as it was. Only a confirmed choice replaces
    /// it.
    /// </summary>
    private void ExecutarProcurarPasta()
    {
        var dlg = new Microsoft.Win32.OpenFolderDialog
        {
            Title       = "Selecione a pasta de arquivos compartilhados do ERP",
            Multiselect = false
        };
        if (dlg.ShowDialog() == true)
            PastaArquivosBase = dlg.FolderName;
    }

    /// <summary>
    /// Stores only the folder path for the company, applies it to this station's AppFolders root
    /// and updates the cached configuration. Unlike ExecutarSalvar, it refuses to run without a
    /// company id.
    /// </summary>
    private async Task ExecutarSalvarPastaAsync()
    {
        var usuario   = App.UsuarioLogado;
        var empresaId = usuario?.EmpresaId ?? App.EmpresaAtual?.Id ?? Guid.Empty;
        if (empresaId == Guid.Empty)
        {
            MessageService.ShowWarning("Empresa não identificada. Faça login novamente.", "Aviso");
            return;
        }

        try
        {
            // A blank field is stored as null, and the same null is passed to DefinirRaiz and the
            // cache.
            var pastaParaSalvar = string.IsNullOrWhiteSpace(PastaArquivosBase) ? null : PastaArquivosBase;
            // If this write throws, the local root and the cache stay unchanged, because the catch
            // skips the next steps.
            await _repo.SalvarPastaArquivosBase(empresaId, pastaParaSalvar);

            // Aplica imediatamente nesta estação
            ERP.Virtual.Helpers.AppFolders.DefinirRaiz(pastaParaSalvar);

            // Atualiza o cache em memória
            if (App.ConfiguracaoSistema != null)
                App.ConfiguracaoSistema.PastaArquivosBase = pastaParaSalvar;

            // The message states that other stations pick up the path only at their next login.
            // Only this process changes its root right away.
            MessageService.ShowSuccess(
                "Pasta de arquivos salva no banco.\nTodas as estações carregarão o novo caminho no próximo login.",
                "Sucesso");
        }
        catch (Exception ex)
        {
            MessageService.ShowError($"Erro ao salvar pasta no banco: {ex.Message}", "Erro");
        }
    }

    /// <summary>
    /// Sets a pending status, tests the typed folder and reports either a reachable-and-writable
    /// status or the error text, shortened to 80 characters.
    /// </summary>
    private void ExecutarTestarPasta()
    {
        StatusPastaArquivos    = "Testando acesso...";
        StatusPastaArquivosCor = "#D97706";

        try
        {
            // Aplica a pasta informada no campo só durante o teste; a raiz em uso volta em seguida
            // e muda apenas ao salvar.
            var raizEmUso = ERP.Virtual.Helpers.AppFolders.Raiz;
            ERP.Virtual.Helpers.AppFolders.DefinirRaiz(PastaArquivosBase);
            // A null result means the test passed, while any other value is an error description
            // to show.
            var erro = ERP.Virtual.Helpers.AppFolders.TestarAcessoRaiz();
            ERP.Virtual.Helpers.AppFolders.DefinirRaiz(raizEmUso);

            if (erro == null)
            {
                StatusPastaArquivos    = $"Acessível e gravável — {DateTime.Now:HH:mm:ss}";
                StatusPastaArquivosCor = "#059669";
            }
            else
            {
                // Cuts the error to at most 80 characters: a 200-character error shows its first
                // 80, while a 30-character one shows in full.
                StatusPastaArquivos    = $"Inacessível: {erro[..Math.Min(80, erro.Length)]}";
                StatusPastaArquivosCor = "#EF4444";
            }
        }
        catch (Exception ex)
        {
            // Exceptions thrown during the test are reported the same way, also cut to 80
            // characters.
            StatusPastaArquivos    = $"Erro: {ex.Message[..Math.Min(80, ex.Message.Length)]}";
            StatusPastaArquivosCor = "#EF4444";
        }
    }
}
