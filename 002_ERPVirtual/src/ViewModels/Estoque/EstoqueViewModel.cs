/*
 * Drives a WPF stock screen with three lists: balances per product and warehouse, stock movements,
 * and product costs. It also runs two dialogs, one for recording a new movement and one for
 * editing a product's standard cost. The constructor wires the commands, sets a default date
 * window and starts the initial load without awaiting it. That load caches active warehouses and
 * products, then fills each list and the summary figures. Filter properties are read only when a
 * load runs, so changing a filter does not reload anything. Saving a movement validates it, checks
 * available balance for outbound and transfer types, persists it through the repository, then
 * reloads balances and movements.
 */
using System.Collections.ObjectModel;
using System.Windows.Input;
using ERP.Virtual.Models.Cadastros;
using ERP.Virtual.Models.Estoque;
using ERP.Virtual.Repositories.Cadastros;
using ERP.Virtual.Repositories.Estoque;
using ERP.Virtual.Services;
using ERP.Virtual.Helpers;

namespace ERP.Virtual.ViewModels.Estoque
{
    /// <summary>
    /// Every list is replaced with a new collection on each load, never edited in place, so bound
    /// grids see a property change rather than item events.
    /// </summary>
    public class EstoqueViewModel : BaseViewModel
    {
        /// <summary>
        /// All reads and writes go through these injected repositories; each call is scoped by
        /// EmpresaId.
        /// </summary>
        private readonly IEstoqueRepository _estoqueRepo;
        private readonly IArmazemRepository _armazemRepo;
        private readonly IProdutoRepository _produtoRepo;
        private readonly IProdutoCustoRepository _produtoCustoRepo;

        /// <summary>
        /// Re-evaluated on every access: the logged user's company when a user is present,
        /// otherwise EmpresaAtualId, so each repository call uses whichever value holds at that
        /// moment.
        /// </summary>
        private Guid EmpresaId => App.UsuarioLogado?.EmpresaId ?? EmpresaAtualId;

        // Caches
        private List<Armazem> _armazensCache = new();
        /// <summary>
        /// Both caches keep only entries whose Status is exactly "ativo". They are filled by the
        /// initial load and refilled lazily by the dialog commands when empty, and are otherwise
        /// never refreshed.
        /// </summary>
        private List<Produto> _produtosCache = new();

        // ==================== SALDOS ====================
        private ObservableCollection<EstoqueSaldo> _saldos = new();
        public ObservableCollection<EstoqueSaldo> Saldos
        {
            get => _saldos;
            set => SetProperty(ref _saldos, value);
        }

        private string _filtroSaldo = string.Empty;
        /// <summary>
        /// Passed unchanged as the text filter to ListarSaldos; LimparFiltroSaldoCommand resets it
        /// to an empty string.
        /// </summary>
        public string FiltroSaldo
        {
            get => _filtroSaldo;
            set => SetProperty(ref _filtroSaldo, value);
        }

        private Guid? _filtroArmazemId;
        /// <summary>
        /// Null when no warehouse is chosen; passed unchanged to ListarSaldos.
        /// </summary>
        public Guid? FiltroArmazemId
        {
            get => _filtroArmazemId;
            set => SetProperty(ref _filtroArmazemId, value);
        }

        private EstoqueSaldo? _saldoSelecionado;
        public EstoqueSaldo? SaldoSelecionado
        {
            get => _saldoSelecionado;
            set => SetProperty(ref _saldoSelecionado, value);
        }

        private int _totalProdutosComEstoque;
        /// <summary>
        /// Equals the number of rows returned by the last balance query, so unlike the two
        /// summaries below it reflects the current filters.
        /// </summary>
        public int TotalProdutosComEstoque
        {
            get => _totalProdutosComEstoque;
            set => SetProperty(ref _totalProdutosComEstoque, value);
        }

        private decimal _valorTotalEstoque;
        /// <summary>
        /// Set by CarregarResumosAsync from a company-wide query that ignores the balance filters.
        /// </summary>
        public decimal ValorTotalEstoque
        {
            get => _valorTotalEstoque;
            set => SetProperty(ref _valorTotalEstoque, value);
        }

