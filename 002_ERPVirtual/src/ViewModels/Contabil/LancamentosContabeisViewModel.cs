/*
 * Lists the company's accounting entries for a date range and builds a new manual double-entry
 * entry from debit and credit lines before saving it. The constructor resolves the company, wires
 * the commands and starts the first load. Opening a new entry loads the analytic accounts and cost
 * centres, clears the form and shows the panel. Each change to the lines must be followed by
 * AtualizarTotalizadores, because the totals are computed on read. Saving or cancelling writes
 * through the repository and then reloads the list with CarregarAsync.
 */
using System.Collections.ObjectModel;
using System.Windows.Input;
using ERP.Virtual.Helpers;
using ERP.Virtual.Models.Contabil;
using ERP.Virtual.Repositories.Contabil;

namespace ERP.Virtual.ViewModels.Contabil;

public class LancamentosContabeisViewModel : BaseViewModel
{
    private readonly ILancamentoContabilRepository _lancamentoRepo;
    private readonly IPlanoContaRepository _planoContaRepo;
    private readonly ICentroCustoRepository _centroCustoRepo;

    /// <summary>
    /// Defaults to the current month: the first day here, and the last day through DaysInMonth
    /// below, so a 30-day month runs from day 1 to day 30.
    /// </summary>
    private DateTime _dataInicio = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
    private DateTime _dataFim    = new DateTime(DateTime.Today.Year, DateTime.Today.Month,
                                                DateTime.DaysInMonth(DateTime.Today.Year, DateTime.Today.Month));
    /// <summary>
    /// Replaced as a whole on every reload rather than edited in place, so the setter raises the
    /// change the grid binds to.
    /// </summary>
    private ObservableCollection<LancamentoContabil> _lancamentos = new();
    private LancamentoContabil? _lancamentoSelecionado;
    private ObservableCollection<PlanoConta> _contasAnaliticas = new();

    // Estado do painel de novo lançamento
    private bool _painelNovoBerto;
    private DateTime _formDataLancamento = DateTime.Today;
    private DateTime _formDataCompetencia = DateTime.Today;
    private string _formHistorico = string.Empty;
    private string? _formDocumentoTipo;
    private string? _formDocumentoNumero;
    /// <summary>
    /// Lines of the entry being composed; these same instances are added to the saved entry's
    /// Partidas.
    /// </summary>
    private ObservableCollection<LancamentoPartida> _partidasEdicao = new();
    private LancamentoPartida? _partidaSelecionada;
    private PlanoConta? _novaPartidaConta;
    /// <summary>
    /// "D" marks a debit and "C" a credit, matching TiposPartida and the filters in the totals.
    /// </summary>
    private string _novaPartidaTipo = "D";
    private decimal _novaPartidaValor;
    private string? _novaPartidaHistorico;
    private ObservableCollection<CentroCusto> _centrosCusto = new();
    private CentroCusto? _novaPartidaCentroCusto;

    // ---------------------------------------------------------------
    // Propriedades — Listagem
    // ---------------------------------------------------------------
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

    public ObservableCollection<LancamentoContabil> Lancamentos
    {
        get => _lancamentos;
        set => SetProperty(ref _lancamentos, value);
    }

    public LancamentoContabil? LancamentoSelecionado
    {
        get => _lancamentoSelecionado;
        set => SetProperty(ref _lancamentoSelecionado, value);
    }

    public ObservableCollection<PlanoConta> ContasAnaliticas
    {
        get => _contasAnaliticas;
        set => SetProperty(ref _contasAnaliticas, value);
    }

    // ---------------------------------------------------------------
    // Propriedades — Formulário de novo lançamento
    // ---------------------------------------------------------------
    public bool PainelNovoAberto
    {
        // Backed by _painelNovoBerto; opened by NovoLancamentoCommand and closed by cancel or a
        // successful save.
        get => _painelNovoBerto;
        set => SetProperty(ref _painelNovoBerto, value);
    }

    public DateTime FormDataLancamento
    {
        get => _formDataLancamento;
        set => SetProperty(ref _formDataLancamento, value);
    }

    public DateTime FormDataCompetencia
    {
        get => _formDataCompetencia;
        set => SetProperty(ref _formDataCompetencia, value);
    }

    public string FormHistorico
    {
        get => _formHistorico;
        set => SetProperty(ref _formHistorico, value);
    }

