/*
 * Runs the purchase order screen. It loads the current company's orders and its active lookup
 * data, switches between a list and an edit form, and edits an order's header and items in memory
 * until they are saved through the order repository. Edit actions work on PedidoAtual, while
 * approve, receive, cancel, delete and print work on the list row PedidoSelecionado. Receiving
 * runs these steps in order: it posts stock entries, updates the last cost, creates one payable
 * and posts an accounting entry. Cancelling an approved or partly received order reverses its
 * stock and cancels its open payables.
 */
using System.Collections.ObjectModel;
using System.Windows.Input;
using ERP.Virtual.Data;
using ERP.Virtual.Helpers;
using ERP.Virtual.Models.Cadastros;
using ERP.Virtual.Models.Compras;
using ERP.Virtual.Models.Estoque;
using ERP.Virtual.Models.Financeiro;
using ERP.Virtual.Repositories.Cadastros;
using ERP.Virtual.Repositories.Compras;
using ERP.Virtual.Repositories.Estoque;
using ERP.Virtual.Repositories.Financeiro;
using ERP.Virtual.Services;
using ERP.Virtual.Views.Comercial;

namespace ERP.Virtual.ViewModels.Compras;

public class PedidoCompraViewModel : BaseViewModel
{
    private readonly IPedidoCompraRepository _pedidoRepo;
    private readonly IFornecedorRepository _fornecedorRepo;
    private readonly IProdutoRepository _produtoRepo;
    private readonly ITransportadoraRepository _transpRepo;
    private readonly IEstoqueRepository _estoqueRepo;
    private readonly IArmazemRepository _armazemRepo;
    private readonly IContaPagarRepository _cpRepo;
    private readonly IBancoRepository _bancoRepo;
    private readonly IProdutoCustoRepository _produtoCustoRepo;
    /// <summary>
    /// The fiscal operation and company repositories are not constructor parameters; they are
    /// fetched from App.GetService when the view model is built.
    /// </summary>
    private readonly ERP.Virtual.Repositories.Fiscal.ICfopTributoRepository _cfopRepo;
    private readonly ERP.Virtual.Repositories.Cadastros.IEmpresaRepository _empresaRepo;

    /// <summary>
    /// Company scope for every query and every new record. It uses the logged user's company, then
    /// the current company, and falls back to Guid.Empty when neither is set.
    /// </summary>
    public Guid EmpresaId => App.UsuarioLogado?.EmpresaId ?? App.EmpresaAtual?.Id ?? Guid.Empty;

    // Caches para LookUp
    private List<Fornecedor> _fornecedoresCache = new();
    /// <summary>
    /// These caches hold only active records. CarregarDados refills them, and each lookup command
    /// reloads its own cache only when it is empty.
    /// </summary>
    private List<Produto> _produtosCache = new();
    private List<Transportadora> _transportadorasCache = new();

    // Lista principal
    private ObservableCollection<PedidoCompra> _pedidos = new();
    /// <summary>
    /// Each load replaces the whole collection instead of editing it in place.
    /// </summary>
    public ObservableCollection<PedidoCompra> Pedidos
    {
        get => _pedidos;
        set => SetProperty(ref _pedidos, value);
    }

    private PedidoCompra? _pedidoSelecionado;
    /// <summary>
    /// The setter also raises TemPedidoSelecionado, which the print command's can-execute check
    /// reads.
    /// </summary>
    public PedidoCompra? PedidoSelecionado
    {
        get => _pedidoSelecionado;
        set
        {
            SetProperty(ref _pedidoSelecionado, value);
            OnPropertyChanged(nameof(TemPedidoSelecionado));
        }
    }

    // Pedido em edição
    private PedidoCompra? _pedidoAtual;
    /// <summary>
    /// Working order shown in the form. Include creates a new instance, edit and view assign the
    /// copy returned by BuscarPorId, and save or cancel set it back to null.
    /// </summary>
    public PedidoCompra? PedidoAtual
    {
        get => _pedidoAtual;
        set => SetProperty(ref _pedidoAtual, value);
    }

    // Item selecionado na grade
    private PedidoCompraItem? _itemSelecionado;
    public PedidoCompraItem? ItemSelecionado
    {
        get => _itemSelecionado;
        set => SetProperty(ref _itemSelecionado, value);
    }

    private bool _isListaVisivel = true;
    /// <summary>
    /// IsListaVisivel and IsEdicaoVisivel are only changed together, by MostrarEdicao and
    /// ExecutarCancelarEdicao, so one panel shows at a time.
    /// </summary>
    public bool IsListaVisivel
    {
        get => _isListaVisivel;
        set => SetProperty(ref _isListaVisivel, value);
    }

    private bool _isEdicaoVisivel;
    public bool IsEdicaoVisivel
    {
        get => _isEdicaoVisivel;
        set => SetProperty(ref _isEdicaoVisivel, value);
    }

    private bool _isIncluindo;
    /// <summary>
    /// Decides between Inserir and Atualizar in ExecutarSalvar. Cancel does not reset it; only the
    /// next include, edit or view changes it.
    /// </summary>
    public bool IsIncluindo
    {
        get => _isIncluindo;
        set => SetProperty(ref _isIncluindo, value);
    }

    private bool _isVisualizando;
    /// <summary>
    /// Set by view and cleared by include and edit. While it is true, ExecutarRemoverItem does
    /// nothing.
    /// </summary>
    public bool IsVisualizando
    {
        get => _isVisualizando;
        set => SetProperty(ref _isVisualizando, value);
    }