        private int _produtosAbaixoMinimo;
        public int ProdutosAbaixoMinimo
        {
            get => _produtosAbaixoMinimo;
            set => SetProperty(ref _produtosAbaixoMinimo, value);
        }

        // ==================== MOVIMENTOS ====================
        private ObservableCollection<EstoqueMovimento> _movimentos = new();
        public ObservableCollection<EstoqueMovimento> Movimentos
        {
            get => _movimentos;
            set => SetProperty(ref _movimentos, value);
        }

        private string _filtroTipoMovimento;
        /// <summary>
        /// Starts null and is reset to null by LimparFiltroMovimentoCommand; passed unchanged to
        /// ListarMovimentos.
        /// </summary>
        public string FiltroTipoMovimento
        {
            get => _filtroTipoMovimento;
            set => SetProperty(ref _filtroTipoMovimento, value);
        }

        private DateTime? _filtroDataInicio;
        public DateTime? FiltroDataInicio
        {
            get => _filtroDataInicio;
            set => SetProperty(ref _filtroDataInicio, value);
        }

        private DateTime? _filtroDataFim;
        /// <summary>
        /// The constructor sets this to tomorrow's date at midnight rather than today, so a
        /// movement stamped at any time today still falls before it.
        /// </summary>
        public DateTime? FiltroDataFim
        {
            get => _filtroDataFim;
            set => SetProperty(ref _filtroDataFim, value);
        }

        private EstoqueMovimento? _movimentoSelecionado;
        public EstoqueMovimento? MovimentoSelecionado
        {
            get => _movimentoSelecionado;
            set => SetProperty(ref _movimentoSelecionado, value);
        }

        // ==================== NOVA MOVIMENTAÇÃO (DIALOG) ====================
        private bool _isDialogMovOpen;
        public bool IsDialogMovOpen
        {
            get => _isDialogMovOpen;
            set => SetProperty(ref _isDialogMovOpen, value);
        }

        private EstoqueMovimento? _novoMovimento;
        /// <summary>
        /// Raises IsTransferencia only when a different object is assigned; changing Tipo on the
        /// same object does not notify IsTransferencia from here.
        /// </summary>
        public EstoqueMovimento? NovoMovimento
        {
            get => _novoMovimento;
            set
            {
                if (SetProperty(ref _novoMovimento, value))
                {
                    OnPropertyChanged(nameof(IsTransferencia));
                }
            }
        }

        /// <summary>
        /// False when no movement is being edited.
        /// </summary>
        public bool IsTransferencia => NovoMovimento?.IsTransferencia ?? false;

        private ObservableCollection<Armazem> _armazensLista = new();
        public ObservableCollection<Armazem> ArmazensLista
        {
            get => _armazensLista;
            set => SetProperty(ref _armazensLista, value);
        }

        private string _movProdutoDisplay = string.Empty;
        /// <summary>
        /// Text shown for the chosen product; cleared on opening the dialog and after a save, and
        /// filled by ExecutarSelecionarProduto.
        /// </summary>
        public string MovProdutoDisplay
        {
            get => _movProdutoDisplay;
            set => SetProperty(ref _movProdutoDisplay, value);
        }

        // ==================== CUSTOS ====================
        private ObservableCollection<ProdutoCusto> _custos = new();
        public ObservableCollection<ProdutoCusto> Custos
        {
            get => _custos;
            set => SetProperty(ref _custos, value);
        }

        private string _filtroCusto = string.Empty;
        public string FiltroCusto
        {
            get => _filtroCusto;
            set => SetProperty(ref _filtroCusto, value);
        }

        private ProdutoCusto? _custoSelecionado;
        public ProdutoCusto? CustoSelecionado
        {
            get => _custoSelecionado;
            set => SetProperty(ref _custoSelecionado, value);
        }

        private bool _isDialogCustoOpen;
        public bool IsDialogCustoOpen
        {
            get => _isDialogCustoOpen;
            set => SetProperty(ref _isDialogCustoOpen, value);
        }

        private decimal _novoCustoPadrao;
        /// <summary>
        /// Edit buffer for the cost dialog: copied from CustoSelecionado on edit and written back
        /// to that row only after the repository update returns.
        /// </summary>
        public decimal NovoCustoPadrao
        {
            get => _novoCustoPadrao;
            set => SetProperty(ref _novoCustoPadrao, value);
        }

