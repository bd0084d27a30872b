/*
 * A WPF view model for physical stock inventories. It lists a company's inventories by status,
 * loads the selected one with its items, and drives header editing, stock snapshot, CSV export and
 * import, per-line counting, stock adjustment and cancellation. Reads and header updates go to
 * IInventarioRepository, and the other state changes go to IInventarioService. Choosing an
 * inventory starts a background detail load into InventarioAtual, whose setter rebuilds
 * ItensFiltrados from FiltroItem. After each change the list is reloaded, and details are re-read
 * only while the same inventory is still selected.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Windows.Input;
using ERP.Virtual.Helpers;
using ERP.Virtual.Models.Estoque;
using ERP.Virtual.Repositories.Cadastros;
using ERP.Virtual.Repositories.Estoque;
using ERP.Virtual.Services.Estoque;

namespace ERP.Virtual.ViewModels.Estoque;

/// <summary>
/// Tela de gestão de inventário físico (modular).
///
/// Fluxo guiado pelo status:
///   planejado  → Editar cabeçalho + Congelar snapshot
///   em_contagem → Exportar/Importar planilha + Lançar contagem por linha
///   em_conferencia (implícito quando há contagens preenchidas) → Processar ajustes
///   ajustado   → Apenas leitura
///
/// Lifecycle:
///   Construtor            bind sincrono — zero IO
///   InicializarAsync()    chamado pela view em Loaded — carrega lista
/// </summary>
public class InventarioViewModel : BaseViewModel
{
    /// <summary>
    /// Used for reads (the filtered list, and one inventory with its items) and for direct header
    /// updates.
    /// </summary>
    private readonly IInventarioRepository _invRepo;
    /// <summary>
    /// Used for every state-changing operation except header updates: create, snapshot, CSV, line
    /// count, adjustments and cancellation.
    /// </summary>
    private readonly IInventarioService _invService;
    private readonly IArmazemRepository _armazemRepo;
    private readonly IEmpresaRepository _empresaRepo;

    /// <summary>
    /// Replaced with a new collection on each load rather than changed in place, so the bound list
    /// is rebuilt each time.
    /// </summary>
    private ObservableCollection<Inventario> _inventarios = new();
    private Inventario? _inventarioSelecionado;
    /// <summary>
    /// A detached copy edited by the header form, so that cancelling edits leaves the object shown
    /// in the list untouched.
    /// </summary>
    private Inventario? _inventarioEdicao;
    private bool _isEditing;

    // ── Detalhe do inventário selecionado ──
    private Inventario? _inventarioAtual;
    /// <summary>
    /// Derived state: always rebuilt from InventarioAtual.Itens and _filtroItem, never edited
    /// directly.
    /// </summary>
    private ObservableCollection<InventarioItem> _itensFiltrados = new();

    private ObservableCollection<Armazem> _armazens = new();

    // ── Filtros ──
    private string _filtroStatus = "todos";
    /// <summary>
    /// Filters only the loaded items in memory; unlike _filtroStatus, it never hits the repository.
    /// </summary>
    private string _filtroItem = "todos";
    /// <summary>
    /// Keys are the status codes bound to FiltroStatus and passed to ListarPorEmpresa; values are
    /// the display labels.
    /// </summary>
    public ObservableCollection<KeyValuePair<string, string>> FiltrosStatus { get; } = new()
    {
        new("todos", "Todos"),
        new("planejado", "Planejado"),
        new("em_contagem", "Em Contagem"),
        new("em_conferencia", "Em Conferência"),
        new("ajustado", "Ajustado"),
        new("cancelado", "Cancelado")
    };
    /// <summary>
    /// Keys must match the cases in AtualizarItensFiltrados; any key not handled there shows all
    /// items.
    /// </summary>
    public ObservableCollection<KeyValuePair<string, string>> FiltrosItem { get; } = new()
    {
        new("todos", "Todos os itens"),
        new("contados", "Apenas contados"),
        new("nao_contados", "Não contados"),
        new("divergentes", "Apenas com divergência")
    };

    // ── Propriedades ──
    public ObservableCollection<Inventario> Inventarios
    {
        get => _inventarios;
        set => SetProperty(ref _inventarios, value);
    }

    public Inventario? InventarioSelecionado
    {
        get => _inventarioSelecionado;
        set
        {
            // The detail load runs only when the selection really changed; it is not awaited, so
            // the setter returns at once and the load handles its own errors.
            if (SetProperty(ref _inventarioSelecionado, value))
            {
                _ = OnInventarioSelecionadoChangedAsync();
                OnPropertyChanged(nameof(TemSelecao));
            }
        }
    }

    /// <summary>
    /// Has no backing field, so the InventarioSelecionado setter raises its change notice by hand.
    /// </summary>
    public bool TemSelecao => InventarioSelecionado != null;

    public Inventario? InventarioEdicao
    {
        get => _inventarioEdicao;
        set => SetProperty(ref _inventarioEdicao, value);
    }

    public bool IsEditing
    {
        get => _isEditing;
        set => SetProperty(ref _isEditing, value);
    }

    public Inventario? InventarioAtual
    {
        get => _inventarioAtual;
        set
        {
            // Each new detail object, including a reloaded one after a save, refreshes the
            // filtered grid.
            if (SetProperty(ref _inventarioAtual, value))
                AtualizarItensFiltrados();
        }
    }

    public ObservableCollection<InventarioItem> ItensFiltrados
    {
        get => _itensFiltrados;
        set => SetProperty(ref _itensFiltrados, value);
    }

    public ObservableCollection<Armazem> Armazens
    {
        get => _armazens;
        set => SetProperty(ref _armazens, value);
    }

    public string FiltroStatus
    {
        get => _filtroStatus;
        set
        {
            // A new status filter reloads the list from the repository without awaiting it; errors
            // are shown by CarregarListaAsync.
            if (SetProperty(ref _filtroStatus, value))
                _ = CarregarListaAsync();
        }
    }

    public string FiltroItem
    {
        get => _filtroItem;
        set
        {
            // Only re-filters the items already loaded, with no IO.
            if (SetProperty(ref _filtroItem, value))
                AtualizarItensFiltrados();
        }
    }

    // ── Commands ──
    public ICommand NovoCommand { get; }
    public ICommand EditarCommand { get; }
    public ICommand CancelarEdicaoCommand { get; }
    public ICommand SalvarCabecalhoCommand { get; }
    public ICommand CongelarSnapshotCommand { get; }
    public ICommand ExportarCsvCommand { get; }
    public ICommand ImportarCsvCommand { get; }
    public ICommand SalvarContagemItemCommand { get; }
    public ICommand ProcessarAjustesCommand { get; }
    public ICommand AbrirCancelamentoCommand { get; }
    public ICommand ConfirmarCancelamentoCommand { get; }
    public ICommand FecharCancelamentoCommand { get; }
    public ICommand AtualizarCommand { get; }

    // ── Diálogo de cancelamento ──
    private bool _isCancelDialogOpen;
    public bool IsCancelDialogOpen
    {
        get => _isCancelDialogOpen;
        set => SetProperty(ref _isCancelDialogOpen, value);
    }

    private string _motivoCancelamentoEdicao = string.Empty;
    public string MotivoCancelamentoEdicao
    {
        get => _motivoCancelamentoEdicao;
        set => SetProperty(ref _motivoCancelamentoEdicao, value);
    }

    public InventarioViewModel(
        IInventarioRepository invRepo,
        IInventarioService invService,
        IArmazemRepository armazemRepo,
        IEmpresaRepository empresaRepo)
    {
        _invRepo = invRepo;
        _invService = invService;
        _armazemRepo = armazemRepo;
        _empresaRepo = empresaRepo;

        // The CanExecute predicates below gate actions by workflow stage: editing needs a
        // selection, and the snapshot only applies to 'planejado'.
        NovoCommand = new RelayCommand(_ => IniciarNovo(), _ => !IsLoading);
        EditarCommand = new RelayCommand(_ => IniciarEdicao(), _ => InventarioSelecionado != null);
        CancelarEdicaoCommand = new RelayCommand(_ => CancelarEdicao());
        SalvarCabecalhoCommand = new AsyncRelayCommand(_ => SalvarCabecalhoAsync());
        CongelarSnapshotCommand = new AsyncRelayCommand(_ => CongelarSnapshotAsync(),
            _ => InventarioSelecionado != null && InventarioSelecionado.Status == "planejado");
        // Export is enabled for any status other than 'planejado', cancelled inventories included.
        ExportarCsvCommand = new AsyncRelayCommand(_ => ExportarCsvAsync(),
            _ => InventarioSelecionado != null && InventarioSelecionado.Status != "planejado");
        // Import and adjustment check flags on InventarioAtual, the loaded detail, so they stay
        // disabled until the detail load finishes.
        ImportarCsvCommand = new AsyncRelayCommand(_ => ImportarCsvAsync(),
            _ => InventarioAtual?.PodeContagem ?? false);
        // The command parameter is the grid row; any non-InventarioItem becomes null and the save
        // is ignored.
        SalvarContagemItemCommand = new AsyncRelayCommand(p => SalvarContagemItemAsync(p as InventarioItem));
        ProcessarAjustesCommand = new AsyncRelayCommand(_ => ProcessarAjustesAsync(),
            _ => InventarioAtual?.PodeAjustar ?? false);
        AbrirCancelamentoCommand = new RelayCommand(_ => AbrirCancelamento(),
            _ => InventarioSelecionado != null && !InventarioSelecionado.EstaFinalizado);
        ConfirmarCancelamentoCommand = new AsyncRelayCommand(_ => CancelarInventarioAsync());
        // Closes the dialog without cancelling anything.
        FecharCancelamentoCommand = new RelayCommand(_ => IsCancelDialogOpen = false);
        AtualizarCommand = new AsyncRelayCommand(_ => CarregarListaAsync());
    }

    /// <summary>
    /// Called once from the view; it is the only place warehouses are loaded, so the header
    /// dropdown stays empty without it.
    /// </summary>
    public async Task InicializarAsync()
    {
        try
        {
            IsLoading = true;
            LoadingMessage = "Carregando inventários...";

            // The company id is resolved first because both the warehouse query and the inventory
            // list are scoped by it.
            await GarantirEmpresaAsync();

            // Armazéns para o dropdown do cabeçalho
            var armazens = await _armazemRepo.ListarPorEmpresa(EmpresaAtualId);
            Armazens = new ObservableCollection<Armazem>(armazens);

            // CarregarListaAsync clears IsLoading in its own finally, so the flag drops before
            // this method's finally runs too.
            await CarregarListaAsync();
        }
        catch (Exception ex)
        {
            MessageService.ShowError($"Falha ao inicializar tela de inventário: {ex.Message}", "Erro");
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// Fallback order: an id already set, then App.EmpresaAtual, then the first company from the
    /// repository. It throws if none exists, and each caller catches this and shows it as an error.
    /// </summary>
    private async Task GarantirEmpresaAsync()
    {
        if (EmpresaAtualId != Guid.Empty) return;

        if (App.EmpresaAtual != null)
        {
            EmpresaAtualId = App.EmpresaAtual.Id;
            return;
        }

        var empresa = (await _empresaRepo.ListarTodos()).FirstOrDefault();
        if (empresa == null)
            throw new InvalidOperationException("Nenhuma empresa cadastrada.");

        EmpresaAtualId = empresa.Id;
    }

    private async Task CarregarListaAsync()
    {
        try
        {
            IsLoading = true;
            LoadingMessage = "Carregando inventários...";

            await GarantirEmpresaAsync();
            var status = string.IsNullOrEmpty(FiltroStatus) ? "todos" : FiltroStatus;
            var lista = await _invRepo.ListarPorEmpresa(EmpresaAtualId, status);
            // The new collection holds new objects, so the current selection may no longer be one
            // of its items.
            Inventarios = new ObservableCollection<Inventario>(lista);
        }
        catch (Exception ex)
        {
            MessageService.ShowError($"Falha ao listar inventários: {ex.Message}", "Erro");
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// Clearing the selection also clears the detail and, through the InventarioAtual setter, the
    /// filtered items.
    /// </summary>
    private async Task OnInventarioSelecionadoChangedAsync()
    {
        try
        {
            if (InventarioSelecionado == null) { InventarioAtual = null; return; }

            IsLoading = true;
            LoadingMessage = "Abrindo inventário...";
            var selecionado = InventarioSelecionado;
            var detalhe = await _invRepo.ObterPorId(selecionado.Id, incluirItens: true);
            // Drops stale results: select A, then B before A's query returns; A's detail arrives,
            // the captured A no longer matches the current B, so it returns without overwriting.
            if (!ReferenceEquals(selecionado, InventarioSelecionado)) return;
            InventarioAtual = detalhe;
        }
        catch (Exception ex)
        {
            MessageService.ShowError($"Falha ao abrir inventário: {ex.Message}", "Erro");
        }
        finally
        {
            IsLoading = false;
        }
    }

    // ─────────── Cabeçalho ───────────

    private void IniciarNovo()
    {
        // Id is left at its default, which SalvarCabecalhoAsync reads as "create". The description
        // defaults to today's date, for example "Inventário 05/03/2024".
        InventarioEdicao = new Inventario
        {
            EmpresaId = EmpresaAtualId,
            DataInventario = DateTime.Today,
            Descricao = $"Inventário {DateTime.Today:dd/MM/yyyy}",
            Status = "planejado",
            Responsavel = App.UsuarioLogado?.Nome
        };
        IsEditing = true;
    }

    private void IniciarEdicao()
    {
        // The Edit command already requires a selection; this repeats the check for direct calls.
        if (InventarioSelecionado == null) return;
        if (!InventarioSelecionado.PodeEditar)
        {
            MessageService.ShowWarning("Só é possível editar o cabeçalho enquanto o inventário está 'planejado'.", "Aviso");
            return;
        }
        // Copies the header fields, including Id and Numero, so that the save updates the existing
        // record while the list object keeps its values until the reload.
        InventarioEdicao = new Inventario
        {
            Id = InventarioSelecionado.Id,
            Numero = InventarioSelecionado.Numero,
            EmpresaId = InventarioSelecionado.EmpresaId,
            ArmazemId = InventarioSelecionado.ArmazemId,
            Descricao = InventarioSelecionado.Descricao,
            DataInventario = InventarioSelecionado.DataInventario,
            Responsavel = InventarioSelecionado.Responsavel,
            Status = InventarioSelecionado.Status,
            Observacoes = InventarioSelecionado.Observacoes
        };
        IsEditing = true;
    }

    private void CancelarEdicao()
    {
        // Discards the copy, so nothing typed in the form reaches the list object.
        InventarioEdicao = null;
        IsEditing = false;
    }

    private async Task SalvarCabecalhoAsync()
    {
        if (InventarioEdicao == null) return;
        // Invalid headers are rejected before any IO; the form stays open for correction.
        if (!InventarioEdicao.IsValid())
        {
            MessageService.ShowWarning("Preencha descrição e armazém antes de salvar.", "Aviso");
            return;
        }

        try
        {
            IsLoading = true;
            LoadingMessage = "Salvando inventário...";
            var usuario = App.UsuarioLogado?.Nome ?? "sistema";

            // An empty Id marks a new inventory created through the service. Any other Id is an
            // update written straight to the repository, with null as the second argument.
            if (InventarioEdicao.Id == Guid.Empty)
            {
                await _invService.CriarAsync(InventarioEdicao, usuario);
                // Numero is read after CriarAsync returns, so the message shows whatever number
                // the inventory has by then.
                MessageService.ShowSuccess($"Inventário nº {InventarioEdicao.Numero} criado.", "Sucesso");
            }
            else
            {
                InventarioEdicao.AlteradoPor = usuario;
                await _invRepo.AtualizarCabecalho(InventarioEdicao, null);
                MessageService.ShowSuccess("Inventário atualizado.", "Sucesso");
            }

            // The form closes only on success; on an exception the edits stay in the form for
            // another try.
            IsEditing = false;
            InventarioEdicao = null;
            await CarregarListaAsync();
        }
        catch (Exception ex)
        {
            MessageService.ShowError($"Falha ao salvar inventário: {ex.Message}", "Erro");
        }
        finally
        {
            IsLoading = false;
        }
    }

    private async Task CongelarSnapshotAsync()
    {
        if (InventarioSelecionado == null) return;
        var confirmar = $"Esta operação vai copiar os saldos atuais de estoque do armazém '{InventarioSelecionado.ArmazemDescricao}' para as linhas do inventário e mover o status para 'em contagem'.\n\nNão é reversível (apenas via cancelamento do inventário).\n\nDeseja continuar?";
        // Declining the confirmation returns before any state change or loading indicator.
        if (!MessageService.Confirm(confirmar, "Confirmar snapshot")) return;

        try
        {
            IsLoading = true;
            LoadingMessage = "Congelando snapshot do estoque...";
            // The returned count is the number of lines the service reports as generated.
            var qtd = await _invService.CongelarSnapshotAsync(InventarioSelecionado.Id, App.UsuarioLogado?.Nome ?? "sistema");
            MessageService.ShowSuccess($"Snapshot concluído: {qtd} linhas geradas.", "Sucesso");
            await CarregarListaAsync();
            // Recarrega detalhes
            InventarioSelecionado = Inventarios.FirstOrDefault(i => i.Id == InventarioAtual?.Id) ?? InventarioSelecionado;
        }
        catch (Exception ex)
        {
            MessageService.ShowError($"Falha no snapshot: {ex.Message}", "Erro");
        }
        finally
        {
            IsLoading = false;
        }
    }

    // ─────────── CSV ───────────

    private async Task ExportarCsvAsync()
    {
        if (InventarioSelecionado == null) return;
        try
        {
            // The file picker opens before IsLoading is set, so no busy overlay shows while the
            // user chooses a path.
            var dialog = new Microsoft.Win32.SaveFileDialog
            {
                Filter = "Planilha CSV (*.csv)|*.csv",
                FileName = $"inventario_{InventarioSelecionado.Numero}_contagem.csv"
            };
            if (dialog.ShowDialog() != true) return;

            IsLoading = true;
            LoadingMessage = "Gerando CSV...";
            var csv = await _invService.ExportarPlanilhaCsvAsync(InventarioSelecionado.Id);
            // Encoding.UTF8 writes a byte-order mark at the start of the file.
            await File.WriteAllTextAsync(dialog.FileName, csv, System.Text.Encoding.UTF8);
            MessageService.ShowSuccess($"CSV gerado: {dialog.FileName}", "Sucesso");
        }
        catch (Exception ex)
        {
            MessageService.ShowError($"Falha ao exportar: {ex.Message}", "Erro");
        }
        finally
        {
            IsLoading = false;
        }
    }

    private async Task ImportarCsvAsync()
    {
        if (InventarioAtual == null) return;
        try
        {
            var dialog = new Microsoft.Win32.OpenFileDialog
            {
                Filter = "Planilha CSV (*.csv)|*.csv|Todos (*.*)|*.*"
            };
            // Cancelling the picker returns before the import; the finally still clears IsLoading.
            if (dialog.ShowDialog() != true) return;

            IsLoading = true;
            LoadingMessage = "Importando contagem...";
            // The service reads the file from the chosen path and returns updated, ignored and
            // error counts plus error messages.
            var res = await _invService.ImportarPlanilhaCsvAsync(InventarioAtual.Id, dialog.FileName, App.UsuarioLogado?.Nome ?? "sistema");

            var msg = $"Importação concluída.\n" +
                      $"  • Atualizados: {res.Atualizados}\n" +
                      $"  • Ignorados:   {res.Ignorados}\n" +
                      $"  • Erros:       {res.Erros}";
            // At most the first 10 error messages go into the summary; the counts still cover all
            // rows.
            if (res.Erros > 0)
                msg += "\n\nPrimeiros erros:\n" + string.Join("\n", res.MensagensErro.Take(10));

            // Any error turns the result into a warning, even when other rows were updated.
            if (res.Erros > 0)
                MessageService.ShowWarning(msg, "Aviso");
            else
                MessageService.ShowSuccess(msg, "Sucesso");

            // Recarrega detalhes
            var id = InventarioAtual.Id;
            // The id is captured before the await, and the new detail is applied only if the same
            // inventory is still selected, so a later selection is not overwritten.
            var detalhe = await _invRepo.ObterPorId(id, incluirItens: true);
            if (InventarioSelecionado?.Id == id) InventarioAtual = detalhe;
            await CarregarListaAsync();
        }
        catch (Exception ex)
        {
            MessageService.ShowError($"Falha ao importar: {ex.Message}", "Erro");
        }
        finally
        {
            IsLoading = false;
        }
    }

    // ─────────── Contagem manual (uma linha) ───────────

    private async Task SalvarContagemItemAsync(InventarioItem? item)
    {
        // A null row (non-item parameter) or no loaded detail makes this a no-op.
        if (item == null || InventarioAtual == null) return;
        // Only a missing quantity is rejected; zero is a valid count.
        if (!item.QtdContada.HasValue)
        {
            MessageService.ShowWarning("Informe a quantidade contada antes de salvar.", "Aviso");
            return;
        }
        try
        {
            // This method never sets IsLoading, so saving one line shows no busy overlay.
            await _invService.RegistrarContagemItemAsync(
                InventarioAtual.Id, item.Id, item.QtdContada.Value,
                App.UsuarioLogado?.Nome ?? "sistema", item.Observacoes);

            // Atualiza detalhes
            var id = InventarioAtual.Id;
            var detalhe = await _invRepo.ObterPorId(id, incluirItens: true);
            if (InventarioSelecionado?.Id == id) InventarioAtual = detalhe;
            await CarregarListaAsync();
        }
        catch (Exception ex)
        {
            MessageService.ShowError($"Falha ao salvar contagem: {ex.Message}", "Erro");
        }
    }

    // ─────────── Ajustes ───────────

    private async Task ProcessarAjustesAsync()
    {
        if (InventarioAtual == null) return;

        // Counts lines with a quantity and a non-zero difference, for example three counted lines
        // with differences 2, 0 and -1 give 2. The figure is only for the prompt; the success
        // message uses the count the service returns.
        var pendentesDif = InventarioAtual.Itens.Count(i => i.QtdContada.HasValue && i.Diferenca != 0);
        var confirmar = $"Esta operação vai gerar {pendentesDif} movimento(s) de estoque (entrada/saída) " +
                        $"para igualar o saldo ao físico contado, e marcar o inventário como 'ajustado'.\n\n" +
                        $"Após o ajuste, NÃO é mais possível alterar contagens.\n\nDeseja continuar?";
        if (!MessageService.Confirm(confirmar, "Confirmar ajuste de estoque")) return;

        try
        {
            IsLoading = true;
            LoadingMessage = "Processando ajustes...";
            // Runs only after the user confirms; on an exception nothing after it runs, so the
            // list and details are not reloaded.
            var mov = await _invService.ProcessarAjustesAsync(InventarioAtual.Id, App.UsuarioLogado?.Nome ?? "sistema");
            MessageService.ShowSuccess($"Ajuste concluído: {mov} movimento(s) gerado(s).", "Sucesso");
            await CarregarListaAsync();
            var id = InventarioAtual.Id;
            var detalhe = await _invRepo.ObterPorId(id, incluirItens: true);
            // Applied only while this inventory is still the selection, as in the other reloads.
            if (InventarioSelecionado?.Id == id) InventarioAtual = detalhe;
        }
        catch (Exception ex)
        {
            MessageService.ShowError($"Falha no ajuste: {ex.Message}", "Erro");
        }
        finally
        {
            IsLoading = false;
        }
    }

    // ─────────── Cancelamento ───────────

    private void AbrirCancelamento()
    {
        // Clears the reason on every opening so a previous reason is not reused.
        MotivoCancelamentoEdicao = string.Empty;
        IsCancelDialogOpen = true;
    }

    private async Task CancelarInventarioAsync()
    {
        if (InventarioSelecionado == null) return;
        // A blank or whitespace-only reason keeps the dialog open with a warning.
        if (string.IsNullOrWhiteSpace(MotivoCancelamentoEdicao))
        {
            MessageService.ShowWarning("Informe o motivo do cancelamento.", "Aviso");
            return;
        }

        try
        {
            await _invService.CancelarAsync(InventarioSelecionado.Id, MotivoCancelamentoEdicao, App.UsuarioLogado?.Nome ?? "sistema");
            // The dialog closes only after the service succeeds; on failure it stays open with the
            // typed reason.
            IsCancelDialogOpen = false;
            MessageService.ShowSuccess("Inventário cancelado.", "Sucesso");
            await CarregarListaAsync();
        }
        catch (Exception ex)
        {
            MessageService.ShowError($"Falha ao cancelar: {ex.Message}", "Erro");
        }
    }

    // ─────────── Filtro de itens ───────────

    private void AtualizarItensFiltrados()
    {
        // With no detail loaded the grid gets an empty collection rather than null.
        if (InventarioAtual == null) { ItensFiltrados = new ObservableCollection<InventarioItem>(); return; }

        IEnumerable<InventarioItem> filtrados = InventarioAtual.Itens;
        // A filter key not listed here falls through and keeps every item.
        filtrados = FiltroItem switch
        {
            "contados" => filtrados.Where(i => i.FoiContado),
            "nao_contados" => filtrados.Where(i => !i.FoiContado),
            "divergentes" => filtrados.Where(i => i.TemDivergencia),
            _ => filtrados
        };

        // A new collection is assigned so the property setter raises a change notice for the bound
        // grid.
        ItensFiltrados = new ObservableCollection<InventarioItem>(filtrados);
    }
}
