/*
 * Lists the company's romaneio records and edits one at a time along with its items. CarregarDados
 * loads every record for EmpresaId into Romaneios. AplicarFiltros rebuilds RomaneiosFiltrados from
 * that list whenever the search text or the status filter changes. Including, altering or viewing
 * a record puts it in RomaneioAtual and its items in Itens, then shows the form. Saving writes the
 * header, renumbers and rewrites the items, hides the form through Voltar and reloads the list.
 * Status changes, deletion and printing act directly on RomaneioSelecionado from the list, and
 * totals are recomputed after each add, remove or reload of Itens.
 */
using ERP.Virtual.Helpers;
using ERP.Virtual.Models.Cadastros;
using ERP.Virtual.Models.Logistica;
using ERP.Virtual.Repositories.Cadastros;
using ERP.Virtual.Repositories.Logistica;
using ERP.Virtual.Services;
using System.Collections.ObjectModel;
using System.Windows.Input;

namespace ERP.Virtual.ViewModels.Logistica;

public class RomaneioViewModel : BaseViewModel
{
    private readonly IRomaneioRepository _romRepo;
    private readonly IClienteRepository  _clienteRepo;

    private ObservableCollection<Romaneio> _romaneios = new();
    private ObservableCollection<Romaneio> _romaneiosFiltrados = new();
    private Romaneio? _romaneioSelecionado;
    private Romaneio? _romaneioAtual;
    private ObservableCollection<RomaneioItem> _itens = new();
    private RomaneioItem? _itemSelecionado;
    private string _searchText = string.Empty;
    private string _filtroStatus = "todos";

    /// <summary>
    /// _isIncluindo decides whether ExecutarSalvar inserts a new record or updates an existing one.
    /// </summary>
    private bool _isFormularioVisivel, _isIncluindo, _isVisualizando;
    private int _totalVolumes, _totalItensConferidos;
    private decimal _pesoTotal;

    public ObservableCollection<Romaneio> Romaneios
    {
        get => _romaneios;
        set => SetProperty(ref _romaneios, value);
    }

    public ObservableCollection<Romaneio> RomaneiosFiltrados
    {
        get => _romaneiosFiltrados;
        set => SetProperty(ref _romaneiosFiltrados, value);
    }

    public Romaneio? RomaneioSelecionado
    {
        get => _romaneioSelecionado;
        // TemSelecao is computed and has no setter, so its change notification is raised here
        // whenever the selection changes.
        set { SetProperty(ref _romaneioSelecionado, value); OnPropertyChanged(nameof(TemSelecao)); }
    }

    public Romaneio? RomaneioAtual
    {
        get => _romaneioAtual;
        set => SetProperty(ref _romaneioAtual, value);
    }

    public bool TemSelecao => RomaneioSelecionado != null;

    public ObservableCollection<RomaneioItem> Itens
    {
        get => _itens;
        set => SetProperty(ref _itens, value);
    }

    public RomaneioItem? ItemSelecionado
    {
        get => _itemSelecionado;
        set => SetProperty(ref _itemSelecionado, value);
    }

    public string SearchText
    {
        get => _searchText;
        // Filters are reapplied only when SetProperty returns true, so assigning the same text
        // again does no extra work.
        set { if (SetProperty(ref _searchText, value)) AplicarFiltros(); }
    }

    public string FiltroStatus
    {
        get => _filtroStatus;
        set { if (SetProperty(ref _filtroStatus, value)) AplicarFiltros(); }
    }

    public bool IsFormularioVisivel
    {
        get => _isFormularioVisivel;
        set => SetProperty(ref _isFormularioVisivel, value);
    }

    public bool IsIncluindo
    {
        get => _isIncluindo;
        set => SetProperty(ref _isIncluindo, value);
    }

    public bool IsVisualizando
    {
        get => _isVisualizando;
        set => SetProperty(ref _isVisualizando, value);
    }

    public int TotalVolumes
    {
        get => _totalVolumes;
        set => SetProperty(ref _totalVolumes, value);
    }

    public decimal PesoTotal
    {
        get => _pesoTotal;
        set => SetProperty(ref _pesoTotal, value);
    }

    public int TotalItensConferidos
    {
        get => _totalItensConferidos;
        set => SetProperty(ref _totalItensConferidos, value);
    }