    public bool TemPedidoSelecionado => PedidoSelecionado != null;

    private string? _fornecedorInfo;
    /// <summary>
    /// Supplier label for the form. Include and LimparFornecedorCommand clear it; edit, view and
    /// supplier selection fill it.
    /// </summary>
    public string? FornecedorInfo
    {
        get => _fornecedorInfo;
        set => SetProperty(ref _fornecedorInfo, value);
    }

    // ─── TES options (carregados do banco) ────────────────────
    private ObservableCollection<ERP.Virtual.Models.Fiscal.CfopTributo> _tesOptions = new();
    /// <summary>
    /// AplicarTesAoItemPc looks up an item's TES here by Id. An Id missing from this list leaves
    /// the item's fiscal fields unchanged.
    /// </summary>
    public ObservableCollection<ERP.Virtual.Models.Fiscal.CfopTributo> TesOptions
    {
        get => _tesOptions;
        set => SetProperty(ref _tesOptions, value);
    }

    // Evento para abrir modal de lote após adicionar item
    public event Action<PedidoCompraItem>? ItemAdicionado;

    // Commands
    public ICommand CarregarCommand { get; }
    public ICommand IncluirCommand { get; }
    public ICommand AlterarCommand { get; }
    public ICommand VisualizarCommand { get; }
    public ICommand ExcluirCommand { get; }
    public ICommand SalvarCommand { get; }
    public ICommand CancelarCommand { get; }
    public ICommand VoltarListaCommand { get; }
    public ICommand VoltarMenuCommand { get; }
    public ICommand SelecionarFornecedorCommand { get; }
    public ICommand LimparFornecedorCommand { get; }
    public ICommand SelecionarTransportadoraCommand { get; }
    public ICommand LimparTransportadoraCommand { get; }
    public ICommand AdicionarProdutoCommand { get; }
    public ICommand RemoverItemCommand { get; }
    public ICommand AprovarCommand { get; }
    public ICommand CancelarPedidoCommand { get; }
    public ICommand ReceberCommand { get; }
    public ICommand ImprimirPedidoCommand { get; }

    /// <summary>
    /// Wires each command to its handler, then starts the first load without awaiting it, so the
    /// lists fill in after construction returns.
    /// </summary>
    public PedidoCompraViewModel(
        IPedidoCompraRepository pedidoRepo,
        IFornecedorRepository fornecedorRepo,
        IProdutoRepository produtoRepo,
        ITransportadoraRepository transpRepo,
        IEstoqueRepository estoqueRepo,
        IArmazemRepository armazemRepo,
        IContaPagarRepository cpRepo,
        IBancoRepository bancoRepo,
        IProdutoCustoRepository produtoCustoRepo)
    {
        _pedidoRepo = pedidoRepo;
        _fornecedorRepo = fornecedorRepo;
        _produtoRepo = produtoRepo;
        _transpRepo = transpRepo;
        _estoqueRepo = estoqueRepo;
        _armazemRepo = armazemRepo;
        _cpRepo = cpRepo;
        _bancoRepo = bancoRepo;
        _produtoCustoRepo = produtoCustoRepo;
        _cfopRepo = App.GetService<ERP.Virtual.Repositories.Fiscal.ICfopTributoRepository>();
        _empresaRepo = App.GetService<ERP.Virtual.Repositories.Cadastros.IEmpresaRepository>();

        CarregarCommand = new AsyncRelayCommand(async _ => await CarregarDados());
        IncluirCommand = new AsyncRelayCommand(async _ => await ExecutarIncluir());
        AlterarCommand = new AsyncRelayCommand(async _ => await ExecutarAlterar());
        VisualizarCommand = new AsyncRelayCommand(async _ => await ExecutarVisualizar());
        ExcluirCommand = new AsyncRelayCommand(async _ => await ExecutarExcluir());
        SalvarCommand = new AsyncRelayCommand(async _ => await ExecutarSalvar());
        // Cancel and back-to-list share one handler, which discards PedidoAtual without saving.
        CancelarCommand = new RelayCommand(_ => ExecutarCancelarEdicao());
        VoltarListaCommand = new RelayCommand(_ => ExecutarCancelarEdicao());
        // Goes back when navigation history exists; otherwise it opens the dashboard.
        VoltarMenuCommand = new RelayCommand(_ =>
        {
            if (NavigationService.CanGoBack)
                NavigationService.GoBack();
            else
                NavigationService.NavigateTo<DashboardViewModel>();
        });
        SelecionarFornecedorCommand = new AsyncRelayCommand(async _ => await ExecutarSelecionarFornecedor());
        // Clears only the supplier identity fields. A payment condition copied from the supplier
        // at selection time stays on the order.
        LimparFornecedorCommand = new RelayCommand(_ =>
        {
            if (PedidoAtual != null)
            {
                PedidoAtual.FornecedorId = Guid.Empty;
                PedidoAtual.FornecedorCodigo = 0;
                PedidoAtual.FornecedorNome = "";
                PedidoAtual.FornecedorCpfCnpj = null;
                FornecedorInfo = null;
            }
        });
        SelecionarTransportadoraCommand = new AsyncRelayCommand(async _ => await ExecutarSelecionarTransportadora());
        LimparTransportadoraCommand = new RelayCommand(_ =>
        {
            if (PedidoAtual != null)
            {
                PedidoAtual.TransportadoraId = null;
                PedidoAtual.TransportadoraNome = null;
            }
        });
        AdicionarProdutoCommand = new AsyncRelayCommand(async _ => await ExecutarAdicionarProduto());
        RemoverItemCommand = new RelayCommand(_ => ExecutarRemoverItem());
        // Only approval goes through ExecutarAlterarStatus. Cancel and receive have their own
        // handlers because they also touch stock and payables.
        AprovarCommand = new AsyncRelayCommand(async _ => await ExecutarAlterarStatus("aprovado"));
        CancelarPedidoCommand = new AsyncRelayCommand(async _ => await ExecutarCancelarPedido());
        ReceberCommand = new AsyncRelayCommand(async _ => await ExecutarReceber());
        // Printing is enabled only while a list row is selected.
        ImprimirPedidoCommand = new AsyncRelayCommand(async _ => await ExecutarImprimir(),
            _ => TemPedidoSelecionado);

        _ = CarregarDados();
    }

