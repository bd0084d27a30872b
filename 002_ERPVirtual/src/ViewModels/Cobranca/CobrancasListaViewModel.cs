/*
 * View model for the billing list screen. It loads the charges of the head-office company within a
 * date window, narrows them by status and search text, and keeps totals for the visible rows.
 * CarregarAsync is the central path: it resolves the company id, asks the repository to filter
 * only the statuses the database can filter, applies the other filters in memory, refills the
 * observable collection and recomputes the totals from it. The constructor and the status filter
 * setter start a load without awaiting it, and cancelling, syncing and closing the configuration
 * window each end with a new load. _empresaId and the Carregando flag are shared by the load and
 * sync paths.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Input;
using ERP.Virtual.Helpers;
using ERP.Virtual.Models.Cobranca;
using ERP.Virtual.Repositories.Cadastros;
using ERP.Virtual.Repositories.Cobranca;
using ERP.Virtual.Services;
using ERP.Virtual.Services.Cobranca;
using ERP.Virtual.Views;
using ERP.Virtual.Views.Cobranca;

namespace ERP.Virtual.ViewModels.Cobranca;

/// <summary>
/// Tela de Cobranças. Lista com filtros, totalizadores, e ações
/// de envio de e-mail / cancelamento.
/// </summary>
public class CobrancasListaViewModel : BaseViewModel
{
    private readonly ICobrancaRepository _repo;
    private readonly ICobrancaService _service;
    private readonly ICobrancaEmailService _emailService;
    private readonly IEmpresaRepository _repoEmpresa;
    private readonly IMessageService _msg;

    /// <summary>
    /// Starts empty and is filled by CarregarAsync from the head-office company; SincronizarAsync
    /// passes whatever value it holds at that moment.
    /// </summary>
    private Guid _empresaId;
    /// <summary>
    /// The default window runs from one month ago to today. Changing the dates does not reload by
    /// itself; the next load reads them.
    /// </summary>
    private DateTime _dataInicio = DateTime.Today.AddMonths(-1);
    private DateTime _dataFim = DateTime.Today;
    private string _textoBusca = string.Empty;
    private string? _filtroStatusSelecionado;
    private bool _carregando;
    private Models.Cobranca.Cobranca? _cobrancaSelecionada;

    // Totalizadores
    private decimal _totalPendente;
    private decimal _totalRecebido;
    private decimal _totalVencido;
    private int _qtdPendentes;
    private int _qtdVencidas;

    public CobrancasListaViewModel(
        ICobrancaRepository repo,
        ICobrancaService service,
        ICobrancaEmailService emailService,
        IEmpresaRepository repoEmpresa,
        IMessageService msg)
    {
        _repo = repo;
        _service = service;
        _emailService = emailService;
        _repoEmpresa = repoEmpresa;
        _msg = msg;

        // "Todas" is the first entry of FiltrosStatus and maps to a null database status, so the
        // first load brings every status in the date range.
        _filtroStatusSelecionado = "Todas";

        Cobrancas = new ObservableCollection<Models.Cobranca.Cobranca>();
        FiltrosStatus = new ObservableCollection<string>
        {
            "Todas", "Em aberto", "Pagas", "Vencidas", "Canceladas"
        };

        // Carregar and Buscar run the same load; dates and search text are read only when it runs.
        CarregarCommand = new AsyncRelayCommand(_ => CarregarAsync());
        BuscarCommand = new AsyncRelayCommand(_ => CarregarAsync());
        EnviarEmailCommand = new AsyncRelayCommand(async p =>
            await EnviarEmailAsync(p as Models.Cobranca.Cobranca));
        CancelarCobrancaCommand = new AsyncRelayCommand(async p =>
            await CancelarCobrancaAsync(p as Models.Cobranca.Cobranca));
        SincronizarCommand = new AsyncRelayCommand(_ => SincronizarAsync());
        AbrirDetalheCommand = new RelayCommand(p => AbrirDetalhe(p as Models.Cobranca.Cobranca));
        AbrirConfiguracaoCommand = new RelayCommand(_ => AbrirConfiguracao());
        VoltarCommand = new RelayCommand(_ => ExecutarVoltar());

        // The constructor starts the load without awaiting it. Errors raised inside the try are
        // shown by CarregarAsync itself.
        _ = CarregarAsync();
    }

    // ══════════════════════════════ Propriedades ══════════════════════════════

    public ObservableCollection<Models.Cobranca.Cobranca> Cobrancas { get; }
    public ObservableCollection<string> FiltrosStatus { get; }

    public ICommand CarregarCommand { get; }
    public ICommand BuscarCommand { get; }
    public ICommand EnviarEmailCommand { get; }
    public ICommand CancelarCobrancaCommand { get; }
    public ICommand SincronizarCommand { get; }
    public ICommand AbrirDetalheCommand { get; }
    public ICommand AbrirConfiguracaoCommand { get; }
    public ICommand VoltarCommand { get; }

    public string? FiltroStatusSelecionado
    {
        get => _filtroStatusSelecionado;
        set
        {
            // Reloads only when SetProperty reports a real change, so reselecting the same option
            // does nothing.
            if (SetProperty(ref _filtroStatusSelecionado, value))
                _ = CarregarAsync();
        }
    }

    public DateTime DataInicio
    {
        get => _dataInicio;
        set => SetProperty(ref _dataInicio, value);
    }

    public DateTime DataFim
    {
        get => _dataFim;
        set => SetProperty(ref _dataFim, value);
    }

    public string TextoBusca
    {
        get => _textoBusca;
        set => SetProperty(ref _textoBusca, value);
    }

    public bool Carregando
    {
        get => _carregando;
        set => SetProperty(ref _carregando, value);
    }

    public Models.Cobranca.Cobranca? CobrancaSelecionada
    {
        get => _cobrancaSelecionada;
        set => SetProperty(ref _cobrancaSelecionada, value);
    }

    // Totalizadores
    public decimal TotalPendente { get => _totalPendente; set => SetProperty(ref _totalPendente, value); }
    public decimal TotalRecebido { get => _totalRecebido; set => SetProperty(ref _totalRecebido, value); }
    public decimal TotalVencido { get => _totalVencido; set => SetProperty(ref _totalVencido, value); }
    public int QtdPendentes { get => _qtdPendentes; set => SetProperty(ref _qtdPendentes, value); }
    public int QtdVencidas { get => _qtdVencidas; set => SetProperty(ref _qtdVencidas, value); }

    // ══════════════════════════════ Commands ══════════════════════════════

    private async Task CarregarAsync()
    {
        try
        {
            Carregando = true;

            // The company is looked up only while the id is still empty. If none exists, a warning
            // is shown and the method returns with the list untouched, and the finally still
            // clears Carregando.
            if (_empresaId == Guid.Empty)
            {
                var matriz = await _repoEmpresa.BuscarMatriz();
                if (matriz is null)
                {
                    _msg.ShowWarning("Nenhuma empresa cadastrada.", "Aviso");
                    return;
                }
                _empresaId = matriz.Id;
            }

            // Mapeia filtro de UI para status do banco
            string? statusFiltro = FiltroStatusSelecionado switch
            {
                "Vencidas" => "vencida",
                "Canceladas" => "cancelada",
                _ => null
            };

            // Only "Vencidas" and "Canceladas" reach the database as a status; other options query
            // with null and are narrowed below. AddDays(1) moves the upper bound to the start of
            // the next day so the last selected day is covered when DataFim is a midnight date,
            // e.g. day 10 is sent as day 11.
            var lista = await _repo.Listar(
                _empresaId, statusFiltro,
                de: DataInicio,
                ate: DataFim.AddDays(1));

            // "Em aberto" = PENDENTE OU VENCIDA — frontend trata separado no filtro local
            if (FiltroStatusSelecionado == "Em aberto")
                lista = lista.Where(c => c.EmAberto).ToList();
            // "Pagas" = recebido OU confirmado, também no filtro local
            else if (FiltroStatusSelecionado == "Pagas")
                lista = lista.Where(c => c.FoiPaga).ToList();

            // Filtro de busca local (cliente nome, CPF, nº pedido)
            if (!string.IsNullOrWhiteSpace(TextoBusca))
            {
                // Only the name is lowercased for comparison. CPF/CNPJ and order number are
                // matched as plain substrings, so typing "123" matches order 1234.
                var t = TextoBusca.Trim().ToLowerInvariant();
                lista = lista.Where(c =>
                    c.ClienteNome.ToLowerInvariant().Contains(t)
                    || (c.ClienteCpfCnpj?.Contains(t) ?? false)
                    || (c.PedidoNumero?.ToString().Contains(t) ?? false)).ToList();
            }

            // Clears and refills the existing instance instead of replacing it, because the
            // property is get-only and bindings hold this collection.
            Cobrancas.Clear();
            foreach (var c in lista)
                Cobrancas.Add(c);

            // Totals come from the filtered collection, so they follow the current status filter
            // and search, not the whole period.
            AtualizarTotalizadores();
        }
        catch (Exception ex)
        {
            _msg.ShowError($"Falha ao carregar cobranças: {ex.Message}", "Erro");
        }
        finally
        {
            Carregando = false;
        }
    }

    private async Task EnviarEmailAsync(Models.Cobranca.Cobranca? cobranca)
    {
        if (cobranca is null) return;
        // Sending needs a client address. The service reports success as a boolean, which selects
        // the success or SMTP error message.
        if (string.IsNullOrWhiteSpace(cobranca.ClienteEmail))
        {
            _msg.ShowWarning("Esta cobrança não tem e-mail do cliente.", "Aviso");
            return;
        }

        var ok = await _emailService.EnviarCobrancaAsync(cobranca);
        if (ok)
            _msg.ShowSuccess($"E-mail enviado para {cobranca.ClienteEmail}.", "Sucesso");
        else
            _msg.ShowError("Falha ao enviar e-mail. Verifique a configuração SMTP.", "Erro");
    }

    private async Task CancelarCobrancaAsync(Models.Cobranca.Cobranca? cobranca)
    {
        if (cobranca is null) return;
        // Paid charges are refused before the operator is asked to confirm.
        if (cobranca.FoiPaga)
        {
            _msg.ShowWarning("Não é possível cancelar uma cobrança já paga.", "Aviso");
            return;
        }

        var confirmar = _msg.Confirm(
            $"Cancelar a cobrança de {cobranca.ClienteNome} " +
            $"(R$ {cobranca.ValorTotal:N2})?",
            "Confirmar");

        if (!confirmar) return;

        // The reason text is fixed. On success the list is reloaded so status and totals refresh;
        // on failure the list is left as it was.
        var ok = await _service.CancelarAsync(cobranca.Id, "Cancelada pelo operador");
        if (ok)
        {
            _msg.ShowSuccess("Cobrança cancelada.", "Sucesso");
            await CarregarAsync();
        }
        else
        {
            _msg.ShowError("Não foi possível cancelar a cobrança.", "Erro");
        }
    }

    private async Task SincronizarAsync()
    {
        try
        {
            Carregando = true;
            // The service returns how many charges changed; above zero the count is shown, e.g. 3
            // gives "3 cobrança(s) atualizada(s)", otherwise a no-change message is shown.
            var matchados = await _service.SincronizarStatusPendentesAsync(_empresaId);

            _msg.ShowSuccess(
                matchados > 0
                    ? $"{matchados} cobrança(s) atualizada(s)."
                    : "Nenhuma alteração encontrada.",
                "Sucesso");

            // CarregarAsync clears Carregando in its own finally, so the outer finally matters
            // mainly when the sync call throws.
            await CarregarAsync();
        }
        finally
        {
            Carregando = false;
        }
    }

    private void AbrirDetalhe(Models.Cobranca.Cobranca? cobranca)
    {
        if (cobranca is null) return;

        // The view comes from the App service container and is hosted in a modal window owned by
        // the main window, or by no window if none is found. The id is passed on Loaded, so the
        // view loads its data after the window is shown.
        var view = App.GetService<DetalheCobrancaView>();
        var window = new Window
        {
            Title = $"Cobrança — {cobranca.ClienteNome}",
            Content = view,
            Width = 470,
            Height = 680,
            WindowStartupLocation = WindowStartupLocation.CenterScreen,
            ResizeMode = ResizeMode.CanResize,
            Owner = System.Windows.Application.Current.Windows
                .OfType<MainView>().FirstOrDefault()
        };

        window.Loaded += (_, _) => view.Carregar(cobranca.Id);
        window.ShowDialog();
    }

    private void AbrirConfiguracao()
    {
        try
        {
            var view = App.GetService<ConfiguracaoCobrancaView>();
            var window = new Window
            {
                Title = "Configuração de Cobrança",
                Content = view,
                Width = 720,
                Height = 760,
                WindowStartupLocation = WindowStartupLocation.CenterScreen,
                ResizeMode = ResizeMode.CanResize,
                Owner = System.Windows.Application.Current.Windows
                    .OfType<MainView>().FirstOrDefault()
            };

            window.Loaded += (_, _) => view.Carregar();
            // ShowDialog blocks until the window closes, so the reload that follows sees any
            // settings saved there.
            window.ShowDialog();

            // Recarrega a lista após fechar a configuração
            _ = CarregarAsync();
        }
        catch (Exception ex)
        {
            _msg.ShowError($"Erro ao abrir configuração: {ex.Message}", "Erro");
        }
    }

    private void ExecutarVoltar()
    {
        // Goes back when there is navigation history, otherwise falls back to the dashboard.
        if (NavigationService.CanGoBack)
            NavigationService.GoBack();
        else
            NavigationService.NavigateTo<DashboardViewModel>();
    }

    private void AtualizarTotalizadores()
    {
        // Pending excludes overdue charges, so a charge that is open and overdue counts only in
        // TotalVencido. The overdue totals use the Vencida flag alone.
        TotalPendente = Cobrancas.Where(c => c.EmAberto && !c.Vencida).Sum(c => c.ValorTotal);
        TotalVencido = Cobrancas.Where(c => c.Vencida).Sum(c => c.ValorTotal);
        // Received uses ValorPago when set and falls back to ValorTotal, e.g. a paid charge of 100
        // with null ValorPago adds 100.
        TotalRecebido = Cobrancas.Where(c => c.FoiPaga).Sum(c => c.ValorPago ?? c.ValorTotal);
        QtdPendentes = Cobrancas.Count(c => c.EmAberto && !c.Vencida);
        QtdVencidas = Cobrancas.Count(c => c.Vencida);
    }
}