    public string? FormDocumentoTipo
    {
        get => _formDocumentoTipo;
        set => SetProperty(ref _formDocumentoTipo, value);
    }

    public string? FormDocumentoNumero
    {
        get => _formDocumentoNumero;
        set => SetProperty(ref _formDocumentoNumero, value);
    }

    public ObservableCollection<LancamentoPartida> PartidasEdicao
    {
        get => _partidasEdicao;
        set => SetProperty(ref _partidasEdicao, value);
    }

    public LancamentoPartida? PartidaSelecionada
    {
        get => _partidaSelecionada;
        set => SetProperty(ref _partidaSelecionada, value);
    }

    // --- Nova partida (linha em edição) ---
    public PlanoConta? NovaPartidaConta
    {
        get => _novaPartidaConta;
        set => SetProperty(ref _novaPartidaConta, value);
    }

    public string NovaPartidaTipo
    {
        get => _novaPartidaTipo;
        set => SetProperty(ref _novaPartidaTipo, value);
    }

    public decimal NovaPartidaValor
    {
        get => _novaPartidaValor;
        set => SetProperty(ref _novaPartidaValor, value);
    }

    public string? NovaPartidaHistorico
    {
        get => _novaPartidaHistorico;
        set => SetProperty(ref _novaPartidaHistorico, value);
    }

    /// <summary>
    /// A new array is built on each read; it supplies the two line types for the selector.
    /// </summary>
    public static string[] TiposPartida => new[] { "D", "C" };

    public ObservableCollection<CentroCusto> CentrosCusto
    {
        get => _centrosCusto;
        set => SetProperty(ref _centrosCusto, value);
    }

    public CentroCusto? NovaPartidaCentroCusto
    {
        get => _novaPartidaCentroCusto;
        set => SetProperty(ref _novaPartidaCentroCusto, value);
    }

    // --- Totalizadores ---
    public decimal TotalDebito  => PartidasEdicao.Where(p => p.Tipo == "D").Sum(p => p.Valor);
    /// <summary>
    /// Recomputed from PartidasEdicao on every read, and adding or removing a line raises no change
    /// for them, so AtualizarTotalizadores must run after each edit.
    /// </summary>
    public decimal TotalCredito => PartidasEdicao.Where(p => p.Tipo == "C").Sum(p => p.Valor);
    /// <summary>
    /// Absolute gap between the sides: debits of 100 and credits of 70 give 30, and so do debits of
    /// 70 and credits of 100.
    /// </summary>
    public decimal DiferencaPartidas => Math.Abs(TotalDebito - TotalCredito);
    /// <summary>
    /// Requires a positive debit total, so an empty form with 0 on both sides is not balanced and
    /// cannot be saved.
    /// </summary>
    public bool Balanceado => TotalDebito > 0 && TotalDebito == TotalCredito;

    // ---------------------------------------------------------------
    // Commands
    // ---------------------------------------------------------------
    public ICommand VoltarCommand { get; }
    public ICommand AtualizarCommand { get; }
    public ICommand NovoLancamentoCommand { get; }
    public ICommand AdicionarPartidaCommand { get; }
    public ICommand RemoverPartidaCommand { get; }
    public ICommand SalvarLancamentoCommand { get; }
    public ICommand CancelarEdicaoCommand { get; }
    public ICommand CancelarLancamentoCommand { get; }