    /// <summary>
    /// Reads orders, suppliers, products, transporters and TES entries (filtered by "E" and active
    /// only) one after another. The three caches are assigned right away. Pedidos and TesOptions
    /// are replaced together on the UI thread.
    /// </summary>
    private async Task CarregarDados()
    {
        await ExecuteAsync(async () =>
        {
            var pedidos = await _pedidoRepo.ListarPorEmpresa(EmpresaId);

            var fornecedores = await _fornecedorRepo.ListarPorEmpresa(EmpresaId);
            _fornecedoresCache = fornecedores.Where(f => f.Status == "ativo").ToList();

            var produtos = await _produtoRepo.ListarPorEmpresa(EmpresaId);
            _produtosCache = produtos.Where(p => p.Status == "ativo").ToList();

            var transportadoras = await _transpRepo.ListarPorEmpresa(EmpresaId);
            _transportadorasCache = transportadoras.Where(t => t.IsAtivo).ToList();

            var tes = await _cfopRepo.ListarPorEmpresa(EmpresaId, "E", apenasAtivos: true);

            RunOnUI(() =>
            {
                Pedidos = new ObservableCollection<PedidoCompra>(pedidos);
                TesOptions = new ObservableCollection<ERP.Virtual.Models.Fiscal.CfopTributo>(tes);
            });
        });
    }

    // ─── TES: subscreve item + aplica defaults fiscais ────────

    private void SubscreverItemPc(PedidoCompraItem item)
    {
        // Each call adds a new handler. Items are subscribed once, when they are loaded or
        // created, so changing an item's TesId immediately refreshes its Cfop and CstIcms.
        item.PropertyChanged += (s, e) =>
        {
            if (e.PropertyName == nameof(PedidoCompraItem.TesId) && s is PedidoCompraItem pc)
                AplicarTesAoItemPc(pc);
        };
    }

    /// <summary>
    /// Copies the TES's CFOP and ICMS CST onto the item. The resale CST is used when present, and
    /// the final-consumer CST only when the resale one is null. A null TesId, or an Id not found in
    /// TesOptions, leaves the item untouched.
    /// </summary>
    private void AplicarTesAoItemPc(PedidoCompraItem item)
    {
        if (!item.TesId.HasValue) return;
        var tes = TesOptions.FirstOrDefault(t => t.Id == item.TesId);
        if (tes == null) return;
        item.Cfop = tes.Cfop;
        item.CstIcms = tes.CstIcmsRevenda ?? tes.CstIcmsConsFinal;
    }

    /// <summary>
    /// Gets the next order number from the repository before opening the form. The new order is
    /// type N with CIF freight, open status and today's date, and its creator is the logged user's
    /// name or "Sistema".
    /// </summary>
    private async Task ExecutarIncluir()
    {
        var numero = await _pedidoRepo.ObterProximoNumero(EmpresaId);
        PedidoAtual = new PedidoCompra
        {
            Id = Guid.NewGuid(),
            Numero = numero,
            EmpresaId = EmpresaId,
            DataEmissao = DateTime.Today,
            TipoPedido = "N",
            TipoFrete = "CIF",
            Status = "aberto",
            CriadoPor = App.UsuarioLogado?.Nome ?? "Sistema"
        };
        FornecedorInfo = null;
        IsIncluindo = true;
        IsVisualizando = false;
        MostrarEdicao();
    }

    private async Task ExecutarAlterar()
    {
        // Only open orders can be edited; any other status, or no selection, returns without a
        // message.
        if (PedidoSelecionado == null || PedidoSelecionado.Status != "aberto")
            return;

        // PedidoAtual is assigned before the null check. If the order is not found, the form state
        // is cleared and the screen stays on the list.
        var pedido = await _pedidoRepo.BuscarPorId(PedidoSelecionado.Id);
        PedidoAtual = pedido;
        if (pedido == null) return;

        pedido.AlteradoPor = App.UsuarioLogado?.Nome ?? "Sistema";
        foreach (var item in pedido.Itens)
            SubscreverItemPc(item);

        // Example: code 42 with name "Alfa" gives "000042 - Alfa". With code 0 only the name is
        // shown.
        FornecedorInfo = pedido.FornecedorCodigo > 0
            ? $"{pedido.FornecedorCodigo:D6} - {pedido.FornecedorNome}"
            : pedido.FornecedorNome;
        IsIncluindo = false;
        IsVisualizando = false;
        MostrarEdicao();
    }

