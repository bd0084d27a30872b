/*
 * Builds a trial balance for the current company over a chosen date range and lets the user export
 * it. GerarAsync asks the accounting service for every account's balance and sums debits and
 * credits over the analytic accounts only. It then shows every account and sets TemDados, which
 * enables or disables both export commands. ExportarAsync turns the shown rows and totals into a
 * generic report through MontarResultadoRelatorio, writes it as PDF or Excel on a worker thread
 * and opens the file.
 */
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Input;
using System.Diagnostics;
using System.Globalization;
using ERP.Virtual.Helpers;
using ERP.Virtual.Models.Contabil;
using ERP.Virtual.Models.Relatorios;
using ERP.Virtual.Services.Contabil;
using ERP.Virtual.Services.Relatorios.Exportadores;

namespace ERP.Virtual.ViewModels.Contabil;

public class BalanceteViewModel : BaseViewModel
{
    private readonly IContabilService _contabilService;

    /// <summary>
    /// Fixed Brazilian culture for the "C2" totals, so currency text has the same format whatever
    /// the machine's culture is.
    /// </summary>
    private static readonly CultureInfo PtBr = new("pt-BR");

    /// <summary>
    /// The default period runs from January 1 of the current year to today.
    /// </summary>
    private DateTime _dataInicio = new DateTime(DateTime.Today.Year, 1, 1);
    private DateTime _dataFim    = DateTime.Today;
    private ObservableCollection<SaldoConta> _saldos = [];
    private decimal _totalGeralDebito;
    private decimal _totalGeralCredito;
    private bool    _balanceado;
    private decimal _diferenca;
    private bool _temDados;
    private bool _carregando;

    /// <summary>
    /// Uses the logged user's company and falls back to EmpresaAtualId when there is no logged
    /// user. GerarAsync treats Guid.Empty here as "no company".
    /// </summary>
    private Guid EmpresaId => App.UsuarioLogado?.EmpresaId ?? EmpresaAtualId;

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

    public ObservableCollection<SaldoConta> Saldos
    {
        get => _saldos;
        set => SetProperty(ref _saldos, value);
    }

    public decimal TotalGeralDebito
    {
        get => _totalGeralDebito;
        set => SetProperty(ref _totalGeralDebito, value);
    }

    public decimal TotalGeralCredito
    {
        get => _totalGeralCredito;
        set => SetProperty(ref _totalGeralCredito, value);
    }

    public bool Balanceado
    {
        get => _balanceado;
        set => SetProperty(ref _balanceado, value);
    }

    public decimal Diferenca
    {
        get => _diferenca;
        set => SetProperty(ref _diferenca, value);
    }

    public bool TemDados
    {
        get => _temDados;
        // Both export commands use TemDados as their CanExecute, so the view is told to re-query
        // only when the value actually changes. The casts require both commands to be
        // RelayCommand.
        set { if(SetProperty(ref _temDados, value)){ ((RelayCommand)ExportarPdfCommand).RaiseCanExecuteChanged(); ((RelayCommand)ExportarExcelCommand).RaiseCanExecuteChanged();}}
    }

    public bool Carregando
    {
        get => _carregando;
        set => SetProperty(ref _carregando, value);
    }

    public ICommand GerarCommand { get; }
    public ICommand ExportarPdfCommand { get; }
    public ICommand ExportarExcelCommand { get; }
    public ICommand VoltarCommand { get; }

    public BalanceteViewModel(IContabilService contabilService)
    {
        _contabilService = contabilService;
        GerarCommand = new RelayCommand(async _ => await GerarAsync());
        // Export runs only while TemDados is true. ExportarAsync repeats that check.
        ExportarPdfCommand   = new RelayCommand(async _ => await ExportarAsync(true),  _ => TemDados);
        ExportarExcelCommand = new RelayCommand(async _ => await ExportarAsync(false), _ => TemDados);
        // Goes back when there is navigation history, otherwise opens the dashboard.
        VoltarCommand  = new RelayCommand(_ =>
        {
            if (NavigationService.CanGoBack)
                NavigationService.GoBack();
            else
                NavigationService.NavigateTo<DashboardViewModel>();
        });
    }