    public LancamentosContabeisViewModel(
        ILancamentoContabilRepository lancamentoRepo,
        IPlanoContaRepository planoContaRepo,
        ICentroCustoRepository centroCustoRepo)
    {
        _lancamentoRepo  = lancamentoRepo;
        _planoContaRepo  = planoContaRepo;
        _centroCustoRepo = centroCustoRepo;

        // Falls back to the dashboard when there is no page to return to.
        VoltarCommand = new RelayCommand(_ =>
        {
            if (NavigationService.CanGoBack) NavigationService.GoBack();
            else NavigationService.NavigateTo<DashboardViewModel>();
        });

        AtualizarCommand = new AsyncRelayCommand(_ => CarregarAsync());

        NovoLancamentoCommand = new AsyncRelayCommand(async _ =>
        {
            await CarregarContasAnaliticasAsync();
            LimparFormulario();
            PainelNovoAberto = true;
        });

        // Enabled only with an account chosen and a positive value, which is the same test
        // AdicionarPartida applies again.
        AdicionarPartidaCommand = new RelayCommand(
            _ => AdicionarPartida(),
            _ => NovaPartidaConta is not null && NovaPartidaValor > 0);

        // The parameter is the row to remove, passed from the view; the command is disabled for
        // anything that is not a LancamentoPartida.
        RemoverPartidaCommand = new RelayCommand(
            p => RemoverPartida(p as LancamentoPartida),
            p => p is LancamentoPartida);

        // Saving is enabled only while the lines balance; SalvarLancamentoAsync checks this again
        // and also requires a history text.
        SalvarLancamentoCommand = new AsyncRelayCommand(
            _ => SalvarLancamentoAsync(),
            _ => Balanceado);

        CancelarEdicaoCommand = new RelayCommand(_ =>
        {
            LimparFormulario();
            PainelNovoAberto = false;
        });

        // Only entries whose Status is "ativo" can be cancelled.
        CancelarLancamentoCommand = new AsyncRelayCommand(
            p => CancelarLancamentoAsync(p as LancamentoContabil),
            p => p is LancamentoContabil lc && lc.Status == "ativo");

        // Company id comes from the logged-in user, then the current company, then Guid.Empty; it
        // must be set before the first load because every query filters by it.
        EmpresaAtualId = Virtual.App.UsuarioLogado?.EmpresaId
                      ?? Virtual.App.EmpresaAtual?.Id
                      ?? Guid.Empty;

        // Started without awaiting; CarregarAsync catches its own exceptions and reports them
        // through MessageService.
        _ = CarregarAsync();
    }

    // ---------------------------------------------------------------
    // Métodos
    // ---------------------------------------------------------------
    private async Task CarregarAsync()
    {
        try
        {
            IsLoading = true;
            // After ConfigureAwait(false) the rest may run off the UI thread, which is why the
            // bound collection is replaced inside RunOnUIAsync.
            var lista = await _lancamentoRepo.Listar(EmpresaAtualId, DataInicio, DataFim)
                                             .ConfigureAwait(false);
            await RunOnUIAsync(() => Lancamentos = new ObservableCollection<LancamentoContabil>(lista));
        }
        catch (Exception ex)
        {
            MessageService.ShowError($"Erro ao carregar lançamentos: {ex.Message}", "Erro");
        }
        finally
        {
            IsLoading = false;
        }
    }

    private async Task CarregarContasAnaliticasAsync()
    {
        try
        {
            // The two queries run one after the other; if either throws, neither list is replaced
            // and the previous ones stay.
            var contas = await _planoContaRepo.ListarAnaliticas(EmpresaAtualId)
                                              .ConfigureAwait(false);
            var centros = await _centroCustoRepo.Listar(EmpresaAtualId, true)
                                               .ConfigureAwait(false);
            await RunOnUIAsync(() =>
            {
                ContasAnaliticas = new ObservableCollection<PlanoConta>(contas);
                CentrosCusto = new ObservableCollection<CentroCusto>(centros);
            });
        }
        catch (Exception ex)
        {
            // The error is swallowed here, so NovoLancamentoCommand still clears the form and
            // opens the panel.
            MessageService.ShowError($"Erro ao carregar contas contábeis: {ex.Message}", "Erro");
        }
    }

    private void LimparFormulario()
    {
        FormDataLancamento  = DateTime.Today;
        FormDataCompetencia = DateTime.Today;
        FormHistorico       = string.Empty;
        FormDocumentoTipo   = null;
        FormDocumentoNumero = null;
        // A fresh collection replaces the old one; the following AtualizarTotalizadores then
        // reports zero totals and an unbalanced form.
        PartidasEdicao      = new ObservableCollection<LancamentoPartida>();
        NovaPartidaConta    = null;
        NovaPartidaTipo     = "D";
        NovaPartidaValor    = 0m;
        NovaPartidaHistorico = null;
        NovaPartidaCentroCusto = null;
        AtualizarTotalizadores();
    }