    private async Task ExecutarVisualizar()
    {
        if (PedidoSelecionado == null)
            return;

        // Any status can be viewed. The order is loaded the same way as for editing, but
        // IsVisualizando blocks item removal.
        var pedido = await _pedidoRepo.BuscarPorId(PedidoSelecionado.Id);
        PedidoAtual = pedido;
        if (pedido == null) return;
        foreach (var item in pedido.Itens) SubscreverItemPc(item);
        FornecedorInfo = pedido.FornecedorCodigo > 0
            ? $"{pedido.FornecedorCodigo:D6} - {pedido.FornecedorNome}"
            : pedido.FornecedorNome;
        IsIncluindo = false;
        IsVisualizando = true;
        MostrarEdicao();
    }

    /// <summary>
    /// Checks run in order: the model rules in Validar, then a TES on every item that is not
    /// cancelled, then the totals are recalculated. The first failing check shows a warning and
    /// nothing is saved.
    /// </summary>
    private async Task ExecutarSalvar()
    {
        if (PedidoAtual == null) return;

        var erro = PedidoAtual.Validar();
        if (erro != null)
        {
            MessageService.ShowWarning(erro);
            return;
        }

        // Validação fiscal: cada item exige TES.
        var semTes = PedidoAtual.Itens
            .Where(i => i.StatusItem != "cancelado" && i.TesId == null)
            .ToList();
        // The warning lists one line per item without a TES, in the form "• Item 2 — code — name".
        if (semTes.Any())
        {
            var linhas = semTes.Select(i => $"  • Item {i.Item} — {i.ProdutoCodigo} — {i.ProdutoNome}");
            MessageService.ShowWarning(
                "Selecione a TES (Tipo de Operação Fiscal) de cada item antes de salvar:\n\n" +
                string.Join("\n", linhas));
            return;
        }

        // Recalcular totais
        PedidoAtual.RecalcularTotais();

        await ExecuteAsync(async () =>
        {
            bool success;
            // IsIncluindo picks insert or update. A false result shows no message here and leaves
            // the form open for another try.
            if (IsIncluindo)
                success = await _pedidoRepo.Inserir(PedidoAtual);
            else
                success = await _pedidoRepo.Atualizar(PedidoAtual);

            if (success)
            {
                RunOnUI(() =>
                {
                    // The message reads IsIncluindo and PedidoAtual before ExecutarCancelarEdicao
                    // sets PedidoAtual to null.
                    MessageService.ShowSuccess(
                        IsIncluindo ? $"Pedido de Compra #{PedidoAtual.NumeroFormatado} criado com sucesso." : $"Pedido #{PedidoAtual.NumeroFormatado} atualizado.");
                    ExecutarCancelarEdicao();
                });
                await CarregarDados();
            }
        });
    }

    private async Task ExecutarExcluir()
    {
        // Only open orders can be deleted, and the user must confirm. After deletion the list is
        // reloaded.
        if (PedidoSelecionado == null || PedidoSelecionado.Status != "aberto")
            return;

        if (!MessageService.ShowQuestion($"Excluir o Pedido #{PedidoSelecionado.NumeroFormatado}?"))
            return;

        await ExecuteAsync(async () =>
        {
            await _pedidoRepo.Excluir(PedidoSelecionado.Id);
            MessageService.ShowSuccess("Pedido excluído.");
            await CarregarDados();
        });
    }

    /// <summary>
    /// Discards the working order without saving and shows the list. IsIncluindo and IsVisualizando
    /// keep their values.
    /// </summary>
    private void ExecutarCancelarEdicao()
    {
        PedidoAtual = null;
        IsListaVisivel = true;
        IsEdicaoVisivel = false;
    }

    private void MostrarEdicao()
    {
        IsListaVisivel = false;
        IsEdicaoVisivel = true;
    }

    // ─── LOOKUPS ──────────────────────────────────────────────

    private async Task ExecutarSelecionarFornecedor()
    {
        if (PedidoAtual == null) return;

        // Reloads active suppliers only when the cache is empty. A company with no active
        // suppliers is therefore queried again on every lookup.
        if (!_fornecedoresCache.Any())
        {
            var f = await _fornecedorRepo.ListarPorEmpresa(EmpresaId);
            _fornecedoresCache = f.Where(x => x.Status == "ativo").ToList();
        }

        var w = new LookupFornecedorWindow(_fornecedoresCache);
        if (w.ShowDialog() == true && w.FornecedorSelecionado != null)
        {
            var f = w.FornecedorSelecionado;
            PedidoAtual.FornecedorId = f.Id;
            PedidoAtual.FornecedorCodigo = f.Codigo;
            PedidoAtual.FornecedorNome = f.RazaoSocial ?? "";
            PedidoAtual.FornecedorCpfCnpj = f.CpfCnpj;
            // The supplier's payment condition replaces the order's only when it has text;
            // otherwise the order keeps its current condition.
            if (!string.IsNullOrWhiteSpace(f.CondicaoPagamento))
                PedidoAtual.CondicaoPagamento = f.CondicaoPagamento;
            FornecedorInfo = $"{f.Codigo:D6} - {f.RazaoSocial}";
        }
    }

