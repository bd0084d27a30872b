/*
 * Shows the system log for the logged-in user's company, filtered by a date range, a level and a
 * search text. The filter properties are bound to the view. PesquisarCommand reads them and
 * replaces Logs with the repository result, and LimparFiltroCommand only resets the filters. The
 * constructor starts one load right away with the default range, from the first day of the current
 * month to the end of today.
 */
using System.Collections.ObjectModel;
using System.Windows.Input;
using ERP.Virtual.Helpers;
using ERP.Virtual.Repositories.Administracao;

namespace ERP.Virtual.ViewModels.Administracao;

public class LogSistemaViewModel : BaseViewModel
{
    private readonly ILogSistemaRepository _repo;

    private DateTime _dataInicio;
    public DateTime DataInicio { get => _dataInicio; set => SetProperty(ref _dataInicio, value); }

    private DateTime _dataFim;
    public DateTime DataFim { get => _dataFim; set => SetProperty(ref _dataFim, value); }

    private string? _nivelFiltro;
    public string? NivelFiltro { get => _nivelFiltro; set => SetProperty(ref _nivelFiltro, value); }

    private string? _textoBusca;
    public string? TextoBusca { get => _textoBusca; set => SetProperty(ref _textoBusca, value); }

    private ObservableCollection<Models.Auditoria.LogSistema> _logs;
    public ObservableCollection<Models.Auditoria.LogSistema> Logs
    {
        get => _logs;
        set => SetProperty(ref _logs, value);
    }

    public string[] NiveisDisponiveis => new[] { "(todos)", "INFO", "WARN", "ERRO" };

    public ICommand VoltarCommand { get; }
    public ICommand PesquisarCommand { get; }
    public ICommand LimparFiltroCommand { get; }

    public LogSistemaViewModel(ILogSistemaRepository repo)
    {
        _repo = repo;

        DataInicio = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
        // Going to tomorrow's midnight and subtracting one tick gives the last instant of today,
        // so records from anywhere in today are included.
        DataFim = DateTime.Today.AddDays(1).AddTicks(-1);
        Logs = new ObservableCollection<Models.Auditoria.LogSistema>();

        VoltarCommand = new RelayCommand(_ =>
        {
            // Goes to the dashboard when there is no history to return to.
            if (NavigationService.CanGoBack) NavigationService.GoBack();
            else NavigationService.NavigateTo<DashboardViewModel>();
        });

        PesquisarCommand = new AsyncRelayCommand(async _ => await CarregarAsync());

        LimparFiltroCommand = new RelayCommand(_ =>
        {
            DataInicio = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
            DataFim    = DateTime.Today.AddDays(1).AddTicks(-1);
            NivelFiltro = null;
            TextoBusca  = null;
        });

        // Fire-and-forget initial load. Errors are left to ExecuteAsync.
        _ = CarregarAsync();
    }

    private async Task CarregarAsync()
    {
        await ExecuteAsync(async () =>
        {
            // With no logged-in user the company id passed is null.
            var empresaId = App.UsuarioLogado?.EmpresaId;
            var nivel     = NivelFiltro == "(todos)" ? null : NivelFiltro;
            var inicio    = DataInicio;
            // Normalises the end to the last tick of DataFim's day whatever its time part. For
            // example, a picker value of the 15th at 00:00 becomes the 15th at 23:59:59.9999999.
            var fim       = DataFim.Date.AddDays(1).AddTicks(-1);

            var lista = await _repo.Listar(empresaId, inicio, fim, nivel, TextoBusca);

            // The collection is replaced, not filled, and the swap goes through RunOnUI so the
            // bound list changes on the UI thread.
            RunOnUI(() => Logs = new ObservableCollection<Models.Auditoria.LogSistema>(lista));
        }).ConfigureAwait(false);
    }
}