    /// <summary>
    /// Clears the earlier result before loading, so exports stay disabled and stale rows are not
    /// shown while the service runs.
    /// </summary>
    private async Task GerarAsync()
    {
        Carregando = true;
        TemDados = false;
        Saldos = [];

        try
        {
            var empresaId = EmpresaId;
            // Returning here still runs the finally block, so Carregando is reset.
            if (empresaId == Guid.Empty)
            {
                MessageService.ShowWarning("Empresa não identificada.", "Aviso");
                return;
            }

            // ConfigureAwait(true) resumes on the UI thread, which the bound property assignments
            // below need.
            var todosSaldos = await _contabilService.CalcularSaldosAsync(empresaId, DataInicio, DataFim)
                                                    .ConfigureAwait(true);

            // Total geral calculado apenas sobre contas analíticas
            var analíticas = todosSaldos.Where(s => s.Analitica).ToList();
            TotalGeralDebito  = analíticas.Sum(s => s.TotalDebito);
            TotalGeralCredito = analíticas.Sum(s => s.TotalCredito);
            // Example: debit 1500 and credit 1200 give Diferenca 300 and Balanceado false.
            // Balanceado uses exact decimal equality, so any nonzero gap counts.
            Diferenca  = Math.Abs(TotalGeralDebito - TotalGeralCredito);
            Balanceado = TotalGeralDebito == TotalGeralCredito;

            // Exibe TODAS as contas
            Saldos   = new ObservableCollection<SaldoConta>(todosSaldos);
            // Any returned account, even one with zero values, counts as data and enables export.
            TemDados = todosSaldos.Count > 0;

            if (todosSaldos.Count == 0)
                MessageService.ShowInfo("Nenhuma conta encontrada para o período selecionado.", "Informação");
        }
        catch (Exception ex)
        {
            // On failure Saldos stays empty and TemDados stays false, so export stays disabled.
            MessageService.ShowError("Erro ao gerar Balancete: " + ex.Message, "Erro");
        }
        finally
        {
            Carregando = false;
        }
    }

    /// <summary>
    /// The report is built before Task.Run, on the calling thread, because it reads the bound
    /// Saldos collection. Only the file writing moves to the thread pool.
    /// </summary>
    private async Task ExportarAsync(bool pdf)
    {
        if (!TemDados) return;
        try
        {
            var resultado = MontarResultadoRelatorio();
            var filePath  = await Task.Run(() => pdf
                ? RelatorioPdfExporter.Exportar(resultado)
                : RelatorioExcelExporter.Exportar(resultado)).ConfigureAwait(false);
            // UseShellExecute opens the file in the application associated with its extension.
            Process.Start(new ProcessStartInfo(filePath) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            MessageService.ShowError("Erro ao exportar: " + ex.Message, "Erro");
        }
    }

    private ResultadoRelatorio MontarResultadoRelatorio()
    {
        var resultado = new ResultadoRelatorio
        {
            Titulo    = "Balancete de Verificação",
            Subtitulo = $"Período: {DataInicio:dd/MM/yyyy} a {DataFim:dd/MM/yyyy}",
            GeradoEm  = DateTime.Now,
        };

        // Each column key must match a key in the row dictionaries built below, or that column has
        // no value.
        resultado.Colunas.Add(new ColunaRelatorio("codigo",    "Código",        TipoColuna.Texto, 90));
        resultado.Colunas.Add(new ColunaRelatorio("descricao", "Descrição",     TipoColuna.Texto, 0));
        resultado.Colunas.Add(new ColunaRelatorio("tipo",      "Tipo",          TipoColuna.Texto, 80));
        resultado.Colunas.Add(new ColunaRelatorio("debito",    "Débito (R$)",   TipoColuna.Moeda, 110));
        resultado.Colunas.Add(new ColunaRelatorio("credito",   "Crédito (R$)",  TipoColuna.Moeda, 110));
        resultado.Colunas.Add(new ColunaRelatorio("saldo",     "Saldo (R$)",    TipoColuna.Moeda, 110));

        // Exports every shown account, including the non-analytic ones, while the totals below
        // cover analytic accounts only.
        foreach (var s in Saldos)
        {
            resultado.Linhas.Add(new Dictionary<string, object?>
            {
                ["codigo"]    = s.Codigo,
                ["descricao"] = s.Descricao,
                ["tipo"]      = s.Tipo,
                ["debito"]    = s.TotalDebito,
                ["credito"]   = s.TotalCredito,
                ["saldo"]     = s.SaldoFinal,
            });
        }

        resultado.Totalizadores.Add(new TotalizadorRelatorio("Total Geral Débito",  TotalGeralDebito.ToString("C2", PtBr)));
        resultado.Totalizadores.Add(new TotalizadorRelatorio("Total Geral Crédito", TotalGeralCredito.ToString("C2", PtBr)));
        // The third total shows "Sim" when balanced, or the absolute difference otherwise. A
        // difference of 300 becomes 300 in pt-BR currency format.
        resultado.Totalizadores.Add(new TotalizadorRelatorio(Balanceado ? "✓ Balanceado" : "✗ Diferença", Balanceado ? "Sim" : Diferenca.ToString("C2", PtBr)));

        return resultado;
    }
}