    private async Task ExecutarSelecionarTransportadora()
    {
        if (PedidoAtual == null) return;

        if (!_transportadorasCache.Any())
        {
            var t = await _transpRepo.ListarPorEmpresa(EmpresaId);
            _transportadorasCache = t.Where(x => x.IsAtivo).ToList();
        }

        // The current TransportadoraId is passed to the window together with the cached active
        // list.
        var w = new LookupTransportadoraWindow(_transportadorasCache, PedidoAtual.TransportadoraId);
        if (w.ShowDialog() == true && w.TransportadoraSelecionada != null)
        {
            var t = w.TransportadoraSelecionada;
            PedidoAtual.TransportadoraId = t.Id;
            // A null RazaoSocial is stored as an empty string.
            PedidoAtual.TransportadoraNome = t.RazaoSocial ?? "";
        }
    }

    private async Task ExecutarAdicionarProduto()
    {
        if (PedidoAtual == null) return;

        if (!_produtosCache.Any())
        {
            var p = await _produtoRepo.ListarPorEmpresa(EmpresaId);
            _produtosCache = p.Where(x => x.Status == "ativo").ToList();
        }

        var w = new LookupProdutoWindow(_produtosCache);
        // The window can return several products; each one is handled on its own.
        if (w.ShowDialog() == true && w.ProdutosSelecionados.Count > 0)
        {
            PedidoCompraItem? primeiroItem = null;
            foreach (var prod in w.ProdutosSelecionados)
            {
                // A product that already has a line not cancelled is skipped, so picking it again
                // adds no duplicate. A cancelled line for the same product does not block a new
                // one.
                if (PedidoAtual.Itens.Any(i => i.ProdutoId == prod.Id && i.StatusItem != "cancelado"))
                    continue;

                // Item number is Count + 1 and counts cancelled lines too, so with three lines the
                // new one is 4. The price is the cost when above zero, otherwise the sale price:
                // cost 0 and sale 12.50 gives 12.50. Unit defaults to UN and warehouse to 01.
                var item = new PedidoCompraItem
                {
                    Id = Guid.NewGuid(),
                    PedidoCompraId = PedidoAtual.Id,
                    Item = PedidoAtual.Itens.Count + 1,
                    ProdutoId = prod.Id,
                    ProdutoCodigo = prod.CodigoDisplay,
                    ProdutoNome = prod.Nome,
                    Unidade = prod.UnidadeMedida ?? "UN",
                    Quantidade = 1,
                    PrecoUnitario = prod.PrecoCusto > 0 ? prod.PrecoCusto : prod.PrecoVenda,
                    Ncm = prod.Ncm,
                    ArmazemDestino = prod.ArmazemPadrao ?? "01",
                    StatusItem = "aberto"
                };
                // Subscribed before it is added, so a TES chosen later in the grid updates the
                // item's fiscal fields.
                SubscreverItemPc(item);
                PedidoAtual.Itens.Add(item);
                primeiroItem ??= item;
            }
            // Totals are recalculated once after the loop. Only the first newly added item raises
            // ItemAdicionado; if every chosen product was skipped, no event is raised.
            PedidoAtual.RecalcularTotais();

            // Disparar abertura do modal de lote para o primeiro item adicionado
            if (primeiroItem != null)
                ItemAdicionado?.Invoke(primeiroItem);
        }
    }

    private void ExecutarRemoverItem()
    {
        // Removal needs an order in the form and is blocked in view mode.
        if (PedidoAtual == null || IsVisualizando)
            return;

        if (ItemSelecionado == null)
        {
            MessageService.ShowWarning("Selecione o item para remover.");
            return;
        }

        if (!MessageService.ShowQuestion($"Remover o item {ItemSelecionado.Item} - {ItemSelecionado.ProdutoNome}?"))
            return;

        // The line is removed from the collection rather than marked cancelled.
        PedidoAtual.Itens.Remove(ItemSelecionado);
        ItemSelecionado = null;

        // Renumerar
        int seq = 1;
        foreach (var item in PedidoAtual.Itens)
            item.Item = seq++;

        PedidoAtual.RecalcularTotais();
    }

    // ─── ALTERAÇÃO DE STATUS ────────────────────────────────

    private async Task ExecutarAlterarStatus(string novoStatus)
    {
        // An order that is already approved gets its own warning. Any status other than open is
        // refused with the current status text.
        if (PedidoSelecionado == null) return;

        if (novoStatus == "aprovado" && PedidoSelecionado.Status == "aprovado")
        {
            MessageService.ShowWarning(
                $"O Pedido #{PedidoSelecionado.NumeroFormatado} já está aprovado.");
            return;
        }

        if (novoStatus == "aprovado" && PedidoSelecionado.Status != "aberto")
        {
            MessageService.ShowWarning(
                $"Somente pedidos com status 'Aberto' podem ser aprovados.\nStatus atual: {PedidoSelecionado.StatusTexto}");
            return;
        }

        var statusOptions = ERP.Virtual.Models.Compras.PedidoCompra.StatusOptions;
        // Falls back to the raw status key when StatusOptions has no label for it.
        var textoStatus = statusOptions.GetValueOrDefault(novoStatus, novoStatus);
        if (!MessageService.ShowQuestion($"Alterar Pedido #{PedidoSelecionado.NumeroFormatado} para '{textoStatus}'?"))
            return;

        await ExecuteAsync(async () =>
        {
            var usuario = App.UsuarioLogado?.Nome ?? "Sistema";
            // Only a true result from the repository updates the row, shows success and reloads
            // the list.
            if (await _pedidoRepo.AlterarStatus(PedidoSelecionado.Id, novoStatus, null, usuario))
            {
                PedidoSelecionado.Status = novoStatus;
                MessageService.ShowSuccess($"Pedido alterado para '{textoStatus}'.");
                await CarregarDados();
            }
        });
    }

