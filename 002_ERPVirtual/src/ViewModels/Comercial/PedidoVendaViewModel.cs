/*
 * Drives the sales-order screen. It lists a company's orders with text and status filtering, opens
 * a form to create, edit or view one, and moves orders through their status flow. The form works
 * on PedidoAtual, which is filled from lookup caches, modal lookup windows, price-table queries
 * and a two-service CEP search, then validated and saved through the order repository. The status
 * actions work on PedidoSelecionado, the grid row. Approval writes stock outflows and receivable
 * titles, and cancelling or reopening an approved order reverses them. Invoicing builds a draft
 * NF-e and may add receivables and a charge, and most actions end by reloading the list, which
 * re-applies the filter.
 */
using ERP.Virtual.Helpers;
using ERP.Virtual.Models.Cadastros;
using ERP.Virtual.Models.Comercial;
using ERP.Virtual.Models.Estoque;
using ERP.Virtual.Repositories.Cadastros;
using ERP.Virtual.Repositories.Comercial;
using ERP.Virtual.Repositories.Estoque;
using ERP.Virtual.Views.Comercial;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using ERP.Virtual.Models.Financeiro;
using ERP.Virtual.Repositories.Financeiro;
using ERP.Virtual.Repositories.Fiscal;
using ERP.Virtual.Services.Cobranca;
using ERP.Virtual.Repositories.Cobranca;

namespace ERP.Virtual.ViewModels.Comercial
{
    public class PedidoVendaViewModel : BaseViewModel
    {
        private readonly IPedidoVendaRepository _pedidoRepo;
        private readonly IClienteRepository _clienteRepo;
        private readonly IProdutoRepository _produtoRepo;
        private readonly IVendedorRepository _vendedorRepo;
        private readonly ITransportadoraRepository _transpRepo;
        private readonly IEmpresaRepository _empresaRepo;
        private readonly ITabelaPrecoRepository _tabelaPrecoRepo;
        private readonly ICondicaoPagamentoRepository _condPagRepo;
        private readonly IEstoqueRepository _estoqueRepo;
        private readonly IArmazemRepository _armazemRepo;
        private readonly IContaReceberRepository _crRepo;
        private readonly INotaFiscalRepository _nfRepo;
        private readonly ICobrancaService _cobrancaService;
        private readonly ICobrancaConfigRepository _cobrancaConfigRepo;
        /// <summary>
        /// Unlike the other repositories, this one is not a constructor parameter. The constructor
        /// resolves it from App.GetService, and CarregarTesAsync returns early if that comes back
        /// null.
        /// </summary>
        private readonly ICfopTributoRepository _cfopRepo;

        // Cache de lookups
        private List<Cliente> _clientesCache = new();
        /// <summary>
        /// Lookup caches, where an empty list means not yet loaded. CarregarCacheLookups refills
        /// each one when its Count is zero or a reload is forced, and several selection commands
        /// refill a single list the same way. The product cache is filled only by
        /// CarregarCacheLookups, and it is the list handed to the product lookup window.
        /// </summary>
        private List<Produto> _produtosCache = new();
        private List<Vendedor> _vendedoresCache = new();
        private List<Transportadora> _transportadorasCache = new();
        /// <summary>
        /// Holds only price tables with Status "ativo" that are in force at load time. A table that
        /// stops being in force stays here until the next forced reload. ObterPrecoTabelaAsync and
        /// ReaplicarTabelaPreco resolve the order's table code against this list.
        /// </summary>
        private List<TabelaPreco> _tabelasPrecoCache = new();
        private List<CondicaoPagamento> _condicoesPagCache = new();
        /// <summary>
        /// Set by CarregarTesAsync from the company's RegimeTributario. When that is "1" or "2",
        /// AplicarTesAoItemPv leaves the item's CstIcms null instead of copying one from the TES.
        /// </summary>
        private bool _isPvSimples;

        /// <summary>
        /// Company scope for the queries and writes in this class: the logged-in user's company
        /// when there is a user, otherwise the base class's EmpresaAtualId. Several loaders stop
        /// early when this is Guid.Empty.
        /// </summary>
        private Guid EmpresaId => App.UsuarioLogado?.EmpresaId ?? EmpresaAtualId;

        // Collections
        private ObservableCollection<PedidoVenda> _pedidos = new();
        /// <summary>
        /// Replacing the whole collection, as CarregarDados does, re-runs the search and status
        /// filter, so PedidosFiltrados follows every reload. Adding to or removing from the
        /// existing collection does not re-run it.
        /// </summary>
        public ObservableCollection<PedidoVenda> Pedidos { get => _pedidos; set { if (SetProperty(ref _pedidos, value)) AtualizarListaFiltrada(); } }

        private ObservableCollection<PedidoVenda> _pedidosFiltrados = new();
        /// <summary>
        /// What the grid shows. AtualizarListaFiltrada rebuilds it as a new collection rather than
        /// editing it in place.
        /// </summary>
        public ObservableCollection<PedidoVenda> PedidosFiltrados { get => _pedidosFiltrados; set => SetProperty(ref _pedidosFiltrados, value); }

        // Seleção
        private PedidoVenda? _pedidoSelecionado;
        /// <summary>
        /// Grid row that the status, invoice, print and DANFE actions act on. Changing it asks the
        /// three listed commands to re-query CanExecute; of these, only GerarFinanceiroCommand is
        /// built with a predicate here.
        /// </summary>
        public PedidoVenda? PedidoSelecionado { get => _pedidoSelecionado; set { SetProperty(ref _pedidoSelecionado, value); (GerarFinanceiroCommand as AsyncRelayCommand)?.RaiseCanExecuteChanged(); (FaturarCommand as AsyncRelayCommand)?.RaiseCanExecuteChanged(); (AprovarCommand as AsyncRelayCommand)?.RaiseCanExecuteChanged(); } }

        private PedidoVenda? _pedidoAtual;
        /// <summary>
        /// Order loaded into the form. ExecutarIncluir creates it, ExecutarAlterar and
        /// ExecutarVisualizar load a fresh copy from the repository, and ExecutarCancelarEdicao
        /// sets it back to null. Most form commands return early while it is null.
        /// </summary>
        public PedidoVenda? PedidoAtual { get => _pedidoAtual; set => SetProperty(ref _pedidoAtual, value); }

        private PedidoVendaItem? _itemSelecionado;
        public PedidoVendaItem? ItemSelecionado { get => _itemSelecionado; set => SetProperty(ref _itemSelecionado, value); }

        /// <summary>
        /// Raised once per multi-product add with the first new line, after ItemSelecionado is set,
        /// so the view can move focus to that row.
        /// </summary>
        public event Action<PedidoVendaItem>? ItemAdicionado;

        // Controle de telas
        private bool _isDialogOpen;
        public bool IsDialogOpen { get => _isDialogOpen; set => SetProperty(ref _isDialogOpen, value); }

        private bool _isFormularioVisivel;
        /// <summary>
        /// True while the order form is shown instead of the list. The include, alter and view
        /// paths set it, and a successful save or a cancel clears it.
        /// </summary>
        public bool IsFormularioVisivel { get => _isFormularioVisivel; set => SetProperty(ref _isFormularioVisivel, value); }

        private bool _isVisualizando;
        /// <summary>
        /// Read-only mode used by ExecutarVisualizar. Raising IsGridEditavel here keeps the grid's
        /// editability in step. The client, vendor, carrier, CEP, item, table and payment-term
        /// commands all return early while it is true.
        /// </summary>
        public bool IsVisualizando { get => _isVisualizando; set { if (SetProperty(ref _isVisualizando, value)) OnPropertyChanged(nameof(IsGridEditavel)); } }

        public bool IsGridEditavel => !_isVisualizando;

        private bool _isEdicao;
        /// <summary>
        /// Chooses the save path in ExecutarSalvar. True calls Atualizar and stamps UpdatedAt and
        /// AlteradoPor; false calls Inserir and stamps CreatedAt.
        /// </summary>
        public bool IsEdicao { get => _isEdicao; set => SetProperty(ref _isEdicao, value); }

        // Pesquisa
        private string _searchText = string.Empty;
        public string SearchText { get => _searchText; set { if (SetProperty(ref _searchText, value)) AtualizarListaFiltrada(); } }

        private string _filtroStatus = "todos";
        public string FiltroStatus { get => _filtroStatus; set { if (SetProperty(ref _filtroStatus, value)) AtualizarListaFiltrada(); } }

        private string _dialogTitulo = string.Empty;
        public string DialogTitulo { get => _dialogTitulo; set => SetProperty(ref _dialogTitulo, value); }

        // Opções
        public ObservableCollection<KeyValuePair<string, string>> TiposPedido { get; } =
            new(PedidoVenda.TipoPedidoOptions);
        public ObservableCollection<KeyValuePair<string, string>> TiposFrete { get; } =
            new(PedidoVenda.TipoFreteOptions);

        // Lookup de cliente selecionado
        private Cliente? _clienteInfo;
        public Cliente? ClienteInfo { get => _clienteInfo; set => SetProperty(ref _clienteInfo, value); }
        /// <summary>
        /// Computed from ClienteInfo, but the ClienteInfo setter does not notify it, so every place
        /// that changes ClienteInfo raises ClienteSelecionado by hand.
        /// </summary>
        public bool ClienteSelecionado => _clienteInfo != null;

        // Listas para ComboBox no dialog
        private ObservableCollection<Vendedor> _vendedoresLista = new();
        public ObservableCollection<Vendedor> VendedoresLista
        {
            get => _vendedoresLista;
            set => SetProperty(ref _vendedoresLista, value);
        }

