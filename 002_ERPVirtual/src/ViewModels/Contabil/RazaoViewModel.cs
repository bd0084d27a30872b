/*
 * Shows the ledger of one analytic account over a date range and exports it. The constructor loads
 * the analytic accounts for the company. GerarAsync asks the accounting service for the account's
 * movements, sums debits and credits, and takes the final balance from the last row's running
 * balance. TemDados, set only when rows exist, re-evaluates the two export commands. ExportarAsync
 * turns the current Movimentos and totals into a report, writes a PDF or Excel file off the UI
 * thread, and opens the resulting path through the shell.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using ERP.Virtual.Helpers;
using ERP.Virtual.Models.Contabil;
using ERP.Virtual.Models.Relatorios;
using ERP.Virtual.Repositories.Contabil;
using ERP.Virtual.Services.Contabil;
using ERP.Virtual.Services.Relatorios.Exportadores;
using System.Windows.Input;

namespace ERP.Virtual.ViewModels.Contabil;

/// <summary>
/// ViewModel do Razão Contábil — consulta os movimentos de uma conta num período.
/// </summary>
public class RazaoViewModel : BaseViewModel
{
    private readonly IContabilService _contabilService;
    private readonly IPlanoContaRepository _planoContaRepo;

    private ObservableCollection<PlanoConta> _contasAnaliticas = new();
    private PlanoConta? _contaSelecionada;
    /// <summary>
    /// Default period runs from January 1 of the current year to today.
    /// </summary>
    private DateTime _dataInicio = new(DateTime.Today.Year, 1, 1);
    private DateTime _dataFim = DateTime.Today;
    private ObservableCollection<MovimentoRazao> _movimentos = new();
    private decimal _totalDebito;
    private decimal _totalCredito;
    private decimal _saldoFinal;
    private string _codigoDescricaoConta = "";
    private bool _temDados;
    private bool _carregando;

    /// <summary>
    /// Prefers the logged user's company, else EmpresaAtualId; Guid.Empty stops both loading and
    /// generating.
    /// </summary>
    private Guid EmpresaId => App.UsuarioLogado?.EmpresaId ?? EmpresaAtualId;

    public ObservableCollection<PlanoConta> ContasAnaliticas
    {
        get => _contasAnaliticas;
        set => SetProperty(ref _contasAnaliticas, value);
    }

    public PlanoConta? ContaSelecionada
    {
        get => _contaSelecionada;
        set
        {
            // The cast requires GerarCommand to stay a RelayCommand; it re-queries the "account
            // selected" condition.
            if (SetProperty(ref _contaSelecionada, value))
                ((RelayCommand)GerarCommand).RaiseCanExecuteChanged();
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

    public ObservableCollection<MovimentoRazao> Movimentos
    {
        get => _movimentos;
        set => SetProperty(ref _movimentos, value);
    }

    public decimal TotalDebito
    {
        get => _totalDebito;
        set => SetProperty(ref _totalDebito, value);
    }

    public decimal TotalCredito
    {
        get => _totalCredito;
        set => SetProperty(ref _totalCredito, value);
    }

    public decimal SaldoFinal
    {
        get => _saldoFinal;
        set => SetProperty(ref _saldoFinal, value);
    }

    public string CodigoDescricaoConta
    {
        get => _codigoDescricaoConta;
        set => SetProperty(ref _codigoDescricaoConta, value);
    }

    public bool TemDados
    {
        get => _temDados;
        set
        {
            // Both export commands are re-queried so they enable only while there is data to
            // export.
            if (SetProperty(ref _temDados, value))
            {
                ((RelayCommand)ExportarPdfCommand).RaiseCanExecuteChanged();
                ((RelayCommand)ExportarExcelCommand).RaiseCanExecuteChanged();
            }
        }
    }

    public bool Carregando
    {
        get => _carregando;
        set => SetProperty(ref _carregando, value);
    }

    public ICommand GerarCommand { get; }
    public ICommand ExportarPdfCommand { get; }
    public ICommand ExportarExcelCommand { get; }
    public ICommand LimparCommand { get; }
    public ICommand VoltarCommand { get; }

    public RazaoViewModel(IContabilService contabilService,
        IPlanoContaRepository planoContaRepo)
    {
        _contabilService = contabilService;
        _planoContaRepo = planoContaRepo;

        // The async lambda's exceptions are caught inside GerarAsync, which reports them itself.
        GerarCommand = new RelayCommand(async _ => await GerarAsync(),
            _ => ContaSelecionada != null);

        ExportarPdfCommand = new RelayCommand(async _ => await ExportarAsync(pdf: true),
            _ => TemDados);
        ExportarExcelCommand = new RelayCommand(async _ => await ExportarAsync(pdf: false),
            _ => TemDados);

        LimparCommand = new RelayCommand(_ => Limpar());

        VoltarCommand = new RelayCommand(_ =>
        {
            if (NavigationService.CanGoBack)
                NavigationService.GoBack();
            else
                NavigationService.NavigateTo<DashboardViewModel>();
        });

        _ = CarregarContasAsync();
    }

    // ------------------------------------------------------------------
    //  Carregamento inicial
    // ------------------------------------------------------------------

    private async Task CarregarContasAsync()
    {
        try
        {
            var empresaId = EmpresaId;
            // No company means the account list simply stays empty, with no message.
            if (empresaId == Guid.Empty) return;

            // ConfigureAwait(true) resumes on the captured context, where ContasAnaliticas is then
            // replaced.
            var lista = await _planoContaRepo.ListarAnaliticas(empresaId).ConfigureAwait(true);

            ContasAnaliticas = new ObservableCollection<PlanoConta>(lista);
        }
        catch (Exception ex)
        {
            MessageService.ShowError($"Erro ao carregar contas: {ex.Message}", "Erro");
        }
    }

    // ------------------------------------------------------------------
    //  Gerar Razão
    // ------------------------------------------------------------------

    private async Task GerarAsync()
    {
        if (ContaSelecionada is null) return;
        Carregando = true;
        // Clearing results first keeps stale rows from being exported while loading or after a
        // failure.
        TemDados = false;
        Movimentos = new ObservableCollection<MovimentoRazao>();

        try
        {
            var empresaId = EmpresaId;
            if (empresaId == Guid.Empty)
            {
                MessageService.ShowWarning("Empresa não identificada.", "Aviso");
                // Returning inside try still runs finally, so Carregando is cleared.
                return;
            }

            var lista = await _contabilService.ListarMovimentosContaAsync(
                empresaId, ContaSelecionada.Id, DataInicio, DataFim).ConfigureAwait(true);

            decimal totalD = 0m, totalC = 0m;
            // E.g. rows with debit 100 and credit 40 give TotalDebito 100 and TotalCredito 40.
            foreach (var m in lista) { totalD += m.Debito; totalC += m.Credito; }

            Movimentos = new ObservableCollection<MovimentoRazao>(lista);
            TotalDebito = totalD;
            TotalCredito = totalC;
            // The final balance is the last row's SaldoAcumulado in the order the service returns,
            // e.g. running balances 100 then 60 give 60; an empty list gives 0.
            SaldoFinal = lista.Count > 0 ? lista[^1].SaldoAcumulado : 0m;
            CodigoDescricaoConta = ContaSelecionada.CodigoDescricao;
            // Only a non-empty result enables the export commands.
            TemDados = lista.Count > 0;

            if (lista.Count == 0)
                MessageService.ShowInfo("Nenhum movimento encontrado para a conta e período selecionados.", "Informação");
        }
        catch (Exception ex)
        {
            MessageService.ShowError($"Erro ao gerar Razão: {ex.Message}", "Erro");
        }
        finally
        {
            Carregando = false;
        }
    }

    // ------------------------------------------------------------------
    //  Exportar PDF / Excel
    // ------------------------------------------------------------------

    private async Task ExportarAsync(bool pdf)
    {
        if (!TemDados) return;
        try
        {
            var itens = MontarResultadoRelatorio();
            // The exporter runs on the thread pool and returns a file path, which UseShellExecute
            // opens with the system's default program for that file type.
            var caminho = await Task.Run(() => pdf
                ? RelatorioPdfExporter.Exportar(itens)
                : RelatorioExcelExporter.Exportar(itens)).ConfigureAwait(false);
            Process.Start(new ProcessStartInfo(caminho) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            MessageService.ShowError($"Erro ao exportar: {ex.Message}", "Erro");
        }
    }

    private ResultadoRelatorio MontarResultadoRelatorio()
    {
        // The title uses CodigoDescricaoConta captured at generation, so a selection changed
        // afterwards does not alter the exported account name.
        var r = new ResultadoRelatorio
        {
            Titulo = $"Razão Analítico — {CodigoDescricaoConta}",
            Subtitulo = $"Período: {DataInicio:dd/MM/yyyy} a {DataFim:dd/MM/yyyy}",
            GeradoEm = DateTime.Now
        };

        // Column keys must match the dictionary keys written per row below; the text columns get
        // no explicit width.
        r.Colunas.Add(new ColunaRelatorio("data",      "Data",           TipoColuna.Data,    80));
        r.Colunas.Add(new ColunaRelatorio("numero",    "Nº Lanç.",       TipoColuna.Inteiro, 60));
        r.Colunas.Add(new ColunaRelatorio("historico", "Histórico",      TipoColuna.Texto));
        r.Colunas.Add(new ColunaRelatorio("contra",    "Contrapartida",  TipoColuna.Texto));
        r.Colunas.Add(new ColunaRelatorio("debito",    "Débito (R$)",    TipoColuna.Moeda,   100));
        r.Colunas.Add(new ColunaRelatorio("credito",   "Crédito (R$)",   TipoColuna.Moeda,   100));
        r.Colunas.Add(new ColunaRelatorio("saldo",     "Saldo (R$)",     TipoColuna.Moeda,   100));

        foreach (var m in Movimentos)
        {
            r.Linhas.Add(new Dictionary<string, object?>
            {
                ["data"]      = m.Data,
                ["numero"]    = (long)m.LancamentoNumero,
                ["historico"] = m.Historico,
                ["contra"]    = m.ContaContrapartida,
                ["debito"]    = m.Debito > 0 ? (object)m.Debito : null,
                ["credito"]   = m.Credito > 0 ? (object)m.Credito : null,
                ["saldo"]     = m.SaldoAcumulado
            });
        }

        // Totals are pre-formatted as pt-BR currency, e.g. 1234.5 becomes about "R$ 1.234,50".
        r.Totalizadores.Add(new TotalizadorRelatorio("Total Débito", TotalDebito.ToString("C2", PtBr)));
        r.Totalizadores.Add(new TotalizadorRelatorio("Total Crédito", TotalCredito.ToString("C2", PtBr)));
        r.Totalizadores.Add(new TotalizadorRelatorio("Saldo Final", SaldoFinal.ToString("C2", PtBr)));

        return r;
    }

    private void Limpar()
    {
        // Clearing the selection disables generation and TemDados disables export, while the
        // chosen dates are kept.
        ContaSelecionada = null;
        Movimentos = new ObservableCollection<MovimentoRazao>();
        TotalDebito = TotalCredito = SaldoFinal = 0;
        CodigoDescricaoConta = "";
        TemDados = false;
    }

    /// <summary>
    /// One shared pt-BR culture formats every total.
    /// </summary>
    private static readonly System.Globalization.CultureInfo PtBr =
        new("pt-BR");
}