    public ICommand CarregarCommand          { get; }
    public ICommand IncluirCommand           { get; }
    public ICommand AlterarCommand           { get; }
    public ICommand VisualizarCommand        { get; }
    public ICommand ExcluirCommand           { get; }
    public ICommand SalvarCommand            { get; }
    public ICommand VoltarListaCommand       { get; }
    public ICommand VoltarMenuCommand        { get; }
    public ICommand AdicionarItemCommand     { get; }
    public ICommand RemoverItemCommand       { get; }
    public ICommand ConferirCommand          { get; }
    public ICommand ExpedirCommand           { get; }
    public ICommand CancelarRomaneioCommand  { get; }
    public ICommand ImprimirCommand          { get; }

    /// <summary>
    /// Uses the logged-in user's company, then App.EmpresaAtual, and finally Guid.Empty. The
    /// repository queries receive that value as it is.
    /// </summary>
    public Guid EmpresaId => App.UsuarioLogado?.EmpresaId ?? App.EmpresaAtual?.Id ?? Guid.Empty;

    public RomaneioViewModel(IRomaneioRepository romRepo, IClienteRepository clienteRepo)
    {
        _romRepo    = romRepo;
        _clienteRepo = clienteRepo;

        CarregarCommand   = new AsyncRelayCommand(async _ => await CarregarDados());
        IncluirCommand    = new AsyncRelayCommand(async _ => await ExecuteAsync(ExecutarIncluir));
        // Commands that work on a chosen record pass TemSelecao as their can-execute predicate.
        AlterarCommand    = new AsyncRelayCommand(async _ => await ExecutarAlterar(),   _ => TemSelecao);
        VisualizarCommand = new AsyncRelayCommand(async _ => await ExecutarVisualizar(), _ => TemSelecao);
        ExcluirCommand    = new AsyncRelayCommand(async _ => await ExecutarExcluir(),    _ => TemSelecao);
        SalvarCommand     = new AsyncRelayCommand(async _ => await ExecutarSalvar());

        // The reload is started without being awaited, so the form is hidden first and the list
        // refreshes afterwards.
        VoltarListaCommand  = new RelayCommand(_ => { Voltar(); _ = CarregarDados(); });
        // Goes back through the navigation history when there is one, and otherwise opens the
        // dashboard.
        VoltarMenuCommand   = new RelayCommand(_ => { if (NavigationService.CanGoBack) NavigationService.GoBack(); else NavigationService.NavigateTo<DashboardViewModel>(); });
        AdicionarItemCommand = new RelayCommand(_ => AdicionarItem());
        RemoverItemCommand   = new RelayCommand(_ => RemoverItem(), _ => ItemSelecionado != null);

        ConferirCommand      = new AsyncRelayCommand(async _ => await AlterarStatus("conferido"),  _ => TemSelecao);
        ExpedirCommand       = new AsyncRelayCommand(async _ => await AlterarStatus("expedido"),   _ => TemSelecao);
        CancelarRomaneioCommand = new AsyncRelayCommand(async _ => await AlterarStatus("cancelado"), _ => TemSelecao);
        ImprimirCommand      = new AsyncRelayCommand(async _ => await Imprimir(), _ => TemSelecao);

        // The first load is started without being awaited, and its busy message and any failure
        // are left to ExecuteAsync.
        _ = CarregarDados();
    }

    private async Task CarregarDados()
    {
        await ExecuteAsync(async () =>
        {
            var lista = await _romRepo.ListarPorEmpresa(EmpresaId);
            // The bound collections are replaced inside RunOnUI after the repository call
            // completes.
            RunOnUI(() =>
            {
                Romaneios = new ObservableCollection<Romaneio>(lista);
                AplicarFiltros();
            });
        }, "Carregando romaneios...");
    }

    private void AplicarFiltros()
    {
        // Filters build up lazily over Romaneios and end in a new collection, so Romaneios itself
        // is never reduced. With status "aberto" and text " Silva ", only open records whose
        // number, Motorista or TransportadoraNome contains "silva" are kept.
        var lista = Romaneios.AsEnumerable();

        if (!string.IsNullOrEmpty(FiltroStatus) && FiltroStatus != "todos")
            lista = lista.Where(r => r.Status == FiltroStatus);

        if (!string.IsNullOrWhiteSpace(SearchText))
        {
            // The text is trimmed and lowercased. The two name checks ignore case and treat a null
            // name as no match, while NumeroFormatado uses plain Contains.
            var txt = SearchText.Trim().ToLowerInvariant();
            lista = lista.Where(r =>
                r.NumeroFormatado.Contains(txt) ||
                (r.Motorista?.Contains(txt, StringComparison.OrdinalIgnoreCase) ?? false) ||
                (r.TransportadoraNome?.Contains(txt, StringComparison.OrdinalIgnoreCase) ?? false));
        }

        RomaneiosFiltrados = new ObservableCollection<Romaneio>(lista);
    }