    private async Task ExecutarCancelarPedido()
    {
        if (PedidoSelecionado == null) return;

        // Cancelled and received orders are refused before any payable lookup.
        if (PedidoSelecionado.Status == "cancelado")
        {
            MessageService.ShowWarning("Pedido já está cancelado.");
            return;
        }

        if (PedidoSelecionado.Status == "recebido")
        {
            MessageService.ShowWarning("Pedidos recebidos não podem ser cancelados.");
            return;
        }

        // Buscar títulos vinculados
        var titulosVinculados = new List<ContaPagar>();
        // Only approved or partly received orders are checked for payables, found by document type
        // PC and the order Id. Any linked title whose status is neither open nor cancelled blocks
        // the cancellation, and each such title is listed with its paid amount.
        if (PedidoSelecionado.Status == "aprovado" || PedidoSelecionado.Status == "recebido_parcial")
        {
            var titulos = await _cpRepo.ListarPorDocumento("PC", PedidoSelecionado.Id);
            titulosVinculados = titulos.ToList();

            var titulosComMovimento = titulosVinculados
                .Where(t => t.Status != "aberto" && t.Status != "cancelado").ToList();
            if (titulosComMovimento.Any())
            {
                var detalhes = titulosComMovimento
                    .Select(t => $"  • {t.TituloCompleto}: R$ {t.ValorPago:N2} pago(s)");
                MessageService.ShowWarning(
                    $"Não é possível cancelar o Pedido #{PedidoSelecionado.NumeroFormatado}: " +
                    $"existem títulos de Contas a Pagar já baixados (total ou parcialmente) para este pedido.\n\n" +
                    string.Join("\n", detalhes) + "\n\n" +
                    "Estorne a baixa desses títulos em Financeiro > Contas a Pagar antes de cancelar o pedido.");
                return;
            }
        }

        if (!MessageService.ShowQuestion($"Cancelar Pedido #{PedidoSelecionado.NumeroFormatado}?"))
            return;

        await ExecuteAsync(async () =>
        {
            // The earlier status is captured before the repository call, because the branch below
            // depends on it and the call changes it.
            var statusAnterior = PedidoSelecionado.Status;
            var usuario = App.UsuarioLogado?.Nome ?? "Sistema";

            // The order is marked cancelled first. Stock and payable steps run only when that
            // update returns true.
            if (await _pedidoRepo.AlterarStatus(PedidoSelecionado.Id, "cancelado",
                "Cancelado pelo usuário", usuario))
            {
                // Only approved or partially received orders can have payable effects to undo, and
                // stock only when it was entered (GeradoEstoque). Open orders are only marked cancelled.
                if (statusAnterior == "aprovado" || statusAnterior == "recebido_parcial")
                {
                    // Reverter entrada de estoque; if it fails, the order goes back to its
                    // earlier status so the cancellation can be repeated.
                    if (PedidoSelecionado.GeradoEstoque)
                    {
                        // The rethrow leaves before the payable loop, so no title is cancelled
                        // when the stock reversal fails.
                        try { await ReverterEntradaEstoque(PedidoSelecionado, usuario); }
                        catch { await _pedidoRepo.AlterarStatus(PedidoSelecionado.Id, statusAnterior, null, usuario); throw; }
                    }

                    // Cancelar títulos a pagar (automático)
                    foreach (var titulo in titulosVinculados.Where(t => t.Status == "aberto"))
                    {
                        // Only titles still open are cancelled. The list is the one read before
                        // the confirmation question.
                        await _cpRepo.AlterarStatus(titulo.Id, "cancelado",
                            $"Estorno automático - Pedido #{PedidoSelecionado.NumeroFormatado} cancelado",
                            usuario);
                    }
                }

                // The row is updated locally, then the list is reloaded from the repository.
                PedidoSelecionado.Status = "cancelado";
                MessageService.ShowSuccess("Pedido cancelado.");
                await CarregarDados();
            }
        });
    }