    private void AdicionarPartida()
    {
        // Repeats the command's guard so a call that bypasses CanExecute adds nothing.
        if (NovaPartidaConta is null || NovaPartidaValor <= 0) return;

        // Account code and description are copied into the line for display. Ordem is the line
        // count before adding, giving 0, 1, 2; removing a line does not renumber the others.
        var partida = new LancamentoPartida
        {
            Id                   = Guid.NewGuid(),
            ContaId              = NovaPartidaConta.Id,
            ContaCodigo          = NovaPartidaConta.Codigo,
            ContaDescricao       = NovaPartidaConta.Descricao,
            Tipo                 = NovaPartidaTipo,
            Valor                = NovaPartidaValor,
            HistoricoComplementar = NovaPartidaHistorico,
            CentroCustoId        = NovaPartidaCentroCusto?.Id,
            Ordem                = PartidasEdicao.Count
        };

        PartidasEdicao.Add(partida);
        // Account, value and line history are reset, while the type and cost centre stay as they
        // were for the next line.
        NovaPartidaConta     = null;
        NovaPartidaValor     = 0m;
        NovaPartidaHistorico = null;
        AtualizarTotalizadores();
    }

    private void RemoverPartida(LancamentoPartida? partida)
    {
        if (partida is null) return;
        PartidasEdicao.Remove(partida);
        AtualizarTotalizadores();
    }

    private void AtualizarTotalizadores()
    {
        // Raised by hand because the four totals are computed properties with no backing field.
        OnPropertyChanged(nameof(TotalDebito));
        OnPropertyChanged(nameof(TotalCredito));
        OnPropertyChanged(nameof(DiferencaPartidas));
        OnPropertyChanged(nameof(Balanceado));
    }

    private async Task SalvarLancamentoAsync()
    {
        // Checked again because the method can run without going through the command's CanExecute.
        if (!Balanceado)
        {
            MessageService.ShowWarning("O lançamento não está balanceado (Débito ≠ Crédito).", "Aviso");
            return;
        }

        if (string.IsNullOrWhiteSpace(FormHistorico))
        {
            MessageService.ShowWarning("O histórico é obrigatório.", "Aviso");
            return;
        }

        try
        {
            IsLoading = true;

            // The next number is fetched in a call of its own before the insert.
            var numero = await _lancamentoRepo.ObterProximoNumero(EmpresaAtualId)
                                              .ConfigureAwait(false);

            // Manual entries are always created with Origem "MANUAL" and Status "ativo"; CriadoPor
            // stays null when no user is logged in.
            var lancamento = new LancamentoContabil
            {
                EmpresaId       = EmpresaAtualId,
                Numero          = numero,
                DataLancamento  = FormDataLancamento,
                DataCompetencia = FormDataCompetencia,
                Historico       = FormHistorico.Trim(),
                Origem          = "MANUAL",
                DocumentoTipo   = FormDocumentoTipo,
                DocumentoNumero = FormDocumentoNumero,
                Status          = "ativo",
                CriadoPor       = Virtual.App.UsuarioLogado?.Nome
            };

            // The edited line instances are moved into the entry as they are, keeping their ids
            // and Ordem.
            foreach (var p in PartidasEdicao)
                lancamento.Partidas.Add(p);

            await _lancamentoRepo.Inserir(lancamento).ConfigureAwait(false);

            // The success message is shown before the form is reset and the list reloaded.
            MessageService.ShowSuccess($"Lançamento nº {numero} salvo com sucesso.", "Sucesso");
            // Runs on the UI thread because it resets bound properties and replaces the bound
            // collection.
            await RunOnUIAsync(() => { LimparFormulario(); PainelNovoAberto = false; });
            // The reload brings in the new entry, provided its date falls within DataInicio to
            // DataFim.
            await CarregarAsync().ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            MessageService.ShowError($"Erro ao salvar lançamento: {ex.Message}", "Erro");
        }
        finally
        {
            IsLoading = false;
        }
    }

    private async Task CancelarLancamentoAsync(LancamentoContabil? lanc)
    {
        if (lanc is null) return;

        // Declining the confirmation returns without calling the repository.
        if (!MessageService.Confirm(
                $"Deseja cancelar o lançamento nº {lanc.Numero}?\nEsta operação não pode ser desfeita.",
                "Cancelar Lançamento"))
            return;

        try
        {
            IsLoading = true;
            // Cancels by id, then reloads so the entry's new status reaches the list and disables
            // the command for it.
            await _lancamentoRepo.Cancelar(lanc.Id).ConfigureAwait(false);
            MessageService.ShowSuccess($"Lançamento nº {lanc.Numero} cancelado.", "Sucesso");
            await CarregarAsync().ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            MessageService.ShowError($"Erro ao cancelar lançamento: {ex.Message}", "Erro");
        }
        finally
        {
            IsLoading = false;
        }
    }
}
