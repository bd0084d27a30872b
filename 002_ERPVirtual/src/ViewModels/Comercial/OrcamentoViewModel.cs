/*
 * Runs the sales quote screen. It loads the company's customers, products, sellers, carriers,
 * current price tables, active payment terms and quotes into private caches and bound collections.
 * It then drives a filtered list and a form that creates, edits or only shows one quote. List
 * actions work on OrcamentoSelecionado. The form works on OrcamentoAtual, which is either built
 * new or fetched again through the repository. Conversion, loss and revision use the form's quote
 * when one is open and the selected row otherwise. Lookup windows read the caches and write the
 * choice back as IDs plus display strings, and successful saves, conversions, losses, revisions
 * and deletes reload everything through CarregarDados.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using ERP.Virtual.Helpers;
using ERP.Virtual.Models.Cadastros;
using ERP.Virtual.Models.Comercial;
using ERP.Virtual.Repositories.Cadastros;
using ERP.Virtual.Repositories.Comercial;
using ERP.Virtual.Services;
using ERP.Virtual.Views.Comercial;

namespace ERP.Virtual.ViewModels.Comercial;

public class OrcamentoViewModel : BaseViewModel
{
    /// <summary>
    /// Repositories come in through the constructor and are never reassigned. The order repository
    /// is the one exception: ExecutarRegistrarPerda resolves it on demand.
    /// </summary>
    private readonly IOrcamentoRepository _orcamentoRepo;
    private readonly IClienteRepository _clienteRepo;
    private readonly IProdutoRepository _produtoRepo;
    private readonly IVendedorRepository _vendedorRepo;
    private readonly ITransportadoraRepository _transpRepo;
    private readonly IEmpresaRepository _empresaRepo;
    private readonly ITabelaPrecoRepository _tabelaPrecoRepo;
    private readonly ICondicaoPagamentoRepository _condPagRepo;

    /// <summary>
    /// Caches are filled by CarregarDados and replaced as whole lists on each reload. The lookup
    /// commands refill a cache themselves only when it is empty, so an empty list from the database
    /// is fetched again on every lookup.
    /// </summary>
    private List<Cliente> _clientesCache = new();
    private List<Produto> _produtosCache = new();
    private List<Vendedor> _vendedoresCache = new();
    private List<Transportadora> _transportadorasCache = new();
    private List<TabelaPreco> _tabelasPrecoCache = new();
    private List<CondicaoPagamento> _condicoesPagCache = new();

    /// <summary>
    /// All repository queries are scoped by this value. It takes the logged-in user's EmpresaId
    /// when a user is set and falls back to EmpresaAtualId otherwise.
    /// </summary>
    private Guid EmpresaId => App.UsuarioLogado?.EmpresaId ?? EmpresaAtualId;

    // ========================================
    // PROPRIEDADES
    // ========================================

    private ObservableCollection<Orcamento> _orcamentos = new();
    /// <summary>
    /// SetProperty returns true only when the reference changes. So refiltering happens when a new
    /// collection is assigned, as CarregarDados does, and not when rows are added to the existing
    /// one.
    /// </summary>
    public ObservableCollection<Orcamento> Orcamentos
    {
        get => _orcamentos;
        set
        {
            if (SetProperty(ref _orcamentos, value))
                AtualizarListaFiltrada();
        }
    }

    private ObservableCollection<Orcamento> _orcamentosFiltrados = new();
    /// <summary>
    /// Rebuilt from scratch by AtualizarListaFiltrada on every change to Orcamentos, SearchText or
    /// FiltroStatus.
    /// </summary>
    public ObservableCollection<Orcamento> OrcamentosFiltrados
    {
        get => _orcamentosFiltrados;
        set => SetProperty(ref _orcamentosFiltrados, value);
    }

    private Orcamento? _orcamentoSelecionado;
    /// <summary>
    /// The row picked in the list. Editar, Visualizar and Excluir act on it, and the other quote
    /// actions use it when no form quote exists.
    /// </summary>
    public Orcamento? OrcamentoSelecionado
    {
        get => _orcamentoSelecionado;
        set => SetProperty(ref _orcamentoSelecionado, value);
    }

    private string _searchText = string.Empty;
    public string SearchText
    {
        get => _searchText;
        set
        {
            // Each keystroke that changes the text reruns the full filter over Orcamentos.
            if (SetProperty(ref _searchText, value))
                AtualizarListaFiltrada();
        }
    }

    private string _filtroStatus = "todos";
    public string FiltroStatus
    {
        get => _filtroStatus;
        set
        {
            if (SetProperty(ref _filtroStatus, value))
                AtualizarListaFiltrada();
        }
    }

    // === FORM ===
    private Orcamento? _orcamentoAtual;
    /// <summary>
    /// The quote being edited in the form. Null whenever the form is closed, because save, cancel,
    /// conversion, loss and revision all clear it.
    /// </summary>
    public Orcamento? OrcamentoAtual
    {
        get => _orcamentoAtual;
        set => SetProperty(ref _orcamentoAtual, value);
    }

    private OrcamentoItem? _itemSelecionado;
    /// <summary>
    /// Set to the first new line after an add and cleared after a remove. ExecutarRemoverItem needs
    /// it to be non-null.
    /// </summary>
    public OrcamentoItem? ItemSelecionado
    {
        get => _itemSelecionado;
        set => SetProperty(ref _itemSelecionado, value);
    }

    /// <summary>
    /// Raised once per add operation with the first line created in that batch, so subscribers can
    /// react to the new line. It is not raised when every selected product was skipped.
    /// </summary>
    public event Action<OrcamentoItem>? ItemAdicionado;

    private bool _isFormularioVisivel;
    public bool IsFormularioVisivel
    {
        get => _isFormularioVisivel;
        set => SetProperty(ref _isFormularioVisivel, value);
    }

    /// <summary>
    /// Read-only mode for the form. Every editing handler returns early while this is true.
    /// </summary>
    private bool _isVisualizando;
    public bool IsVisualizando
    {
        get => _isVisualizando;
        set
        {
            // IsGridEditavel has no field of its own, so its change notice is raised here whenever
            // the flag actually flips.
            if (SetProperty(ref _isVisualizando, value))
                OnPropertyChanged(nameof(IsGridEditavel));
        }
    }

    public bool IsGridEditavel => !_isVisualizando;

    private bool _isEdicao;
    /// <summary>
    /// Chooses Atualizar over Inserir in ExecutarSalvar. It is also true in view mode, and
    /// ExecutarRegistrarPerda reads it to decide whether a form quote has been saved.
    /// </summary>
    public bool IsEdicao
    {
        get => _isEdicao;
        set => SetProperty(ref _isEdicao, value);
    }

    private string _dialogTitulo = string.Empty;
    public string DialogTitulo
    {
        get => _dialogTitulo;
        set => SetProperty(ref _dialogTitulo, value);
    }

    private ObservableCollection<TabelaPreco> _tabelasPrecoLista = new();
    public ObservableCollection<TabelaPreco> TabelasPrecoLista
    {
        get => _tabelasPrecoLista;
        set => SetProperty(ref _tabelasPrecoLista, value);
    }

    private ObservableCollection<CondicaoPagamento> _condicoesPagLista = new();
    public ObservableCollection<CondicaoPagamento> CondicoesPagLista
    {
        get => _condicoesPagLista;
        set => SetProperty(ref _condicoesPagLista, value);
    }

    /// <summary>
    /// One-line summary under the customer field, built as "CNPJ/CPF: x  |  Cidade: city/UF".
    /// Editar and client selection fill it. Novo, Visualizar and cancel clear it.
    /// </summary>
    private string? _clienteInfo;
    public string? ClienteInfo
    {
        get => _clienteInfo;
        set => SetProperty(ref _clienteInfo, value);
    }

    /// <summary>
    /// Computed from the customer cache on each read, so it raises no change notice by itself.
    /// ExecutarSelecionarCliente raises OnPropertyChanged for it after changing ClienteId.
    /// </summary>
    public Cliente? ClienteSelecionado
    {
        get
        {
            if (OrcamentoAtual == null) return null;
            return _clientesCache.FirstOrDefault(c => c.Id == OrcamentoAtual.ClienteId);
        }
    }

    // ========================================
    // COMMANDS
    // ========================================

    public ICommand NovoCommand { get; }
    public ICommand EditarCommand { get; }
    public ICommand VisualizarCommand { get; }
    public ICommand ExcluirCommand { get; }
    public ICommand SalvarCommand { get; }
    public ICommand CancelarEdicaoCommand { get; }

    public ICommand AdicionarItemCommand { get; }
    public ICommand RemoverItemCommand { get; }

    public ICommand SelecionarClienteCommand { get; }
    public ICommand SelecionarVendedorCommand { get; }
    public ICommand SelecionarTransportadoraCommand { get; }
    public ICommand SelecionarTabelaPrecoCommand { get; }
    public ICommand LimparTabelaPrecoCommand { get; }
    public ICommand SelecionarCondicaoPagCommand { get; }

    public ICommand ConverterEmPedidoCommand { get; }
    public ICommand RegistrarPerdaCommand { get; }
    public ICommand DuplicarRevisaoCommand { get; }

    public ICommand AtualizarListaCommand { get; }
    public ICommand VoltarMenuCommand { get; }

    // ========================================
    // CONSTRUTOR
    // ========================================

    public OrcamentoViewModel(
        IOrcamentoRepository orcamentoRepo,
        IClienteRepository clienteRepo,
        IProdutoRepository produtoRepo,
        IVendedorRepository vendedorRepo,
        ITransportadoraRepository transpRepo,
        IEmpresaRepository empresaRepo,
        ITabelaPrecoRepository tabelaPrecoRepo,
        ICondicaoPagamentoRepository condPagRepo)
    {
        _orcamentoRepo = orcamentoRepo;
        _clienteRepo = clienteRepo;
        _produtoRepo = produtoRepo;
        _vendedorRepo = vendedorRepo;
        _transpRepo = transpRepo;
        _empresaRepo = empresaRepo;
        _tabelaPrecoRepo = tabelaPrecoRepo;
        _condPagRepo = condPagRepo;

        // Each async handler is wrapped so the view can bind to it. Handlers that open modal
        // dialogs or ask questions do so before any ExecuteAsync block.
        NovoCommand = new AsyncRelayCommand(async _ => await ExecutarNovo());
        EditarCommand = new AsyncRelayCommand(async _ => await ExecutarEditar());
        VisualizarCommand = new AsyncRelayCommand(async _ => await ExecutarVisualizar());
        ExcluirCommand = new AsyncRelayCommand(async _ => await ExecutarExcluir());
        SalvarCommand = new AsyncRelayCommand(async _ => await ExecutarSalvar());
        CancelarEdicaoCommand = new RelayCommand(_ => ExecutarCancelarEdicao());

        AdicionarItemCommand = new AsyncRelayCommand(async _ => await ExecutarAdicionarItem());
        RemoverItemCommand = new RelayCommand(_ => ExecutarRemoverItem());

        SelecionarClienteCommand = new AsyncRelayCommand(async _ => await ExecutarSelecionarCliente());
        SelecionarVendedorCommand = new AsyncRelayCommand(async _ => await ExecutarSelecionarVendedor());
        SelecionarTransportadoraCommand = new AsyncRelayCommand(async _ => await ExecutarSelecionarTransportadora());
        SelecionarTabelaPrecoCommand = new AsyncRelayCommand(async _ => await ExecutarSelecionarTabelaPreco());
        // Clearing the table text makes later item adds use the product's own PrecoVenda, because
        // ExecutarAdicionarItem only looks up table prices when the text is non-blank.
        LimparTabelaPrecoCommand = new RelayCommand(_ => { if (OrcamentoAtual != null) OrcamentoAtual.TabelaPreco = null; });
        SelecionarCondicaoPagCommand = new AsyncRelayCommand(async _ => await ExecutarSelecionarCondicaoPag());

        ConverterEmPedidoCommand = new AsyncRelayCommand(async _ => await ExecutarConverterEmPedido());
        RegistrarPerdaCommand = new AsyncRelayCommand(async _ => await ExecutarRegistrarPerda());
        DuplicarRevisaoCommand = new AsyncRelayCommand(async _ => await ExecutarDuplicarRevisao());

        AtualizarListaCommand = new AsyncRelayCommand(async _ => await CarregarDados());
        // Goes back when navigation history exists. Otherwise it opens the dashboard, so the
        // command always leaves this screen.
        VoltarMenuCommand = new RelayCommand(_ =>
        {
            if (NavigationService.CanGoBack)
                NavigationService.GoBack();
            else
                NavigationService.NavigateTo<DashboardViewModel>();
        });

        // The load task is discarded, so the constructor returns before any data arrives. Lists
        // and caches fill in when the load finishes.
        _ = CarregarDados();
    }

    // ========================================
    // MÉTODOS DE CARGA
    // ========================================

    public async Task CarregarDados()
    {
        // Loads run one after another. Caches are refreshed before the quotes, so when the new
        // Orcamentos collection triggers the filter, the lookups already hold the current data.
        await ExecuteAsync(async () =>
        {
            var clientes = await _clienteRepo.ListarPorEmpresa(EmpresaId);
            _clientesCache = clientes.ToList();

            var produtos = await _produtoRepo.ListarPorEmpresa(EmpresaId);
            _produtosCache = produtos.ToList();

            var vendedores = await _vendedorRepo.ListarPorEmpresa(EmpresaId);
            _vendedoresCache = vendedores.ToList();

            var transportadoras = await _transpRepo.ListarPorEmpresa(EmpresaId);
            _transportadorasCache = transportadoras.ToList();

            // Only tables the repository reports as current are cached. ExecutarNovo takes the
            // first of them as the default table.
            var tabelasPreco = await _tabelaPrecoRepo.ListarVigentes(EmpresaId);
            _tabelasPrecoCache = tabelasPreco.ToList();
            TabelasPrecoLista = new ObservableCollection<TabelaPreco>(_tabelasPrecoCache);

            var condPags = await _condPagRepo.ListarPorEmpresa(EmpresaId);
            // Payment terms are kept only when Status is exactly "ativo".
            // ExecutarSelecionarCondicaoPag applies the same filter when it reloads.
            _condicoesPagCache = condPags.Where(c => c.Status == "ativo").ToList();
            CondicoesPagLista = new ObservableCollection<CondicaoPagamento>(_condicoesPagCache);

            var orcamentos = await _orcamentoRepo.ListarPorEmpresa(EmpresaId);
            Orcamentos = new ObservableCollection<Orcamento>(orcamentos);
        },
        loadingMessage: "Carregando orçamentos...");
    }

    /// <summary>
    /// Applies the status filter first and then a case-insensitive substring search over number,
    /// customer name and seller name. Example: SearchText "ACME" becomes "acme" and keeps a quote
    /// whose ClienteNome is "Acme Ltda", whatever its number. A quote with no seller simply fails
    /// the seller test and can still match on the other two fields.
    /// </summary>
    private void AtualizarListaFiltrada()
    {
        var filtrada = Orcamentos.AsEnumerable();

        if (FiltroStatus != "todos")
            filtrada = filtrada.Where(o => o.Status == FiltroStatus);

        if (!string.IsNullOrWhiteSpace(SearchText))
        {
            var termo = SearchText.ToLower();
            filtrada = filtrada.Where(o =>
                (o.NumeroFormatado.ToLower().Contains(termo)) ||
                (o.ClienteNome.ToLower().Contains(termo)) ||
                (o.VendedorNome?.ToLower().Contains(termo) ?? false));
        }

        // A new collection is assigned instead of clearing the old one, so bindings see a single
        // property change.
        OrcamentosFiltrados = new ObservableCollection<Orcamento>(filtrada);
    }

    // ========================================
    // MÉTODOS DE AÇÃO
    // ========================================

    private async Task ExecutarNovo()
    {
        await ExecuteAsync(async () =>
        {
            // The number is reserved from the repository when the form opens, before anything is
            // saved.
            var proximo = await _orcamentoRepo.ObterProximoNumero(EmpresaId);
            var tabelaPadrao = _tabelasPrecoCache.FirstOrDefault();

            // New quotes start as revision 1 in "rascunho" status, issued today and valid for 30
            // days. The default price table is stored as text "Codigo - Descricao", for example
            // "A1 - Promo", which is the format ExecutarAdicionarItem splits to find the table
            // code.
            OrcamentoAtual = new Orcamento
            {
                Id = Guid.NewGuid(),
                EmpresaId = EmpresaId,
                Numero = proximo,
                DataEmissao = DateTime.Today,
                DataValidade = DateTime.Today.AddDays(30),
                Revisao = 1,
                Status = "rascunho",
                TabelaPreco = tabelaPadrao != null ? $"{tabelaPadrao.Codigo} - {tabelaPadrao.Descricao}" : null
            };

            // Bound lists are rebuilt from the caches so the form's combo boxes show the latest
            // loaded values.
            TabelasPrecoLista = new ObservableCollection<TabelaPreco>(_tabelasPrecoCache);
            CondicoesPagLista = new ObservableCollection<CondicaoPagamento>(_condicoesPagCache);

            // IsEdicao false makes ExecutarSalvar call Inserir. It also makes
            // ExecutarRegistrarPerda refuse to act until the quote is saved.
            IsEdicao = false;
            IsVisualizando = false;
            DialogTitulo = "Novo Orçamento";
            ClienteInfo = null;
            IsFormularioVisivel = true;
        },
        loadingMessage: "Preparando novo orçamento...");
    }

    /// <summary>
    /// Opens the form for changes, but not for quotes already converted or expired. Other statuses,
    /// including "perdido", are allowed.
    /// </summary>
    private async Task ExecutarEditar()
    {
        if (OrcamentoSelecionado == null) return;

        if (OrcamentoSelecionado.Status == "convertido" || OrcamentoSelecionado.Status == "expirado")
        {
            MessageService.ShowWarning("Orçamento com status '" + OrcamentoSelecionado.StatusTexto + "' não pode ser editado.", "Aviso");
            return;
        }

        await ExecuteAsync(async () =>
        {
            // The quote is fetched again by Id instead of using the list row, so the form works on
            // the repository's full record. A missing record shows an error and the form stays
            // closed.
            OrcamentoAtual = await _orcamentoRepo.BuscarPorId(OrcamentoSelecionado.Id);
            if (OrcamentoAtual == null)
            {
                MessageService.ShowError("Orçamento não encontrado.", "Erro");
                return;
            }

            TabelasPrecoLista = new ObservableCollection<TabelaPreco>(_tabelasPrecoCache);
            CondicoesPagLista = new ObservableCollection<CondicaoPagamento>(_condicoesPagCache);

            // The customer comes from the cache. If it has left the cache, ClienteInfo stays empty
            // and the rest of the form still opens.
            var cli = _clientesCache.FirstOrDefault(c => c.Id == OrcamentoAtual.ClienteId);
            ClienteInfo = cli != null ? $"CNPJ/CPF: {cli.CpfCnpj}  |  Cidade: {cli.Cidade}/{cli.Uf}" : null;

            IsEdicao = true;
            IsVisualizando = false;
            DialogTitulo = "Alterando Orçamento " + OrcamentoAtual.NumeroFormatado;
            IsFormularioVisivel = true;
        },
        loadingMessage: "Carregando orçamento...");
    }

    /// <summary>
    /// Same loading path as Editar but with no status check. A missing record returns silently and
    /// the form stays closed.
    /// </summary>
    private async Task ExecutarVisualizar()
    {
        if (OrcamentoSelecionado == null) return;

        await ExecuteAsync(async () =>
        {
            OrcamentoAtual = await _orcamentoRepo.BuscarPorId(OrcamentoSelecionado.Id);
            if (OrcamentoAtual == null) return;

            TabelasPrecoLista = new ObservableCollection<TabelaPreco>(_tabelasPrecoCache);
            CondicoesPagLista = new ObservableCollection<CondicaoPagamento>(_condicoesPagCache);

            // IsEdicao is also set here, so the quote counts as already saved for RegistrarPerda,
            // while IsVisualizando blocks every editing command.
            IsEdicao = true;
            IsVisualizando = true;
            DialogTitulo = "Visualizando Orçamento " + OrcamentoAtual.NumeroFormatado;
            ClienteInfo = null;
            IsFormularioVisivel = true;
        },
        loadingMessage: "Carregando orçamento...");
    }

    /// <summary>
    /// Deletes only quotes in "rascunho" or "perdido", after a confirmation. The repository's
    /// boolean result decides whether the list is reloaded or an error is shown.
    /// </summary>
    private async Task ExecutarExcluir()
    {
        if (OrcamentoSelecionado == null) return;

        if (OrcamentoSelecionado.Status != "rascunho" && OrcamentoSelecionado.Status != "perdido")
        {
            MessageService.ShowWarning("Apenas orçamentos em Rascunho ou Perdido podem ser excluídos.", "Aviso");
            return;
        }

        if (!MessageService.ShowQuestion($"Excluir o orçamento {OrcamentoSelecionado.NumeroFormatado}?\n\nEsta ação não pode ser desfeita.", "Confirmar"))
            return;

        await ExecuteAsync(async () =>
        {
            var sucesso = await _orcamentoRepo.Excluir(OrcamentoSelecionado.Id);
            if (sucesso)
            {
                MessageService.ShowSuccess("Orçamento excluído com sucesso.", "Sucesso");
                await CarregarDados();
            }
            else
            {
                MessageService.ShowError("Erro ao excluir. Verifique se o orçamento pode ser excluído.", "Erro");
            }
        },
        loadingMessage: "Excluindo...");
    }

    private async Task ExecutarSalvar()
    {
        if (OrcamentoAtual == null) return;

        // Totals are recalculated before Validar, so validation checks sums that match the current
        // lines.
        OrcamentoAtual.RecalcularTotais();
        var (valido, mensagem) = OrcamentoAtual.Validar();
        if (!valido)
        {
            MessageService.ShowWarning(mensagem, "Aviso");
            return;
        }

        // ─── Validação do desconto de cada vendedor ───
        // Cada vendedor tem um percentual máximo de desconto cadastrado
        // (PercentualDesconto do Vendedor). O check é por desconto GLOBAL e por
        // ITEM: nenhum item pode ter % de desconto maior que o limite do seu
        // vendedor. Se acima, bloqueia e avisa qual item/valor excedeu.
        if (OrcamentoAtual.VendedorId.HasValue)
        {
            var vendedorSel = _vendedoresCache.FirstOrDefault(v => v.Id == OrcamentoAtual.VendedorId.Value);
            // The limit is enforced only when the seller is found in the cache and has a limit
            // above zero. A limit of 0, or a seller missing from the cache, lets any discount
            // through.
            if (vendedorSel != null && vendedorSel.PercentualDesconto > 0)
            {
                // Example: with a seller limit of 5.00 and a global discount of 7.50, the save
                // stops here before any line is checked.
                if (OrcamentoAtual.PercentualDesconto > vendedorSel.PercentualDesconto)
                {
                    MessageService.ShowWarning(
                        $"O desconto global de {OrcamentoAtual.PercentualDesconto:N2}% excede o limite de {vendedorSel.PercentualDesconto:N2}% cadastrado para o vendedor {vendedorSel.Nome}.\n\n" +
                        $"Ajuste o desconto antes de salvar.",
                        "Aviso");
                    return;
                }

                // Validação POR ITEM (itens ativos que não foram cancelados)
                var itensAcima = OrcamentoAtual.Itens
                    .Where(i => i.StatusItem != "cancelado" && i.PercentualDesconto > vendedorSel.PercentualDesconto)
                    .ToList();
                if (itensAcima.Any())
                {
                    var lista = string.Join("\n", itensAcima.Select(i =>
                        $"  • Item {i.Item} — {i.ProdutoNome}: {i.PercentualDesconto:N2}% (máx: {vendedorSel.PercentualDesconto:N2}%)"));
                    MessageService.ShowWarning(
                        $"Desconto excede o limite de {vendedorSel.PercentualDesconto:N2}% cadastrado para o vendedor {vendedorSel.Nome}:\n\n" +
                        lista +
                        "\n\nAjuste os descontos antes de salvar.",
                        "Aviso");
                    return;
                }
            }
        }

        await ExecuteAsync(async () =>
        {
            bool sucesso;
            // IsEdicao picks the path. Updates stamp UpdatedAt and AlteradoPor, inserts stamp
            // CriadoPor and CreatedAt, and both fall back to "Sistema" when no user is logged in.
            if (IsEdicao)
            {
                OrcamentoAtual.UpdatedAt = DateTime.Now;
                OrcamentoAtual.AlteradoPor = App.UsuarioLogado?.Nome ?? "Sistema";
                sucesso = await _orcamentoRepo.Atualizar(OrcamentoAtual);
            }
            else
            {
                OrcamentoAtual.CriadoPor = App.UsuarioLogado?.Nome ?? "Sistema";
                OrcamentoAtual.CreatedAt = DateTime.Now;
                sucesso = await _orcamentoRepo.Inserir(OrcamentoAtual);
            }

            // On success the form closes and everything reloads. On failure the form stays open
            // with the user's data intact.
            if (sucesso)
            {
                MessageService.ShowSuccess(IsEdicao ? "Orçamento " + OrcamentoAtual.NumeroFormatado + " alterado com sucesso." : "Orçamento " + OrcamentoAtual.NumeroFormatado + " incluído com sucesso.", "Sucesso");
                IsFormularioVisivel = false;
                OrcamentoAtual = null;
                await CarregarDados();
            }
            else
            {
                MessageService.ShowError("Erro ao salvar o orçamento.", "Erro");
            }
        },
        loadingMessage: "Salvando orçamento...");
    }

    /// <summary>
    /// Only hides and clears the form. Nothing is written to the repository.
    /// </summary>
    private void ExecutarCancelarEdicao()
    {
        IsFormularioVisivel = false;
        OrcamentoAtual = null;
        ClienteInfo = null;
    }

    private async Task ExecutarAdicionarItem()
    {
        // Does nothing without a form quote or in view mode.
        if (OrcamentoAtual == null || IsVisualizando) return;

        try
        {
            // The product lookup gets the cached product list and is owned by the active window,
            // falling back to the main window. Only a true dialog result with at least one product
            // continues.
            var modal = new LookupProdutoWindow(_produtosCache)
            {
                Owner = Application.Current.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive) ?? Application.Current.MainWindow
            };
            var resultado = modal.ShowDialog();

            if (resultado == true && modal.ProdutosSelecionados.Count > 0)
            {
                OrcamentoItem? primeiroItem = null;
                foreach (var prod in modal.ProdutosSelecionados)
                {
                    // A duplicate is a line with the same product that is not cancelled. The user
                    // can still add a second line, and declining skips just that product.
                    var jaNoItem = OrcamentoAtual.Itens.FirstOrDefault(i => i.ProdutoId == prod.Id && i.StatusItem != "cancelado") != null;
                    if (jaNoItem && !MessageService.ShowQuestion("O produto '" + prod.Nome + "' já está no orçamento. Adicionar nova linha?", "Confirmar"))
                        continue;

                    // Price starts at the product's PrecoVenda. It is replaced only when the quote
                    // has table text, the code before " - " matches a cached table, and that table
                    // has a positive price for the product. Example: "A1 - Promo" gives the code
                    // "A1".
                    decimal precoFinal = prod.PrecoVenda;
                    if (!string.IsNullOrWhiteSpace(OrcamentoAtual.TabelaPreco))
                    {
                        var codigoTabela = OrcamentoAtual.TabelaPreco.Split(" - ")[0].Trim();
                        var tabela = _tabelasPrecoCache.FirstOrDefault(t => t.Codigo == codigoTabela);
                        if (tabela != null)
                        {
                            // A repository call is made for each product in the loop. Any
                            // exception in the batch lands in the catch below, after earlier
                            // products have already been added.
                            var precoItem = await _tabelaPrecoRepo.BuscarPrecoItem(tabela.Id, prod.Id);
                            if (precoItem != null && precoItem.PrecoVenda > 0)
                                precoFinal = precoItem.PrecoVenda;
                        }
                    }

                    // New lines start at quantity 1 with PrecoTabela equal to the chosen price.
                    // ProdutoCodigo prefers CodigoProduto, then Codigo padded to six digits (42
                    // becomes "000042"), then the first 8 characters of the product Id. Unit
                    // defaults to "UN", warehouse to "01", and the delivery date is copied from
                    // the quote.
                    var item = new OrcamentoItem
                    {
                        Id = Guid.NewGuid(),
                        OrcamentoId = OrcamentoAtual.Id,
                        Item = OrcamentoAtual.ProximoItem(),
                        ProdutoId = prod.Id,
                        ProdutoCodigo = !string.IsNullOrWhiteSpace(prod.CodigoProduto) ? prod.CodigoProduto : (prod.Codigo > 0 ? prod.Codigo.ToString("D6") : prod.Id.ToString().Substring(0, 8)),
                        ProdutoNome = prod.Nome,
                        Unidade = prod.UnidadeMedida ?? "UN",
                        Quantidade = 1,
                        PrecoUnitario = precoFinal,
                        PrecoTabela = precoFinal,
                        Ncm = prod.Ncm,
                        Armazem = prod.ArmazemPadrao ?? "01",
                        DataEntrega = OrcamentoAtual.DataEntrega,
                        StatusItem = "pendente"
                    };
                    // Each line's own values are computed before it is added, so the quote totals
                    // recalculated after the loop include it.
                    item.RecalcularItem();
                    OrcamentoAtual.Itens.Add(item);
                    if (primeiroItem == null) primeiroItem = item;
                }
                OrcamentoAtual.RecalcularTotais();

                if (primeiroItem != null)
                {
                    ItemSelecionado = primeiroItem;
                    ItemAdicionado?.Invoke(primeiroItem);
                }
            }
        }
        catch (Exception ex)
        {
            MessageService.ShowError("Erro ao adicionar item: " + ex.Message, "Erro");
        }
    }

    /// <summary>
    /// Removes the selected line from the collection outright instead of marking it cancelled,
    /// after a confirmation, and then recalculates the quote totals.
    /// </summary>
    private void ExecutarRemoverItem()
    {
        if (OrcamentoAtual == null || IsVisualizando || ItemSelecionado == null) return;

        if (!MessageService.ShowQuestion($"Remover o item {ItemSelecionado.Item} - {ItemSelecionado.ProdutoNome}?", "Confirmar"))
            return;

        OrcamentoAtual.Itens.Remove(ItemSelecionado);
        OrcamentoAtual.RecalcularTotais();
        ItemSelecionado = null;
    }

    private async Task ExecutarSelecionarCliente()
    {
        if (OrcamentoAtual == null || IsVisualizando) return;

        // Refilled only when empty, for example if the constructor's load has not finished or
        // returned nothing.
        if (_clientesCache.Count == 0)
            _clientesCache = (await _clienteRepo.ListarPorEmpresa(EmpresaId)).ToList();

        // The current ClienteId is passed to the lookup window together with the cached list.
        var modal = new LookupClienteWindow(_clientesCache, OrcamentoAtual.ClienteId)
        {
            Owner = Application.Current.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive) ?? Application.Current.MainWindow
        };
        var resultado = modal.ShowDialog();

        if (resultado == true && modal.ClienteSelecionado != null)
        {
            var cli = modal.ClienteSelecionado;
            OrcamentoAtual.ClienteId = cli.Id;
            OrcamentoAtual.ClienteCodigo = cli.Codigo;
            // Name falls back from RazaoSocial to NomeFantasia to the literal "Cliente".
            OrcamentoAtual.ClienteNome = cli.RazaoSocial ?? cli.NomeFantasia ?? "Cliente";
            OrcamentoAtual.ClienteCpfCnpj = cli.CpfCnpj;
            ClienteInfo = $"CNPJ/CPF: {cli.CpfCnpj}  |  Cidade: {cli.Cidade}/{cli.Uf}";
            OnPropertyChanged(nameof(ClienteSelecionado));

            // The payment term the customer stores as a name is used as it is. Otherwise its code
            // is matched case-insensitively against the active cached terms and written as "Codigo
            // - Descricao". When neither applies, the quote keeps its current term.
            if (!string.IsNullOrWhiteSpace(cli.NomeCondicaoPagamento))
            {
                OrcamentoAtual.CondicaoPagamento = cli.NomeCondicaoPagamento;
            }
            else if (!string.IsNullOrWhiteSpace(cli.CondicaoPagamento))
            {
                var cp = _condicoesPagCache.FirstOrDefault(x => string.Equals(x.Codigo, cli.CondicaoPagamento, StringComparison.OrdinalIgnoreCase));
                if (cp != null) OrcamentoAtual.CondicaoPagamento = cp.Codigo + " - " + cp.Descricao;
            }

            // Same precedence for the price table. The customer's stored name wins, otherwise its
            // code is matched in the cached current tables. Changing the table here does not
            // reprice lines already on the quote.
            if (!string.IsNullOrWhiteSpace(cli.NomeTabelaPreco))
            {
                OrcamentoAtual.TabelaPreco = cli.NomeTabelaPreco;
            }
            else if (!string.IsNullOrWhiteSpace(cli.TabelaPreco))
            {
                var tp = _tabelasPrecoCache.FirstOrDefault(x => string.Equals(x.Codigo, cli.TabelaPreco, StringComparison.OrdinalIgnoreCase));
                if (tp != null) OrcamentoAtual.TabelaPreco = tp.Codigo + " - " + tp.Descricao;
            }

            // ─── Puxa o Vendedor e a Transportadora do cliente (se tiver código preenchido) ───
            // O cliente guarda CodigoVendedor/CodigoTransportadora (códigos numéricos).
            // Aqui buscamos a entidade completa nos caches e preenchemos VendedorId/TransportadoraId
            // + Nome. Se o cliente não tiver, mantém o vendedor/transportadora atual do orçamento.
            if (!string.IsNullOrWhiteSpace(cli.CodigoVendedor))
            {
                Vendedor? vend = null;
                // Example: " 12 " parses to 12 and picks the seller with Codigo 12. A non-numeric
                // code or no match leaves the quote's seller as it was.
                if (int.TryParse(cli.CodigoVendedor.Trim(), out var codVend))
                    vend = _vendedoresCache.FirstOrDefault(v => v.Codigo == codVend);
                if (vend != null)
                {
                    OrcamentoAtual.VendedorId = vend.Id;
                    OrcamentoAtual.VendedorNome = vend.Nome;
                }
            }
            if (!string.IsNullOrWhiteSpace(cli.CodigoTransportadora))
            {
                Transportadora? transp = null;
                if (int.TryParse(cli.CodigoTransportadora.Trim(), out var codTransp))
                    transp = _transportadorasCache.FirstOrDefault(t => t.Codigo == codTransp);
                if (transp != null)
                {
                    OrcamentoAtual.TransportadoraId = transp.Id;
                    // This path prefers NomeFantasia over RazaoSocial, while the manual carrier
                    // lookup always writes RazaoSocial.
                    OrcamentoAtual.TransportadoraNome = !string.IsNullOrWhiteSpace(transp.NomeFantasia) ? transp.NomeFantasia : transp.RazaoSocial;
                }
            }
        }
    }

    /// <summary>
    /// Opens the seller lookup with the cached sellers and the current VendedorId, and writes back
    /// Id and Nome only on a confirmed choice. The newly chosen seller's discount limit is checked
    /// only when saving.
    /// </summary>
    private async Task ExecutarSelecionarVendedor()
    {
        if (OrcamentoAtual == null || IsVisualizando) return;

        if (_vendedoresCache.Count == 0)
            _vendedoresCache = (await _vendedorRepo.ListarPorEmpresa(EmpresaId)).ToList();

        var modal = new LookupVendedorWindow(_vendedoresCache, OrcamentoAtual.VendedorId)
        {
            Owner = Application.Current.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive) ?? Application.Current.MainWindow
        };
        var resultado = modal.ShowDialog();

        if (resultado == true && modal.VendedorSelecionado != null)
        {
            OrcamentoAtual.VendedorId = modal.VendedorSelecionado.Id;
            OrcamentoAtual.VendedorNome = modal.VendedorSelecionado.Nome;
        }
    }

    /// <summary>
    /// Same pattern for carriers. A confirmed choice sets TransportadoraId and RazaoSocial as the
    /// display name.
    /// </summary>
    private async Task ExecutarSelecionarTransportadora()
    {
        if (OrcamentoAtual == null || IsVisualizando) return;

        if (_transportadorasCache.Count == 0)
            _transportadorasCache = (await _transpRepo.ListarPorEmpresa(EmpresaId)).ToList();

        var modal = new LookupTransportadoraWindow(_transportadorasCache, OrcamentoAtual.TransportadoraId)
        {
            Owner = Application.Current.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive) ?? Application.Current.MainWindow
        };
        var resultado = modal.ShowDialog();

        if (resultado == true && modal.TransportadoraSelecionada != null)
        {
            OrcamentoAtual.TransportadoraId = modal.TransportadoraSelecionada.Id;
            OrcamentoAtual.TransportadoraNome = modal.TransportadoraSelecionada.RazaoSocial;
        }
    }

    private async Task ExecutarSelecionarTabelaPreco()
    {
        if (OrcamentoAtual == null || IsVisualizando) return;

        // When the cache is refilled here, the bound list is rebuilt too, so the form's combo
        // matches the lookup.
        if (_tabelasPrecoCache.Count == 0)
        {
            _tabelasPrecoCache = (await _tabelaPrecoRepo.ListarVigentes(EmpresaId)).ToList();
            TabelasPrecoLista = new ObservableCollection<TabelaPreco>(_tabelasPrecoCache);
        }

        // The lookup receives the current table text, in "Codigo - Descricao" form, instead of an
        // Id.
        var modal = new LookupTabelaPrecoWindow(_tabelasPrecoCache, OrcamentoAtual.TabelaPreco)
        {
            Owner = Application.Current.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive) ?? Application.Current.MainWindow
        };
        var resultado = modal.ShowDialog();

        if (resultado == true && modal.TabelaSelecionada != null)
        {
            // Stored in the same "Codigo - Descricao" form that ExecutarAdicionarItem splits on "
            // - ".
            OrcamentoAtual.TabelaPreco = modal.TabelaSelecionada.Codigo + " - " + modal.TabelaSelecionada.Descricao;
        }
    }

    private async Task ExecutarSelecionarCondicaoPag()
    {
        if (OrcamentoAtual == null || IsVisualizando) return;

        if (_condicoesPagCache.Count == 0)
        {
            var cp = await _condPagRepo.ListarPorEmpresa(EmpresaId);
            // Reloads keep only "ativo" terms, the same filter CarregarDados applies.
            _condicoesPagCache = cp.Where(x => x.Status == "ativo").ToList();
            CondicoesPagLista = new ObservableCollection<CondicaoPagamento>(_condicoesPagCache);
        }

        var modal = new LookupCondicaoPagWindow(_condicoesPagCache, OrcamentoAtual.CondicaoPagamento)
        {
            Owner = Application.Current.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive) ?? Application.Current.MainWindow
        };
        var resultado = modal.ShowDialog();

        if (resultado == true && modal.CondicaoSelecionada != null)
        {
            // Payment terms are stored as text in the same "Codigo - Descricao" form as price
            // tables.
            OrcamentoAtual.CondicaoPagamento = modal.CondicaoSelecionada.Codigo + " - " + modal.CondicaoSelecionada.Descricao;
        }
    }

    private async Task ExecutarConverterEmPedido()
    {
        if (OrcamentoAtual == null && OrcamentoSelecionado == null) return;

        // The guard above ensures at least one of the two is set. The open form's quote takes
        // priority over the list selection.
        var orc = OrcamentoAtual ?? OrcamentoSelecionado;
        // Converted, lost and expired quotes are refused. Any other status, including "rascunho",
        // can be converted.
        if (orc.Status == "convertido" || orc.Status == "perdido" || orc.Status == "expirado")
        {
            MessageService.ShowWarning("Orçamento com status '" + orc.StatusTexto + "' não pode ser convertido.", "Aviso");
            return;
        }

        // List rows may come without lines, so an empty or null Itens triggers a fresh fetch by Id
        // before counting lines.
        if (orc.Itens == null || orc.Itens.Count == 0)
        {
            var orc2 = await _orcamentoRepo.BuscarPorId(orc.Id);
            if (orc2 == null) { MessageService.ShowError("Orçamento não encontrado.", "Erro"); return; }
            orc = orc2;
        }

        // At least one line that is not cancelled is required. A quote whose lines are all
        // cancelled stops here.
        if (!orc.Itens.Any(i => i.StatusItem != "cancelado"))
        {
            MessageService.ShowWarning("O orçamento não possui itens para conversão.", "Aviso");
            return;
        }

        if (!MessageService.ShowQuestion("Converter o Orçamento " + orc.NumeroFormatado + " em Pedido de Venda?\n\nUm novo Pedido de Venda será gerado automaticamente.", "Converter em Pedido"))
            return;

        await ExecuteAsync(async () =>
        {
            var usuario = App.UsuarioLogado?.Nome ?? "Sistema";
            // The repository builds the order and returns it, or null on failure. The order's
            // formatted number is shown to the user on success.
            var pedido = await _orcamentoRepo.ConverterEmPedido(orc.Id, usuario);
            if (pedido != null)
            {
                MessageService.ShowSuccess(
                    "Orçamento convertido com sucesso!\n\nPedido de Venda #" + pedido.NumeroFormatado + " gerado.",
                    "Sucesso");
                IsFormularioVisivel = false;
                OrcamentoAtual = null;
                await CarregarDados();
            }
            else
            {
                MessageService.ShowError("Erro ao converter o orçamento em pedido.", "Erro");
            }
        },
        loadingMessage: "Convertendo em Pedido de Venda...");
    }

    private async Task ExecutarRegistrarPerda()
    {
        if (OrcamentoAtual == null && OrcamentoSelecionado == null) return;

        var orc = OrcamentoAtual ?? OrcamentoSelecionado;
        // A form quote that was never saved (IsEdicao false) cannot be marked lost. View mode
        // counts as saved because Visualizar sets IsEdicao.
        if (OrcamentoAtual != null && !IsEdicao)
        {
            MessageService.ShowWarning("Salve o orçamento antes de registrar a perda.", "Aviso");
            return;
        }
        // Converted quotes are not stopped here. They go through the linked-order check below.
        if (orc.Status == "perdido" || orc.Status == "expirado")
        {
            MessageService.ShowWarning("O orçamento já está com status '" + orc.StatusTexto + "'.", "Aviso");
            return;
        }

        // REGRA: se o orçamento JÁ foi convertido em pedido, a perda não pode ser
        // registrada enquanto o pedido gerado estiver em andamento (nem aberto nem
        // cancelado). É preciso cancelar o pedido primeiro (o que estorna
        // estoque/financeiro, se necessário), para que o orçamento não "morra"
        // deixando um pedido-fantasma em andamento.
        // Se o pedido já estiver cancelado, salteia essa trava e segue para a perda.
        PedidoVenda? pedidoVinculado = null;
        // The order repository is resolved only when a converted quote has a linked order. The
        // reference is kept for the cancel step after the loss is stored.
        IPedidoVendaRepository? pedidoVendaRepo = null;
        if (orc.Status == "convertido")
        {
            if (orc.PedidoGeradoId != null)
            {
                pedidoVendaRepo = App.GetService<IPedidoVendaRepository>();
                pedidoVinculado = await pedidoVendaRepo.BuscarPorId(orc.PedidoGeradoId.Value);
                // A linked order in any status other than "cancelado" or "aberto" blocks the loss.
                // A cancelled order lets it through, and an open one is cancelled together with
                // the loss.
                if (pedidoVinculado != null && pedidoVinculado.Status != "cancelado" && pedidoVinculado.Status != "aberto")
                {
                    MessageService.ShowWarning(
                        $"Este orçamento já foi convertido no Pedido de Venda #{pedidoVinculado.NumeroFormatado}, " +
                        $"que está com status '{pedidoVinculado.StatusTexto}'.\n\n" +
                        "Cancele o pedido em Pedidos de Venda (o que estorna estoque/financeiro se necessário) " +
                        "antes de registrar a perda deste orçamento.",
                        "Aviso");
                    return;
                }
            }
            // Se não achou o pedido vinculado, também nao bloqueia.
        }

        // An empty or whitespace answer, which is what a dismissed box returns, ends the command
        // without changes.
        var motivo = Microsoft.VisualBasic.Interaction.InputBox("Informe o motivo da perda:", "Registrar Perda", "");
        if (string.IsNullOrWhiteSpace(motivo)) return;

        // Se o pedido vinculado esta em aberto, cancela junto (confirmando com o usuario).
        if (pedidoVinculado != null && pedidoVinculado.Status == "aberto")
        {
            if (!MessageService.ShowQuestion(
                $"Este orçamento já gerou o Pedido de Venda #{pedidoVinculado.NumeroFormatado} (ainda Aberto).\n\n" +
                "Registrar a perda também irá CANCELAR esse pedido. Confirma?",
                "Cancelar Pedido Vinculado"))
                return;
        }

        await ExecuteAsync(async () =>
        {
            // Status and reason are set on orc before saving. In the form path orc is the same
            // object as OrcamentoAtual, so the full update carries the new values. Otherwise only
            // the status is changed through AlterarStatus.
            orc.MotivoPerda = motivo;
            orc.Status = "perdido";
            bool sucesso;
            if (IsEdicao && OrcamentoAtual != null)
                sucesso = await _orcamentoRepo.Atualizar(OrcamentoAtual);
            else
                sucesso = await _orcamentoRepo.AlterarStatus(orc.Id, "perdido", motivo, App.UsuarioLogado?.Nome);
            // A loss that was not stored leaves the linked order as it is.
            if (!sucesso)
            {
                MessageService.ShowError("Erro ao registrar a perda do orçamento.", "Erro");
                return;
            }

            // Cancela o pedido vinculado em aberto (se houver)
            if (pedidoVinculado != null && pedidoVinculado.Status == "aberto" && pedidoVendaRepo != null)
            {
                // Runs only after the loss was stored, and only for an order that was still open
                // when it was read before the prompts.
                await pedidoVendaRepo.AlterarStatus(
                    pedidoVinculado.Id,
                    "cancelado",
                    "Orçamento #" + orc.NumeroFormatado + " marcado como perda",
                    App.UsuarioLogado?.Nome ?? "Sistema");
            }

            // The form closes and data reloads only on the success path. Errors above return with
            // the form still open.
            MessageService.ShowSuccess("Perda registrada com sucesso.", "Sucesso");
            IsFormularioVisivel = false;
            OrcamentoAtual = null;
            await CarregarDados();
        },
        loadingMessage: "Registrando perda...");
    }

    private async Task ExecutarDuplicarRevisao()
    {
        if (OrcamentoAtual == null && OrcamentoSelecionado == null) return;

        // The form's quote takes priority over the list selection. The confirmation text shows the
        // next revision number as Revisao + 1.
        var orc = OrcamentoAtual ?? OrcamentoSelecionado;
        var confirm = MessageService.ShowQuestion(
            $"Criar uma nova revisão do orçamento {orc.NumeroFormatado}?\n\n" +
            $"Será criado como Revisão {orc.Revisao + 1}.",
            "Nova Revisão");
        if (!confirm) return;

        await ExecuteAsync(async () =>
        {
            // A new quote number is reserved first. The source is then fetched again by Id so its
            // lines are complete, and a missing source ends the command silently after the number
            // was requested.
            var novoNumero = await _orcamentoRepo.ObterProximoNumero(EmpresaId);
            var origem = await _orcamentoRepo.BuscarPorId(orc.Id);
            if (origem == null) return;

            // Totals are recalculated from the copied items once they are added. The validity
            // window restarts at 30 days from today.
            var novoOrc = new Orcamento
            {
                Id = Guid.NewGuid(),
                Numero = novoNumero,
                EmpresaId = origem.EmpresaId,
                ClienteId = origem.ClienteId,
                ClienteCodigo = origem.ClienteCodigo,
                ClienteNome = origem.ClienteNome,
                ClienteCpfCnpj = origem.ClienteCpfCnpj,
                VendedorId = origem.VendedorId,
                VendedorNome = origem.VendedorNome,
                TransportadoraId = origem.TransportadoraId,
                TransportadoraNome = origem.TransportadoraNome,
                TipoPedido = origem.TipoPedido,
                TipoFrete = origem.TipoFrete,
                CondicaoPagamento = origem.CondicaoPagamento,
                TabelaPreco = origem.TabelaPreco,
                Moeda = origem.Moeda,
                DataEmissao = DateTime.Today,
                DataValidade = DateTime.Today.AddDays(30),
                DataEntrega = origem.DataEntrega,
                Revisao = origem.Revisao + 1,
                ValorProdutos = origem.ValorProdutos,
                PercentualDesconto = origem.PercentualDesconto,
                ValorDesconto = origem.ValorDesconto,
                ValorFrete = origem.ValorFrete,
                ValorSeguro = origem.ValorSeguro,
                ValorOutras = origem.ValorOutras,
                ValorIpi = origem.ValorIpi,
                ValorIcmsSt = origem.ValorIcmsSt,
                ValorTotal = origem.ValorTotal,
                Status = "rascunho",
                Observacao = $"[Rev. {origem.Revisao + 1:D2}] Cópia do {origem.NumeroFormatado}",
                CriadoPor = App.UsuarioLogado?.Nome ?? "Sistema",
                CreatedAt = DateTime.Now
            };

            // Every source line not cancelled is copied, reset to "pendente" with its original
            // Item number. A new Id keeps the copies separate from the source rows.
            foreach (var item in origem.Itens.Where(i => i.StatusItem != "cancelado"))
            {
                novoOrc.Itens.Add(new OrcamentoItem
                {
                    Id = Guid.NewGuid(),
                    OrcamentoId = novoOrc.Id,
                    Item = item.Item,
                    ProdutoId = item.ProdutoId,
                    ProdutoCodigo = item.ProdutoCodigo,
                    ProdutoNome = item.ProdutoNome,
                    Unidade = item.Unidade,
                    Quantidade = item.Quantidade,
                    PrecoUnitario = item.PrecoUnitario,
                    PrecoTabela = item.PrecoTabela,
                    PercentualDesconto = item.PercentualDesconto,
                    ValorDesconto = item.ValorDesconto,
                    ValorTotal = item.ValorTotal,
                    Cfop = item.Cfop,
                    Ncm = item.Ncm,
                    CstIcms = item.CstIcms,
                    AliquotaIcms = item.AliquotaIcms,
                    ValorIcms = item.ValorIcms,
                    AliquotaIpi = item.AliquotaIpi,
                    ValorIpi = item.ValorIpi,
                    Armazem = item.Armazem,
                    DataEntrega = item.DataEntrega,
                    StatusItem = "pendente",
                    CreatedAt = DateTime.Now
                });
            }
            // Replaces the totals copied in the header with sums of the copied lines, so cancelled
            // lines that were left out no longer count.
            novoOrc.RecalcularTotais();

            // Only the new quote is inserted. The source keeps its status and data. On failure the
            // form state is left as it was.
            if (!await _orcamentoRepo.Inserir(novoOrc))
            {
                MessageService.ShowError("Erro ao criar a nova revisão do orçamento.", "Erro");
                return;
            }

            MessageService.ShowSuccess(
                $"Revisão {novoOrc.Revisao:D2} criada como Orçamento {novoOrc.NumeroFormatado}.",
                "Sucesso");
            IsFormularioVisivel = false;
            OrcamentoAtual = null;
            await CarregarDados();
        },
        loadingMessage: "Criando nova revisão...");
    }
}