        private ObservableCollection<Transportadora> _transportadorasLista = new();
        public ObservableCollection<Transportadora> TransportadorasLista
        {
            get => _transportadorasLista;
            set => SetProperty(ref _transportadorasLista, value);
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

        private ObservableCollection<Models.Fiscal.CfopTributo> _tesOptions = new();
        /// <summary>
        /// CFOP/TES entries offered per item and searched by AplicarTesAoItemPv. The list is empty
        /// until CarregarTesAsync finishes, and stays empty if that load fails.
        /// </summary>
        public ObservableCollection<Models.Fiscal.CfopTributo> TesOptions
        {
            get => _tesOptions;
            set => SetProperty(ref _tesOptions, value);
        }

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
        public ICommand SelecionarClienteCommand { get; }
        public ICommand LimparClienteCommand { get; }
        public ICommand SelecionarVendedorCommand { get; }
        public ICommand LimparVendedorCommand { get; }
        public ICommand SelecionarTransportadoraCommand { get; }
        public ICommand LimparTransportadoraCommand { get; }
        public ICommand BuscarCepCommand { get; }
        public ICommand AdicionarItemCommand { get; }
        public ICommand RemoverItemCommand { get; }
        public ICommand AprovarCommand { get; }
        public ICommand CancelarPedidoCommand { get; }
        public ICommand BloquearCommand { get; }
        public ICommand DesbloquearCommand { get; }
        public ICommand ReabrirPedidoCommand { get; }
        public ICommand ImprimirPedidoCommand { get; }
        public ICommand FaturarCommand { get; }
        public ICommand GerarFinanceiroCommand { get; }
        public ICommand GerarDanfeCommand { get; }
        public ICommand SelecionarTabelaPrecoCommand { get; }
        public ICommand LimparTabelaPrecoCommand { get; }
        public ICommand SelecionarCondicaoPagCommand { get; }
        public ICommand LimparCondicaoPagCommand { get; }

        /// <summary>
        /// Takes fourteen services, while the CFOP repository is resolved separately. Builds every
        /// command, then starts the list load and the TES load without awaiting them.
        /// </summary>
        public PedidoVendaViewModel(
            IPedidoVendaRepository pedidoRepo,
            IClienteRepository clienteRepo,
            IProdutoRepository produtoRepo,
            IVendedorRepository vendedorRepo,
            ITransportadoraRepository transpRepo,
            IEmpresaRepository empresaRepo,
            ITabelaPrecoRepository tabelaPrecoRepo,
            ICondicaoPagamentoRepository condPagRepo,
            IEstoqueRepository estoqueRepo,
            IArmazemRepository armazemRepo,
            IContaReceberRepository crRepo,
            INotaFiscalRepository nfRepo,
            ICobrancaService cobrancaService,
            ICobrancaConfigRepository cobrancaConfigRepo)
        {
            _pedidoRepo = pedidoRepo;
            _clienteRepo = clienteRepo;
            _produtoRepo = produtoRepo;
            _vendedorRepo = vendedorRepo;
            _transpRepo = transpRepo;
            _empresaRepo = empresaRepo;
            _tabelaPrecoRepo = tabelaPrecoRepo;
            _condPagRepo = condPagRepo;
            _estoqueRepo = estoqueRepo;
            _armazemRepo = armazemRepo;
            _crRepo = crRepo;
            _nfRepo = nfRepo;
            _cobrancaService = cobrancaService;
            _cobrancaConfigRepo = cobrancaConfigRepo;
            _cfopRepo = App.GetService<Repositories.Fiscal.ICfopTributoRepository>();

            #region Inicializa Commands

            CarregarCommand = new AsyncRelayCommand(async _ => await CarregarDados());
            IncluirCommand = new AsyncRelayCommand(async _ => await ExecutarIncluir());
            AlterarCommand = new AsyncRelayCommand(async _ => await ExecutarAlterar());
            VisualizarCommand = new AsyncRelayCommand(async _ => await ExecutarVisualizar());
            ExcluirCommand = new AsyncRelayCommand(async _ => await ExecutarExcluir());
            SalvarCommand = new AsyncRelayCommand(async _ => await ExecutarSalvar());
            // Cancel and back-to-list share one handler: the form closes and the in-memory order
            // is dropped without saving.
            CancelarCommand = new RelayCommand(_ => ExecutarCancelarEdicao());
            VoltarListaCommand = new RelayCommand(_ => ExecutarCancelarEdicao());
            // Goes back in the navigation history when possible, and opens the dashboard when
            // there is no history.
            VoltarMenuCommand = new RelayCommand(_ =>
            {
                if (NavigationService.CanGoBack)
                    NavigationService.GoBack();
                else
                    NavigationService.NavigateTo<DashboardViewModel>();
            });
            SelecionarClienteCommand = new AsyncRelayCommand(async _ => await ExecutarSelecionarCliente());
            LimparClienteCommand = new RelayCommand(_ => ExecutarLimparCliente());
            SelecionarVendedorCommand = new AsyncRelayCommand(async _ => await ExecutarSelecionarVendedor());
            LimparVendedorCommand = new RelayCommand(_ => ExecutarLimparVendedor());
            SelecionarTransportadoraCommand = new AsyncRelayCommand(async _ => await ExecutarSelecionarTransportadora());
            LimparTransportadoraCommand = new RelayCommand(_ => ExecutarLimparTransportadora());
            BuscarCepCommand = new AsyncRelayCommand(async _ => await ExecutarBuscarCep());

            SelecionarTabelaPrecoCommand = new AsyncRelayCommand(async _ => await ExecutarSelecionarTabelaPreco());
            LimparTabelaPrecoCommand = new RelayCommand(_ => ExecutarLimparTabelaPreco());
            SelecionarCondicaoPagCommand = new AsyncRelayCommand(async _ => await ExecutarSelecionarCondicaoPag());
            LimparCondicaoPagCommand = new RelayCommand(_ => ExecutarLimparCondicaoPag());
            AdicionarItemCommand = new AsyncRelayCommand(async _ => await ExecutarAdicionarItem());
            RemoverItemCommand = new RelayCommand(_ => ExecutarRemoverItem());
            // Approve and unblock share ExecutarAlterarStatus, which checks the allowed source
            // status for each target: "aprovado" only from "aberto", and "aberto" only from
            // "bloqueado".
            AprovarCommand = new AsyncRelayCommand(async _ => await ExecutarAlterarStatus("aprovado"));
            CancelarPedidoCommand = new AsyncRelayCommand(async _ => await ExecutarCancelarPedido());
            BloquearCommand = new AsyncRelayCommand(async _ => await ExecutarBloquear());
            DesbloquearCommand = new AsyncRelayCommand(async _ => await ExecutarAlterarStatus("aberto"));
            ReabrirPedidoCommand = new AsyncRelayCommand(async _ => await ExecutarReabrirPedido());
            ImprimirPedidoCommand = new AsyncRelayCommand(async _ => await ExecutarImprimirPedido());
            FaturarCommand = new AsyncRelayCommand(async _ => await ExecutarFaturar());
            // Enabled only for an order in "faturado" or "faturado_aguardando" whose
            // GeradoFinanceiro is still false. ExecutarGerarFinanceiro repeats these checks and
            // shows warnings.
            GerarFinanceiroCommand = new AsyncRelayCommand(async _ => await ExecutarGerarFinanceiro(),
                _ => PedidoSelecionado is { Status: "faturado" or "faturado_aguardando" } && PedidoSelecionado.GeradoFinanceiro == false);
            GerarDanfeCommand = new AsyncRelayCommand(async _ => await ExecutarGerarDanfe());

            #endregion

            // Both loads are fire-and-forget, so construction finishes before the list and the TES
            // options arrive. Until CarregarTesAsync completes, choosing a TES on an item finds no
            // match and changes nothing.
            _ = CarregarDados();
            _ = CarregarTesAsync();
        }

        /// <summary>
        /// Loads the TES options for the current company and records the tax-regime flag. Any
        /// exception is swallowed, which leaves TesOptions empty and _isPvSimples false.
        /// </summary>
        private async Task CarregarTesAsync()
        {
            try
            {
                if (_cfopRepo == null) return;
                var empresaId = EmpresaId;
                if (empresaId == Guid.Empty) return;
                // ConfigureAwait(false) lets the code after each await continue off the UI thread,
                // which is why the collection assignment below goes through RunOnUI.
                var lista = await _cfopRepo.ListarPorEmpresa(empresaId, "S", true).ConfigureAwait(false);

                // Detecta regime tributário para decidir CST ICMS vs CSOSN
                var empresa = await App.GetService<ERP.Virtual.Repositories.Cadastros.IEmpresaRepository>()
                                       .BuscarPorId(empresaId).ConfigureAwait(false);
                // Set before TesOptions is published, so the regime flag is already in place once
                // items can match a TES. A company that is not found gives false.
                _isPvSimples = empresa?.RegimeTributario == "1" || empresa?.RegimeTributario == "2";

                RunOnUI(() => TesOptions = new ObservableCollection<Models.Fiscal.CfopTributo>(lista));
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Hooks an item so that changing its TesId copies the TES's fiscal fields onto it. Each
        /// call adds another handler, so it is applied once per item object. Items from
        /// ExecutarAlterar or ExecutarVisualizar are new objects on every load, and new lines are
        /// subscribed as they are created.
        /// </summary>
        private void SubscreverItemPv(PedidoVendaItem item)
        {
            item.PropertyChanged += (s, e) =>
            {
                if (e.PropertyName == nameof(ERP.Virtual.Models.Comercial.PedidoVendaItem.TesId) && s is PedidoVendaItem it)
                    AplicarTesAoItemPv(it);
            };
        }

        /// <summary>
        /// Copies the CFOP and the ICMS and IPI rates from the chosen TES onto the item. It returns
        /// without changes when TesId is null or not found in TesOptions, so an unloaded list or a
        /// cleared TES leaves the previous values in place.
        /// </summary>
        private void AplicarTesAoItemPv(PedidoVendaItem item)
        {
            if (!item.TesId.HasValue) return;
            var tes = TesOptions.FirstOrDefault(t => t.Id == item.TesId);
            if (tes == null) return;

            item.Cfop        = tes.Cfop;
            // With the regime flag set, the CST ICMS is cleared. Otherwise the resale CST is used,
            // and the final-consumer CST only when the resale one is null.
            item.CstIcms     = _isPvSimples
                ? null
                : (tes.CstIcmsRevenda ?? tes.CstIcmsConsFinal);
            item.AliquotaIcms = tes.AliquotaIcms;
            item.AliquotaIpi  = tes.AliquotaIpi;
        }

        #region Carregar

        /// <summary>
        /// Reloads the company's orders and replaces Pedidos on the UI thread; the Pedidos setter
        /// then rebuilds the filtered grid list.
        /// </summary>
        private async Task CarregarDados()
        {
            await ExecuteAsync(async () =>
            {
                var pedidos = await _pedidoRepo.ListarPorEmpresa(EmpresaId);
                RunOnUI(() => Pedidos = new ObservableCollection<PedidoVenda>(pedidos));
            }, "Carregando pedidos...");
        }

        /// <summary>
        /// Fills the lookup caches. With forcarRecarga every list is reloaded; otherwise only the
        /// empty ones are. The loads run one after another, and price tables and payment terms are
        /// filtered to active entries before caching.
        /// </summary>
        private async Task CarregarCacheLookups(bool forcarRecarga = false)
        {
            if (forcarRecarga || _clientesCache.Count == 0)
                _clientesCache = (await _clienteRepo.ListarPorEmpresa(EmpresaId)).ToList();

            // Products come from ListarTodos rather than a per-company query, unlike the other
            // caches here.
            if (forcarRecarga || _produtosCache.Count == 0)
                _produtosCache = (await _produtoRepo.ListarTodos()).ToList();

            if (forcarRecarga || _vendedoresCache.Count == 0)
                _vendedoresCache = (await _vendedorRepo.ListarPorEmpresa(EmpresaId)).ToList();

            if (forcarRecarga || _transportadorasCache.Count == 0)
                _transportadorasCache = (await _transpRepo.ListarPorEmpresa(EmpresaId)).ToList();

            if (forcarRecarga || _tabelasPrecoCache.Count == 0)
                _tabelasPrecoCache = (await _tabelaPrecoRepo.ListarPorEmpresa(EmpresaId))
                    .Where(t => t.Status == "ativo" && t.IsVigente).ToList();

            if (forcarRecarga || _condicoesPagCache.Count == 0)
                _condicoesPagCache = (await _condPagRepo.ListarPorEmpresa(EmpresaId))
                    .Where(c => c.Status == "ativo").ToList();
        }

        #endregion

        #region Commands

        /// <summary>
        /// Starts a new order. The caches are force-reloaded so the combo lists and lookups reflect
        /// current records, then a blank order with the next number, today's date and status
        /// "aberto" becomes PedidoAtual.
        /// </summary>
        private async Task ExecutarIncluir()
        {
            await CarregarCacheLookups(forcarRecarga: true);

            // The number is read from the repository when the form opens, but the order itself is
            // not written until ExecutarSalvar inserts it.
            var proximoNumero = await _pedidoRepo.ObterProximoNumero(EmpresaId);

            // Buscar tabela e condição padrão (001)
            var tabelaPadrao = _tabelasPrecoCache.FirstOrDefault(t => t.Codigo == "001");
            var condPadrao = _condicoesPagCache.FirstOrDefault(c => c.Codigo == "001");

            // The price table and payment term default to the cached entries with code "001",
            // stored as "code - description" text. ObterPrecoTabelaAsync splits that same format
            // on " - " to find the code. Without such an entry they stay null.
            PedidoAtual = new PedidoVenda
            {
                Id = Guid.NewGuid(),
                Numero = proximoNumero,
                EmpresaId = App.UsuarioLogado?.EmpresaId ?? EmpresaAtualId,
                DataEmissao = DateTime.Today,
                Status = "aberto",
                CriadoPor = App.UsuarioLogado?.Nome ?? "Sistema",
                TabelaPreco = tabelaPadrao != null ? $"{tabelaPadrao.Codigo} - {tabelaPadrao.Descricao}" : null,
                CondicaoPagamento = condPadrao != null ? $"{condPadrao.Codigo} - {condPadrao.Descricao}" : null,
                Itens = new ObservableCollection<PedidoVendaItem>()
            };
            // Resets the client panel. ClienteSelecionado is raised by hand because it is
            // computed.
            ClienteInfo = null;
            OnPropertyChanged(nameof(ClienteSelecionado));
            VendedoresLista = new ObservableCollection<Vendedor>(_vendedoresCache);
            TransportadorasLista = new ObservableCollection<Transportadora>(_transportadorasCache);
            TabelasPrecoLista = new ObservableCollection<TabelaPreco>(_tabelasPrecoCache);
            CondicoesPagLista = new ObservableCollection<CondicaoPagamento>(_condicoesPagCache);
            // The 000000 format pads the number to six digits, so 42 gives "Novo Pedido de Venda
            // #000042".
            DialogTitulo = $"Novo Pedido de Venda #{proximoNumero:000000}";
            IsEdicao = false;
            IsVisualizando = false;
            IsFormularioVisivel = true;
        }

        /// <summary>
        /// Opens the selected order for editing, only while its status is "aberto". The full order
        /// is reloaded by Id, so the form edits its own object with its items rather than the grid
        /// row.
        /// </summary>
        private async Task ExecutarAlterar()
        {
            if (PedidoSelecionado == null)
            {
                MessageService.ShowWarning("Selecione um pedido para alterar.", "Aviso");
                return;
            }

            if (PedidoSelecionado.Status != "aberto")
            {
                MessageService.ShowWarning(
                    "Somente pedidos com status 'Aberto' podem ser alterados.\n" +
                    $"Status atual: {PedidoSelecionado.StatusTexto}",
                    "Aviso");
                return;
            }

            // A forced reload keeps the vendor, carrier, table and term lists and the client cache
            // in line with current records before the order is matched against them.
            await CarregarCacheLookups(forcarRecarga: true);
            var pedido = await _pedidoRepo.BuscarPorId(PedidoSelecionado.Id);
            if (pedido == null)
            {
                MessageService.ShowError("Pedido não encontrado.", "Erro");
                return;
            }

            PedidoAtual = pedido;
            // Each loaded item gets the TesId handler, so changing a TES in the grid refreshes its
            // fiscal fields.
            foreach (var it in pedido.Itens) SubscreverItemPv(it);
            VendedoresLista = new ObservableCollection<Vendedor>(_vendedoresCache);
            TransportadorasLista = new ObservableCollection<Transportadora>(_transportadorasCache);
            TabelasPrecoLista = new ObservableCollection<TabelaPreco>(_tabelasPrecoCache);
            CondicoesPagLista = new ObservableCollection<CondicaoPagamento>(_condicoesPagCache);
            // Fills the client panel from the cache; a client id with no cached match leaves
            // ClienteInfo null.
            ClienteInfo = _clientesCache.FirstOrDefault(c => c.Id == pedido.ClienteId);
            OnPropertyChanged(nameof(ClienteSelecionado));
            DialogTitulo = $"Alterar Pedido #{pedido.NumeroFormatado}";
            IsEdicao = true;
            IsVisualizando = false;
            IsFormularioVisivel = true;
        }

        /// <summary>
        /// Loads the order the same way as ExecutarAlterar, but read-only and for any status. The
        /// caches are not reloaded here, so the combo lists and the client panel use whatever the
        /// caches already hold.
        /// </summary>
        private async Task ExecutarVisualizar()
        {
            if (PedidoSelecionado == null)
            {
                MessageService.ShowWarning("Selecione um pedido para visualizar.", "Aviso");
                return;
            }

            var pedido = await _pedidoRepo.BuscarPorId(PedidoSelecionado.Id);
            if (pedido == null)
            {
                MessageService.ShowError("Pedido não encontrado.", "Erro");
                return;
            }

            PedidoAtual = pedido;
            foreach (var it in pedido.Itens) SubscreverItemPv(it);
            VendedoresLista = new ObservableCollection<Vendedor>(_vendedoresCache);
            TransportadorasLista = new ObservableCollection<Transportadora>(_transportadorasCache);
            TabelasPrecoLista = new ObservableCollection<TabelaPreco>(_tabelasPrecoCache);
            CondicoesPagLista = new ObservableCollection<CondicaoPagamento>(_condicoesPagCache);
            ClienteInfo = _clientesCache.FirstOrDefault(c => c.Id == pedido.ClienteId);
            OnPropertyChanged(nameof(ClienteSelecionado));
            DialogTitulo = $"Pedido #{pedido.NumeroFormatado} — {pedido.StatusTexto}";
            IsEdicao = false;
            IsVisualizando = true;
            IsFormularioVisivel = true;
        }

        /// <summary>
        /// Deletes an "aberto" order after confirmation. When a quote generated this order, the
        /// quote is unlinked first so it can be converted again, and the warning text says so.
        /// </summary>
        private async Task ExecutarExcluir()
        {
            if (PedidoSelecionado == null)
            {
                MessageService.ShowWarning("Selecione um pedido para excluir.", "Aviso");
                return;
            }

            if (PedidoSelecionado.Status != "aberto")
            {
                MessageService.ShowWarning(
                    "Somente pedidos com status 'Aberto' podem ser excluídos.",
                    "Aviso");
                return;
            }

            // The quote repository is resolved on demand from App.GetService rather than injected.
            var orcamentoRepo = App.GetService<IOrcamentoRepository>();
            var orcamentoOrigem = await orcamentoRepo.BuscarPorPedidoGeradoId(PedidoSelecionado.Id);
            var textoOrigem = orcamentoOrigem != null
                ? $"\n\nEste pedido foi gerado a partir do Orçamento #{orcamentoOrigem.NumeroFormatado}. Ao excluir, o orçamento voltará para 'Aprovado' e poderá ser convertido novamente."
                : "";

            if (!MessageService.ShowQuestion(
                $"Confirma a exclusão do Pedido #{PedidoSelecionado.NumeroFormatado}?\n" +
                $"Cliente: {PedidoSelecionado.ClienteNome}\n" +
                $"Valor: R$ {PedidoSelecionado.ValorTotal:N2}" +
                textoOrigem +
                "\n\nEsta ação não pode ser desfeita.",
                "Confirmar"))
                return;

            await ExecuteAsync(async () =>
            {
                if (orcamentoOrigem != null)
                    await orcamentoRepo.DesvincularPedidoGerado(
                        orcamentoOrigem.Id,
                        App.UsuarioLogado?.Nome ?? "Sistema");

                // After a successful delete the list is reloaded. A false result from the
                // repository only shows an error and leaves the list as it is.
                if (await _pedidoRepo.Excluir(PedidoSelecionado.Id))
                {
                    MessageService.ShowSuccess("Pedido excluído com sucesso.", "Sucesso");
                    await CarregarDados();
                }
                else
                {
                    MessageService.ShowError("Não foi possível excluir o pedido.", "Erro");
                }
            });
        }

        /// <summary>
        /// Saves the form's order after checks that run in this order: totals, model validation, a
        /// TES on every active item, the global discount against the tightest table limit, per-item
        /// table limits, the vendor's limit, and prices below the table minimum. Every check except
        /// the last stops the save; the last only asks for confirmation.
        /// </summary>
        private async Task ExecutarSalvar()
        {
            if (PedidoAtual == null) return;

            // Totals are recalculated first, so the validation and discount checks see values that
            // match the current items.
            PedidoAtual.RecalcularTotais();

            var (valido, mensagem) = PedidoAtual.Validar();
            if (!valido)
            {
                MessageService.ShowWarning(mensagem!, "Aviso");
                return;
            }

            // Valida TES/CFOP em todos os itens ativos
            var semTes = PedidoAtual.Itens
                .Where(i => i.StatusItem != "cancelado" && !i.TesId.HasValue)
                .ToList();
            // Lists every active item that still has no TES; cancelled items are ignored.
            if (semTes.Any())
            {
                var linhas = semTes.Select(i =>
                    $"  • Item {i.Item} — {i.ProdutoCodigo} — {i.ProdutoNome}");
                MessageService.ShowWarning(
                    $"Selecione a TES (Tipo de Operação Fiscal) de cada item antes de salvar:\n\n{string.Join("\n", linhas)}",
                    "Aviso");
                return;
            }

            // Valida desconto do item contra a faixa da tabela de preço
            var itensDescontoExcedido = PedidoAtual.Itens
                .Where(i => i.StatusItem != "cancelado"
                         && i.DescontoExcedido)
                .ToList();
            // Valida desconto global do pedido contra a faixa da tabela de preço (menor desc. máx. permitido entre os itens)
            if (PedidoAtual.PercentualDesconto > 0m)
            {
                // Only active items whose maximum discount is above 0 take part. Items whose
                // maximum is 0 do not limit the global discount.
                var itensFaixas = PedidoAtual.Itens
                    .Where(i => i.StatusItem != "cancelado"
                             && i.DescontoMaximoPermitido > 0m)
                    .ToList();

                if (itensFaixas.Any())
                {
                    // The global limit is the smallest item limit. With items allowing 10% and 5%,
                    // a global discount of 7% is refused because 7 > 5.
                    var descMaxGlobal = itensFaixas.Min(i => i.DescontoMaximoPermitido);
                    if (PedidoAtual.PercentualDesconto > descMaxGlobal)
                    {
                        MessageService.ShowWarning(
                            $"O desconto global de {PedidoAtual.PercentualDesconto:N2}% excede o limite permitido pela tabela de preço.\n\n" +
                            $"O desconto máximo global permitido (baseado no item mais restritivo) é de {descMaxGlobal:N2}%.\n\n" +
                            $"Ajuste o desconto global antes de salvar.",
                            "Aviso");
                        return;
                    }
                }
            }

            // The per-item list is built earlier but reported here, after the global check, so a
            // global-discount error shows first.
            if (itensDescontoExcedido.Any())
            {
                var linhas = itensDescontoExcedido.Select(i =>
                    $"  • Item {i.Item} — {i.ProdutoCodigo} — {i.ProdutoNome[..Math.Min(i.ProdutoNome.Length, 30)]}: {i.PercentualDesconto:N2}% (máx: {i.DescontoMaximoPermitido:N2}%)");
                MessageService.ShowWarning(
                    $"Desconto excede o limite da tabela de preço:\n\n{string.Join("\n", linhas)}\n\nAjuste os descontos antes de salvar.",
                    "Aviso");
                return;
            }

            // Valida desconto do pedido contra o limite cadastrado no vendedor selecionado
            if (PedidoAtual.VendedorId.HasValue)
            {
                // The vendor is looked up in the cache. If the vendor is not found, or has a limit
                // of 0, both vendor checks are skipped.
                var vendedorSel = _vendedoresCache.FirstOrDefault(v => v.Id == PedidoAtual.VendedorId.Value);
                if (vendedorSel != null && vendedorSel.PercentualDesconto > 0m)
                {
                    if (PedidoAtual.PercentualDesconto > vendedorSel.PercentualDesconto)
                    {
                        MessageService.ShowWarning(
                            $"O desconto global de {PedidoAtual.PercentualDesconto:N2}% excede o limite de {vendedorSel.PercentualDesconto:N2}% cadastrado para o vendedor {vendedorSel.Nome}.\n\n" +
                            $"Ajuste o desconto antes de salvar.",
                            "Aviso");
                        return;
                    }

                    // Second vendor check: each active item's own discount must also stay at or
                    // under the vendor's percentage.
                    var itensAcimaVendedor = PedidoAtual.Itens
                        .Where(i => i.StatusItem != "cancelado"
                                 && i.PercentualDesconto > vendedorSel.PercentualDesconto)
                        .ToList();
                    if (itensAcimaVendedor.Any())
                    {
                        var linhas = itensAcimaVendedor.Select(i =>
                            $"  • Item {i.Item} — {i.ProdutoNome[..Math.Min(i.ProdutoNome.Length, 30)]}: {i.PercentualDesconto:N2}% (máx: {vendedorSel.PercentualDesconto:N2}%)");
                        MessageService.ShowWarning(
                            $"Desconto excede o limite de {vendedorSel.PercentualDesconto:N2}% cadastrado para o vendedor {vendedorSel.Nome}:\n\n{string.Join("\n", linhas)}\n\nAjuste os descontos antes de salvar.",
                            "Aviso");
                        return;
                    }
                }
            }

            // Valida preço de venda do item contra o preço mínimo da tabela
            var itensAbaixoMinimo = PedidoAtual.Itens
                .Where(i => i.StatusItem != "cancelado"
                         && i.PrecoAbaixoMinimo)
                .ToList();
            if (itensAbaixoMinimo.Any())
            {
                // Shows the net unit price after the item discount against the table minimum. For
                // example, a price of 100 at 10% off is shown as 90 with four decimals.
                var linhas = itensAbaixoMinimo.Select(i =>
                    $"  • Item {i.Item} — {i.ProdutoCodigo}: R$ {(i.PrecoUnitario * (1m - i.PercentualDesconto / 100m)):N4} (mín: R$ {i.PrecoMinimoPermitido:N4})");
                // Unlike the earlier checks, this one can be overridden: answering yes continues
                // to the save.
                if (!MessageService.ShowQuestion(
                    $"Atenção: preço abaixo do mínimo da tabela:\n\n{string.Join("\n", linhas)}\n\nDeseja salvar mesmo assim?",
                    "Preço Abaixo do Mínimo"))
                    return;
            }

            await ExecuteAsync(async () =>
            {
                bool resultado;

                // IsEdicao, set when the form opened, decides between update and insert.
                if (IsEdicao)
                {
                    PedidoAtual.UpdatedAt = DateTime.Now;
                    PedidoAtual.AlteradoPor = App.UsuarioLogado?.Nome ?? "Sistema";
                    resultado = await _pedidoRepo.Atualizar(PedidoAtual);
                }
                else
                {
                    PedidoAtual.CreatedAt = DateTime.Now;
                    resultado = await _pedidoRepo.Inserir(PedidoAtual);
                }

                if (resultado)
                {
                    // The number and the order are kept in locals before the messages and the
                    // optional PDF are shown.
                    var numero = PedidoAtual.NumeroFormatado;
                    var pedidoSalvo = PedidoAtual;
                    MessageService.ShowSuccess(
                        IsEdicao ? $"Pedido #{numero} alterado com sucesso." : $"Pedido #{numero} incluído com sucesso.",
                        "Sucesso");

                    // Printing uses the in-memory order that was just saved, not a reload from the
                    // repository.
                    if (MessageService.ShowQuestion($"Deseja imprimir o Pedido de Venda #{numero}?", "Impressão do Pedido"))
                        await GerarPdfPedido(pedidoSalvo);

                    // The form closes and the list reloads, while PedidoAtual keeps the saved
                    // order until the next form opens.
                    IsFormularioVisivel = false;
                    IsDialogOpen = false;
                    await CarregarDados();
                }
                else
                {
                    MessageService.ShowError("Erro ao salvar o pedido.", "Erro");
                }
            }, "Salvando pedido...");
        }

        /// <summary>
        /// Closes the form and drops the in-memory order and the client panel. Nothing is written,
        /// so unsaved edits are lost.
        /// </summary>
        private void ExecutarCancelarEdicao()
        {
            IsFormularioVisivel = false;
            IsDialogOpen = false;
            PedidoAtual = null;
            ClienteInfo = null;
            OnPropertyChanged(nameof(ClienteSelecionado));
        }

        #endregion

        #region Cliente / Vendedor / Transportadora / CEP

        /// <summary>
        /// Opens the client lookup and copies the chosen client onto the order, then fills the
        /// payment term, price table, vendor, carrier and delivery address from the client's
        /// defaults. Each default is applied only when the client has a value that resolves;
        /// otherwise the order keeps what it had. Does nothing when no form is open or in read-only
        /// mode.
        /// </summary>
        private async Task ExecutarSelecionarCliente()
        {
            if (PedidoAtual == null || IsVisualizando) return;

            // Loads the client cache lazily if it is still empty.
            if (_clientesCache.Count == 0)
                _clientesCache = (await _clienteRepo.ListarPorEmpresa(EmpresaId)).ToList();

            try
            {
                // The lookup is owned by the active window, falling back to the main window when
                // none is active.
                var owner = Application.Current.Windows.OfType<Window>()
                                .FirstOrDefault(w => w.IsActive)
                            ?? Application.Current.MainWindow;

                var lookup = new LookupClienteWindow(_clientesCache, PedidoAtual.ClienteId)
                {
                    Owner = owner
                };
                if (lookup.ShowDialog() == true && lookup.ClienteSelecionado != null)
                {
                    var cli = lookup.ClienteSelecionado;
                    // Choosing a client does not reprice existing items, even when the price table
                    // changes below.
                    PedidoAtual.ClienteId = cli.Id;
                    PedidoAtual.ClienteCodigo = cli.Codigo;
                    PedidoAtual.ClienteNome = cli.RazaoSocial;
                    PedidoAtual.ClienteCpfCnpj = cli.CpfCnpj;

                    // Prefere o texto denormalizado da JOIN (código "-" descrição); fallback: resolve por código via cache
                    if (!string.IsNullOrWhiteSpace(cli.NomeCondicaoPagamento))
                        PedidoAtual.CondicaoPagamento = cli.NomeCondicaoPagamento;
                    else if (!string.IsNullOrWhiteSpace(cli.CondicaoPagamento))
                    {
                        var condicaoCli = _condicoesPagCache.FirstOrDefault(c =>
                            string.Equals(c.Codigo, cli.CondicaoPagamento, StringComparison.OrdinalIgnoreCase));
                        if (condicaoCli != null)
                            PedidoAtual.CondicaoPagamento = $"{condicaoCli.Codigo} - {condicaoCli.Descricao}";
                    }

                    if (!string.IsNullOrWhiteSpace(cli.NomeTabelaPreco))
                        PedidoAtual.TabelaPreco = cli.NomeTabelaPreco;
                    else if (!string.IsNullOrWhiteSpace(cli.TabelaPreco))
                    {
                        var tabelaCli = _tabelasPrecoCache.FirstOrDefault(t =>
                            string.Equals(t.Codigo, cli.TabelaPreco, StringComparison.OrdinalIgnoreCase));
                        if (tabelaCli != null)
                            PedidoAtual.TabelaPreco = $"{tabelaCli.Codigo} - {tabelaCli.Descricao}";
                    }

                    // Autofill vendedor pelo código texto do cliente → resolve ID pelo cache (Codigo é int)
                    if (!string.IsNullOrWhiteSpace(cli.CodigoVendedor))
                    {
                        Vendedor? vendedorCli = null;
                        // The client's vendor code is text, so it is trimmed and parsed: " 12 "
                        // matches a cached vendor with Codigo 12. Text that is not a number, or a
                        // code that is not in the cache, leaves the vendor unchanged.
                        if (int.TryParse(cli.CodigoVendedor.Trim(), out var codVend))
                            vendedorCli = _vendedoresCache.FirstOrDefault(v => v.Codigo == codVend);
                        if (vendedorCli != null)
                        {
                            PedidoAtual.VendedorId = vendedorCli.Id;
                            PedidoAtual.VendedorNome = vendedorCli.Nome;
                        }
                    }

                    // Autofill transportadora pelo código texto do cliente → resolve ID pelo cache (Codigo é int)
                    if (!string.IsNullOrWhiteSpace(cli.CodigoTransportadora))
                    {
                        Transportadora? transpCli = null;
                        if (int.TryParse(cli.CodigoTransportadora.Trim(), out var codTransp))
                            transpCli = _transportadorasCache.FirstOrDefault(t => t.Codigo == codTransp);
                        if (transpCli != null)
                        {
                            PedidoAtual.TransportadoraId = transpCli.Id;
                            // The carrier display name prefers the trade name and falls back to
                            // the company name, as in ExecutarSelecionarTransportadora.
                            PedidoAtual.TransportadoraNome = !string.IsNullOrWhiteSpace(transpCli.NomeFantasia)
                                ? transpCli.NomeFantasia
                                : transpCli.RazaoSocial;
                        }
                    }

                    // Autofill endereço de entrega do cliente → prioridade: entrega do cliente, fallback: endereço principal
                    if (!string.IsNullOrEmpty(cli.CepEnt))
                    {
                        PedidoAtual.EntregaCep = cli.CepEnt;
                        PedidoAtual.EntregaLogradouro = cli.LogradouroEnt;
                        PedidoAtual.EntregaNumero = cli.NumeroEnt;
                        PedidoAtual.EntregaComplemento = cli.ComplementoEnt;
                        PedidoAtual.EntregaBairro = cli.BairroEnt;
                        PedidoAtual.EntregaCidade = cli.CidadeEnt;
                        PedidoAtual.EntregaUf = cli.UfEnt;
                    }
                    else if (!string.IsNullOrEmpty(cli.Cep))
                    {
                        PedidoAtual.EntregaCep = cli.Cep;
                        PedidoAtual.EntregaLogradouro = cli.Logradouro;
                        PedidoAtual.EntregaNumero = cli.Numero;
                        PedidoAtual.EntregaComplemento = cli.Complemento;
                        PedidoAtual.EntregaBairro = cli.Bairro;
                        PedidoAtual.EntregaCidade = cli.Cidade;
                        PedidoAtual.EntregaUf = cli.Uf;
                    }

                    ClienteInfo = cli; // depois das atribuições acima, pra o grid já bindar os valores atualizados
                    OnPropertyChanged(nameof(ClienteSelecionado));
                    // Raising PedidoAtual itself makes bindings on the order re-read the fields
                    // set above.
                    OnPropertyChanged(nameof(PedidoAtual));
                }
            }
            catch (Exception ex)
            {
                MessageService.ShowError("Erro ao abrir consulta de clientes: " + ex.Message, "Erro");
            }
        }

        /// <summary>
        /// Clears only the client identity fields (Guid.Empty, code 0, empty name, no CPF/CNPJ).
        /// The term, table, vendor, carrier and address copied from the client stay on the order.
        /// </summary>
        private void ExecutarLimparCliente()
        {
            if (PedidoAtual == null || IsVisualizando) return;
            PedidoAtual.ClienteId = Guid.Empty;
            PedidoAtual.ClienteCodigo = 0;
            PedidoAtual.ClienteNome = string.Empty;
            PedidoAtual.ClienteCpfCnpj = null;
            ClienteInfo = null;
            OnPropertyChanged(nameof(ClienteSelecionado));
            OnPropertyChanged(nameof(PedidoAtual));
        }

        private async Task ExecutarSelecionarVendedor()
        {
            if (PedidoAtual == null || IsVisualizando) return;

            // When the vendor cache is loaded here, the combo list is rebuilt from it too, so the
            // ComboBox and the lookup start from the same vendors.
            if (_vendedoresCache.Count == 0)
            {
                _vendedoresCache = (await _vendedorRepo.ListarPorEmpresa(EmpresaId)).ToList();
                VendedoresLista = new ObservableCollection<Vendedor>(_vendedoresCache);
            }

            try
            {
                var owner = Application.Current.Windows.OfType<Window>()
                                .FirstOrDefault(w => w.IsActive)
                            ?? Application.Current.MainWindow;

                var lookup = new LookupVendedorWindow(_vendedoresCache, PedidoAtual.VendedorId)
                {
                    Owner = owner
                };
                if (lookup.ShowDialog() == true && lookup.VendedorSelecionado != null)
                {
                    var v = lookup.VendedorSelecionado;
                    PedidoAtual.VendedorId = v.Id;
                    PedidoAtual.VendedorNome = v.Nome;
                    OnPropertyChanged(nameof(PedidoAtual));
                }
            }
            catch (Exception ex)
            {
                MessageService.ShowError("Erro ao abrir consulta de vendedores: " + ex.Message, "Erro");
            }
        }

        private void ExecutarLimparVendedor()
        {
            if (PedidoAtual == null || IsVisualizando) return;
            PedidoAtual.VendedorId = null;
            PedidoAtual.VendedorNome = null;
            OnPropertyChanged(nameof(PedidoAtual));
        }

        private async Task ExecutarSelecionarTransportadora()
        {
            if (PedidoAtual == null || IsVisualizando) return;

            if (_transportadorasCache.Count == 0)
                _transportadorasCache = (await _transpRepo.ListarPorEmpresa(EmpresaId)).ToList();

            try
            {
                var owner = Application.Current.Windows.OfType<Window>()
                                .FirstOrDefault(w => w.IsActive)
                            ?? Application.Current.MainWindow;

                var lookup = new LookupTransportadoraWindow(_transportadorasCache, PedidoAtual.TransportadoraId)
                {
                    Owner = owner
                };
                // A dialog confirmed with its Limpar flag clears the carrier instead of setting
                // one.
                if (lookup.ShowDialog() == true)
                {
                    if (lookup.Limpar)
                    {
                        ExecutarLimparTransportadora();
                        return;
                    }
                    if (lookup.TransportadoraSelecionada != null)
                    {
                        var t = lookup.TransportadoraSelecionada;
                        PedidoAtual.TransportadoraId = t.Id;
                        PedidoAtual.TransportadoraNome = !string.IsNullOrWhiteSpace(t.NomeFantasia) ? t.NomeFantasia : t.RazaoSocial;
                        OnPropertyChanged(nameof(PedidoAtual));
                    }
                }
            }
            catch (Exception ex)
            {
                MessageService.ShowError("Erro ao abrir consulta de transportadoras: " + ex.Message, "Erro");
            }
        }

        /// <summary>
        /// Clears the carrier id and name. ExecutarSelecionarTransportadora also reaches this
        /// method through the lookup's clear option.
        /// </summary>
        private void ExecutarLimparTransportadora()
        {
            if (PedidoAtual == null || IsVisualizando) return;
            PedidoAtual.TransportadoraId = null;
            PedidoAtual.TransportadoraNome = null;
            OnPropertyChanged(nameof(PedidoAtual));
        }

        /// <summary>
        /// Searches the delivery CEP typed on the order. Dots, dashes and spaces are removed, and
        /// exactly 8 characters are required before BuscarCepAsync runs; that method also checks
        /// that they are all digits.
        /// </summary>
        private async Task ExecutarBuscarCep()
        {
            if (PedidoAtual == null || IsVisualizando) return;

            // Ler diretamente do ViewModel
            var cepViewModel = PedidoAtual.EntregaCep?
                .Replace("-", "").Replace(".", "").Replace(" ", "").Trim() ?? "";

            if (cepViewModel.Length != 8)
            {
                MessageService.ShowWarning("Informe um CEP válido com 8 dígitos.", "Aviso");
                return;
            }

            await BuscarCepAsync(cepViewModel);
        }

        /// <summary>
        /// Public so the view can call it directly with raw text. It queries ViaCEP, tries
        /// BrasilAPI only if ViaCEP gave nothing, and writes the address found into the delivery
        /// fields. Invalid input returns with no message, and a valid CEP that neither service
        /// resolves shows a warning.
        /// </summary>
        public async Task BuscarCepAsync(string cepBruto)
        {
            if (PedidoAtual == null || IsVisualizando) return;

            var cep = cepBruto.Replace("-", "").Replace(".", "").Replace(" ", "").Trim();

            // CEP válido tem 8 dígitos numéricos — descarta qualquer input inválido
            if (cep.Length != 8 || !cep.All(char.IsDigit)) return;

            // "12345678" becomes "12345-678", which is written back to EntregaCep once an address
            // is found.
            var cepFormatado = $"{cep[..5]}-{cep[5..]}";

            string? logradouro = null, bairro = null, cidade = null, uf = null, complemento = null;
            bool encontrado = false;

            // ── Fonte 1: ViaCEP ────────────────────────────────────────────────
            try
            {
                var url = $"https://viacep.com.br/ws/{cep}/json/";
                // Network and HTTP errors fall into the empty catch, so a ViaCEP failure just
                // moves on to BrasilAPI.
                var json = await _httpClient.GetStringAsync(url);

                // Contexto mudou durante a chamada HTTP — descarta
                if (PedidoAtual == null || IsVisualizando) return;

                // A body containing the "erro" key means ViaCEP did not know the CEP. In that case
                // encontrado stays false and BrasilAPI is tried.
                if (!json.Contains("\"erro\""))
                {
                    logradouro = ExtrairCampoJson(json, "logradouro");
                    bairro = ExtrairCampoJson(json, "bairro");
                    cidade = ExtrairCampoJson(json, "localidade");
                    uf = ExtrairCampoJson(json, "uf");
                    complemento = ExtrairCampoJson(json, "complemento");
                    encontrado = true;
                }
            }
            catch { /* ViaCEP indisponível */ }

            // ── Fonte 2: BrasilAPI (fallback apenas) ──────────────────────────
            if (!encontrado)
            {
                try
                {
                    var url = $"https://brasilapi.com.br/api/cep/v1/{cep}";
                    var json = await _httpClient.GetStringAsync(url);

                    // Contexto mudou durante a chamada HTTP — descarta
                    if (PedidoAtual == null || IsVisualizando) return;

                    logradouro = ExtrairCampoJson(json, "street");
                    bairro = ExtrairCampoJson(json, "neighborhood");
                    cidade = ExtrairCampoJson(json, "city");
                    uf = ExtrairCampoJson(json, "state");
                    // BrasilAPI counts as found only when a city came back. Its fields read here
                    // include no complement, so complemento stays null on this path.
                    encontrado = !string.IsNullOrWhiteSpace(cidade);
                }
                catch { /* BrasilAPI indisponível */ }
            }

            // Verificação final após todas as chamadas HTTP
            if (PedidoAtual == null || IsVisualizando) return;

            // Reached with encontrado false when both services failed or returned nothing usable.
            if (!encontrado)
            {
                MessageService.ShowWarning($"CEP {cepFormatado} não encontrado. Verifique se o CEP é válido.", "Aviso");
                return;
            }

            // Preencher campos — endereço de entrega, uppercase
            if (!string.IsNullOrEmpty(logradouro)) PedidoAtual.EntregaLogradouro = logradouro.ToUpper();
            // As with the street above, each field is overwritten only when the service returned a
            // non-empty value, and values are upper-cased. This method does not set the house
            // number.
            if (!string.IsNullOrEmpty(bairro)) PedidoAtual.EntregaBairro = bairro.ToUpper();
            if (!string.IsNullOrEmpty(cidade)) PedidoAtual.EntregaCidade = cidade.ToUpper();
            if (!string.IsNullOrEmpty(uf)) PedidoAtual.EntregaUf = uf.ToUpper();
            if (!string.IsNullOrEmpty(complemento))
                PedidoAtual.EntregaComplemento = complemento.ToUpper();

            // Formatar o CEP no ViewModel com hífen
            PedidoAtual.EntregaCep = cepFormatado;
            // Raising PedidoAtual refreshes bindings to the delivery fields just changed.
            OnPropertyChanged(nameof(PedidoAtual));
        }

        /// <summary>
        /// Reads a string field from flat JSON text without a parser: it finds the quoted key, then
        /// returns the text between the next two double quotes after it. For {"uf": "SP"} and campo
        /// "uf", inicio lands on the quote before SP and the result is SP. A missing key or missing
        /// quote gives an empty string.
        /// </summary>
        private static string ExtrairCampoJson(string json, string campo)
        {
            var busca = $"\"{campo}\"";
            var idx = json.IndexOf(busca, StringComparison.Ordinal);
            if (idx < 0) return string.Empty;
            // Searching from one character past the key skips the colon that follows it. Any
            // whitespace before the value is passed over, because only a double quote ends the
            // search.
            var inicio = json.IndexOf('"', idx + busca.Length + 1);
            if (inicio < 0) return string.Empty;
            var fim = json.IndexOf('"', inicio + 1);
            if (fim < 0) return string.Empty;
            return json.Substring(inicio + 1, fim - inicio - 1);
        }

        #endregion

        #region Itens

        // Aceita múltiplos itens de uma vez: abre a LookupProduto em modo multi-seleção,
        // adiciona cada produto escolhido em uma nova linha e avisa se algum já estava no pedido.
        private async Task ExecutarAdicionarItem()
        {
            // Needs an open, editable form. The product lookup is built from the product cache as
            // it is already loaded.
            if (PedidoAtual == null || IsVisualizando) return;

            try
            {
                var owner = Application.Current.Windows.OfType<Window>()
                                .FirstOrDefault(w => w.IsActive)
                            ?? Application.Current.MainWindow;

                var lookup = new LookupProdutoWindow(_produtosCache)
                {
                    Owner = owner
                };

                // Cancelling the lookup, or confirming with nothing chosen, adds no items.
                if (lookup.ShowDialog() == true && lookup.ProdutosSelecionados.Count > 0)
                {
                    PedidoVendaItem? primeiroItem = null;

                    foreach (var prod in lookup.ProdutosSelecionados)
                    {
                        // Já está no pedido? (qualquer status não-cancelado)
                        var jaExiste = PedidoAtual.Itens.FirstOrDefault(i =>
                            i.ProdutoId == prod.Id
                            && i.StatusItem != "cancelado");

                        // A product already on an active line asks before adding another.
                        // Answering no skips only that product, and the loop continues with the
                        // rest.
                        if (jaExiste != null)
                        {
                            var confirmar = MessageService.ShowQuestion(
                                $"O produto '{prod.Nome}' já está no pedido (item {jaExiste.Item}).\n" +
                                $"Deseja adicionar uma nova linha mesmo assim?",
                                "Confirmar");
                            if (!confirmar) continue;
                        }

                        // Each product's price comes from the order's current price table, with
                        // one repository call per product.
                        var (precoTabela, descMaxPermitido, precoMinPermitido) =
                            await ObterPrecoTabelaAsync(prod.Id);

                        // A table price of 0 (no table, no price row or a lookup error) falls back
                        // to the product's own sale price, which then also becomes PrecoTabela.
                        var precoVenda = precoTabela > 0 ? precoTabela : prod.PrecoVenda;
                        var descTabela = descMaxPermitido;
                        var precoMinTabela = precoMinPermitido;

                        // New lines start at quantity 1 with status "pendente". The product code
                        // prefers CodigoProduto, then Codigo padded to six digits (57 gives
                        // "000057"), then the first 8 characters of the product Id. Unit and
                        // warehouse default to "UN" and "01".
                        var item = new PedidoVendaItem
                        {
                            Id = Guid.NewGuid(),
                            PedidoVendaId = PedidoAtual.Id,
                            Item = PedidoAtual.ProximoItem(),
                            ProdutoId = prod.Id,
                            ProdutoCodigo = !string.IsNullOrWhiteSpace(prod.CodigoProduto) ? prod.CodigoProduto : prod.Codigo > 0 ? prod.Codigo.ToString("D6") : prod.Id.ToString()[..8],
                            ProdutoNome = prod.Nome,
                            Unidade = prod.UnidadeMedida ?? "UN",
                            Quantidade = 1m,
                            PrecoUnitario = precoVenda,
                            PrecoTabela = precoVenda,
                            DescontoMaximoPermitido = descTabela,
                            PrecoMinimoPermitido = precoMinTabela,
                            Ncm = prod.Ncm,
                            Armazem = prod.ArmazemPadrao ?? "01",
                            DataEntrega = PedidoAtual.DataEntrega,
                            StatusItem = "pendente"
                        };
                        // Line totals are computed before the item joins the order, and the item
                        // is added before the next loop pass asks ProximoItem for a number.
                        item.RecalcularItem();
                        SubscreverItemPv(item);
                        PedidoAtual.Itens.Add(item);

                        // Keeps the first line actually added; skipped duplicates do not count.
                        primeiroItem ??= item;
                    }

                    // Order totals are recalculated once, after all new lines are in.
                    PedidoAtual.RecalcularTotais();

                    // Foca o primeiro item adicionado no grid (dispara o handler de foco da View)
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

        // Retorna (precoVenda, descMaxPermitido, precoMinPermitido) pela tabela de preço
        private async Task<(decimal Preco, decimal DescMax, decimal PrecoMin)> ObterPrecoTabelaAsync(Guid produtoId)
        {
            // Returns the table price, maximum discount and minimum price for a product. Every
            // failure path returns three zeros: no table text, a table code not in the cache
            // (inactive or not in force), no price row, or an exception.
            if (string.IsNullOrWhiteSpace(PedidoAtual?.TabelaPreco))
                return (0m, 0m, 0m);

            try
            {
                // The order keeps the table as "code - description", and the code is the text
                // before the first " - ", so "001 - Varejo" gives "001".
                var codigoTabela = PedidoAtual.TabelaPreco.Split(" - ")[0].Trim();
                var tabela = _tabelasPrecoCache.FirstOrDefault(t => t.Codigo == codigoTabela);
                if (tabela == null) return (0m, 0m, 0m);

                var itemTabela = await _tabelaPrecoRepo.BuscarPrecoItem(tabela.Id, produtoId);
                if (itemTabela != null)
                    return (itemTabela.PrecoVenda, itemTabela.PercentualDescMax, itemTabela.PrecoMinimo);
            }
            catch (Exception) { /* Silenciar erro de busca de preço */ }

            return (0m, 0m, 0m);
        }

        /// <summary>
        /// After a table change, asks whether to reprice, then updates every active item that has a
        /// positive price in the new table. Items without such a price keep their old price and
        /// limits. Updated items lose any manual price change, because PrecoUnitario is reset to
        /// the table price.
        /// </summary>
        private async Task ReaplicarTabelaPreco()
        {
            if (PedidoAtual?.Itens == null || PedidoAtual.Itens.Count == 0) return;

            if (!MessageService.ShowQuestion(
                "Deseja atualizar os preços dos itens conforme a nova tabela de preço?",
                "Repricing de Itens"))
                return;

            await ExecuteAsync(async () =>
            {
                // The table code is parsed and looked up in the cache again for each item, with
                // one price query per item.
                foreach (var item in PedidoAtual.Itens.Where(i => i.StatusItem != "cancelado"))
                {
                    // Busca o preço do item na nova tabela
                    if (!string.IsNullOrWhiteSpace(PedidoAtual.TabelaPreco))
                    {
                        var codigoTabela = PedidoAtual.TabelaPreco.Split(" - ")[0].Trim();
                        var tabela = _tabelasPrecoCache.FirstOrDefault(t => t.Codigo == codigoTabela);
                        if (tabela != null)
                        {
                            var itemTabela = await _tabelaPrecoRepo.BuscarPrecoItem(tabela.Id, item.ProdutoId);
                            if (itemTabela != null && itemTabela.PrecoVenda > 0)
                            {
                                item.PrecoTabela = itemTabela.PrecoVenda;
                                item.PrecoUnitario = itemTabela.PrecoVenda;
                                item.DescontoMaximoPermitido = itemTabela.PercentualDescMax;
                                item.PrecoMinimoPermitido = itemTabela.PrecoMinimo;
                                item.RecalcularItem();
                            }
                        }
                    }
                }

                PedidoAtual.RecalcularTotais();
            }, "Atualizando preços...");
        }

        /// <summary>
        /// Removes the selected line from the order after confirmation and recalculates totals. The
        /// line is taken out of the collection rather than marked "cancelado", and the numbers of
        /// the remaining lines are left as they are.
        /// </summary>
        private void ExecutarRemoverItem()
        {
            if (PedidoAtual == null || IsVisualizando || ItemSelecionado == null) return;
            if (!MessageService.ShowQuestion($"Remover o item {ItemSelecionado.Item} - {ItemSelecionado.ProdutoNome}?", "Confirmar"))
                return;
            PedidoAtual.Itens.Remove(ItemSelecionado);
            PedidoAtual.RecalcularTotais();
            ItemSelecionado = null;
        }

        #endregion

        #region PDF

        /// <summary>
        /// Builds and opens the order PDF using the order's company, or the head office when that
        /// company is not found. It sets its own busy state, and the finally block resets the busy
        /// flag and message whether or not generation succeeded.
        /// </summary>
        private async Task GerarPdfPedido(PedidoVenda pedido)
        {
            try
            {
                IsLoading = true;
                LoadingMessage = "Gerando PDF do pedido...";

                var empresa = await _empresaRepo.BuscarPorId(pedido.EmpresaId) ?? await _empresaRepo.BuscarMatriz();
                if (empresa == null)
                {
                    MessageService.ShowWarning("Empresa não encontrada para gerar o PDF.", "Aviso");
                    return;
                }

                // A non-empty path from the report service is the only success signal; an empty
                // one shows no message.
                var caminhoPdf = Services.Reports.PedidoVendaPdfService.GerarEAbrir(pedido, empresa);

                if (!string.IsNullOrEmpty(caminhoPdf))
                    MessageService.ShowInfo("PDF gerado com sucesso!", "Pedido de Venda");
            }
            catch (Exception ex)
            {
                MessageService.ShowError($"Erro ao gerar PDF: {ex.Message}", "Erro");
            }
            finally
            {
                IsLoading = false;
                LoadingMessage = "Carregando...";
            }
        }

        /// <summary>
        /// Prints the grid selection, or the form's order when nothing is selected. The order is
        /// reloaded by Id, so unsaved form edits are not printed and an order not yet inserted ends
        /// in the not-found error.
        /// </summary>
        private async Task ExecutarImprimirPedido()
        {
            var pedidoAlvo = PedidoSelecionado ?? PedidoAtual;
            if (pedidoAlvo == null)
            {
                MessageService.ShowWarning("Selecione um pedido para imprimir.", "Aviso");
                return;
            }

            var pedidoCompleto = await _pedidoRepo.BuscarPorId(pedidoAlvo.Id);
            if (pedidoCompleto == null)
            {
                MessageService.ShowError("Pedido não encontrado.", "Erro");
                return;
            }

            await GerarPdfPedido(pedidoCompleto);
        }

        #endregion

        #region Tabela de Preço / Condição de Pagamento

        /// <summary>
        /// Opens the price-table lookup for the form's order and, once a table is chosen, offers to
        /// reprice active items.
        /// </summary>
        private async Task ExecutarSelecionarTabelaPreco()
        {
            if (PedidoAtual == null || IsVisualizando) return;

            // Recarregar cache se necessário — importante: popular tanto o cache quanto a coleção do ComboBox
            if (_tabelasPrecoCache.Count == 0)
            {
                var todas = await _tabelaPrecoRepo.ListarPorEmpresa(EmpresaId);
                _tabelasPrecoCache = todas.Where(t => t.Status == "ativo" && t.IsVigente).ToList();
                TabelasPrecoLista = new ObservableCollection<TabelaPreco>(_tabelasPrecoCache);
            }

            // Still empty after the reload means the company has no active table in force, so the
            // lookup is not opened.
            if (_tabelasPrecoCache.Count == 0)
            {
                MessageService.ShowWarning(
                    "Nenhuma tabela de preço ativa encontrada.\n" +
                    "Cadastre uma tabela de preço no módulo Comercial > Tabela de Preços.",
                    "Aviso");
                return;
            }

            try
            {
                var owner = Application.Current.Windows.OfType<Window>()
                                .FirstOrDefault(w => w.IsActive)
                            ?? Application.Current.MainWindow;

                // The lookup receives the cached tables and the order's current table text.
                var lookup = new LookupTabelaPrecoWindow(_tabelasPrecoCache, PedidoAtual.TabelaPreco)
                {
                    Owner = owner
                };
                if (lookup.ShowDialog() == true && lookup.TabelaSelecionada != null)
                {
                    var t = lookup.TabelaSelecionada;
                    // Stored in the same "code - description" form that ObterPrecoTabelaAsync
                    // parses.
                    PedidoAtual.TabelaPreco = $"{t.Codigo} - {t.Descricao}";
                    OnPropertyChanged(nameof(PedidoAtual));

                    // Oferece repricing se já existem itens
                    if (PedidoAtual.Itens != null && PedidoAtual.Itens.Any(i =>
                        i.StatusItem != "cancelado"))
                    {
                        await ReaplicarTabelaPreco();
                    }
                }
            }
            catch (Exception ex)
            {
                MessageService.ShowError("Erro ao abrir consulta de tabelas de preço: " + ex.Message, "Erro");
            }
        }

        /// <summary>
        /// Only the header text is cleared. Item prices and limits taken from the old table stay as
        /// they are, and items added later fall back to the product price.
        /// </summary>
        private void ExecutarLimparTabelaPreco()
        {
            if (PedidoAtual == null || IsVisualizando) return;
            PedidoAtual.TabelaPreco = null;
            OnPropertyChanged(nameof(PedidoAtual));
        }

        /// <summary>
        /// Mirrors ExecutarSelecionarTabelaPreco for payment terms, but without a repricing step.
        /// </summary>
        private async Task ExecutarSelecionarCondicaoPag()
        {
            if (PedidoAtual == null || IsVisualizando) return;

            // Recarregar cache se necessário — importante: popular tanto o cache quanto a coleção do ComboBox
            if (_condicoesPagCache.Count == 0)
            {
                var todas = await _condPagRepo.ListarPorEmpresa(EmpresaId);
                _condicoesPagCache = todas.Where(c => c.Status == "ativo").ToList();
                CondicoesPagLista = new ObservableCollection<CondicaoPagamento>(_condicoesPagCache);
            }

            if (_condicoesPagCache.Count == 0)
            {
                MessageService.ShowWarning(
                    "Nenhuma condição de pagamento ativa encontrada.\n" +
                    "Cadastre uma condição no módulo Comercial > Condição de Pagamento.",
                    "Aviso");
                return;
            }

            try
            {
                var owner = Application.Current.Windows.OfType<Window>()
                                .FirstOrDefault(w => w.IsActive)
                            ?? Application.Current.MainWindow;

                var lookup = new LookupCondicaoPagWindow(_condicoesPagCache, PedidoAtual.CondicaoPagamento)
                {
                    Owner = owner
                };
                if (lookup.ShowDialog() == true && lookup.CondicaoSelecionada != null)
                {
                    var c = lookup.CondicaoSelecionada;
                    PedidoAtual.CondicaoPagamento = $"{c.Codigo} - {c.Descricao}";
                    OnPropertyChanged(nameof(PedidoAtual));
                }
            }
            catch (Exception ex)
            {
                MessageService.ShowError("Erro ao abrir consulta de condições de pagamento: " + ex.Message, "Erro");
            }
        }

        private void ExecutarLimparCondicaoPag()
        {
            if (PedidoAtual == null || IsVisualizando) return;
            PedidoAtual.CondicaoPagamento = null;
            OnPropertyChanged(nameof(PedidoAtual));
        }

        #endregion

        #region Status

        /// <summary>
        /// Changes the selected order's status to approved or back to open, after checking the
        /// allowed source status and asking for confirmation. Approval also writes stock outflows,
        /// receivable titles and the financial flag.
        /// </summary>
        private async Task ExecutarAlterarStatus(string novoStatus)
        {
            if (PedidoSelecionado == null) { MessageService.ShowWarning("Selecione um pedido.", "Aviso"); return; }

            // Validar transição de status
            if (novoStatus == "aprovado")
            {
                if (PedidoSelecionado.Status == "aprovado")
                {
                    MessageService.ShowWarning($"O Pedido #{PedidoSelecionado.NumeroFormatado} já está aprovado.", "Aviso");
                    return;
                }
                if (PedidoSelecionado.Status != "aberto")
                {
                    MessageService.ShowWarning(
                        $"Somente pedidos com status 'Aberto' podem ser aprovados.\n" +
                        $"Status atual: {PedidoSelecionado.StatusTexto}", "Aviso");
                    return;
                }
            }

            // Unblocking is allowed only from "bloqueado"; any other current status stops here.
            if (novoStatus == "aberto" && PedidoSelecionado.Status != "bloqueado")
            {
                MessageService.ShowWarning(
                    $"Somente pedidos bloqueados podem ser desbloqueados.\n" +
                    $"Status atual: {PedidoSelecionado.StatusTexto}", "Aviso");
                return;
            }

            // The display text comes from StatusOptions, falling back to the raw code when it has
            // no entry.
            var textoStatus = PedidoVenda.StatusOptions.GetValueOrDefault(novoStatus, novoStatus);
            if (!MessageService.ShowQuestion($"Alterar status do Pedido #{PedidoSelecionado.NumeroFormatado} para '{textoStatus}'?", "Confirmar"))
                return;

            await ExecuteAsync(async () =>
            {
                var usuario = App.UsuarioLogado?.Nome ?? "Sistema";

                // The status is written first, and the stock, receivables and flag steps run only
                // if that succeeds. A false result shows nothing and leaves the list as it was.
                if (await _pedidoRepo.AlterarStatus(PedidoSelecionado.Id, novoStatus, null, usuario))
                {
                    if (novoStatus == "aprovado")
                    {
                        // The stock and receivables helpers catch and report their own errors, so
                        // these three calls run in sequence even when one of them fails.
                        await ProcessarBaixaEstoquePedido(PedidoSelecionado, usuario);
                        await GerarContasReceber(PedidoSelecionado, usuario);
                        await _pedidoRepo.AtualizarFinanceiroGerado(PedidoSelecionado.Id, true, usuario);
                    }

                    // The local row is updated as well, then the full list is reloaded.
                    PedidoSelecionado.Status = novoStatus;
                    if (novoStatus == "aprovado")
                        PedidoSelecionado.GeradoFinanceiro = true;

                    MessageService.ShowSuccess($"Pedido alterado para '{textoStatus}'.", "Sucesso");
                    await CarregarDados();
                }
            });
        }

        /// <summary>
        /// Writes one stock outflow ("S") per active line with a positive quantity and reports how
        /// many were written. With no lines to move it returns silently; with no active warehouse
        /// it returns with a warning. Errors are caught and shown with a message saying the order
        /// was approved anyway.
        /// </summary>
        private async Task ProcessarBaixaEstoquePedido(PedidoVenda pedido, string usuario)
        {
            try
            {
                var empresaId = EmpresaId;
                if (empresaId == Guid.Empty) return;

                var itensCompletos = await _pedidoRepo.ListarItensPorPedido(pedido.Id);
                var itensAtivos = itensCompletos
                    .Where(i => i.StatusItem != "cancelado" && i.Quantidade > 0)
                    .ToList();

                if (!itensAtivos.Any()) return;

                var armazens = (await _armazemRepo.ListarPorEmpresa(empresaId))
                    .Where(a => a.Status == "ativo")
                    .ToList();

                if (!armazens.Any())
                {
                    MessageService.ShowWarning("Nenhum armazém ativo encontrado. A baixa de estoque não foi realizada.", "Aviso");
                    return;
                }

                // Warehouses are keyed by numeric code, and the first active one is the fallback.
                // Duplicate codes make ToDictionary throw, which lands in the catch below before
                // any movement is written.
                var armazemPorCodigo = armazens.ToDictionary(a => a.Codigo);
                var armazemPadrao = armazens.First();

                var todosProdutos = await _produtoRepo.ListarPorEmpresa(empresaId);
                var produtos = todosProdutos.ToDictionary(p => p.Id);

                int movGerados = 0;

                foreach (var item in itensAtivos)
                {
                    var armazem = armazemPadrao;
                    // The product's default warehouse text is parsed as a number and matched to an
                    // active warehouse code, so "02" gives 2. An unparsable value, no match or an
                    // unknown product uses the fallback warehouse.
                    if (produtos.TryGetValue(item.ProdutoId, out var prod)
                        && !string.IsNullOrWhiteSpace(prod.ArmazemPadrao)
                        && int.TryParse(prod.ArmazemPadrao, out var codArmazem)
                        && armazemPorCodigo.TryGetValue(codArmazem, out var armazemEncontrado))
                    {
                        armazem = armazemEncontrado;
                    }

                    // Items are read again from the repository, so unsaved grid edits are not
                    // used. The balance's average cost is recorded as the movement cost.
                    var mov = new EstoqueMovimento
                    {
                        Id = Guid.NewGuid(),
                        EmpresaId = empresaId,
                        ProdutoId = item.ProdutoId,
                        ArmazemId = armazem.Id,
                        Tipo = "S",
                        Quantidade = item.Quantidade,
                        CustoUnitario = (await _estoqueRepo.ObterSaldo(item.ProdutoId, armazem.Id))?.CustoMedio ?? 0,
                        DocumentoTipo = "PV",
                        DocumentoId = pedido.Id,
                        DocumentoNumero = pedido.NumeroFormatado,
                        DataMovimento = DateTime.Now,
                        Observacoes = $"Saída automática - Pedido #{pedido.NumeroFormatado}",
                        UsuarioNome = usuario,
                        Lote = null
                    };

                    // Movements are processed one at a time, so an error partway through keeps the
                    // earlier ones and skips the rest.
                    await _estoqueRepo.ProcessarMovimento(mov);
                    movGerados++;
                }

                if (movGerados > 0)
                    MessageService.ShowSuccess(
                        $"Estoque atualizado: {movGerados} movimento(s) de saída gerado(s) para o Pedido #{pedido.NumeroFormatado}.",
                        "Sucesso");
            }
            catch (Exception ex)
            {
                MessageService.ShowError($"Pedido aprovado, mas houve erro na baixa de estoque: {ex.Message}", "Erro");
            }
        }

        /// <summary>
        /// Mirror of ProcessarBaixaEstoquePedido: one entry ("E") per active line, using the same
        /// warehouse resolution. The goods therefore return to the warehouse the outflow used, as
        /// long as the product's default warehouse has not changed. With no active warehouse it
        /// returns without a message.
        /// </summary>
        private async Task ReverterBaixaEstoquePedido(PedidoVenda pedido, string usuario)
        {
            try
            {
                var empresaId = EmpresaId;
                if (empresaId == Guid.Empty) return;

                var itensCompletos = await _pedidoRepo.ListarItensPorPedido(pedido.Id);
                var itensAtivos = itensCompletos
                    .Where(i => i.StatusItem != "cancelado" && i.Quantidade > 0)
                    .ToList();

                if (!itensAtivos.Any()) return;

                var armazens = (await _armazemRepo.ListarPorEmpresa(empresaId))
                    .Where(a => a.Status == "ativo")
                    .ToList();

                if (!armazens.Any()) return;

                var armazemPorCodigo = armazens.ToDictionary(a => a.Codigo);
                var armazemPadrao = armazens.First();

                var todosProdutos = await _produtoRepo.ListarPorEmpresa(empresaId);
                var produtos = todosProdutos.ToDictionary(p => p.Id);

                int movGerados = 0;

                foreach (var item in itensAtivos)
                {
                    var armazem = armazemPadrao;
                    if (produtos.TryGetValue(item.ProdutoId, out var prod)
                        && !string.IsNullOrWhiteSpace(prod.ArmazemPadrao)
                        && int.TryParse(prod.ArmazemPadrao, out var codArmazem)
                        && armazemPorCodigo.TryGetValue(codArmazem, out var armazemEncontrado))
                    {
                        armazem = armazemEncontrado;
                    }

                    // The goods come back at the cost this order's latest outflow took from the
                    // balance; with no such outflow, at the balance's average cost.
                    var saida = (await _estoqueRepo.ListarMovimentos(empresaId, item.ProdutoId, armazem.Id, tipo: "S"))
                        .FirstOrDefault(m => m.DocumentoId == pedido.Id);
                    // Entries carry the same document type and order Id as the outflows they
                    // reverse.
                    var mov = new EstoqueMovimento
                    {
                        Id = Guid.NewGuid(),
                        EmpresaId = empresaId,
                        ProdutoId = item.ProdutoId,
                        ArmazemId = armazem.Id,
                        Tipo = "E",
                        Quantidade = item.Quantidade,
                        CustoUnitario = saida?.CustoUnitario ?? (await _estoqueRepo.ObterSaldo(item.ProdutoId, armazem.Id))?.CustoMedio ?? 0,
                        DocumentoTipo = "PV",
                        DocumentoId = pedido.Id,
                        DocumentoNumero = pedido.NumeroFormatado,
                        DataMovimento = DateTime.Now,
                        Observacoes = $"Estorno automático - Cancelamento Pedido #{pedido.NumeroFormatado}",
                        UsuarioNome = usuario,
                        Lote = null
                    };

                    await _estoqueRepo.ProcessarMovimento(mov);
                    movGerados++;
                }

                if (movGerados > 0)
                    MessageService.ShowSuccess(
                        $"Estoque revertido: {movGerados} movimento(s) de entrada gerado(s) (estorno do Pedido #{pedido.NumeroFormatado}).",
                        "Sucesso");
            }
            catch (Exception ex)
            {
                MessageService.ShowError($"Pedido cancelado, mas houve erro na reversão de estoque: {ex.Message}", "Erro");
            }
        }

        /// <summary>
        /// Cancels the selected order. Orders that are already cancelled, invoiced or blocked are
        /// refused, and an approved order is also refused if any of its receivable titles has a
        /// payment.
        /// </summary>
        private async Task ExecutarCancelarPedido()
        {
            if (PedidoSelecionado == null) { MessageService.ShowWarning("Selecione um pedido.", "Aviso"); return; }

            // Validar: não cancelar se ja cancelado
            if (PedidoSelecionado.Status == "cancelado")
            {
                MessageService.ShowWarning($"O Pedido #{PedidoSelecionado.NumeroFormatado} já está CANCELADO.", "Aviso");
                return;
            }

            // Pedidos faturados precisam de tratamento especial (cancelar NF-e primeiro)
            if (PedidoSelecionado.Status is "faturado" or "faturado_aguardando")
            {
                MessageService.ShowWarning(
                    "Pedidos faturados não podem ser cancelados diretamente.\n" +
                    "Cancele a NF-e no módulo Fiscal primeiro.",
                    "Aviso");
                return;
            }

            if (PedidoSelecionado.Status == "bloqueado")
            {
                MessageService.ShowWarning(
                    "Desbloqueie o pedido antes de cancelar.",
                    "Aviso");
                return;
            }

            // Se algum titulo ja tiver baixa (recebido/parcial), NAO cancela nada e bloqueia:
            // pra evitar pedido cancelado com dinheiro recebido e titulo orfao no financeiro.
            var titulosVinculados = new List<ContaReceber>();
            // Titles are read only for approved orders. For any other status the list stays empty,
            // so no title is cancelled later.
            if (PedidoSelecionado.Status == "aprovado")
            {
                var listTitulos = await _crRepo.ListarPorDocumento("PV", PedidoSelecionado.Id);
                titulosVinculados = listTitulos.ToList();

                // Any title status other than "aberto" or "cancelado" is treated as a recorded
                // payment, which blocks cancellation and lists those titles with their paid
                // amounts.
                var comBaixa = titulosVinculados
                    .Where(t => t.Status != "aberto" && t.Status != "cancelado")
                    .ToList();
                if (comBaixa.Any())
                {
                    var linhas = comBaixa.Select(t =>
                        $"  • {t.TituloCompleto}: R$ {t.ValorPago:N2} recebido(s)");
                    MessageService.ShowWarning(
                        $"Não é possível cancelar o Pedido #{PedidoSelecionado.NumeroFormatado}: existem títulos de Contas a Receber já baixados (total ou parcialmente) para este pedido.\n\n" +
                        $"{string.Join("\n", linhas)}\n\n" +
                        "Estorne a baixa desses títulos em Financeiro > Contas a Receber antes de cancelar o pedido.",
                        "Aviso");
                    return;
                }
            }

            if (!MessageService.ShowQuestion(
                $"Confirma o CANCELAMENTO do Pedido #{PedidoSelecionado.NumeroFormatado}?\n" +
                $"Cliente: {PedidoSelecionado.ClienteNome}\n" +
                $"Valor: R$ {PedidoSelecionado.ValorTotal:N2}\n\n" +
                "Esta ação não pode ser desfeita.",
                "Confirmar"))
                return;

            await ExecuteAsync(async () =>
            {
                // The previous status is captured before the write, because it decides whether
                // stock and titles have to be reversed.
                var statusAnterior = PedidoSelecionado.Status;
                var usuario = App.UsuarioLogado?.Nome ?? "Sistema";

                // Reversal runs only after the status write succeeds, and the titles passed in are
                // the ones read before confirmation.
                if (await _pedidoRepo.AlterarStatus(PedidoSelecionado.Id, "cancelado", "Cancelado pelo usuário", usuario))
                {
                    // Se estava aprovado, reverter baixa de estoque gerada na aprovação
                    if (statusAnterior == "aprovado")
                    {
                        await ReverterBaixaEstoquePedido(PedidoSelecionado, usuario);
                        // Cancelar Contas a Receber geradas na aprovação
                        await CancelarContasReceberPedido(titulosVinculados, PedidoSelecionado.NumeroFormatado, usuario);
                    }

                    PedidoSelecionado.Status = "cancelado";
                    MessageService.ShowSuccess($"Pedido #{PedidoSelecionado.NumeroFormatado} cancelado com sucesso.", "Sucesso");
                    await CarregarDados();
                }
            });
        }

        /// <summary>
        /// Cancels only the titles in the given list that are still "aberto". An error stops the
        /// loop and is reported, and titles cancelled before it stay cancelled.
        /// </summary>
        private async Task CancelarContasReceberPedido(List<ContaReceber> titulos, string numeroPedido, string usuario)
        {
            try
            {
                foreach (var t in titulos.Where(t => t.Status == "aberto"))
                    await _crRepo.AlterarStatus(t.Id, "cancelado",
                        $"Estorno automático - Pedido #{numeroPedido} cancelado/reaberto", usuario);
            }
            catch (Exception ex)
            {
                MessageService.ShowError($"Pedido cancelado, mas houve erro ao estornar os títulos de Contas a Receber: {ex.Message}", "Erro");
            }
        }

        /// <summary>
        /// Returns an approved order to "aberto". It refuses if any linked title has a payment;
        /// otherwise it reverses the stock outflows, cancels the open titles and clears the
        /// financial flag.
        /// </summary>
        private async Task ExecutarReabrirPedido()
        {
            if (PedidoSelecionado == null) { MessageService.ShowWarning("Selecione um pedido.", "Aviso"); return; }
            if (PedidoSelecionado.Status != "aprovado")
            {
                MessageService.ShowWarning(
                    "Somente pedidos com status 'Aprovado' podem ser reabertos.\n" +
                    $"Status atual: {PedidoSelecionado.StatusTexto}", "Aviso");
                return;
            }

            // Bloqueia se algum titulo tiver baixa: nesse caso seria preciso estornar o recebimento
            // antes de mexer no pedido, pra nao zerar o saldo de financeiro de um pedido ja recebido
            var listTitulos = await _crRepo.ListarPorDocumento("PV", PedidoSelecionado.Id);
            var titulosVinculados = listTitulos.ToList();

            var comBaixa = titulosVinculados
                .Where(t => t.Status != "aberto" && t.Status != "cancelado")
                .ToList();
            if (comBaixa.Any())
            {
                var linhas = comBaixa.Select(t =>
                    $"  • {t.TituloCompleto}: R$ {t.ValorPago:N2} recebido(s)");
                MessageService.ShowWarning(
                    $"Não é possível reabrir o Pedido #{PedidoSelecionado.NumeroFormatado}: existem títulos de Contas a Receber já baixados (total ou parcialmente) para este pedido.\n\n" +
                    $"{string.Join("\n", linhas)}\n\n" +
                    "Estorne a baixa desses títulos em Financeiro > Contas a Receber antes de reabrir o pedido.",
                    "Aviso");
                return;
            }

            if (!MessageService.ShowQuestion(
                $"Reabrir o Pedido #{PedidoSelecionado.NumeroFormatado}?\n\n" +
                "O estoque baixado será estornado e os títulos de Contas a Receber gerados serão cancelados. O pedido voltará para 'Aberto' e poderá ser alterado e reaprovado.",
                "Reabrir Pedido"))
                return;

            await ExecuteAsync(async () =>
            {
                var usuario = App.UsuarioLogado?.Nome ?? "Sistema";
                if (await _pedidoRepo.AlterarStatus(PedidoSelecionado.Id, "aberto", "Reaberto pelo usuário", usuario))
                {
                    await ReverterBaixaEstoquePedido(PedidoSelecionado, usuario);
                    await CancelarContasReceberPedido(titulosVinculados, PedidoSelecionado.NumeroFormatado, usuario);
                    // The cleared flag matches the cancelled titles; GerarFinanceiroCommand and
                    // the invoicing prompt both check it.
                    await _pedidoRepo.AtualizarFinanceiroGerado(PedidoSelecionado.Id, false, usuario);
                    PedidoSelecionado.Status = "aberto";
                    PedidoSelecionado.GeradoFinanceiro = false;
                    MessageService.ShowSuccess($"Pedido #{PedidoSelecionado.NumeroFormatado} reaberto com sucesso.", "Sucesso");
                    await CarregarDados();
                }
            });
        }

        /// <summary>
        /// Blocks an "aberto" order after confirmation. The local row is not updated, and the
        /// reload that follows brings in the new status.
        /// </summary>
        private async Task ExecutarBloquear()
        {
            if (PedidoSelecionado == null) { MessageService.ShowWarning("Selecione um pedido.", "Aviso"); return; }
            if (PedidoSelecionado.Status != "aberto")
            {
                MessageService.ShowWarning(
                    "Somente pedidos com status 'Aberto' podem ser bloqueados.\n" +
                    $"Status atual: {PedidoSelecionado.StatusTexto}", "Aviso");
                return;
            }
            if (!MessageService.ShowQuestion($"Bloquear Pedido #{PedidoSelecionado.NumeroFormatado}?", "Confirmar")) return;

            await ExecuteAsync(async () =>
            {
                var usuario = App.UsuarioLogado?.Nome ?? "Sistema";
                // Only "aberto" orders reach this point, so unblocking back to "aberto" is safe.
                if (await _pedidoRepo.AlterarStatus(PedidoSelecionado.Id, "bloqueado", "Bloqueado manualmente", usuario))
                {
                    MessageService.ShowSuccess("Pedido bloqueado.", "Sucesso");
                    await CarregarDados();
                }
            });
        }

        /// <summary>
        /// Generates receivable titles for an invoiced order whose flag is still false, under the
        /// same conditions as the command's CanExecute. It then sets the flag in the repository and
        /// on the row.
        /// </summary>
        private async Task ExecutarGerarFinanceiro()
        {
            if (PedidoSelecionado == null) return;

            if (PedidoSelecionado.Status != "faturado" && PedidoSelecionado.Status != "faturado_aguardando")
            {
                MessageService.ShowWarning("O pedido precisa estar faturado para gerar financeiro.", "Aviso");
                return;
            }

            if (PedidoSelecionado.GeradoFinanceiro)
            {
                MessageService.ShowWarning("O financeiro já foi gerado para este pedido.", "Aviso");
                return;
            }

            if (!MessageService.Confirm($"Gerar títulos de Contas a Receber para o Pedido #{PedidoSelecionado.NumeroFormatado}?\n\n" +
                $"Cliente: {PedidoSelecionado.ClienteNome}\nValor: R$ {PedidoSelecionado.ValorTotal:N2}", "Confirmar"))
                return;

            await ExecuteAsync(async () =>
            {
                var usuario = App.UsuarioLogado?.Nome ?? "Sistema";

                await GerarContasReceber(PedidoSelecionado, usuario);
                await _pedidoRepo.AtualizarFinanceiroGerado(PedidoSelecionado.Id, true, usuario);
                // The row update and the success message go through RunOnUI.
                RunOnUI(() =>
                {
                    PedidoSelecionado.GeradoFinanceiro = true;
                    OnPropertyChanged(nameof(PedidoSelecionado));
                    MessageService.ShowSuccess($"Financeiro gerado com sucesso para o Pedido #{PedidoSelecionado.NumeroFormatado}!", "Sucesso");
                });
                await CarregarDados();
            }, "Gerando financeiro...");
        }

        /// <summary>
        /// Gera contas a receber para o pedido.
        /// Considera entrada + parcelas da condicao de pagamento (se houver); caso contrario,
        /// gera parcelas igualitarias (sem centavos perdidos).
        /// </summary>
        private async Task GerarContasReceber(PedidoVenda pedido, string usuario)
        {
            // Creates the receivable titles for an order: an optional down payment due today, then
            // either the payment term's own installments or equal installments. Returns without
            // titles when the company is unknown or the total is zero or less, and any error is
            // caught and reported.
            try
            {
                var empresaId = EmpresaId;
                if (empresaId == Guid.Empty || pedido.ValorTotal <= 0)
                    return;

                // Padrao: 1 parcela a 30 dias se nao houver condicao vinculada
                var numParcelas = 1;
                // Defaults for an order with no payment-term id, or whose term is not found: one
                // installment, 30 days apart, no down payment and no per-installment table.
                var diasEntreParc = 30;
                var percEntrada = 0m;
                var parcelasCondPag = new List<CondicaoPagamentoParcela>();

                if (pedido.CondicaoPagamentoId.HasValue)
                {
                    var cond = await _condPagRepo.BuscarPorId(pedido.CondicaoPagamentoId.Value);
                    if (cond != null)
                    {
                        // A term with 0 installments still yields one, and 0 or fewer days between
                        // installments falls back to 30.
                        numParcelas = Math.Max(cond.QuantidadeParcelas, 1);
                        diasEntreParc = cond.DiasEntreParcelas > 0 ? cond.DiasEntreParcelas : 30;
                        percEntrada = cond.PercentualEntrada;
                        parcelasCondPag = (cond.Parcelas?.OrderBy(p => p.NumeroParcela).ToList()
                            ?? new List<CondicaoPagamentoParcela>());
                    }
                }

                // A total of 1000 with 10% down gives 100 due today and 900 to split; with 3 equal
                // installments, valorParcela is 300.
                var valorEntrada = pedido.ValorTotal * percEntrada / 100m;
                var valorParcelado = pedido.ValorTotal - valorEntrada;
                var valorParcela = numParcelas > 0
                    ? Math.Round(valorParcelado / numParcelas, 2)
                    : valorParcelado;

                // Installment letters cycle through these twelve, so because of the modulo a 13th
                // title would reuse A.
                var letras = new[] { "A", "B", "C", "D", "E", "F", "G", "H", "I", "J", "K", "L" };
                int parcIdx = 0;

                // Entrada (sempre gerada se >0% — independente de ser parcela)
                if (valorEntrada > 0)
                {
                    // The down payment is its own title, type "NF", paid in cash, due today and
                    // lettered A. parcIdx then advances so the installments start at B.
                    await _crRepo.Inserir(new ContaReceber
                    {
                        Id = Guid.NewGuid(),
                        EmpresaId = empresaId,
                        Prefixo = "VND",
                        Titulo = pedido.NumeroFormatado,
                        Parcela = letras[parcIdx % letras.Length],
                        Tipo = "NF",
                        ClienteId = pedido.ClienteId,
                        ClienteCodigo = pedido.ClienteCodigo.ToString(),
                        ClienteNome = pedido.ClienteNome,
                        ValorOriginal = valorEntrada,
                        Saldo = valorEntrada,
                        DataEmissao = DateTime.Today,
                        DataVencimento = DateTime.Today,
                        DataCompetencia = DateTime.Today,
                        DocumentoTipo = "PV",
                        DocumentoId = pedido.Id,
                        DocumentoNumero = pedido.NumeroFormatado,
                        CondpagId = pedido.CondicaoPagamentoId,
                        FormaPagamento = "dinheiro",
                        Historico = $"Entrada - PV #{pedido.NumeroFormatado} - {pedido.ClienteNome}",
                        Status = "aberto",
                        UsuarioNome = usuario,
                        CriadoPor = usuario
                    });
                    parcIdx++;
                }

                // Parcelas
                if (parcelasCondPag.Count > 0)
                {
                    // Usa as parcelas cadastradas no cond. pagto. (% + dias especificos de cada uma)
                    decimal somaAplicada = 0m;
                    // Each installment is a percentage of the amount left after the down payment,
                    // due that many days after today.
                    for (int i = 0; i < parcelasCondPag.Count; i++)
                    {
                        var p = parcelasCondPag[i];
                        // The last installment gets whatever remains, so the titles always add up
                        // to the amount being split, even when the percentages do not total 100.
                        // For 900 split 33.33/33.33/33.34%, this gives 299.97, 299.97 and 900 −
                        // 599.94 = 300.06.
                        var valor = (i == parcelasCondPag.Count - 1)
                            ? valorParcelado - somaAplicada       // ultima absorve residuo de arredondamento
                            : Math.Round(valorParcelado * p.Percentual / 100m, 2);
                        somaAplicada += valor;

                        var venc = DateTime.Today.AddDays(p.Dias);
                        var letra = letras[(parcIdx + i) % letras.Length];

                        await _crRepo.Inserir(new ContaReceber
                        {
                            Id = Guid.NewGuid(),
                            EmpresaId = empresaId,
                            Prefixo = "VND",
                            Titulo = pedido.NumeroFormatado,
                            Parcela = letra,
                            Tipo = "DP",
                            ClienteId = pedido.ClienteId,
                            ClienteCodigo = pedido.ClienteCodigo.ToString(),
                            ClienteNome = pedido.ClienteNome,
                            ValorOriginal = valor,
                            Saldo = valor,
                            DataEmissao = DateTime.Today,
                            DataVencimento = venc,
                            DataCompetencia = DateTime.Today,
                            DocumentoTipo = "PV",
                            DocumentoId = pedido.Id,
                            DocumentoNumero = pedido.NumeroFormatado,
                            CondpagId = pedido.CondicaoPagamentoId,
                            FormaPagamento = "boleto",
                            Historico = $"Parcela {letra} - PV #{pedido.NumeroFormatado} - {pedido.ClienteNome}",
                            Status = "aberto",
                            UsuarioNome = usuario,
                            CriadoPor = usuario
                        });
                    }
                    // The per-installment count replaces numParcelas, so the title count in the
                    // final message is right.
                    numParcelas = parcelasCondPag.Count;
                }
                else
                {
                    // Sem parcelas cadastradas: gera N parcelas igualitarias
                    for (int i = 0; i < numParcelas; i++)
                    {
                        // The last installment takes the remainder, so 1000 in 3 gives 333.33,
                        // 333.33 and 1000 − 666.66 = 333.34.
                        var valor = valorParcela;
                        if (i == numParcelas - 1)
                            valor = valorParcelado - valorParcela * (numParcelas - 1);

                        // Due dates step by the term's spacing, giving 30, 60 and 90 days from
                        // today with the default.
                        var venc = DateTime.Today.AddDays(diasEntreParc * (i + 1));

                        await _crRepo.Inserir(new ContaReceber
                        {
                            Id = Guid.NewGuid(),
                            EmpresaId = empresaId,
                            Prefixo = "VND",
                            Titulo = pedido.NumeroFormatado,
                            Parcela = letras[(parcIdx + i) % letras.Length],
                            Tipo = "DP",
                            ClienteId = pedido.ClienteId,
                            ClienteCodigo = pedido.ClienteCodigo.ToString(),
                            ClienteNome = pedido.ClienteNome,
                            ValorOriginal = valor,
                            Saldo = valor,
                            DataEmissao = DateTime.Today,
                            DataVencimento = venc,
                            DataCompetencia = DateTime.Today,
                            DocumentoTipo = "PV",
                            DocumentoId = pedido.Id,
                            DocumentoNumero = pedido.NumeroFormatado,
                            CondpagId = pedido.CondicaoPagamentoId,
                            FormaPagamento = "boleto",
                            Historico = $"Parcela {letras[(parcIdx + i) % letras.Length]} - PV #{pedido.NumeroFormatado} - {pedido.ClienteNome}",
                            Status = "aberto",
                            UsuarioNome = usuario,
                            CriadoPor = usuario
                        });
                    }
                }

                // Lancamento contabil de receita do pedido.
                try
                {
                    // The accounting entry has its own try, so a failure there does not stop the
                    // titles or the message below. It uses the NF number when the order has one,
                    // otherwise the order number.
                    var contabilService = App.GetService<Services.Contabil.IContabilizacaoService>();
                    await contabilService.ContabilizarFaturamentoAsync(
                        empresaId,
                        pedido.Id,
                        pedido.NumeroNf ?? pedido.NumeroFormatado,
                        pedido.ValorTotal,
                        DateTime.Today,
                        $"Faturamento do pedido {pedido.NumeroFormatado}").ConfigureAwait(false);
                }
                catch { /* falha contabil nao bloqueia o pedido */ }

                // Counts the installments, plus one when there is a down payment.
                var totalTitulos = numParcelas + (valorEntrada > 0 ? 1 : 0);
                MessageService.ShowSuccess(
                    $"Financeiro: {totalTitulos} título(s) a receber gerado(s) — Total R$ {pedido.ValorTotal:N2}",
                    "Sucesso");
            }
            catch (Exception ex)
            {
                MessageService.ShowError($"Pedido aprovado, mas houve erro ao gerar contas a receber: {ex.Message}", "Erro");
            }
        }

        /// <summary>
        /// Creates a boleto/PIX charge for the order when charging is configured for the company,
        /// either automatically or after asking. It is called from invoicing after the receivables,
        /// and failures show a warning without undoing the invoice.
        /// </summary>
        private async Task GerarCobrancaDoPedido(PedidoVenda pedido, string usuario)
        {
            try
            {
                // A missing or incomplete configuration skips the charge without any message. With
                // automatic generation off, the user is asked.
                var cfg = await _cobrancaConfigRepo.BuscarPorEmpresa(EmpresaId);
                if (cfg == null || !cfg.EstaConfigurado)
                    return;

                bool gerar = cfg.GerarAutomatico;
                if (!gerar)
                {
                    gerar = MessageService.ShowQuestion(
                        $"Gerar cobrança (boleto/PIX) para o Pedido #{pedido.NumeroFormatado}?\n\n" +
                        $"Valor: R$ {pedido.ValorTotal:N2}\n\n" +
                        "A cobrança poderá ser enviada ao cliente pela tela de Cobranças.",
                        "Confirmar");
                }
                if (!gerar)
                    return;

                // The result's Sucesso flag and Mensagem are shown on the UI thread, and a missing
                // message reads as an unknown error.
                var resultado = await _cobrancaService.GerarParaPedidoAsync(
                    pedido,
                    "boleto_pix",
                    usuario);

                RunOnUI(() =>
                {
                    if (resultado.Sucesso)
                        MessageService.ShowSuccess(
                            $"Cobrança gerada para o Pedido #{pedido.NumeroFormatado}.\n" +
                            $"Acesse Financeiro > Cobranças para enviar ao cliente.",
                            "Sucesso");
                    else
                        MessageService.ShowWarning(
                            $"O pedido foi faturado, mas a cobrança não pôde ser gerada:\n" +
                            $"{resultado.Mensagem ?? "erro desconhecido"}\n\n" +
                            $"Você pode gerar a cobrança manualmente em Financeiro > Cobranças.",
                            "Aviso");
                });
            }
            catch (Exception ex)
            {
                RunOnUI(() =>
                {
                    MessageService.ShowWarning(
                        $"O pedido foi faturado, mas houve um erro ao gerar a cobrança:\n" +
                        $"{ex.Message}",
                        "Aviso");
                });
            }
        }

        /// <summary>
        /// Rebuilds PedidosFiltrados from Pedidos using the status filter and the upper-cased
        /// search text. The text matches the number with or without formatting, the client or
        /// vendor name, or the client's CPF/CNPJ with dots, slashes and dashes removed.
        /// </summary>
        private void AtualizarListaFiltrada()
        {
            // Empty or whitespace search text matches every order, so only the status filter
            // applies.
            var filtro = SearchText?.Trim().ToUpperInvariant() ?? "";
            var resultado = Pedidos.AsEnumerable();

            if (FiltroStatus != "todos")
                resultado = resultado.Where(p => p.Status == FiltroStatus);

            if (!string.IsNullOrEmpty(filtro))
                resultado = resultado.Where(p =>
                    p.Numero.ToString().Contains(filtro) ||
                    p.NumeroFormatado.Contains(filtro) ||
                    (p.ClienteNome?.ToUpperInvariant().Contains(filtro) ?? false) ||
                    (p.VendedorNome?.ToUpperInvariant().Contains(filtro) ?? false) ||
                    (p.ClienteCpfCnpj?.Replace(".", "").Replace("/", "").Replace("-", "").Contains(filtro) ?? false));

            PedidosFiltrados = new ObservableCollection<PedidoVenda>(resultado);
        }

        #endregion

        #region Faturamento (PV → NF-e)

        /// <summary>
        /// Invoices an "aprovado" or "faturado_parcial" order. The NF repository builds a draft
        /// NF-e from the order, and this method numbers its items, completes its totals and inserts
        /// it. It may then generate receivables and a charge, and finally marks the order
        /// "faturado_aguardando" with the NF number.
        /// </summary>
        private async Task ExecutarFaturar()
        {
            if (PedidoSelecionado == null) { MessageService.ShowWarning("Selecione um pedido para faturar.", "Aviso"); return; }
            if (PedidoSelecionado.Status != "aprovado" && PedidoSelecionado.Status != "faturado_parcial")
            {
                MessageService.ShowWarning("Apenas pedidos Aprovados podem ser faturados.", "Aviso");
                return;
            }

            if (!MessageService.ShowQuestion(
                $"Faturar Pedido #{PedidoSelecionado.NumeroFormatado}?\n\n" +
                $"Cliente: {PedidoSelecionado.ClienteNome}\n" +
                $"Valor: R$ {PedidoSelecionado.ValorTotal:N2}\n\n" +
                "Será gerada uma NF-e em rascunho para revisão e transmissão.",
                "Confirmar")) return;

            await ExecuteAsync(async () =>
            {
                var usuario = App.UsuarioLogado?.Nome ?? "Sistema";
                var empresaId = EmpresaId;

                // A null note means nothing was built, and the order status is left untouched.
                var nf = await _nfRepo.GerarNfeFromPedidoVenda(PedidoSelecionado.Id, empresaId);
                if (nf == null)
                {
                    RunOnUI(() => MessageService.ShowError("Erro ao gerar NF-e: pedido sem itens ou dados inválidos.", "Erro"));
                    return;
                }

                // The note is saved in "digitacao" so it can be reviewed before transmission from
                // the Fiscal module.
                nf.CriadoPor = usuario;
                nf.Status = "digitacao";

                int item = 1;
                // Items are linked to the note Id and renumbered from 1 in list order.
                foreach (var i in nf.Itens) { i.NotaFiscalId = nf.Id; i.Item = item++; }
                // The ICMS, PIS and COFINS totals are always the sum of the items; products and
                // discount are summed only when the repository left them at zero.
                nf.ValorIcms   = nf.Itens.Sum(i => i.ValorIcms);
                nf.ValorPis    = nf.Itens.Sum(i => i.ValorPis);
                nf.ValorCofins = nf.Itens.Sum(i => i.ValorCofins);

                // Fallback: garante ValorProdutos/ValorDesconto/ValorTotal coerentes com os itens.
                if (nf.ValorProdutos == 0m)
                    nf.ValorProdutos = nf.Itens.Sum(i => i.Quantidade * i.ValorUnitario);
                if (nf.ValorDesconto == 0m)
                    nf.ValorDesconto = nf.Itens.Sum(i => i.ValorDesconto);
                // The total is products minus discount plus freight, insurance, other costs, IPI
                // and ICMS-ST. For example, 1000 − 50 + 20 + 0 + 0 + 30 + 0 = 1000.
                nf.ValorTotal = nf.ValorProdutos - nf.ValorDesconto + nf.ValorFrete
                              + nf.ValorSeguro + nf.ValorOutras + nf.ValorIpi + nf.ValorIcmsSt;

                // The header is inserted first, then each item with its own call.
                await _nfRepo.Inserir(nf);
                foreach (var i in nf.Itens)
                    await _nfRepo.InserirItem(i);

                // Financeiro: pergunta se quer gerar (CR). NF entra em rascunho, CR so com aprovacao do usuario.
                bool gerarFinanceiro = false;
                // Orders approved on this screen already have GeradoFinanceiro set by approval, so
                // the question appears only when the flag is still false.
                if (!PedidoSelecionado.GeradoFinanceiro)
                {
                    gerarFinanceiro = MessageService.ShowQuestion(
                        $"NF-e #{nf.NumeroFormatado} gerada em rascunho.\n\n" +
                        "Deseja gerar os títulos de Contas a Receber agora?\n" +
                        "(Você poderá fazer isso depois no módulo Financeiro)",
                        "Confirmar");
                    if (gerarFinanceiro)
                    {
                        await GerarContasReceber(PedidoSelecionado, usuario);
                        await GerarCobrancaDoPedido(PedidoSelecionado, usuario);
                    }
                }

                // The status and NF number are written whether or not receivables were generated;
                // the flag is written only when they were.
                await _pedidoRepo.AlterarStatus(PedidoSelecionado.Id, "faturado_aguardando", null, usuario);
                await _pedidoRepo.AtualizarNfGerada(PedidoSelecionado.Id, nf.NumeroFormatado, usuario);
                if (gerarFinanceiro)
                    await _pedidoRepo.AtualizarFinanceiroGerado(PedidoSelecionado.Id, true, usuario);

                RunOnUI(() => MessageService.ShowSuccess(
                    $"Pedido #{PedidoSelecionado.NumeroFormatado} faturado!\n" +
                    $"NF-e #{nf.NumeroFormatado} gerada em rascunho.\n" +
                    "Acesse Fiscal > NF-e para revisar e transmitir.",
                    "Sucesso"));
                await CarregarDados();
            }, "Faturando pedido...");
        }

        /// <summary>
        /// Builds the DANFE PDF for the note linked to the selected order, preferring an authorized
        /// one, and reports whether the note's XML file exists.
        /// </summary>
        private async Task ExecutarGerarDanfe()
        {
            if (PedidoSelecionado == null) return;

            await ExecuteAsync(async () =>
            {
                var empresaId = EmpresaId;
                // The issuer data comes from the head-office record, while the notes are searched
                // in the current company.
                var empresa = await _empresaRepo.BuscarMatriz();
                if (empresa == null)
                {
                    RunOnUI(() => MessageService.ShowWarning("Empresa não configurada.", "Aviso"));
                    return;
                }

                // Busca a NF vinculada a esse pedido
                var notas = await _nfRepo.ListarPorEmpresa(empresaId);
                // Prefers an authorized note for the order; otherwise it takes the first linked
                // note in any status.
                var nf = notas.FirstOrDefault(n => n.DocumentoId == PedidoSelecionado.Id && n.Status == "autorizada")
                      ?? notas.FirstOrDefault(n => n.DocumentoId == PedidoSelecionado.Id);

                if (nf == null)
                {
                    RunOnUI(() => MessageService.ShowWarning(
                        "Nenhuma NF-e vinculada a este pedido. Fature o pedido primeiro.",
                        "Aviso"));
                    return;
                }

                // Carregar itens da NF
                var itens = await _nfRepo.ListarItensPorNota(nf.Id);
                // The note's items are reloaded before the PDF is drawn.
                nf.Itens.Clear();
                foreach (var i in itens) nf.Itens.Add(i);

                var caminhoPdf = Services.Reports.DanfePdfService.GerarEAbrir(nf, empresa);
                var pasta = System.IO.Path.GetDirectoryName(caminhoPdf) ?? "";

                // Verificar se XML da NF existe (apos transmissão pela SEFAZ)
                string xmlInfo;
                // With an access key, the XML is looked for on disk; without one, the message says
                // the XML becomes available after SEFAZ authorization.
                if (!string.IsNullOrWhiteSpace(nf.ChaveAcesso))
                {
                    var xmlPath = Helpers.AppFolders.FindXmlNFe(nf.ChaveAcesso);
                    xmlInfo = xmlPath != null
                        ? $"\nXML: {System.IO.Path.GetFileName(xmlPath)}"
                        : "\nXML: não encontrado — transmita a nota para gerar o XML oficial";
                }
                else
                {
                    xmlInfo = "\nXML: disponível após autorização pela SEFAZ";
                }

                RunOnUI(() =>
                    MessageService.ShowSuccess(
                        $"DANFE gerado com sucesso!\n\n" +
                        $"PDF: {System.IO.Path.GetFileName(caminhoPdf)}" +
                        $"{xmlInfo}\n\n" +
                        $"Pasta: {pasta}",
                        "Sucesso"));
            }, "Gerando DANFE...");
        }

        #endregion

        /// <summary>
        /// A single HttpClient, shared by all instances, serves every CEP request instead of one
        /// client per request.
        /// </summary>
        private static readonly System.Net.Http.HttpClient _httpClient = new();
    }
}