    private async Task ExecutarIncluir()
    {
        // The next number is fetched before the form opens, and the new record starts with no
        // items until AdicionarItem is used.
        var proximoNumero = await _romRepo.ObterProximoNumero(EmpresaId);
        RomaneioAtual  = new Romaneio { Numero = proximoNumero, EmpresaId = EmpresaId, CriadoPor = App.UsuarioLogado?.Nome };
        Itens          = new ObservableCollection<RomaneioItem>();
        RecalcularTotais();
        IsIncluindo    = true;
        IsVisualizando = false;
        IsFormularioVisivel = true;
    }

    private async Task ExecutarAlterar()
    {
        if (RomaneioSelecionado == null) return;
        // Only "aberto" and "conferido" records can be edited, and any other status, including
        // unknown values, stops here with a warning.
        if (RomaneioSelecionado.Status != "aberto" && RomaneioSelecionado.Status != "conferido")
        {
            MessageService.ShowWarning("Apenas romaneios Abertos ou Conferidos podem ser alterados.", "Aviso");
            return;
        }
        // RomaneioAtual is the same object as the selected list entry, so AlteradoPor and any form
        // edits change that instance directly. Its items are loaded fresh from the repository.
        RomaneioAtual = RomaneioSelecionado;
        RomaneioAtual.AlteradoPor = App.UsuarioLogado?.Nome;
        var itens     = await _romRepo.ListarItensPorRomaneio(RomaneioAtual.Id);
        Itens         = new ObservableCollection<RomaneioItem>(itens);
        RecalcularTotais();
        IsIncluindo    = false;
        IsVisualizando = false;
        IsFormularioVisivel = true;
    }

    private async Task ExecutarVisualizar()
    {
        if (RomaneioSelecionado == null) return;
        RomaneioAtual = RomaneioSelecionado;
        var itens     = await _romRepo.ListarItensPorRomaneio(RomaneioAtual.Id);
        Itens         = new ObservableCollection<RomaneioItem>(itens);
        RecalcularTotais();
        // IsIncluindo is left as it was, and only IsVisualizando marks this mode.
        IsVisualizando = true;
        IsFormularioVisivel = true;
    }

    private async Task ExecutarSalvar()
    {
        if (RomaneioAtual == null) return;
        // An empty item list stops the save before any repository call.
        if (!Itens.Any()) { MessageService.ShowWarning("Adicione ao menos um item ao romaneio.", "Aviso"); return; }
        // Totals are recomputed and copied onto the header right before writing, so item quantity
        // or weight edits made since the last add or remove are included.
        RecalcularTotais();
        RomaneioAtual.TotalVolumes = TotalVolumes;
        RomaneioAtual.PesoTotalKg  = PesoTotal;

        await ExecuteAsync(async () =>
        {
            if (IsIncluindo)
            {
                await _romRepo.Inserir(RomaneioAtual);
                // Inserir runs before the items are written, and each item then gets the record's
                // Id. Items are renumbered 1..n in display order, so removing the second of three
                // saves the old third as sequence 2.
                int seq = 1;
                foreach (var item in Itens) { item.RomaneioId = RomaneioAtual.Id; item.Sequencia = seq++; await _romRepo.InserirItem(item); }
            }
            else
            {
                await _romRepo.Atualizar(RomaneioAtual);
                // Updating replaces every item: the stored rows are removed first and each entry
                // in Itens is then inserted again.
                await _romRepo.RemoverItensPorRomaneio(RomaneioAtual.Id);
                int seq = 1;
                foreach (var item in Itens) { item.RomaneioId = RomaneioAtual.Id; item.Sequencia = seq++; await _romRepo.InserirItem(item); }
            }
            RunOnUI(() => MessageService.ShowSuccess("Romaneio salvo com sucesso!", "Sucesso"));
            // Voltar comes after all writes in this block, so a throw during any write skips it
            // and the form stays open.
            Voltar();
            await CarregarDados();
        }, "Salvando romaneio...");
    }

