/*
 * Sends a month's fiscal documents and reports to a company's accountant by e-mail. Active
 * companies load at construction, and the logged user's company is preselected. Changing the
 * company, month or year clears the preview and reloads the send history and any "already sent"
 * warning. Changing a document type only clears the preview. A preview from the service must exist
 * before sending. Sending also requires a configured accountant e-mail and confirmation when the
 * period was already sent successfully. Afterwards the context reloads. A version counter ensures
 * that only the newest context load updates the screen.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Input;
using ERP.Virtual.Helpers;
using ERP.Virtual.Models.Cadastros;
using ERP.Virtual.Models.Configuracoes;
using ERP.Virtual.Models.Contador;
using ERP.Virtual.Repositories.Cadastros;
using ERP.Virtual.Services.Contador;

namespace ERP.Virtual.ViewModels.Contador;

/// <summary>
/// Tela de Envio de XML/Relatórios ao Contador: empresa destinatária, mês/ano,
/// checkboxes de documentos, pré-visualização e envio com log.
/// </summary>
public class ContadorEnvioViewModel : BaseViewModel
{
    private readonly IEmpresaRepository                _empresaRepo;
    private readonly IContadorEnvioService             _contadorEnvioService;
    /// <summary>
    /// Holds only active companies (see CarregarEmpresasAsync).
    /// </summary>
    private ObservableCollection<Empresa> _empresas = [];

    private Empresa? _empresaSelecionada;
    private int _mesSelecionado = DateTime.Today.Month;
    private int _anoSelecionado = DateTime.Today.Year;
    private bool _incluirNFe = true;
    private bool _incluirNFSe = true;
    private bool _incluirCupomFiscal;
    private ResultadoPreviewContador? _preview;
    private string? _avisoJaEnviado;
    private string? _pastaArtefatosUltimoEnvio;
    private string? _resultadoUltimoEnvioTexto;
    private bool _ultimoEnvioComFalha;
    private ObservableCollection<EmailEnvioLog> _historico = [];
    /// <summary>
    /// Incremented by each CarregarContextoAsync call. A load applies its results only if no newer
    /// load started meanwhile, so quick switching between companies cannot leave an older company's
    /// history on screen.
    /// </summary>
    private int _versaoContexto;

    public ObservableCollection<Empresa> Empresas
    {
        get => _empresas;
        set => SetProperty(ref _empresas, value);
    }

    public Empresa? EmpresaSelecionada
    {
        get => _empresaSelecionada;
        set
        {
            // A new company makes the previous preview invalid. The context reload is
            // fire-and-forget and handles its own errors.
            if (SetProperty(ref _empresaSelecionada, value))
            {
                OnPropertyChanged(nameof(ContadorEmailConfigurado));
                LimparPreview();
                _ = CarregarContextoAsync();
            }
        }
    }

    public bool ContadorEmailConfigurado =>
        !string.IsNullOrWhiteSpace(EmpresaSelecionada?.ContadorEmail);

    /// <summary>
    /// Months 1 to 12 with two-digit labels, e.g. 3 shows as "03".
    /// </summary>
    public List<KeyValuePair<int, string>> MesOptions { get; } =
        [.. Enumerable.Range(1, 12).Select(m => new KeyValuePair<int, string>(m, $"{m:D2}"))];

    /// <summary>
    /// Seven years: for a current year Y, from Y-5 through Y+1.
    /// </summary>
    public List<int> AnoOptions { get; } =
        [.. Enumerable.Range(DateTime.Today.Year - 5, 7)];

    public int MesSelecionado
    {
        get => _mesSelecionado;
        set
        {
            if (SetProperty(ref _mesSelecionado, value))
            {
                LimparPreview();
                _ = CarregarContextoAsync();
            }
        }
    }

    public int AnoSelecionado
    {
        get => _anoSelecionado;
        set
        {
            if (SetProperty(ref _anoSelecionado, value))
            {
                LimparPreview();
                _ = CarregarContextoAsync();
            }
        }
    }

    public bool IncluirNFe
    {
        get => _incluirNFe;
        // Document types do not affect history or the "already sent" warning, so changing them
        // only clears the preview.
        set { if (SetProperty(ref _incluirNFe, value)) LimparPreview(); }
    }

    public bool IncluirNFSe
    {
        get => _incluirNFSe;
        set { if (SetProperty(ref _incluirNFSe, value)) LimparPreview(); }
    }

    public bool IncluirCupomFiscal
    {
        get => _incluirCupomFiscal;
        set { if (SetProperty(ref _incluirCupomFiscal, value)) LimparPreview(); }
    }

    public ResultadoPreviewContador? Preview
    {
        get => _preview;
        // The derived properties depend only on Preview, so they are notified on every set, even
        // when the value did not change.
        set { SetProperty(ref _preview, value); OnPropertyChanged(nameof(TemPreview)); OnPropertyChanged(nameof(TamanhoZipTexto)); OnPropertyChanged(nameof(AlertaTamanhoZip)); }
    }

    public bool TemPreview => Preview != null;

    /// <summary>
    /// Converts bytes to megabytes with two decimals. 3145728 bytes / 1024 / 1024 = 3, shown as
    /// 3.00 with the current culture's separators.
    /// </summary>
    public string? TamanhoZipTexto => Preview != null
        ? $"{Preview.Xml.TamanhoBytes / 1024d / 1024d:N2} MB"
        : null;

    /// <summary>
    /// False when there is no preview.
    /// </summary>
    public bool AlertaTamanhoZip => Preview?.Xml.TamanhoAlerta == true;

    public string? AvisoJaEnviado
    {
        get => _avisoJaEnviado;
        set => SetProperty(ref _avisoJaEnviado, value);
    }

    public string? PastaArtefatosUltimoEnvio
    {
        get => _pastaArtefatosUltimoEnvio;
        set => SetProperty(ref _pastaArtefatosUltimoEnvio, value);
    }

    public string? ResultadoUltimoEnvioTexto
    {
        get => _resultadoUltimoEnvioTexto;
        set => SetProperty(ref _resultadoUltimoEnvioTexto, value);
    }

    public bool UltimoEnvioComFalha
    {
        get => _ultimoEnvioComFalha;
        set => SetProperty(ref _ultimoEnvioComFalha, value);
    }

    public ObservableCollection<EmailEnvioLog> Historico
    {
        get => _historico;
        set => SetProperty(ref _historico, value);
    }

    public ICommand PreVisualizarCommand { get; }
    public ICommand EnviarCommand { get; }
    public ICommand AbrirPastaArtefatosCommand { get; }
    public ICommand VoltarCommand { get; }

    public ContadorEnvioViewModel(
        IEmpresaRepository empresaRepo,
        IContadorEnvioService contadorEnvioService)
    {
        _empresaRepo          = empresaRepo;
        _contadorEnvioService = contadorEnvioService;

        PreVisualizarCommand = new AsyncRelayCommand(
            async _ => await PreVisualizarAsync(),
            _ => !IsLoading && EmpresaSelecionada != null);
        // Sending requires a preview. Both commands are blocked while IsLoading.
        EnviarCommand = new AsyncRelayCommand(
            async _ => await EnviarAsync(),
            _ => !IsLoading && TemPreview);
        // The folder is set only after a send attempt, and LimparPreview clears it.
        AbrirPastaArtefatosCommand = new RelayCommand(
            _ => { if (!string.IsNullOrWhiteSpace(PastaArtefatosUltimoEnvio)) AppFolders.AbrirNoExplorer(PastaArtefatosUltimoEnvio); },
            _ => !string.IsNullOrWhiteSpace(PastaArtefatosUltimoEnvio));
        VoltarCommand  = new RelayCommand(_ =>
        {
            if (NavigationService.CanGoBack)
                NavigationService.GoBack();
            else
                NavigationService.NavigateReplacing<DashboardViewModel>();
        });

        // Fire-and-forget: CarregarEmpresasAsync catches its own errors and shows them through
        // RunOnUI.
        _ = CarregarEmpresasAsync();
    }

    private async Task CarregarEmpresasAsync()
    {
        try
        {
            // ConfigureAwait(false) means the continuation may be off the UI thread, which is why
            // the bound assignments go through RunOnUI.
            var todas = await _empresaRepo.ListarTodos().ConfigureAwait(false);
            var empresaAtualId = App.UsuarioLogado?.EmpresaId ?? EmpresaAtualId;
            RunOnUI(() =>
            {
                Empresas           = new ObservableCollection<Empresa>(todas.Where(e => e.IsAtivo));
                // Falls back to the first active company, or null when there is none. Setting this
                // property triggers CarregarContextoAsync.
                EmpresaSelecionada = Empresas.FirstOrDefault(e => e.Id == empresaAtualId) ?? Empresas.FirstOrDefault();
            });
        }
        catch (Exception ex)
        {
            RunOnUI(() => MessageService.ShowError("Erro ao carregar empresas: " + ex.Message, "Erro"));
        }
    }

    /// <summary>
    /// Company, year and month are captured before any await, so the results match the selection
    /// that started this load.
    /// </summary>
    private async Task CarregarContextoAsync()
    {
        var empresa = EmpresaSelecionada;
        var ano = AnoSelecionado;
        var mes = MesSelecionado;
        var versao = Interlocked.Increment(ref _versaoContexto);
        // Even with no company, the clear goes through the version check, so it cannot wipe data
        // from a newer load.
        if (empresa == null)
        {
            RunOnUI(() =>
            {
                if (versao != Volatile.Read(ref _versaoContexto)) return;
                Historico = [];
                AvisoJaEnviado = null;
            });
            return;
        }

        try
        {
            var historico = await _contadorEnvioService.ObterHistoricoAsync(empresa.Id, 50).ConfigureAwait(false);
            // The warning covers only the selected year and month, while the history spans all of
            // the company's sends.
            var ultimoSucesso = await _contadorEnvioService.ObterUltimoEnvioComSucessoAsync(empresa.Id, ano, mes).ConfigureAwait(false);

            RunOnUI(() =>
            {
                if (versao != Volatile.Read(ref _versaoContexto)) return;
                Historico = new ObservableCollection<EmailEnvioLog>(historico);
                AvisoJaEnviado = ultimoSucesso is null
                    ? null
                    : $"Já enviado em {ultimoSucesso.DataHora:dd/MM/yyyy HH:mm} para {ultimoSucesso.Destinatarios}. " +
                      $"Reenviar é permitido (ex: nota retificada), mas confirme antes de prosseguir.";
            });
        }
        catch (Exception ex)
        {
            RunOnUI(() => MessageService.ShowError("Erro ao carregar histórico de envio: " + ex.Message, "Erro"));
        }
    }

    /// <summary>
    /// Clears the preview and the last send's outcome, since neither matches the selection anymore.
    /// </summary>
    private void LimparPreview()
    {
        Preview = null;
        ResultadoUltimoEnvioTexto = null;
        PastaArtefatosUltimoEnvio = null;
        UltimoEnvioComFalha = false;
    }

    /// <summary>
    /// The fixed order NFe, NFSe, CupomFiscal lets PreVisualizarAsync compare two lists with
    /// SequenceEqual.
    /// </summary>
    private List<TipoDocumentoContador> TiposSelecionados()
    {
        var lista = new List<TipoDocumentoContador>();
        if (IncluirNFe) lista.Add(TipoDocumentoContador.NFe);
        if (IncluirNFSe) lista.Add(TipoDocumentoContador.NFSe);
        if (IncluirCupomFiscal) lista.Add(TipoDocumentoContador.CupomFiscal);
        return lista;
    }

    private async Task PreVisualizarAsync()
    {
        var empresa = EmpresaSelecionada;
        if (empresa == null) { MessageService.ShowWarning("Selecione uma empresa.", "Aviso"); return; }

        var tipos = TiposSelecionados();
        if (tipos.Count == 0) { MessageService.ShowWarning("Selecione ao menos um tipo de documento.", "Aviso"); return; }

        // The period is captured so the result can be checked against the selection once the
        // service call ends.
        var ano = AnoSelecionado;
        var mes = MesSelecionado;
        var resultado = await ExecuteAsync(
            () => _contadorEnvioService.PreVisualizarAsync(empresa.Id, ano, mes, tipos),
            "Compilando XMLs e montando o relatório de vendas...");

        // A null result leaves the current Preview as it was.
        if (resultado != null)
        {
            RunOnUI(() =>
            {
                // Drops the result if the user changed the company, period or types while it was
                // being compiled, since any such change had already cleared Preview.
                if (EmpresaSelecionada == empresa && AnoSelecionado == ano && MesSelecionado == mes
                    && TiposSelecionados().SequenceEqual(tipos))
                    Preview = resultado;
            });
        }
    }

    /// <summary>
    /// Any change to the company, period or types clears Preview, so once Preview is non-null the
    /// current selection is the one that was previewed.
    /// </summary>
    private async Task EnviarAsync()
    {
        var empresa = EmpresaSelecionada;
        if (empresa == null || Preview == null) return;

        if (!ContadorEmailConfigurado)
        {
            MessageService.ShowWarning("Nenhum e-mail de contador cadastrado para esta empresa. Configure em Empresas → aba Contador.", "Aviso");
            return;
        }

        // AvisoJaEnviado comes from CarregarContextoAsync. A resend of an already sent period goes
        // ahead only after explicit confirmation.
        if (AvisoJaEnviado != null)
        {
            if (!MessageService.Confirm(AvisoJaEnviado + "\n\nDeseja reenviar mesmo assim?", "Envio já realizado neste período"))
                return;
        }

        var tipos = TiposSelecionados();
        var resultado = await ExecuteAsync(
            () => _contadorEnvioService.EnviarAsync(empresa.Id, AnoSelecionado, MesSelecionado, tipos, App.UsuarioLogado?.Nome ?? "Sistema"),
            "Gerando arquivos e enviando e-mail ao contador...");

        // A null result leaves the earlier outcome texts untouched.
        if (resultado == null) return;

        RunOnUI(() =>
        {
            PastaArtefatosUltimoEnvio = resultado.PastaArtefatos;
            // On failure the artifact folder is still exposed, so the generated files can be
            // opened through AbrirPastaArtefatosCommand.
            UltimoEnvioComFalha = !resultado.Sucesso;
            if (resultado.Sucesso)
            {
                ResultadoUltimoEnvioTexto = $"Enviado com sucesso em {DateTime.Now:dd/MM/yyyy HH:mm}.";
                MessageService.ShowSuccess("E-mail enviado ao contador com sucesso.", "Sucesso");
            }
            else
            {
                ResultadoUltimoEnvioTexto = $"Falha ao enviar: {resultado.MensagemErro} Os arquivos gerados foram preservados em: {resultado.PastaArtefatos}";
                MessageService.ShowError($"Falha ao enviar o e-mail ao contador: {resultado.MensagemErro}\n\n" +
                                         $"Os arquivos gerados (.zip e .pdf) foram salvos em:\n{resultado.PastaArtefatos}", "Erro");
            }
        });

        // Reloads history and the "already sent" warning so they include this attempt.
        await CarregarContextoAsync();
    }

    /// <summary>
    /// Empties the bound collections before running the base cleanup.
    /// </summary>
    public override void Liberar()
    {
        Empresas.Clear();
        Historico.Clear();
        base.Liberar();
    }
}