        // ==================== TAB ====================
        private int _tabSelecionada;
        public int TabSelecionada
        {
            get => _tabSelecionada;
            set => SetProperty(ref _tabSelecionada, value);
        }

        // ==================== COMBOS ====================
        private ObservableCollection<TipoMovimentoItem> _tiposMovimento = new()
        {
            new TipoMovimentoItem { Codigo = "E", Descricao = "Entrada" },
            new TipoMovimentoItem { Codigo = "S", Descricao = "Saída" },
            new TipoMovimentoItem { Codigo = "T", Descricao = "Transferência" }
        };
        /// <summary>
        /// The codes E, S and T are the Tipo values that ExecutarSelecionarProduto and
        /// ExecutarSalvarMovimento branch on.
        /// </summary>
        public ObservableCollection<TipoMovimentoItem> TiposMovimento
        {
            get => _tiposMovimento;
            set => SetProperty(ref _tiposMovimento, value);
        }

        private ObservableCollection<DocTipoItem> _docTipos = new()
        {
            new DocTipoItem { Codigo = "AJ", Descricao = "Ajuste Manual" },
            new DocTipoItem { Codigo = "PC", Descricao = "Pedido de Compra" },
            new DocTipoItem { Codigo = "PV", Descricao = "Pedido de Venda" },
            new DocTipoItem { Codigo = "IN", Descricao = "Inventário" },
            new DocTipoItem { Codigo = "TR", Descricao = "Transferência" },
            new DocTipoItem { Codigo = "PR", Descricao = "Produção" }
        };
        /// <summary>
        /// "AJ" is the document type given to every new movement by ExecutarNovaMovimentacao.
        /// </summary>
        public ObservableCollection<DocTipoItem> DocTipos
        {
            get => _docTipos;
            set => SetProperty(ref _docTipos, value);
        }

        // ==================== COMMANDS ====================
        public ICommand PesquisarSaldosCommand { get; }
        public ICommand LimparFiltroSaldoCommand { get; }
        public ICommand PesquisarMovimentosCommand { get; }
        public ICommand LimparFiltroMovimentoCommand { get; }
        public ICommand NovaMovimentacaoCommand { get; }
        public ICommand SelecionarProdutoMovCommand { get; }
        public ICommand SalvarMovimentoCommand { get; }
        public ICommand CancelarMovimentoCommand { get; }
        public ICommand PesquisarCustosCommand { get; }
        public ICommand LimparFiltroCustoCommand { get; }
        public ICommand EditarCustoPadraoCommand { get; }
        public ICommand SalvarCustoPadraoCommand { get; }
        public ICommand CancelarCustoPadraoCommand { get; }
        public ICommand VoltarCommand { get; }

