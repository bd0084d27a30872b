/*
 * Builds a balance sheet for a date range from per-account balances and exports it to PDF or
 * Excel. GerarAsync fetches the balances, derives the period result from revenue and expense
 * accounts, and splits accounts into an asset column and a liability-plus-equity column. It
 * appends the result as an extra row on the right, then compares the two totals. Export reads the
 * stored collections and totals. It is gated by TemDados, which turns true only after a successful
 * generation has replaced the collections on the UI thread.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Windows.Input;

using ERP.Virtual.Helpers;
using ERP.Virtual.Models.Contabil;
using ERP.Virtual.Models.Relatorios;
using ERP.Virtual.Services.Contabil;
using ERP.Virtual.Services.Relatorios.Exportadores;

namespace ERP.Virtual.ViewModels.Contabil;

public class BalancoPatrimonialViewModel : BaseViewModel
{
    private readonly IContabilService _contabilService;

    /// <summary>
    /// The default period runs from January 1 of the current year to today.
    /// </summary>
    private DateTime _dataInicio = new DateTime(DateTime.Today.Year, 1, 1);
    private DateTime _dataFim = DateTime.Today;
    private bool _carregando;
    private bool _temDados;

    private ObservableCollection<LinhaBalanco> _ladoAtivo = new();
    private ObservableCollection<LinhaBalanco> _ladoPassivo = new();

    private decimal _totalAtivo;
    private decimal _totalPassivoMaisPL;
    private decimal _resultadoExercicio;
    private bool _balancadoFechado;
    private decimal _diferenca;

    /// <summary>
    /// Falls back to EmpresaAtualId when there is no logged user or the user has no company id; if
    /// the result is Guid.Empty, GerarAsync warns and stops.
    /// </summary>
    private Guid EmpresaId => App.UsuarioLogado?.EmpresaId ?? EmpresaAtualId;

    public DateTime DataInicio { get => _dataInicio; set => SetProperty(ref _dataInicio, value); }
    public DateTime DataFim { get => _dataFim; set => SetProperty(ref _dataFim, value); }

    public ObservableCollection<LinhaBalanco> LadoAtivo { get => _ladoAtivo; set => SetProperty(ref _ladoAtivo, value); }
    public ObservableCollection<LinhaBalanco> LadoPassivo { get => _ladoPassivo; set => SetProperty(ref _ladoPassivo, value); }

    public decimal TotalAtivo { get => _totalAtivo; set => SetProperty(ref _totalAtivo, value); }
    public decimal TotalPassivoMaisPL { get => _totalPassivoMaisPL; set => SetProperty(ref _totalPassivoMaisPL, value); }
    public decimal ResultadoExercicio { get => _resultadoExercicio; set => SetProperty(ref _resultadoExercicio, value); }
    public bool BalancadoFechado { get => _balancadoFechado; set => SetProperty(ref _balancadoFechado, value); }
    public decimal Diferenca { get => _diferenca; set => SetProperty(ref _diferenca, value); }

    public bool TemDados
    {
        get => _temDados;
        // Re-raising CanExecuteChanged only when the value actually changes makes both export
        // commands re-check their TemDados predicate, so their buttons enable or disable with it.
        set { if (SetProperty(ref _temDados, value)) { ((RelayCommand)ExportarPdfCommand).RaiseCanExecuteChanged(); ((RelayCommand)ExportarExcelCommand).RaiseCanExecuteChanged(); } }
    }
    public bool Carregando { get => _carregando; set => SetProperty(ref _carregando, value); }

    public ICommand GerarCommand { get; }
    public ICommand ExportarPdfCommand { get; }
    public ICommand ExportarExcelCommand { get; }
    public ICommand VoltarCommand { get; }

    public BalancoPatrimonialViewModel(IContabilService contabilService)
    {
        _contabilService = contabilService;

        GerarCommand = new RelayCommand(async _ => await GerarAsync());
        ExportarPdfCommand = new RelayCommand(async _ => await ExportarAsync(true), _ => TemDados);
        ExportarExcelCommand = new RelayCommand(async _ => await ExportarAsync(false), _ => TemDados);
        VoltarCommand = new RelayCommand(_ => { if (NavigationService.CanGoBack) NavigationService.GoBack(); else NavigationService.NavigateTo<DashboardViewModel>(); });
    }

    private async Task GerarAsync()
    {
        Carregando = true;
        // Clearing TemDados first disables export while regenerating; on an early return or an
        // exception it stays false, so older collections remain visible but cannot be exported.
        TemDados = false;
        try
        {
            var empresaId = EmpresaId;
            if (empresaId == Guid.Empty)
            {
                MessageService.ShowWarning("Empresa não identificada. Faça login novamente.", "Aviso");
                return;
            }

            // After ConfigureAwait(false) the rest may run off the UI thread, which is why the
            // collections are replaced through RunOnUI below.
            var saldos = await _contabilService.CalcularSaldosAsync(empresaId, DataInicio, DataFim).ConfigureAwait(false);

            if (saldos.Count == 0)
            {
                MessageService.ShowInfo("Nenhuma conta com movimento no período selecionado.", "Informação");
                return;
            }

            // Totais somam apenas contas analíticas
            var analiticas = saldos.Where(s => s.Analitica).ToList();

            // Lucro/prejuízo do exercício = receitas − despesas
            var receitas = analiticas.Where(s => s.Tipo == "RECEITA").Sum(s => s.SaldoFinal);
            // Only DESPESA accounts whose code starts with "4." or "5." are subtracted; expense
            // accounts under other prefixes do not affect the result.
            var despesasOp = analiticas.Where(s => s.Tipo == "DESPESA" && s.Codigo.StartsWith("4.")).Sum(s => s.SaldoFinal);
            var despesasOutras = analiticas.Where(s => s.Tipo == "DESPESA" && s.Codigo.StartsWith("5.")).Sum(s => s.SaldoFinal);
            // Example: revenue 1000, "4." expenses 600 and "5." expenses 100 give 300, later shown
            // as a 300 "Lucro do Exercício" row.
            ResultadoExercicio = receitas - despesasOp - despesasOutras;

            // ATIVO
            var ativo = saldos.Where(s => s.Tipo == "ATIVO").OrderBy(s => s.Codigo).ToList();
            // The displayed list keeps both synthetic and analytic rows, ordered by code, while
            // this total reads analytic rows only.
            TotalAtivo = analiticas.Where(s => s.Tipo == "ATIVO").Sum(s => s.SaldoFinal);
            var novoAtivo = ativo.Select(s => new LinhaBalanco
            {
                Codigo = s.Codigo,
                Descricao = s.Descricao,
                Valor = s.SaldoFinal,
                Sintetica = !s.Analitica,
                Nivel = s.Nivel
            }).ToList();

            // PASSIVO + PL
            var pass = saldos.Where(s => s.Tipo == "PASSIVO" || s.Tipo.ToUpperInvariant().StartsWith("PATRIM"))
                             .OrderBy(s => s.Tipo).ThenBy(s => s.Codigo).ToList();
            // Equity matches any type starting with "PATRIM" regardless of case; rows are ordered
            // by type first, which places PASSIVO before PATRIM types. The period result is added
            // so this total matches the appended result row.
            TotalPassivoMaisPL = analiticas.Where(s => s.Tipo == "PASSIVO" || s.Tipo.ToUpperInvariant().StartsWith("PATRIM"))
                                       .Sum(s => s.SaldoFinal) + ResultadoExercicio;
            // Built the same way as the asset rows; the result row appended next has an empty
            // code, is flagged synthetic, and holds the absolute value with its label chosen by
            // sign.
            var novoPassivo = pass.Select(s => new LinhaBalanco
            {
                Codigo = s.Codigo,
                Descricao = s.Descricao,
                Valor = s.SaldoFinal,
                Sintetica = !s.Analitica,
                Nivel = s.Nivel
            }).ToList();

            // Injeta o resultado do exercício na coluna direita (PL)
            novoPassivo.Add(new LinhaBalanco
            {
                Codigo = string.Empty,
                Descricao = ResultadoExercicio >= 0 ? "Lucro do Exercício" : "Prejuízo do Exercício",
                Valor = Math.Abs(ResultadoExercicio),
                Sintetica = true,
                Nivel = 2
            });

            // Totals within less than one cent count as balanced; for example 1000.004 against
            // 1000 gives 0.004, so BalancadoFechado is true.
            Diferenca = Math.Abs(TotalAtivo - TotalPassivoMaisPL);
            BalancadoFechado = Diferenca < 0.01m;

            // Swapping in new collections, rather than editing the bound ones, raises one property
            // change per side; TemDados is set last so export enables only once both sides are in
            // place.
            RunOnUI(() =>
            {
                LadoAtivo = new ObservableCollection<LinhaBalanco>(novoAtivo);
                LadoPassivo = new ObservableCollection<LinhaBalanco>(novoPassivo);
                TemDados = true;
            });
        }
        catch (Exception ex)
        {
            MessageService.ShowError($"Erro ao gerar Balanço Patrimonial: {ex.Message}", "Erro");
        }
        finally
        {
            // Runs on every path, including the early returns for a missing company or empty
            // balances.
            Carregando = false;
        }
    }

    private async Task ExportarAsync(bool pdf)
    {
        // Repeats the CanExecute check because the method can still be reached if the command is
        // executed directly.
        if (!TemDados) return;
        try
        {
            var resultado = MontarResultadoRelatorio();
            // The exporters run on the thread pool and return the path of the file they wrote.
            var caminho = await Task.Run(() => pdf
                ? RelatorioPdfExporter.Exportar(resultado)
                : RelatorioExcelExporter.Exportar(resultado)).ConfigureAwait(false);

            // UseShellExecute opens the file with the program the system associates with its
            // extension.
            Process.Start(new ProcessStartInfo(caminho) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            MessageService.ShowError($"Erro ao exportar: {ex.Message}", "Erro");
        }
    }

    /// <summary>
    /// Fixed pt-BR culture keeps currency totals in R$ formatting whatever the machine culture.
    /// </summary>
    private static readonly System.Globalization.CultureInfo PtBr = new("pt-BR");

    /// <summary>
    /// Flattens both columns into one table, tagging each row with its side, and adds formatted
    /// totals.
    /// </summary>
    private ResultadoRelatorio MontarResultadoRelatorio()
    {
        var resultado = new ResultadoRelatorio
        {
            Titulo = "Balanço Patrimonial",
            Subtitulo = $"Posição em {DataFim:dd/MM/yyyy} — Exercício: {DataInicio:dd/MM/yyyy} a {DataFim:dd/MM/yyyy}",
            GeradoEm = DateTime.Now
        };

        resultado.Colunas.Add(new("lado", "Grupo", TipoColuna.Texto, 100));
        resultado.Colunas.Add(new("descricao", "Descrição", TipoColuna.Texto, 0));
        resultado.Colunas.Add(new("valor", "Valor (R$)", TipoColuna.Moeda, 130));

        foreach (var item in LadoAtivo)
            resultado.Linhas.Add(new Dictionary<string, object?>
            {
                ["lado"] = "ATIVO",
                ["descricao"] = $"{item.Codigo} {item.Descricao}".Trim(),
                ["valor"] = item.Valor
            });

        foreach (var item in LadoPassivo)
            resultado.Linhas.Add(new Dictionary<string, object?>
            {
                ["lado"] = "PASSIVO/PL",
                ["descricao"] = $"{item.Codigo} {item.Descricao}".Trim(),
                ["valor"] = item.Valor
            });

        resultado.Totalizadores.Add(new("Total Ativo", TotalAtivo.ToString("C2", PtBr), false));
        resultado.Totalizadores.Add(new("Total Passivo + PL", TotalPassivoMaisPL.ToString("C2", PtBr), false));
        resultado.Totalizadores.Add(new("Resultado do Exercício", ResultadoExercicio.ToString("C2", PtBr), false));
        // The last totalizer shows "Sim" when balanced and otherwise the absolute difference in
        // currency.
        resultado.Totalizadores.Add(new(
            BalancadoFechado ? "✓ Balanço fechado" : "✗ Diferença",
            BalancadoFechado ? "Sim" : Diferenca.ToString("C2", PtBr), false));

        return resultado;
    }
}