    private async Task ExecutarExcluir()
    {
        if (RomaneioSelecionado == null) return;
        // Only "expedido" records are blocked from deletion, and records with any other status,
        // including "cancelado", can be deleted after confirmation.
        if (RomaneioSelecionado.Status == "expedido")
        {
            MessageService.ShowWarning("Romaneios expedidos não podem ser excluídos.", "Aviso");
            return;
        }
        if (!MessageService.Confirm($"Excluir Romaneio #{RomaneioSelecionado.NumeroFormatado}?", "Confirmar")) return;
        await _romRepo.Excluir(RomaneioSelecionado.Id);
        await CarregarDados();
    }

    private void Voltar()
    {
        IsFormularioVisivel = false;
        RomaneioAtual       = null;
        // Itens is cleared in place, so the collection instance bound to the view stays the same.
        Itens.Clear();
        RecalcularTotais();
    }

    private void AdicionarItem()
    {
        if (RomaneioAtual == null) return;
        // Count + 1 is only a provisional sequence, because ExecutarSalvar renumbers every item. A
        // new item starts with one volume.
        var item = new RomaneioItem { RomaneioId = RomaneioAtual.Id, Sequencia = Itens.Count + 1, QuantidadeVolumes = 1 };
        Itens.Add(item);
        RecalcularTotais();
    }

    private void RemoverItem()
    {
        if (ItemSelecionado == null) return;
        Itens.Remove(ItemSelecionado);
        ItemSelecionado = null;
        RecalcularTotais();
    }

    private void RecalcularTotais()
    {
        // TotalItensConferidos counts only items whose Conferido flag is set.
        TotalVolumes       = Itens.Sum(i => i.QuantidadeVolumes);
        PesoTotal          = Itens.Sum(i => i.PesoKg);
        TotalItensConferidos = Itens.Count(i => i.Conferido);
    }

    private async Task AlterarStatus(string novoStatus)
    {
        if (RomaneioSelecionado == null) return;
        // "expedido" and "cancelado" are final states that allow no further change. Moving to
        // "conferido" needs no confirmation.
        if (RomaneioSelecionado.Status == "expedido" || RomaneioSelecionado.Status == "cancelado")
        {
            MessageService.ShowWarning("Romaneios expedidos ou cancelados não podem ter o status alterado.", "Aviso");
            return;
        }
        // If the code is missing from StatusOptions, the label falls back to the code itself, so
        // the message would show "expedido" as it is.
        var label = Romaneio.StatusOptions.GetValueOrDefault(novoStatus, novoStatus);

        if (novoStatus == "expedido")
        {
            // Expedition checks the items stored in the repository, not the Itens collection in
            // the form.
            var itens = await _romRepo.ListarItensPorRomaneio(RomaneioSelecionado.Id);
            if (!itens.Any()) { MessageService.ShowWarning("O romaneio não possui itens para expedir.", "Aviso"); return; }
            if (!MessageService.Confirm($"Expedir Romaneio #{RomaneioSelecionado.NumeroFormatado}?\n\nEsta ação não poderá ser desfeita.", "Confirmar")) return;
        }
        else if (novoStatus == "cancelado")
        {
            if (!MessageService.Confirm($"Cancelar Romaneio #{RomaneioSelecionado.NumeroFormatado}?", "Confirmar")) return;
        }

        // The user's Nome is passed with the change and is null when no user is logged in.
        await _romRepo.AlterarStatus(RomaneioSelecionado.Id, novoStatus, App.UsuarioLogado?.Nome);
        MessageService.ShowSuccess($"Romaneio #{RomaneioSelecionado.NumeroFormatado} atualizado para: {label}.", "Sucesso");
        await CarregarDados();
    }

    private async Task Imprimir()
    {
        if (RomaneioSelecionado == null) return;
        await ExecuteAsync(async () =>
        {
            var itens = await _romRepo.ListarItensPorRomaneio(RomaneioSelecionado.Id);
            // The selected record's own Itens collection is refilled from the repository, so the
            // PDF is built from the saved items.
            RomaneioSelecionado.Itens.Clear();
            foreach (var it in itens) RomaneioSelecionado.Itens.Add(it);
            Services.Logistica.RomaneioPdfService.GerarEAbrir(RomaneioSelecionado);
        }, "Gerando romaneio...");
    }
}