        // ==================== CONSTRUTOR ====================
        public EstoqueViewModel(
            IEstoqueRepository estoqueRepo,
            IArmazemRepository armazemRepo,
            IProdutoRepository produtoRepo,
            IProdutoCustoRepository produtoCustoRepo)
        {
            _estoqueRepo = estoqueRepo;
            _armazemRepo = armazemRepo;
            _produtoRepo = produtoRepo;
            _produtoCustoRepo = produtoCustoRepo;

            PesquisarSaldosCommand = new AsyncRelayCommand(async _ => await CarregarSaldosAsync());
            // Clears the filters, then starts a reload without awaiting it, so an exception from
            // that load is not observed by this command.
            LimparFiltroSaldoCommand = new RelayCommand(_ =>
            {
                FiltroSaldo = string.Empty;
                FiltroArmazemId = null;
                _ = CarregarSaldosAsync();
            });

            PesquisarMovimentosCommand = new AsyncRelayCommand(async _ => await CarregarMovimentosAsync());
            // Clears the date range too, so the reload runs with no type or date restriction until
            // the user sets them again.
            LimparFiltroMovimentoCommand = new RelayCommand(_ =>
            {
                FiltroTipoMovimento = null;
                FiltroDataInicio = null;
                FiltroDataFim = null;
                _ = CarregarMovimentosAsync();
            });

            NovaMovimentacaoCommand = new AsyncRelayCommand(async _ => await ExecutarNovaMovimentacao());
            SelecionarProdutoMovCommand = new AsyncRelayCommand(async _ => await ExecutarSelecionarProduto());
            SalvarMovimentoCommand = new AsyncRelayCommand(async _ => await ExecutarSalvarMovimento());
            // Discards the movement being edited; MovProdutoDisplay is left as it was and cleared
            // on the next open.
            CancelarMovimentoCommand = new RelayCommand(_ =>
            {
                IsDialogMovOpen = false;
                NovoMovimento = null;
            });

            PesquisarCustosCommand = new AsyncRelayCommand(async _ => await CarregarCustosAsync());
            LimparFiltroCustoCommand = new RelayCommand(_ =>
            {
                FiltroCusto = string.Empty;
                _ = CarregarCustosAsync();
            });

            // The canExecute lambda requires a selected cost, and the body checks again so a
            // direct Execute call with no selection does nothing.
            EditarCustoPadraoCommand = new RelayCommand(_ =>
            {
                if (CustoSelecionado == null) return;
                NovoCustoPadrao = CustoSelecionado.CustoPadrao;
                IsDialogCustoOpen = true;
            }, _ => CustoSelecionado != null);
            SalvarCustoPadraoCommand = new AsyncRelayCommand(async _ => await ExecutarSalvarCustoPadrao());
            CancelarCustoPadraoCommand = new RelayCommand(_ => IsDialogCustoOpen = false);

            // Falls back to the dashboard when there is no history, so the button always leaves
            // this screen.
            VoltarCommand = new RelayCommand(_ =>
            {
                if (NavigationService.CanGoBack)
                    NavigationService.GoBack();
                else
                    NavigationService.NavigateTo<DashboardViewModel>();
            });

            // Default window covers the last 30 days plus today, and must be set before the
            // initial load reads it.
            FiltroDataInicio = DateTime.Today.AddDays(-30);
            FiltroDataFim = DateTime.Today.AddDays(1);

            // Fire-and-forget load; commands can run before the caches fill, which is why the
            // dialog commands reload them when empty.
            _ = CarregarDadosIniciais();
        }

        // ==================== CARREGAR DADOS ====================
        private async Task CarregarDadosIniciais()
        {
            // Order matters: caches first, then the lists. CarregarSaldosAsync already calls
            // CarregarResumosAsync, so the summaries are queried twice on startup.
            await ExecuteAsync(async () =>
            {
                // Only active warehouses reach the cache and the dialog's warehouse list.
                var armazens = await _armazemRepo.ListarPorEmpresa(EmpresaId);
                _armazensCache = armazens.Where(a => a.Status == "ativo").ToList();
                ArmazensLista = new ObservableCollection<Armazem>(_armazensCache);

                var produtos = await _produtoRepo.ListarPorEmpresa(EmpresaId);
                _produtosCache = produtos.Where(p => p.Status == "ativo").ToList();

                await CarregarSaldosAsync();
                await CarregarMovimentosAsync();
                await CarregarCustosAsync();
                await CarregarResumosAsync();
            }, "Carregando estoque...");
        }

        private async Task CarregarSaldosAsync()
        {
            // No try/catch here, so a failing query propagates to the caller, either ExecuteAsync
            // or the command.
            var saldos = await _estoqueRepo.ListarSaldos(EmpresaId, FiltroArmazemId, FiltroSaldo);
            Saldos = new ObservableCollection<EstoqueSaldo>(saldos);
            TotalProdutosComEstoque = Saldos.Count;
            await CarregarResumosAsync();
        }

        private async Task CarregarMovimentosAsync()
        {
            // The two nulls leave product and warehouse unrestricted for this list, and the limit
            // of 500 is passed to cap the rows returned.
            var movs = await _estoqueRepo.ListarMovimentos(
                EmpresaId,
                null,
                null,
                FiltroDataInicio,
                FiltroDataFim,
                FiltroTipoMovimento,
                limite: 500);
            Movimentos = new ObservableCollection<EstoqueMovimento>(movs);
        }

        private async Task CarregarCustosAsync()
        {
            // Errors are swallowed to debug output, so on failure the grid keeps its previous
            // contents.
            try
            {
                var custos = await _produtoCustoRepo.ListarPorEmpresa(EmpresaId, FiltroCusto);
                Custos = new ObservableCollection<ProdutoCusto>(custos);
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"Erro ao carregar custos: {ex.Message}");
            }
        }