    private async Task ExecutarReceber()
    {
        if (PedidoSelecionado == null) return;

        // Accepts both approved and partly received orders, although the message mentions approved
        // only.
        if (PedidoSelecionado.Status != "aprovado" && PedidoSelecionado.Status != "recebido_parcial")
        {
            MessageService.ShowWarning("Apenas pedidos aprovados podem ser recebidos.");
            return;
        }

        // Guard contra duplicação do efeito financeiro
        if (PedidoSelecionado.GeradoFinanceiro)
        {
            MessageService.ShowWarning(
                $"O Pedido #{PedidoSelecionado.NumeroFormatado} já foi recebido — financeiro já gerado.");
            return;
        }

        if (!MessageService.ShowQuestion(
            $"Confirmar RECEBIMENTO do Pedido #{PedidoSelecionado.NumeroFormatado}?\n" +
            $"Fornecedor: {PedidoSelecionado.FornecedorNome}\n" +
            $"Valor: R$ {PedidoSelecionado.ValorTotal:N2}\n\n" +
            $"Ações automáticas:\n" +
            $"• Entrada de estoque para cada item\n" +
            $"• Título a Pagar gerado no financeiro"))
            return;

        // Steps run in sequence: stock entry, then the payable (which reverses stock if it fails),
        // then status and the financial flag. An exception in either of the first two steps leaves
        // status and flag unchanged.
        await ExecuteAsync(async () =>
        {
            var usuario = App.UsuarioLogado?.Nome ?? "Sistema";

            // 1. Entrada de estoque
            await ProcessarEntradaEstoque(PedidoSelecionado, usuario);

            // 2. Gerar Contas a Pagar
            await GerarContasPagar(PedidoSelecionado, usuario);

            // 3. Atualizar status + sinalizador
            await _pedidoRepo.AlterarStatus(PedidoSelecionado.Id, "recebido", null, usuario);
            // GeradoFinanceiro is the flag checked above to refuse a second receipt.
            await _pedidoRepo.AtualizarFinanceiroGerado(PedidoSelecionado.Id, true, usuario);

            // The local row is updated to match the repository before the reload finishes.
            PedidoSelecionado.Status = "recebido";
            PedidoSelecionado.GeradoFinanceiro = true;
            PedidoSelecionado.GeradoEstoque = true;

            RunOnUI(() =>
            {
                MessageService.ShowSuccess(
                    $"Pedido #{PedidoSelecionado.NumeroFormatado} recebido com sucesso!\n" +
                    $"Estoque atualizado e título a pagar gerado.");
            });

            await CarregarDados();
        });
    }

    /// <summary>
    /// Posts one entry movement for each item that is not cancelled and has quantity above zero,
    /// using the item price as unit cost, and records that price as the product's last cost. Items
    /// are read again from the repository, not from the in-memory order. Any error is wrapped in
    /// InvalidOperationException with the original message.
    /// </summary>
    private async Task ProcessarEntradaEstoque(PedidoCompra pedido, string usuario)
    {
        try
        {
            // Buscar armazéns ativos da empresa
            var armazens = (await _armazemRepo.ListarPorEmpresa(EmpresaId))
                .Where(a => a.Status == "ativo").ToList();
            // With no active warehouse it returns without posting anything and without an error,
            // so the receipt goes on to create the payable.
            if (!armazens.Any()) return;

            // ToDictionary throws if two active warehouses share a Codigo. The catch below passes
            // that on as an error, no movement is posted and the order is not received.
            var armazemPorCodigo = armazens.ToDictionary(a => a.Codigo, a => a);

            // Armazém padrão (o primeiro ativo)
            var armazemPadrao = armazens.First();

            // Buscar itens do pedido
            var itens = await _pedidoRepo.ListarItensPorPedido(pedido.Id);

            // The item's warehouse text is parsed as an int and matched to Codigo: "02" parses to
            // 2 and picks warehouse 2. Blank, non-numeric or unknown codes fall back to the first
            // active warehouse in repository order.
            foreach (var item in itens.Where(i => i.StatusItem != "cancelado" && i.Quantidade > 0))
            {
                // Tentar resolver armazém pelo campo do item
                var armazemDestino = armazemPadrao;
                // O campo ArmazemDestino em PedidoCompraItem é string (código numérico)
                if (!string.IsNullOrWhiteSpace(item.ArmazemDestino)
                    && int.TryParse(item.ArmazemDestino, out var ci)
                    && armazemPorCodigo.TryGetValue(ci, out var porCodigo))
                {
                    armazemDestino = porCodigo;
                }

                // Document type PC and the order Id link each movement back to this order.
                var movimento = new EstoqueMovimento
                {
                    Id = Guid.NewGuid(),
                    EmpresaId = EmpresaId,
                    ProdutoId = item.ProdutoId,
                    ArmazemId = armazemDestino.Id,
                    Tipo = "E",
                    Quantidade = item.Quantidade,
                    CustoUnitario = item.PrecoUnitario,
                    DocumentoTipo = "PC",
                    DocumentoId = pedido.Id,
                    DocumentoNumero = pedido.NumeroFormatado,
                    DataMovimento = DateTime.Now,
                    Observacoes = $"Entrada - Pedido Compra #{pedido.NumeroFormatado}",
                    UsuarioNome = usuario
                };
                // Each movement is posted with its own call, one item at a time.
                await _estoqueRepo.ProcessarMovimento(movimento);

                // Last cost is updated per item right after its movement, so a product on two
                // lines ends with the later line's price.
                await _produtoCustoRepo.AtualizarUltimoCusto(EmpresaId, item.ProdutoId, item.PrecoUnitario);
            }
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException($"Erro na entrada de estoque: {ex.Message}", ex);
        }
    }