        private async Task CarregarResumosAsync()
        {
            try
            {
                // Two sequential queries: if the first throws, the second never runs and
                // ValorTotalEstoque keeps its old value.
                ProdutosAbaixoMinimo = await _estoqueRepo.ContarProdutosAbaixoMinimo(EmpresaId);
                ValorTotalEstoque = await _estoqueRepo.ObterValorTotalEstoque(EmpresaId);
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"Erro ao carregar resumos de estoque: {ex.Message}");
            }
        }

        private async Task ExecutarSalvarCustoPadrao()
        {
            if (CustoSelecionado == null) return;

            // Zero is accepted; only negative values are rejected, and the dialog stays open so
            // the user can correct it.
            if (NovoCustoPadrao < 0)
            {
                MessageService.ShowWarning("O custo padrão não pode ser negativo.", "Aviso");
                return;
            }

            await ExecuteAsync(async () =>
            {
                // Persists first; if this throws, the lines below do not run, so the grid row
                // keeps its old value and the dialog stays open.
                await _produtoCustoRepo.AtualizarCustoPadrao(
                    EmpresaId,
                    CustoSelecionado.ProdutoId,
                    NovoCustoPadrao);

                // Atualiza na grid sem recarregar tudo
                CustoSelecionado.CustoPadrao = NovoCustoPadrao;

                IsDialogCustoOpen = false;
                // The :C format uses the current culture's currency symbol and decimals.
                MessageService.ShowSuccess(
                    $"Custo padrão de {CustoSelecionado.ProdutoNome} atualizado para {NovoCustoPadrao:C}.",
                    "Sucesso");
            }, "Salvando custo padrão...");
        }

        // ==================== NOVA MOVIMENTAÇÃO ====================
        private async Task ExecutarNovaMovimentacao()
        {
            // Se cache vazio, tenta carregar novamente antes de avisar o erro
            if (_armazensCache.Count == 0)
            {
                // Retries the warehouse load once, covering the case where the fire-and-forget
                // initial load has not finished or failed.
                var armazens = await _armazemRepo.ListarPorEmpresa(EmpresaId);
                _armazensCache = armazens.Where(a => a.Status == "ativo").ToList();
                ArmazensLista = new ObservableCollection<Armazem>(_armazensCache);
            }

            // Still no active warehouse, so no dialog opens.
            if (_armazensCache.Count == 0)
            {
                MessageService.ShowError("Cadastre pelo menos um armazém antes de movimentar estoque.", "Erro");
                return;
            }

            // Defaults to an entry (E) of type AJ in the first active warehouse, stamped with the
            // current time and the logged user, who may be null.
            NovoMovimento = new EstoqueMovimento
            {
                EmpresaId = EmpresaId,
                Tipo = "E",
                DataMovimento = DateTime.Now,
                DocumentoTipo = "AJ",
                ArmazemId = _armazensCache.First().Id,
                UsuarioId = App.UsuarioLogado?.Id,
                UsuarioNome = App.UsuarioLogado?.Nome
            };
            MovProdutoDisplay = string.Empty;
            IsDialogMovOpen = true;
        }

        private async Task ExecutarSelecionarProduto()
        {
            // The product lookup only applies while a movement dialog is open.
            if (NovoMovimento == null) return;

            // Same lazy refill as the warehouse cache; an empty result still opens the lookup with
            // an empty list.
            if (_produtosCache.Count == 0)
            {
                var prods = await _produtoRepo.ListarPorEmpresa(EmpresaId);
                _produtosCache = prods.Where(p => p.Status == "ativo").ToList();
            }

            try
            {
                // Uses the active window as owner, or the main window if none is active, so the
                // modal lookup sits over the window the user is working in.
                var ownerWindow = System.Windows.Application.Current.Windows
                    .OfType<System.Windows.Window>()
                    .FirstOrDefault(w => w.IsActive) ?? System.Windows.Application.Current.MainWindow;

                var lookup = new ERP.Virtual.Views.Comercial.LookupProdutoWindow(_produtosCache)
                {
                    Owner = ownerWindow
                };

                // ShowDialog blocks until the lookup closes; only an accepted dialog with a
                // product selected changes the movement.
                if (lookup.ShowDialog() == true && lookup.ProdutoSelecionado != null)
                {
                    var p = lookup.ProdutoSelecionado;
                    NovoMovimento.ProdutoId = p.Id;
                    NovoMovimento.ProdutoCodigo = p.Codigo;
                    NovoMovimento.ProdutoDescricao = p.Nome;
                    NovoMovimento.ProdutoUnidade = p.UnidadeMedida;
                    // D6 left-pads the numeric code to six digits, so code 42 is shown as "000042
                    // - " followed by the name.
                    MovProdutoDisplay = $"{p.Codigo:D6} - {p.Nome}";

                    // Unit cost is prefilled only for entries: CustoPadrao if positive, else
                    // UltimoCusto if positive, else the existing value stays. Example: CustoPadrao
                    // 0 and UltimoCusto 12.5 gives 12.5. Outbound and transfer movements are left
                    // untouched.
                    if (NovoMovimento.Tipo == "E" && p.CustoPadrao > 0)
                        NovoMovimento.CustoUnitario = p.CustoPadrao;
                    else if (NovoMovimento.Tipo == "E" && p.UltimoCusto > 0)
                        NovoMovimento.CustoUnitario = p.UltimoCusto;
                }
            }
            catch (Exception ex)
            {
                MessageService.ShowError("Erro ao abrir consulta de produtos: " + ex.Message, "Erro");
            }
        }

        private async Task ExecutarSalvarMovimento()
        {
            if (NovoMovimento == null) return;

            // The message lists the required fields, adding the destination warehouse line only
            // for transfers.
            if (!NovoMovimento.IsValid())
            {
                MessageService.ShowError(
                    "Preencha todos os campos obrigatórios.\n" +
                    "- Produto\n" +
                    "- Armazém\n" +
                    "- Quantidade > 0\n" +
                    (NovoMovimento.IsTransferencia ? "- Armazém destino (diferente do origem)" : ""),
                    "Erro");
                return;
            }

            // Outbound and transfer movements are checked against the origin warehouse's balance
            // for the same product and lot, before anything is written.
            if (NovoMovimento.Tipo == "S" || NovoMovimento.Tipo == "T")
            {
                var saldoAtual = await _estoqueRepo.ObterSaldo(
                    NovoMovimento.ProdutoId,
                    NovoMovimento.ArmazemId,
                    NovoMovimento.Lote);

                // A missing balance row counts as zero available. Example: with 10 available and
                // 12 requested, the error shows 10.0000 and 12.0000, since N4 prints four
                // decimals.
                var disponivel = saldoAtual?.Disponivel ?? 0;
                if (NovoMovimento.Quantidade > disponivel)
                {
                    MessageService.ShowError(
                        $"Saldo insuficiente!\n\nDisponível: {disponivel:N4}\nSolicitado: {NovoMovimento.Quantidade:N4}",
                        "Erro");
                    return;
                }
            }

            await ExecuteAsync(async () =>
            {
                // The success message reads TipoDescricao and Numero from the same object after
                // processing.
                await _estoqueRepo.ProcessarMovimento(NovoMovimento, null, null);

                MessageService.ShowSuccess(
                    $"Movimentação {NovoMovimento.TipoDescricao} registrada com sucesso!\nNúmero: {NovoMovimento.Numero}",
                    "Sucesso");

                // The dialog is closed and the movement cleared only after the repository call
                // succeeds, then both affected lists are reloaded; costs are not reloaded.
                IsDialogMovOpen = false;
                NovoMovimento = null;
                MovProdutoDisplay = string.Empty;

                await CarregarSaldosAsync();
                await CarregarMovimentosAsync();
            }, "Processando movimentação...");
        }

        // ==================== INNER CLASSES ====================
        public class TipoMovimentoItem
        {
            public string Codigo { get; set; } = string.Empty;
            public string Descricao { get; set; } = string.Empty;
        }

        public class DocTipoItem
        {
            public string Codigo { get; set; } = string.Empty;
            public string Descricao { get; set; } = string.Empty;
        }
    }
}