    /// <summary>
    /// Mirrors ProcessarEntradaEstoque with Tipo S movements and the same warehouse resolution. As
    /// long as warehouse codes and statuses have not changed, each exit lands where the entry went.
    /// It also returns silently when no warehouse is active.
    /// </summary>
    private async Task ReverterEntradaEstoque(PedidoCompra pedido, string usuario)
    {
        try
        {
            var armazens = (await _armazemRepo.ListarPorEmpresa(EmpresaId))
                .Where(a => a.Status == "ativo").ToList();
            if (!armazens.Any()) return;

            var armazemPorCodigo = armazens.ToDictionary(a => a.Codigo, a => a);

            var armazemPadrao = armazens.First();

            var itens = await _pedidoRepo.ListarItensPorPedido(pedido.Id);

            // All exit movements share one transaction, so a failure reverses none of them.
            await using var uow = App.GetService<IUnitOfWorkFactory>().Create();
            await uow.BeginAsync();

            foreach (var item in itens.Where(i => i.StatusItem != "cancelado" && i.Quantidade > 0))
            {
                var armazemDestino = armazemPadrao;
                // O campo ArmazemDestino em PedidoCompraItem é string (código numérico)
                if (!string.IsNullOrWhiteSpace(item.ArmazemDestino)
                    && int.TryParse(item.ArmazemDestino, out var ci)
                    && armazemPorCodigo.TryGetValue(ci, out var porCodigo))
                {
                    armazemDestino = porCodigo;
                }

                var movimento = new EstoqueMovimento
                {
                    Id = Guid.NewGuid(),
                    EmpresaId = EmpresaId,
                    ProdutoId = item.ProdutoId,
                    ArmazemId = armazemDestino.Id,
                    Tipo = "S",
                    Quantidade = item.Quantidade,
                    CustoUnitario = item.PrecoUnitario,
                    DocumentoTipo = "PC",
                    DocumentoId = pedido.Id,
                    DocumentoNumero = pedido.NumeroFormatado,
                    DataMovimento = DateTime.Now,
                    Observacoes = $"Estorno - Cancelamento PC #{pedido.NumeroFormatado}",
                    UsuarioNome = usuario
                };
                // The unit of work's connection and transaction are passed to each movement, and
                // CommitAsync runs only after every item has posted.
                await _estoqueRepo.ProcessarMovimento(movimento, uow.Connection, uow.Transaction);
            }
            await uow.CommitAsync();
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException($"Erro no estorno de estoque: {ex.Message}", ex);
        }
    }

    /// <summary>
    /// Creates one payable for the whole order: prefix CMP, title equal to the order number, parcel
    /// A, type NF, original value and balance both equal to ValorTotal, payment by boleto, due 30
    /// days after today. The supplier code is padded to six digits, so 42 becomes "000042".
    /// </summary>
    private async Task GerarContasPagar(PedidoCompra pedido, string usuario)
    {
        try
        {
            var cp = new ContaPagar
            {
                Id = Guid.NewGuid(),
                EmpresaId = EmpresaId,
                Prefixo = "CMP",
                Titulo = pedido.NumeroFormatado,
                Parcela = "A",
                Tipo = "NF",
                FornecedorId = pedido.FornecedorId,
                FornecedorCodigo = pedido.FornecedorCodigo.ToString("D6"),
                FornecedorNome = pedido.FornecedorNome,
                ValorOriginal = pedido.ValorTotal,
                Saldo = pedido.ValorTotal,
                DataEmissao = DateTime.Today,
                DataVencimento = DateTime.Today.AddDays(30),
                DataCompetencia = DateTime.Today,
                DocumentoTipo = "PC",
                DocumentoId = pedido.Id,
                DocumentoNumero = pedido.NumeroFormatado,
                FormaPagamento = "boleto",
                Historico = $"Pedido de Compra #{pedido.NumeroFormatado} - {pedido.FornecedorNome}",
                Status = "aberto",
                UsuarioNome = usuario,
                CriadoPor = usuario
            };

            await _cpRepo.Inserir(cp);

            // Contabilizar
            try
            {
                // Accounting runs after the payable is inserted. Any error from it is caught and
                // ignored, so the receipt continues without an accounting entry.
                var cont = App.GetService<ERP.Virtual.Services.Contabil.IContabilizacaoService>();
                await cont.ContabilizarCompraAsync(EmpresaId, pedido.Id,
                    pedido.NumeroFormatado, pedido.ValorTotal,
                    DateTime.Today, $"Compra do pedido {pedido.NumeroFormatado}").ConfigureAwait(false);
            }
            catch { }
        }
        catch (Exception ex)
        {
            // The stock entered for this receipt is reversed, so the order stays approved and
            // can be received again.
            await ReverterEntradaEstoque(pedido, usuario);
            // If ReverterEntradaEstoque throws, its exception leaves this method instead of this
            // one.
            throw new InvalidOperationException($"Erro ao gerar conta a pagar: {ex.Message}", ex);
        }
    }

    /// <summary>
    /// Loads the items only when the selected row has none and stores them on the row. It then
    /// picks the order's company, or else the head office, and passes both to the PDF service.
    /// Errors are shown to the user, not thrown.
    /// </summary>
    private async Task ExecutarImprimir()
    {
        if (PedidoSelecionado == null) return;
        try
        {
            if (PedidoSelecionado.Itens == null || !PedidoSelecionado.Itens.Any())
            {
                var itens = await _pedidoRepo.ListarItensPorPedido(PedidoSelecionado.Id);
                PedidoSelecionado.Itens = new ObservableCollection<PedidoCompraItem>(itens);
            }
            // BuscarMatriz runs only when no company is found for the order's EmpresaId.
            var empresa = await _empresaRepo.BuscarPorId(PedidoSelecionado.EmpresaId)
                          ?? await _empresaRepo.BuscarMatriz();
            if (empresa == null)
            {
                MessageService.ShowWarning("Nenhuma empresa encontrada para gerar a impressão.");
                return;
            }
            ERP.Virtual.Services.Reports.PedidoCompraPdfService.GerarEAbrir(PedidoSelecionado, empresa);
        }
        catch (Exception ex)
        {
            MessageService.ShowError($"Erro ao gerar PDF: {ex.Message}");
        }
    }
}
