/*
 * Backs the product registration screen. It loads every product from the repository into Produtos
 * and derives ProdutosFiltrados from the search text and the type, status and below-minimum
 * filters. One dialog serves including, editing and viewing. Editing and viewing work on a
 * field-by-field copy made by ClonarProduto, so the listed instance stays untouched until a save
 * reloads the whole list through CarregarTudoAsync. Opening an existing product starts three
 * unawaited loads (stock and cost, barcodes, supplier links), each catching and reporting its own
 * errors. FecharDialog resets the dialog state so the next opening starts clean.
 */
using ERP.Virtual.Helpers;
using ERP.Virtual.Models.Cadastros;
using ERP.Virtual.Models.Estoque;
using ERP.Virtual.Repositories.Cadastros;
using ERP.Virtual.Repositories.Estoque;
using ERP.Virtual.Services;
using ERP.Virtual.Views.Cadastros;
using ERP.Virtual.Views.Comercial;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;

namespace ERP.Virtual.ViewModels.Cadastros
{
    /// <summary>
    /// Commands are wired to private methods in the constructor. The CanExecute predicates only
    /// look at selection, so several methods check their own preconditions again before acting: an
    /// open product, view mode, or inclusion mode.
    /// </summary>
    public class ProdutoViewModel : BaseViewModel
    {
        /// <summary>
        /// All five are resolved through App.GetService in the parameterless constructor, and every
        /// repository access in this class goes through them.
        /// </summary>
        private readonly IProdutoRepository  _produtoRepo;
        private readonly IGrupoProdutoRepository _grupoRepo;
        private readonly IEstoqueRepository      _estoqueRepo;
        private readonly IProdutoCustoRepository _custoRepo;
        private readonly IFornecedorRepository   _fornecedorRepo;

        /// <summary>
        /// Lookup caches for the group and subgroup windows. CarregarCacheGruposAsync replaces both
        /// together and resets both to empty lists when loading fails. An empty cache therefore
        /// means "not loaded or nothing found", and the Buscar methods retry the load once in that
        /// case.
        /// </summary>
        private List<GrupoProduto>      _gruposCache    = new();
        private List<SubgrupoProduto>   _subgruposCache = new();
        /// <summary>
        /// Holds only suppliers whose Status is exactly "ativo". It is filled by the first supplier
        /// lookup or link that finds it empty and is not reloaded while it has entries.
        /// PreencherFornecedorInfo reads it without ever filling it.
        /// </summary>
        private List<Fornecedor>        _fornecedoresCache = new();

        /// <summary>
        /// Master list from the repository. The setter rebuilds ProdutosFiltrados only when a
        /// different collection is assigned; adding, removing or editing items inside the same
        /// collection does not refresh the filtered view.
        /// </summary>
        private ObservableCollection<Produto> _produtos = new ObservableCollection<Produto>();
        public ObservableCollection<Produto> Produtos
        {
            get => _produtos;
            set { if (SetProperty(ref _produtos, value)) AtualizarListaFiltrada(); }
        }

        /// <summary>
        /// Collection the grid shows. In this class it is only ever replaced as a whole by
        /// AtualizarListaFiltrada, never edited item by item.
        /// </summary>
        private ObservableCollection<Produto> _produtosFiltrados = new ObservableCollection<Produto>();
        public ObservableCollection<Produto> ProdutosFiltrados
        {
            get => _produtosFiltrados;
            set => SetProperty(ref _produtosFiltrados, value);
        }

        /// <summary>
        /// Row chosen in the grid. Alterar, Visualizar and Duplicar read it, and Excluir falls back
        /// to it. The CanExecute predicates of Alterar, Visualizar and Duplicar require it to be
        /// non-null.
        /// </summary>
        private Produto _produtoSelecionado;
        public Produto ProdutoSelecionado
        {
            get => _produtoSelecionado;
            set => SetProperty(ref _produtoSelecionado, value);
        }

        /// <summary>
        /// Working copy bound to the dialog. It is a fresh Produto while including, a clone of
        /// ProdutoSelecionado while editing or viewing, and null after FecharDialog. Most dialog
        /// actions return early when it is null.
        /// </summary>
        private Produto _produtoAtual;
        public Produto ProdutoAtual
        {
            get => _produtoAtual;
            set => SetProperty(ref _produtoAtual, value);
        }

        /// <summary>
        /// Free-text search. Each change of value rebuilds the filtered list at once, so the grid
        /// narrows as the user types.
        /// </summary>
        private string _searchText = string.Empty;
        public string SearchText
        {
            get => _searchText;
            set { if (SetProperty(ref _searchText, value)) AtualizarListaFiltrada(); }
        }

        /// <summary>
        /// Holds a key from TiposFiltro. A null or blank value means no type filter is applied.
        /// </summary>
        private string _filtroTipo;
        public string FiltroTipo
        {
            get => _filtroTipo;
            set { if (SetProperty(ref _filtroTipo, value)) AtualizarListaFiltrada(); }
        }

        /// <summary>
        /// Holds a key from StatusFiltro. A null or blank value means products of every status are
        /// shown.
        /// </summary>
        private string _filtroStatus;
        public string FiltroStatus
        {
            get => _filtroStatus;
            set { if (SetProperty(ref _filtroStatus, value)) AtualizarListaFiltrada(); }
        }

        /// <summary>
        /// When true, keeps only products that have a positive minimum stock and whose current
        /// stock is below that minimum.
        /// </summary>
        private bool _filtroAbaixoMinimo;
        public bool FiltroAbaixoMinimo
        {
            get => _filtroAbaixoMinimo;
            set { if (SetProperty(ref _filtroAbaixoMinimo, value)) AtualizarListaFiltrada(); }
        }

        /// <summary>
        /// Expression-bodied static property, so each read builds a new list. The first entry has a
        /// null key, which AtualizarListaFiltrada treats as no filter because it skips null or
        /// blank values.
        /// </summary>
        public static System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, string>> TiposFiltro =>
            new()
            {
                new(null, "Todos os tipos"),
                new("ME", "ME - Revenda"),
                new("PA", "PA - Produto Acabado"),
                new("MP", "MP - Matéria-Prima"),
                new("PI", "PI - Produto Intermediário"),
                new("MC", "MC - Material de Consumo"),
                new("SV", "SV - Serviço"),
                new("BN", "BN - Beneficiamento"),
                new("AI", "AI - Ativo Imobilizado"),
            };

        /// <summary>
        /// Keys match the lowercase Status values written by ExecutarSalvarAsync and
        /// ExecutarAlternarStatusAsync; the null key selects every status.
        /// </summary>
        public static System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, string>> StatusFiltro =>
            new()
            {
                new(null, "Todos os status"),
                new("ativo", "Ativos"),
                new("inativo", "Inativos"),
            };

        /// <summary>
        /// Set true by Incluir, Alterar and Visualizar, and set false only by FecharDialog.
        /// </summary>
        private bool _isDialogOpen;
        public bool IsDialogOpen
        {
            get => _isDialogOpen;
            set => SetProperty(ref _isDialogOpen, value);
        }

        /// <summary>
        /// True while the dialog is creating a new product. It chooses insert or update in
        /// ExecutarSalvarAsync, decides whether a new barcode is stored at once or left pending,
        /// and blocks supplier linking.
        /// </summary>
        private bool _isIncluindo;
        public bool IsIncluindo
        {
            get => _isIncluindo;
            set => SetProperty(ref _isIncluindo, value);
        }

        /// <summary>
        /// Read-only mode. Image selection and clearing are ignored, and Cancelar closes the dialog
        /// without asking.
        /// </summary>
        private bool _isVisualizando;
        public bool IsVisualizando
        {
            get => _isVisualizando;
            set => SetProperty(ref _isVisualizando, value);
        }

        /// <summary>
        /// Header title and icon name, set by each of the three methods that open the dialog.
        /// </summary>
        private string _dialogTitle = string.Empty;
        public string DialogTitle { get => _dialogTitle; set => SetProperty(ref _dialogTitle, value); }

        private string _dialogIcon = string.Empty;
        public string DialogIcon { get => _dialogIcon; set => SetProperty(ref _dialogIcon, value); }

        /// <summary>
        /// Per-warehouse balances of the open product. They are filled by
        /// CarregarSaldosECustosAsync and emptied when the dialog closes or a new product is
        /// started.
        /// </summary>
        private ObservableCollection<EstoqueSaldo> _saldosPorArmazem = new ObservableCollection<EstoqueSaldo>();
        public ObservableCollection<EstoqueSaldo> SaldosPorArmazem
        {
            get => _saldosPorArmazem;
            set => SetProperty(ref _saldosPorArmazem, value);
        }

        private ObservableCollection<EstoqueMovimento> _historicoMovimentos = new ObservableCollection<EstoqueMovimento>();
        public ObservableCollection<EstoqueMovimento> HistoricoMovimentos
        {
            get => _historicoMovimentos;
            set => SetProperty(ref _historicoMovimentos, value);
        }

        /// <summary>
        /// Sum of Disponivel over all loaded balances; for example, balances of 10 and 2.5 give
        /// 12.5. ExecutarIncluirAsync sets it back to 0.
        /// </summary>
        private decimal _saldoTotalDisponivel;
        public decimal SaldoTotalDisponivel
        {
            get => _saldoTotalDisponivel;
            set => SetProperty(ref _saldoTotalDisponivel, value);
        }

        /// <summary>
        /// Sum of CustoTotal over the same balances, computed from the same materialized list.
        /// </summary>
        private decimal _valorTotalEstoque;
        public decimal ValorTotalEstoque
        {
            get => _valorTotalEstoque;
            set => SetProperty(ref _valorTotalEstoque, value);
        }

        /// <summary>
        /// The three loading flags are raised together and lowered together by
        /// CarregarSaldosECustosAsync, even though costs and movements are fetched after the
        /// balances.
        /// </summary>
        private bool _isLoadingSaldos;
        public bool IsLoadingSaldos { get => _isLoadingSaldos; set => SetProperty(ref _isLoadingSaldos, value); }

        private bool _isLoadingMovimentos;
        public bool IsLoadingMovimentos { get => _isLoadingMovimentos; set => SetProperty(ref _isLoadingMovimentos, value); }

        /// <summary>
        /// Cost record returned by the cost repository for the current company and the open
        /// product. It is set to null while including, for a product with an empty Id, and after
        /// the dialog closes.
        /// </summary>
        private ProdutoCusto _custoAtual;
        public ProdutoCusto CustoAtual
        {
            get => _custoAtual;
            set => SetProperty(ref _custoAtual, value);
        }

        private bool _isLoadingCustos;
        public bool IsLoadingCustos { get => _isLoadingCustos; set => SetProperty(ref _isLoadingCustos, value); }

        /// <summary>
        /// Path used by the image preview. It is derived from ProdutoAtual.ImagemUrl by
        /// AtualizarImagemDisplay, and null means no image is shown.
        /// </summary>
        private string _imagemUrlDisplay;
        public string ImagemUrlDisplay
        {
            get => _imagemUrlDisplay;
            set => SetProperty(ref _imagemUrlDisplay, value);
        }

        /// <summary>
        /// Rebuilds the preview path from ImagemUrl through AppFolders.GetImagemProdutoPath.
        /// Nothing recomputes it automatically, so it must be called after ProdutoAtual or its
        /// ImagemUrl changes.
        /// </summary>
        private void AtualizarImagemDisplay()
            => ImagemUrlDisplay = ProdutoAtual?.ImagemUrl != null
                ? AppFolders.GetImagemProdutoPath(ProdutoAtual.ImagemUrl)
                : null;

        /// <summary>
        /// Display text beside the supplier field: a zero-padded code, a dash and the company name.
        /// It lives only in this view model and is not saved with the product.
        /// </summary>
        private string _fornecedorInfo = string.Empty;
        public string FornecedorInfo
        {
            get => _fornecedorInfo;
            set => SetProperty(ref _fornecedorInfo, value);
        }

        /// <summary>
        /// Barcodes of the open product. Entries whose ProdutoId is still Guid.Empty are pending;
        /// ExecutarSalvarAsync inserts them once the product row exists.
        /// </summary>
        private ObservableCollection<ProdutoCodigoBarras> _codigosBarras = new ObservableCollection<ProdutoCodigoBarras>();
        public ObservableCollection<ProdutoCodigoBarras> CodigosBarras
        {
            get => _codigosBarras;
            set => SetProperty(ref _codigosBarras, value);
        }

        /// <summary>
        /// Selected barcode. RemoverCodigoBarrasCommand uses it when invoked without a barcode
        /// parameter.
        /// </summary>
        private ProdutoCodigoBarras _codigoBarrasSelecionado;
        public ProdutoCodigoBarras CodigoBarrasSelecionado
        {
            get => _codigoBarrasSelecionado;
            set => SetProperty(ref _codigoBarrasSelecionado, value);
        }

        /// <summary>
        /// Input for the next barcode. AdicionarCodigoBarrasAsync upper-cases it before comparing
        /// and storing, and clears it after a successful add.
        /// </summary>
        private string _novoCodigoBarras = string.Empty;
        public string NovoCodigoBarras
        {
            get => _novoCodigoBarras;
            set => SetProperty(ref _novoCodigoBarras, value);
        }

        /// <summary>
        /// Type stored on each new barcode. It starts as EAN13 and keeps the last chosen value
        /// between adds and between products.
        /// </summary>
        private string _novoCodigoBarrasTipo = "EAN13";
        public string NovoCodigoBarrasTipo
        {
            get => _novoCodigoBarrasTipo;
            set => SetProperty(ref _novoCodigoBarrasTipo, value);
        }

        /// <summary>
        /// Supplier links of the open product, loaded when editing or viewing. Each add or remove
        /// is written to the repository immediately, not at save time.
        /// </summary>
        private ObservableCollection<ProdutoFornecedor> _fornecedoresProduto = new ObservableCollection<ProdutoFornecedor>();
        public ObservableCollection<ProdutoFornecedor> FornecedoresProduto
        {
            get => _fornecedoresProduto;
            set => SetProperty(ref _fornecedoresProduto, value);
        }

        /// <summary>
        /// Selected supplier link. The remove and set-as-main commands are enabled only while it is
        /// non-null.
        /// </summary>
        private ProdutoFornecedor _fornecedorProdutoSelecionado;
        public ProdutoFornecedor FornecedorProdutoSelecionado
        {
            get => _fornecedorProdutoSelecionado;
            set => SetProperty(ref _fornecedorProdutoSelecionado, value);
        }

        // ── Comandos ──────────────────────────────────────────────────────────
        public ICommand IncluirCommand                    { get; }
        public ICommand AlterarCommand                    { get; }
        public ICommand VisualizarCommand                 { get; }
        public ICommand SalvarCommand                     { get; }
        public ICommand CancelarCommand                   { get; }
        public ICommand FecharDialogCommand               { get; }
        public ICommand VoltarCommand                     { get; }
        /// <summary>
        /// Forces a rebuild on demand. The filter setters already rebuild when they change, so this
        /// matters mainly after items inside Produtos were edited in place.
        /// </summary>
        public ICommand SearchCommand                     { get; }
        public ICommand AlternarStatusCommand             { get; }
        public ICommand ExcluirCommand                    { get; }
        public ICommand DuplicarCommand                   { get; }
        public ICommand LimparFiltrosCommand              { get; }
        public ICommand BuscarGrupoCommand                { get; }
        public ICommand BuscarSubgrupoCommand             { get; }
        public ICommand BuscarFornecedorCommand           { get; }
        public ICommand LimparFornecedorCommand           { get; }
        public ICommand SelecionarImagemCommand           { get; }
        public ICommand LimparImagemCommand               { get; }
        public ICommand AbrirPastaImagensCommand          { get; }
        public ICommand AdicionarCodigoBarrasCommand      { get; }
        public ICommand RemoverCodigoBarrasCommand        { get; }
        public ICommand AdicionarFornecedorProdutoCommand { get; }
        public ICommand RemoverFornecedorProdutoCommand   { get; }
        public ICommand DefinirFornecedorPrincipalCommand { get; }

        // ── Construtor ────────────────────────────────────────────────────────
        public ProdutoViewModel()
        {
            // Resolved before the commands are built and before CarregarTudoAsync starts at the
            // end of the constructor, which uses _produtoRepo and _grupoRepo straight away.
            _produtoRepo    = App.GetService<IProdutoRepository>();
            _grupoRepo      = App.GetService<IGrupoProdutoRepository>();
            _estoqueRepo    = App.GetService<IEstoqueRepository>();
            _custoRepo      = App.GetService<IProdutoCustoRepository>();
            _fornecedorRepo = App.GetService<IFornecedorRepository>();

            // Built without a CanExecute predicate. ExecutarIncluirAsync fetches the next product
            // code before it opens the dialog.
            IncluirCommand                    = new RelayCommand(async _ => await ExecutarIncluirAsync());
            // Enabled only with a grid selection. The methods still check ProdutoSelecionado and
            // show a warning when it is null.
            AlterarCommand                    = new RelayCommand(_ => ExecutarAlterar(),   _ => ProdutoSelecionado != null);
            VisualizarCommand                 = new RelayCommand(_ => ExecutarVisualizar(), _ => ProdutoSelecionado != null);
            SalvarCommand                     = new RelayCommand(async _ => await ExecutarSalvarAsync());
            CancelarCommand                   = new RelayCommand(_ => ExecutarCancelar());
            FecharDialogCommand               = new RelayCommand(_ => FecharDialog());
            VoltarCommand                     = new RelayCommand(_ => ExecutarVoltar());
            SearchCommand                     = new RelayCommand(_ => AtualizarListaFiltrada());
            // The parameter is expected to be the row's Produto. Any other value becomes null
            // through the as cast, and ExecutarAlternarStatusAsync then returns without doing
            // anything.
            AlternarStatusCommand             = new RelayCommand(async p  => await ExecutarAlternarStatusAsync(p as Produto));
            // Enabled when the parameter is a Produto (a per-row button) or, without one, when the
            // grid has a selection. ExecutarExcluirAsync applies the same fallback.
            ExcluirCommand                    = new RelayCommand(async p => await ExecutarExcluirAsync(p as Produto), p => p is Produto || ProdutoSelecionado != null);
            DuplicarCommand                   = new RelayCommand(async _ => await ExecutarDuplicarAsync(), _ => ProdutoSelecionado != null);
            LimparFiltrosCommand              = new RelayCommand(_ => LimparFiltros());
            BuscarGrupoCommand                = new RelayCommand(async _ => await ExecutarBuscarGrupoAsync());
            BuscarSubgrupoCommand             = new RelayCommand(async _ => await ExecutarBuscarSubgrupoAsync());
            BuscarFornecedorCommand           = new RelayCommand(async _ => await ExecutarBuscarFornecedorAsync());
            LimparFornecedorCommand           = new RelayCommand(_ => LimparFornecedor());
            SelecionarImagemCommand           = new RelayCommand(_ => ExecutarSelecionarImagem());
            LimparImagemCommand               = new RelayCommand(_ => LimparImagem());
            // Opens the product image folder directly and does not depend on any dialog state.
            AbrirPastaImagensCommand          = new RelayCommand(_ => AppFolders.AbrirNoExplorer(AppFolders.ProdutosImagens));
            AdicionarCodigoBarrasCommand      = new RelayCommand(async _ => await AdicionarCodigoBarrasAsync());
            // Same pattern as Excluir: a ProdutoCodigoBarras parameter is used first, otherwise
            // the selected barcode is removed.
            RemoverCodigoBarrasCommand        = new RelayCommand(async p  => await RemoverCodigoBarrasAsync(p as ProdutoCodigoBarras), p => p is ProdutoCodigoBarras || CodigoBarrasSelecionado != null);
            AdicionarFornecedorProdutoCommand = new RelayCommand(async _ => await AdicionarFornecedorProdutoAsync());
            // Both supplier-link commands act only on FornecedorProdutoSelecionado and ignore the
            // command parameter.
            RemoverFornecedorProdutoCommand   = new RelayCommand(async _ => await RemoverFornecedorProdutoAsync(), _ => FornecedorProdutoSelecionado != null);
            DefinirFornecedorPrincipalCommand = new RelayCommand(async _ => await DefinirFornecedorPrincipalAsync(), _ => FornecedorProdutoSelecionado != null);

            // Started without awaiting because a constructor cannot be async. CarregarTudoAsync
            // catches exceptions from the load itself and reports them through MessageService.
            _ = CarregarTudoAsync();
        }

        // ── Carregamento ──────────────────────────────────────────────────────
        private async Task CarregarTudoAsync()
        {
            // IsLoading is cleared in finally, so a failed load still removes the busy indicator.
            // If ListarTodos throws, Produtos keeps its previous contents.
            try
            {
                IsLoading      = true;
                LoadingMessage = "Carregando produtos...";

                var produtos = await _produtoRepo.ListarTodos();
                // IsAtivo is derived from Status case-insensitively: "Ativo" or "ATIVO" count as
                // active, while null or any other text counts as inactive. Assigning Produtos also
                // rebuilds ProdutosFiltrados under the current filters.
                Produtos = new ObservableCollection<Produto>(
                    produtos.Select(p => { p.IsAtivo = p.Status?.ToLower() == "ativo"; return p; }));

                // Group caches are refreshed on every full reload, so groups created elsewhere
                // reach the lookups after the next CarregarTudoAsync.
                await CarregarCacheGruposAsync();
            }
            catch (Exception ex) { MessageService.ShowError($"Erro ao carregar produtos: {ex.Message}"); }
            finally              { IsLoading = false; }
        }

        /// <summary>
        /// Loads groups, then subgroups. On any failure both caches are reset to empty, never left
        /// half filled, and the error is swallowed. The Buscar methods then show their "nothing
        /// registered" warning instead of an error.
        /// </summary>
        private async Task CarregarCacheGruposAsync()
        {
            try
            {
                _gruposCache    = (await _grupoRepo.ListarGrupos()).ToList();
                _subgruposCache = (await _grupoRepo.ListarSubgrupos()).ToList();
            }
            catch { _gruposCache = new(); _subgruposCache = new(); }
        }

        /// <summary>
        /// Chains lazy Where clauses over Produtos and materializes them once into a new
        /// collection. The filters combine with AND, so a product must pass the text search, type,
        /// status and below-minimum tests together.
        /// </summary>
        private void AtualizarListaFiltrada()
        {
            if (Produtos == null) { ProdutosFiltrados = new ObservableCollection<Produto>(); return; }

            var r = Produtos.AsEnumerable();

            if (!string.IsNullOrWhiteSpace(SearchText))
            {
                // The term is trimmed and lower-cased, so " Caneta " matches a name containing
                // "caneta".
                var s = SearchText.ToLower().Trim();
                // When the term is a whole number, codNum enables an exact match on Codigo;
                // otherwise TryParse leaves it at 0 and that clause is skipped. For "12", Codigo
                // 12 matches exactly, and the last clause also matches codes such as 120 or 312.
                int.TryParse(s, out int codNum);
                // Text fields are lower-cased before comparing, and null fields never match.
                // CodigoBarras is compared with the lower-cased term without lower-casing the
                // barcode itself.
                r = r.Where(p =>
                    (p.Nome?.ToLower().Contains(s) ?? false) ||
                    (p.Referencia?.ToLower().Contains(s) ?? false) ||
                    (p.CodigoBarras?.Contains(s) ?? false) ||
                    (p.Grupo?.ToLower().Contains(s) ?? false) ||
                    (p.Marca?.ToLower().Contains(s) ?? false) ||
                    (p.Subgrupo?.ToLower().Contains(s) ?? false) ||
                    (p.CodigoProduto?.ToLower().Contains(s) ?? false) ||
                    (codNum > 0 && p.Codigo == codNum) ||
                    p.Codigo.ToString().Contains(s));
            }

            // Exact, case-sensitive match on the type code, such as "ME". The null "all types"
            // entry skips this step.
            if (!string.IsNullOrWhiteSpace(FiltroTipo))
                r = r.Where(p => p.TipoProduto == FiltroTipo);

            // A product with a null Status counts as "ativo" here, so it appears under Ativos and
            // not under Inativos. This comparison is case-sensitive, unlike the IsAtivo derivation
            // in CarregarTudoAsync.
            if (!string.IsNullOrWhiteSpace(FiltroStatus))
                r = r.Where(p => (p.Status ?? "ativo") == FiltroStatus);

            // Example: a minimum of 10 with current stock 4 is kept. A minimum of 0 or less drops
            // the product whatever its current stock.
            if (FiltroAbaixoMinimo)
                r = r.Where(p => p.EstoqueMinimo > 0 && p.EstoqueAtual < p.EstoqueMinimo);

            // Assigning a new collection gives the grid one property change per rebuild instead of
            // many collection events.
            ProdutosFiltrados = new ObservableCollection<Produto>(r);
        }

        /// <summary>
        /// Type and status are cleared through their backing fields with manual notifications,
        /// which avoids a rebuild per property. The two remaining setters still rebuild if their
        /// values change. The final explicit call guarantees one rebuild even when every filter was
        /// already clear.
        /// </summary>
        private void LimparFiltros()
        {
            _filtroTipo = null;
            OnPropertyChanged(nameof(FiltroTipo));
            _filtroStatus = null;
            OnPropertyChanged(nameof(FiltroStatus));
            FiltroAbaixoMinimo = false;
            SearchText        = string.Empty;
            AtualizarListaFiltrada();
        }

        // ── Carregar Saldos / Custos / Códigos de Barras ─────────────────────
        private async Task CarregarSaldosECustosAsync(Guid produtoId)
        {
            // Guid.Empty means there is no stored product to query, so the stock and cost views
            // are cleared and no repository is called.
            if (produtoId == Guid.Empty)
            {
                SaldosPorArmazem   = new ObservableCollection<EstoqueSaldo>();
                HistoricoMovimentos = new ObservableCollection<EstoqueMovimento>();
                CustoAtual         = null;
                return;
            }
            try
            {
                // All three flags go up together and come down together in finally, including when
                // a call throws.
                IsLoadingCustos = IsLoadingMovimentos = IsLoadingSaldos = true;
                // Without a logged-in user, the company Id falls back to Guid.Empty and every
                // query below runs with it.
                var empresaId = App.UsuarioLogado?.EmpresaId ?? Guid.Empty;

                // Materialized once with ToList, so the collection and both sums read the same
                // results without enumerating the repository result again.
                var saldos = (await _estoqueRepo.ListarSaldosPorProduto(empresaId, produtoId)).ToList();
                SaldosPorArmazem       = new ObservableCollection<EstoqueSaldo>(saldos);
                SaldoTotalDisponivel   = saldos.Sum(s => s.Disponivel);
                ValorTotalEstoque      = saldos.Sum(s => s.CustoTotal);

                // Fetched after the balances inside the same try. If this call fails, the balances
                // already shown stay and the movement query is skipped.
                CustoAtual = await _custoRepo.ObterPorProduto(empresaId, produtoId);

                // The four nulls and 500 are passed to ListarMovimentos as given, and the result
                // replaces HistoricoMovimentos in a single assignment.
                var movimentos = (await _estoqueRepo.ListarMovimentos(empresaId, produtoId, null, null, null, null, 500)).ToList();
                HistoricoMovimentos = new ObservableCollection<EstoqueMovimento>(movimentos);
            }
            catch (Exception ex) { MessageService.ShowError($"Erro ao carregar estoque: {ex.Message}"); }
            finally              { IsLoadingCustos = IsLoadingMovimentos = IsLoadingSaldos = false; }
        }


        /// <summary>
        /// Replaces the barcode list with the stored codes of the product; on failure the previous
        /// list stays and an error is shown. Alterar and Visualizar start it without awaiting, so
        /// it can finish after the dialog is already visible.
        /// </summary>
        private async Task CarregarCodigosBarrasAsync(Guid produtoId)
        {
            try
            {
                var codigos = await _produtoRepo.ListarCodigosBarras(produtoId);
                CodigosBarras = new ObservableCollection<ProdutoCodigoBarras>(codigos);
            }
            catch (Exception ex) { MessageService.ShowError($"Erro ao carregar códigos de barras: {ex.Message}"); }
        }

        /// <summary>
        /// Same pattern as CarregarCodigosBarrasAsync, applied to the product's supplier links.
        /// </summary>
        private async Task CarregarFornecedoresProdutoAsync(Guid produtoId)
        {
            try
            {
                var fornecedores = await _produtoRepo.ListarFornecedores(produtoId);
                FornecedoresProduto = new ObservableCollection<ProdutoFornecedor>(fornecedores);
            }
            catch (Exception ex) { MessageService.ShowError($"Erro ao carregar fornecedores: {ex.Message}"); }
        }

        // ── Busca Grupo/Subgrupo/Fornecedor ───────────────────────────────────
        private async Task ExecutarBuscarGrupoAsync()
        {
            // Requires an open product. The cache is loaded on first use, and if it is still empty
            // after that one retry the user gets a warning instead of an empty window.
            if (ProdutoAtual == null) return;
            if (_gruposCache.Count == 0) await CarregarCacheGruposAsync();
            if (_gruposCache.Count == 0) { MessageService.ShowWarning("Nenhum grupo cadastrado."); return; }

            // The lookup is owned by the active window, or by the main window when none is active,
            // so the modal window opens over the current screen.
            var owner = System.Windows.Application.Current.Windows
                .OfType<System.Windows.Window>().FirstOrDefault(w => w.IsActive)
                ?? System.Windows.Application.Current.MainWindow;

            var lookup = new LookupGrupoWindow(_gruposCache, ProdutoAtual.GrupoId) { Owner = owner };
            // Changes apply only when the window returns true with a group chosen. Closing or
            // cancelling leaves the product unchanged.
            if (lookup.ShowDialog() == true && lookup.GrupoSelecionado != null)
            {
                var grupo = lookup.GrupoSelecionado;
                // Grupo and GrupoDescricao both receive the description: Grupo feeds the text
                // search in AtualizarListaFiltrada, and GrupoDescricao is read first as the group
                // name for the subgroup lookup.
                ProdutoAtual.GrupoId          = grupo.Id;
                ProdutoAtual.Grupo            = grupo.Descricao;
                ProdutoAtual.GrupoCodigo      = grupo.Codigo;
                ProdutoAtual.GrupoDescricao   = grupo.Descricao;
                // Choosing a group clears all four subgroup fields, because the previous subgroup
                // was chosen under the old group; the user must pick a subgroup again.
                ProdutoAtual.SubgrupoId       = null;
                ProdutoAtual.Subgrupo         = null;
                ProdutoAtual.SubgrupoCodigo   = null;
                ProdutoAtual.SubgrupoDescricao = null;
            }
        }

        private async Task ExecutarBuscarSubgrupoAsync()
        {
            if (ProdutoAtual == null) return;
            if (_subgruposCache.Count == 0) await CarregarCacheGruposAsync();
            if (_subgruposCache.Count == 0) { MessageService.ShowWarning("Nenhum subgrupo cadastrado."); return; }

            var owner = System.Windows.Application.Current.Windows
                .OfType<System.Windows.Window>().FirstOrDefault(w => w.IsActive)
                ?? System.Windows.Application.Current.MainWindow;

            // Group name handed to the subgroup lookup; it prefers GrupoDescricao and falls back
            // to Grupo.
            var nomeGrupo = ProdutoAtual.GrupoDescricao ?? ProdutoAtual.Grupo;
            // Guid.Empty is passed when the product has no group yet.
            var lookup = new LookupSubgrupoWindow(
                _subgruposCache,
                ProdutoAtual.GrupoId ?? Guid.Empty,
                nomeGrupo,
                ProdutoAtual.SubgrupoId)
            { Owner = owner };

            if (lookup.ShowDialog() == true && lookup.SubgrupoSelecionado != null)
            {
                var sub = lookup.SubgrupoSelecionado;
                ProdutoAtual.SubgrupoId          = sub.Id;
                ProdutoAtual.Subgrupo            = sub.Descricao;
                ProdutoAtual.SubgrupoCodigo      = sub.Codigo;
                ProdutoAtual.SubgrupoDescricao   = sub.Descricao;
                // A product without a group adopts the subgroup's group, so picking a subgroup
                // first fills both levels. An existing group is left as it is.
                if (!ProdutoAtual.GrupoId.HasValue || ProdutoAtual.GrupoId == Guid.Empty)
                {
                    ProdutoAtual.GrupoId          = sub.GrupoId;
                    ProdutoAtual.GrupoCodigo      = sub.GrupoCodigo;
                    ProdutoAtual.GrupoDescricao   = sub.GrupoDescricao;
                    ProdutoAtual.Grupo            = sub.GrupoDescricao;
                }
            }
        }

        private async Task ExecutarBuscarFornecedorAsync()
        {
            if (ProdutoAtual == null) return;
            try
            {
                // Only suppliers with Status exactly "ativo" enter the cache. The first successful
                // load serves every later lookup and link in this view model.
                if (_fornecedoresCache.Count == 0)
                {
                    var lista = await _fornecedorRepo.ListarPorEmpresa(App.UsuarioLogado?.EmpresaId ?? Guid.Empty);
                    _fornecedoresCache = lista.Where(f => f.Status == "ativo").ToList();
                }

                var owner = System.Windows.Application.Current.Windows
                    .OfType<System.Windows.Window>().FirstOrDefault(w => w.IsActive)
                    ?? System.Windows.Application.Current.MainWindow;

                var lookup = new LookupFornecedorWindow(_fornecedoresCache) { Owner = owner };
                // Only the product's FornecedorId and the display text change here.
                // FornecedoresProduto is not touched and nothing is saved until the product is
                // saved.
                if (lookup.ShowDialog() == true && lookup.FornecedorSelecionado != null)
                {
                    var f = lookup.FornecedorSelecionado;
                    ProdutoAtual.FornecedorId = f.Id;
                    // D6 pads the code with zeros to six digits; code 42 becomes "000042 — "
                    // followed by the company name.
                    FornecedorInfo = $"{f.Codigo:D6} — {f.RazaoSocial}";
                }
            }
            catch (Exception ex) { MessageService.ShowError($"Erro ao buscar fornecedor: {ex.Message}"); }
        }

        /// <summary>
        /// Unlinks the main supplier on the working copy only. The change reaches the repository
        /// when the product is saved.
        /// </summary>
        private void LimparFornecedor()
        {
            if (ProdutoAtual == null) return;
            ProdutoAtual.FornecedorId = null;
            FornecedorInfo = string.Empty;
        }

        /// <summary>
        /// Called when an existing product is opened. A supplier found in the cache shows its code
        /// and name. One not in the cache, which includes every supplier before the first lookup
        /// has filled it, shows a generic placeholder and no query is made.
        /// </summary>
        private void PreencherFornecedorInfo()
        {
            if (ProdutoAtual?.FornecedorId == null || ProdutoAtual.FornecedorId == Guid.Empty)
            { FornecedorInfo = string.Empty; return; }
            var f = _fornecedoresCache.FirstOrDefault(x => x.Id == ProdutoAtual.FornecedorId);
            FornecedorInfo = f != null ? $"{f.Codigo:D6} — {f.RazaoSocial}" : "(Fornecedor vinculado)";
        }

        // ── Selecionar/Limpar Imagem ──────────────────────────────────────────
        private void ExecutarSelecionarImagem()
        {
            // Ignored in view mode and when no product is open.
            if (ProdutoAtual == null || IsVisualizando) return;

            var dlg = new Microsoft.Win32.OpenFileDialog
            {
                Title  = "Selecionar imagem do produto",
                Filter = "Imagens|*.jpg;*.jpeg;*.png;*.bmp;*.gif;*.webp"
            };

            // Cancelling the file dialog returns with nothing changed.
            if (dlg.ShowDialog() != true) return;

            try
            {
                // Garantir que temos um Id antes de copiar (produto novo pode ainda não ter Id)
                var produtoIdTemp = ProdutoAtual.Id == Guid.Empty ? Guid.NewGuid() : ProdutoAtual.Id;
                // A product with an empty Id receives the new Guid here, so the copied image and
                // the record saved later share the same Id.
                if (ProdutoAtual.Id == Guid.Empty) ProdutoAtual.Id = produtoIdTemp;

                // ImagemUrl stores the value returned by CopiarImagemProduto, not the chosen file
                // path, and the preview is rebuilt from it. The copy happens at once, before the
                // product is saved.
                var caminhoRelativo = AppFolders.CopiarImagemProduto(dlg.FileName, produtoIdTemp);
                ProdutoAtual.ImagemUrl = caminhoRelativo;
                AtualizarImagemDisplay();
            }
            catch (Exception ex)
            {
                MessageService.ShowError($"Erro ao copiar imagem: {ex.Message}");
            }
        }

        /// <summary>
        /// Clears the image reference on the working copy and the preview. No file is removed here.
        /// </summary>
        private void LimparImagem()
        {
            if (ProdutoAtual == null || IsVisualizando) return;
            ProdutoAtual.ImagemUrl = null;
            ImagemUrlDisplay = null;
        }

        // ── Código de Barras ─────────────────────────────────────────────────
        private async Task AdicionarCodigoBarrasAsync()
        {
            // Blank input or a closed dialog is ignored without any message.
            if (ProdutoAtual == null || string.IsNullOrWhiteSpace(NovoCodigoBarras)) return;
            var empresaId = App.UsuarioLogado?.EmpresaId ?? Guid.Empty;

            // The local check compares against the upper-cased input, matching how codes are
            // stored below, so "abc" and "ABC" count as the same code.
            if (CodigosBarras.Any(c => c.Codigo == NovoCodigoBarras.ToUpperInvariant()))
            { MessageService.ShowWarning("Este código já foi adicionado."); return; }

            // The repository check looks for the code among other products of the current company,
            // using the input as typed.
            if (await _produtoRepo.CodigoBarrasAdicionalExiste(NovoCodigoBarras, empresaId))
            { MessageService.ShowWarning("Este código já pertence a outro produto."); return; }

            // While including, ProdutoId stays Guid.Empty, and that empty value is what marks the
            // code as pending for ExecutarSalvarAsync. The first code added to an empty list
            // becomes the main one.
            var item = new ProdutoCodigoBarras
            {
                Id        = Guid.NewGuid(),
                ProdutoId = IsIncluindo ? Guid.Empty : ProdutoAtual.Id,
                EmpresaId = empresaId,
                Codigo    = NovoCodigoBarras.ToUpperInvariant(),
                Tipo      = NovoCodigoBarrasTipo,
                Principal = !CodigosBarras.Any()
            };

            // Codes are saved at once only when the product is already stored; ExecutarSalvarAsync inserts
            // later the ones whose ProdutoId is still empty.
            if (!IsIncluindo && ProdutoAtual.Id != Guid.Empty)
                await _produtoRepo.InserirCodigoBarras(item);

            // The code joins the list whether it was stored now or left pending, and the input is
            // cleared for the next entry.
            CodigosBarras.Add(item);
            NovoCodigoBarras = string.Empty;
        }

        /// <summary>
        /// Uses the parameter or else the selected barcode, and asks for confirmation before
        /// anything changes.
        /// </summary>
        private async Task RemoverCodigoBarrasAsync(ProdutoCodigoBarras item)
        {
            if (item == null) item = CodigoBarrasSelecionado;
            if (item == null) return;
            if (!MessageService.Confirm($"Remover código '{item.Codigo}'?")) return;

            // The repository delete runs before the list removal. If it throws, the exception
            // leaves the method and the item stays in the list.
            if (item.Id != Guid.Empty && ProdutoAtual?.Id != Guid.Empty)
                await _produtoRepo.ExcluirCodigoBarras(item.Id);

            CodigosBarras.Remove(item);
        }

        // ── Fornecedores do Produto ───────────────────────────────────────────
        private async Task AdicionarFornecedorProdutoAsync()
        {
            // Supplier links are written to the repository at once, so the product must be
            // stored first.
            if (ProdutoAtual == null || IsIncluindo || ProdutoAtual.Id == Guid.Empty)
            { MessageService.ShowWarning("Salve o produto antes de vincular fornecedores."); return; }

            try
            {
                // Same lazy fill as the supplier lookup, sharing _fornecedoresCache with it.
                if (_fornecedoresCache.Count == 0)
                {
                    var lista = await _fornecedorRepo.ListarPorEmpresa(App.UsuarioLogado?.EmpresaId ?? Guid.Empty);
                    _fornecedoresCache = lista.Where(f => f.Status == "ativo").ToList();
                }

                var owner = System.Windows.Application.Current.Windows
                    .OfType<System.Windows.Window>().FirstOrDefault(w => w.IsActive)
                    ?? System.Windows.Application.Current.MainWindow;

                var lookup = new LookupFornecedorWindow(_fornecedoresCache) { Owner = owner };
                // Closing the lookup without a choice ends the method without a message.
                if (lookup.ShowDialog() != true || lookup.FornecedorSelecionado == null) return;

                var f = lookup.FornecedorSelecionado;

                // A supplier already linked to this product is refused by FornecedorId before
                // anything is saved.
                if (FornecedoresProduto.Any(x => x.FornecedorId == f.Id))
                { MessageService.ShowWarning("Este fornecedor já está vinculado."); return; }

                // The first link of a product becomes its main supplier. The code is stored as six
                // zero-padded digits, so 7 becomes "000007".
                var pf = new ProdutoFornecedor
                {
                    Id             = Guid.NewGuid(),
                    ProdutoId      = ProdutoAtual.Id,
                    FornecedorId   = f.Id,
                    EmpresaId      = App.UsuarioLogado?.EmpresaId ?? Guid.Empty,
                    FornecedorCodigo = f.Codigo.ToString("D6"),
                    FornecedorNome   = f.RazaoSocial,
                    Principal      = !FornecedoresProduto.Any()
                };

                // The link is saved first and added to the list only after the save succeeds, so a
                // failed save leaves the list unchanged.
                await _produtoRepo.SalvarFornecedor(pf);
                FornecedoresProduto.Add(pf);
            }
            catch (Exception ex) { MessageService.ShowError($"Erro ao vincular fornecedor: {ex.Message}"); }
        }

        private async Task RemoverFornecedorProdutoAsync()
        {
            // Acts only on the selected link and asks first. The entry leaves the list only after
            // the repository delete succeeds.
            if (FornecedorProdutoSelecionado == null) return;
            if (!MessageService.Confirm($"Remover fornecedor '{FornecedorProdutoSelecionado.FornecedorNome}'?")) return;
            try
            {
                await _produtoRepo.ExcluirFornecedor(FornecedorProdutoSelecionado.Id);
                FornecedoresProduto.Remove(FornecedorProdutoSelecionado);
            }
            catch (Exception ex) { MessageService.ShowError($"Erro ao remover fornecedor: {ex.Message}"); }
        }

        private async Task DefinirFornecedorPrincipalAsync()
        {
            if (FornecedorProdutoSelecionado == null || ProdutoAtual == null) return;
            try
            {
                // The repository call runs first. Only when it succeeds are the local Principal
                // flags updated, leaving exactly one link marked as main in the list.
                await _produtoRepo.DefinirFornecedorPrincipal(ProdutoAtual.Id, FornecedorProdutoSelecionado.FornecedorId);
                foreach (var f in FornecedoresProduto) f.Principal = false;
                FornecedorProdutoSelecionado.Principal = true;
                // The working copy also takes this supplier as FornecedorId and shows it in
                // FornecedorInfo with its stored zero-padded code. The main supplier field and the
                // link list then agree, and a later save writes that FornecedorId.
                ProdutoAtual.FornecedorId = FornecedorProdutoSelecionado.FornecedorId;
                FornecedorInfo = $"{FornecedorProdutoSelecionado.FornecedorCodigo} — {FornecedorProdutoSelecionado.FornecedorNome}";
                MessageService.ShowSuccess("Fornecedor principal definido.");
            }
            catch (Exception ex) { MessageService.ShowError($"Erro: {ex.Message}"); }
        }

        // ── Incluir ───────────────────────────────────────────────────────────
        private async Task ExecutarIncluirAsync()
        {
            // The next code comes from the repository before anything else. If that call fails,
            // the dialog does not open and an error is shown.
            try
            {
                var proximoCodigo = await _produtoRepo.ObterProximoCodigo();
                // Defaults for a new product: unit UN, origin "0", type ME, branch and warehouse
                // "01", active, stock-controlled, sellable, and one unit per package. The Id is
                // assigned here, before saving, so images and barcodes added during inclusion can
                // refer to it.
                ProdutoAtual = new Produto
                {
                    Id              = Guid.NewGuid(),
                    Codigo          = proximoCodigo,
                    EmpresaId       = App.UsuarioLogado?.EmpresaId ?? Guid.Empty,
                    UnidadeMedida   = "UN",
                    OrigemMercadoria = "0",   // Nacional — padrão
                    TipoProduto     = "ME",   // Mercadoria para Revenda — padrão
                    Filial          = "01",
                    ArmazemPadrao   = "01",
                    Status          = "ativo",
                    IsAtivo         = true,
                    ControlaEstoque = true,
                    ProdutoAtivoVenda = true,
                    QtdPorEmbalagem = 1m
                };

                // Clears whatever the previous product left in the dialog, since a new product has
                // no stock, cost, barcodes or supplier links yet.
                SaldosPorArmazem   = new ObservableCollection<EstoqueSaldo>();
                HistoricoMovimentos = new ObservableCollection<EstoqueMovimento>();
                CustoAtual         = null;
                CodigosBarras      = new ObservableCollection<ProdutoCodigoBarras>();
                FornecedoresProduto = new ObservableCollection<ProdutoFornecedor>();
                SaldoTotalDisponivel = 0;
                ValorTotalEstoque    = 0;
                FornecedorInfo     = string.Empty;
                ImagemUrlDisplay   = null;

                DialogTitle  = "Incluir Produto";
                DialogIcon   = "PackagePlus";
                // The mode flags are set before IsDialogOpen, so bindings read inclusion mode when
                // the dialog appears.
                IsIncluindo  = true;
                IsVisualizando = false;
                IsDialogOpen = true;
            }
            catch (Exception ex) { MessageService.ShowError($"Erro ao preparar inclusão: {ex.Message}"); }
        }

        private void ExecutarAlterar()
        {
            if (ProdutoSelecionado == null) { MessageService.ShowWarning("Selecione um produto."); return; }
            // Edits a field-by-field clone carrying the same Id, Status and ImagemUrl, so saving
            // updates the same record. Cancelling just drops the clone and the grid row stays as
            // it was.
            ProdutoAtual   = ClonarProduto(ProdutoSelecionado);
            DialogTitle    = "Alterar Produto";
            DialogIcon     = "PackageEdit";
            IsIncluindo    = false;
            IsVisualizando = false;
            IsDialogOpen   = true;

            // Display helpers run on the clone before the three loads start. The loads are not
            // awaited, so the dialog opens first and each list fills when its query returns.
            PreencherFornecedorInfo();
            AtualizarImagemDisplay();
            _ = CarregarSaldosECustosAsync(ProdutoAtual.Id);
            _ = CarregarCodigosBarrasAsync(ProdutoAtual.Id);
            _ = CarregarFornecedoresProdutoAsync(ProdutoAtual.Id);
        }

        private void ExecutarVisualizar()
        {
            if (ProdutoSelecionado == null) { MessageService.ShowWarning("Selecione um produto."); return; }
            // Same sequence as ExecutarAlterar except for the title, icon and IsVisualizando. That
            // flag blocks image changes and lets Cancelar close without asking.
            ProdutoAtual   = ClonarProduto(ProdutoSelecionado);
            DialogTitle    = "Visualizar Produto";
            DialogIcon     = "PackageVariantClosed";
            IsIncluindo    = false;
            IsVisualizando = true;
            IsDialogOpen   = true;

            PreencherFornecedorInfo();
            AtualizarImagemDisplay();
            _ = CarregarSaldosECustosAsync(ProdutoAtual.Id);
            _ = CarregarCodigosBarrasAsync(ProdutoAtual.Id);
            _ = CarregarFornecedoresProdutoAsync(ProdutoAtual.Id);
        }

        // ── Salvar ────────────────────────────────────────────────────────────
        private async Task ExecutarSalvarAsync()
        {
            // Validation runs before IsLoading is raised, so a rejected product only produces the
            // warning.
            if (!ValidarProduto()) return;

            try
            {
                IsLoading      = true;
                LoadingMessage = "Salvando produto...";

                // Status is written from the IsAtivo checkbox, so the saved Status always follows
                // IsAtivo.
                ProdutoAtual.Status = ProdutoAtual.IsAtivo ? "ativo" : "inativo";

                if (IsIncluindo)
                {
                    // While including, a main barcode already used by any product blocks the save.
                    // The return inside try still runs finally, which clears IsLoading, and the
                    // dialog stays open.
                    if (!string.IsNullOrWhiteSpace(ProdutoAtual.CodigoBarras) &&
                        await _produtoRepo.CodigoBarrasExiste(ProdutoAtual.CodigoBarras))
                    { MessageService.ShowWarning("Já existe um produto com este Código de Barras."); return; }

                    ProdutoAtual.CreatedAt = DateTime.Now;
                    ProdutoAtual.CriadoPor = App.UsuarioLogado?.Nome ?? "Sistema";
                    await _produtoRepo.Inserir(ProdutoAtual);

                    // Pending barcodes, those still with an empty ProdutoId, are inserted only
                    // after the product row exists, each stamped with the product's Id and
                    // company.
                    foreach (var c in CodigosBarras.Where(c => c.ProdutoId == Guid.Empty))
                    {
                        c.ProdutoId = ProdutoAtual.Id;
                        c.EmpresaId = ProdutoAtual.EmpresaId;
                        await _produtoRepo.InserirCodigoBarras(c);
                    }
                    MessageService.ShowSuccess("Produto incluído com sucesso!");
                }
                else
                {
                    // While editing, the overload taking the product Id leaves the product itself
                    // out of the check, so keeping its own barcode is allowed.
                    if (!string.IsNullOrWhiteSpace(ProdutoAtual.CodigoBarras) &&
                        await _produtoRepo.CodigoBarrasExiste(ProdutoAtual.CodigoBarras, ProdutoAtual.Id))
                    { MessageService.ShowWarning("Já existe outro produto com este Código de Barras."); return; }

                    ProdutoAtual.UpdatedAt  = DateTime.Now;
                    ProdutoAtual.AlteradoPor = App.UsuarioLogado?.Nome ?? "Sistema";
                    await _produtoRepo.Atualizar(ProdutoAtual);
                    MessageService.ShowSuccess("Produto alterado com sucesso!");
                }

                // The reload replaces Produtos with fresh data, which also rebuilds the filtered
                // list. The dialog closes after the reload, and only when nothing threw.
                await CarregarTudoAsync();
                FecharDialog();
            }
            catch (Exception ex) { MessageService.ShowError($"Erro ao salvar produto: {ex.Message}"); }
            finally              { IsLoading = false; }
        }

        // ── Duplicar ──────────────────────────────────────────────────────────
        private async Task ExecutarDuplicarAsync()
        {
            // Works on the grid selection. The repository makes the copy from the stored product,
            // not from the in-memory instance.
            var produto = ProdutoSelecionado;
            if (produto == null) return;

            if (!MessageService.Confirm(
                $"Duplicar produto '{produto.Nome}'?\n\nUm novo produto será criado com [CÓPIA] no nome e estoque zerado."))
                return;

            try
            {
                IsLoading      = true;
                LoadingMessage = "Duplicando produto...";
                var usuario    = App.UsuarioLogado?.Nome ?? "Sistema";
                // As elsewhere in this class, the company Id falls back to Guid.Empty and the user
                // name to "Sistema" when nobody is logged in.
                await _produtoRepo.Duplicar(produto.Id, App.UsuarioLogado?.EmpresaId ?? Guid.Empty, usuario);
                await CarregarTudoAsync();
                MessageService.ShowSuccess($"Produto duplicado com sucesso! Procure '[CÓPIA] {produto.Nome}' na lista.");
            }
            catch (Exception ex) { MessageService.ShowError($"Erro ao duplicar: {ex.Message}"); }
            finally              { IsLoading = false; }
        }

        // ── Validação ─────────────────────────────────────────────────────────
        private bool ValidarProduto()
        {
            // Checks run in a fixed order and stop at the first failure, so the user sees one
            // warning at a time.
            if (ProdutoAtual == null) return false;

            if (string.IsNullOrWhiteSpace(ProdutoAtual.Nome))
            { MessageService.ShowWarning("O campo Nome é obrigatório."); return false; }
            // Length counts the raw Nome, so " a" passes with two characters once the blank check
            // has passed.
            if (ProdutoAtual.Nome.Length < 2)
            { MessageService.ShowWarning("O Nome deve ter pelo menos 2 caracteres."); return false; }
            if (string.IsNullOrWhiteSpace(ProdutoAtual.TipoProduto))
            { MessageService.ShowWarning("Tipo de Produto obrigatório. Ex: ME, PA, MP, SV."); return false; }
            if (string.IsNullOrWhiteSpace(ProdutoAtual.UnidadeMedida))
            { MessageService.ShowWarning("Unidade de Medida obrigatória. Ex: UN, PC, CX, KG."); return false; }
            // Zero is accepted; only a negative sale price is refused.
            if (ProdutoAtual.PrecoVenda < 0)
            { MessageService.ShowWarning("Preço de Venda não pode ser negativo."); return false; }

            // ── NCM: obrigatório — 8 dígitos ──────────────────────────────
            if (string.IsNullOrWhiteSpace(ProdutoAtual.Ncm))
            {
                MessageService.ShowWarning("NCM obrigatório para NF-e. Use o botão 🔍 na aba Fiscal.");
                return false;
            }
            // Only digits are counted, so punctuation is allowed: "1234.56.78" passes with 8
            // digits and "1234.56" fails with 6. Ncm is saved as typed, not reduced to its digits.
            var ncmSoNumeros = new string(ProdutoAtual.Ncm.Where(char.IsDigit).ToArray());
            if (ncmSoNumeros.Length != 8)
            {
                MessageService.ShowWarning(
                    $"NCM deve ter exatamente 8 dígitos. Informado: '{ProdutoAtual.Ncm}' ({ncmSoNumeros.Length} dígito(s)).");
                return false;
            }

            // ── Origem: obrigatória — código 0-8 ───────────────────────────
            if (string.IsNullOrWhiteSpace(ProdutoAtual.OrigemMercadoria))
            { MessageService.ShowWarning("Origem da Mercadoria obrigatória."); return false; }
            // The origin is trimmed and must parse to an integer from 0 to 8 inclusive: " 3 "
            // passes, while "9" and "A" fail.
            if (!int.TryParse(ProdutoAtual.OrigemMercadoria.Trim(), out int origemVal) || origemVal < 0 || origemVal > 8)
            {
                MessageService.ShowWarning($"Origem inválida: '{ProdutoAtual.OrigemMercadoria}'. Use 0–8.");
                return false;
            }

            return true;
        }

        // ── Cancelar ──────────────────────────────────────────────────────────
        private void ExecutarCancelar()
        {
            // View mode has nothing to lose, so it closes without asking. In the other modes the
            // user must confirm before the working copy is dropped.
            if (IsVisualizando) { FecharDialog(); return; }
            if (MessageService.Confirm("Cancelar? As alterações não salvas serão perdidas."))
                FecharDialog();
        }

        /// <summary>
        /// Returns the dialog state to its initial values, so the next Incluir, Alterar or
        /// Visualizar starts with empty collections and cleared flags. The product list and the
        /// search filters are not touched.
        /// </summary>
        private void FecharDialog()
        {
            IsDialogOpen       = false;
            ProdutoAtual       = null;
            IsIncluindo        = false;
            IsVisualizando     = false;
            SaldosPorArmazem   = new ObservableCollection<EstoqueSaldo>();
            HistoricoMovimentos = new ObservableCollection<EstoqueMovimento>();
            CustoAtual         = null;
            CodigosBarras      = new ObservableCollection<ProdutoCodigoBarras>();
            FornecedoresProduto = new ObservableCollection<ProdutoFornecedor>();
            FornecedorInfo     = string.Empty;
            ImagemUrlDisplay   = null;
        }

        // ── Voltar ────────────────────────────────────────────────────────────
        private void ExecutarVoltar()
        {
            // Goes back in navigation history when possible, otherwise navigates to the dashboard.
            if (NavigationService.CanGoBack) NavigationService.GoBack();
            else NavigationService.NavigateTo<DashboardViewModel>();
        }

        // ── Excluir (com proteção de vínculos) ────────────────────────────────
        private async Task ExecutarExcluirAsync(Produto produto)
        {
            // Uses the row passed by the command and falls back to the grid selection.
            produto ??= ProdutoSelecionado;
            if (produto == null) { MessageService.ShowWarning("Selecione um produto."); return; }

            try
            {
                IsLoading      = true;
                LoadingMessage = "Verificando vínculos...";

                // Products with links are never deleted here. The user may only set them to
                // "inativo", after which the list is reloaded.
                if (await _produtoRepo.PossuiVinculos(produto.Id))
                {
                    if (!MessageService.Confirm(
                        $"'{produto.Nome}' possui vínculos e não pode ser excluído.\nDeseja inutilizá-lo?"))
                        return;
                    await _produtoRepo.AlterarStatus(produto.Id, "inativo");
                    await CarregarTudoAsync();
                    MessageService.ShowSuccess($"Produto '{produto.Nome}' inutilizado.");
                    return;
                }

                // Both branches ask for confirmation, and declining returns inside try, which
                // still clears IsLoading in finally.
                if (!MessageService.Confirm($"Excluir permanentemente '{produto.Nome}'?\n\n⚠ Irreversível."))
                    return;

                // Remove imagem do disco antes de deletar o registro
                AppFolders.RemoverImagemProduto(produto.ImagemUrl);

                // After the delete the list is reloaded from the repository instead of removing
                // the row locally.
                await _produtoRepo.ExcluirFisico(produto.Id);
                await CarregarTudoAsync();
                MessageService.ShowSuccess($"Produto '{produto.Nome}' excluído.");
            }
            catch (Exception ex) { MessageService.ShowError($"Erro ao excluir: {ex.Message}"); }
            finally              { IsLoading = false; }
        }

        // ── Alternar Status ───────────────────────────────────────────────────
        private async Task ExecutarAlternarStatusAsync(Produto produto)
        {
            // Acts on the row's own instance, not a copy, so the grid shows the new status without
            // a reload.
            if (produto == null) return;
            if (!MessageService.Confirm($"Deseja {(produto.IsAtivo ? "inativar" : "ativar")} '{produto.Nome}'?")) return;

            try
            {
                IsLoading      = true;
                // The state is flipped before the repository call and flipped back in catch, so a
                // failed update restores IsAtivo and Status to their previous values.
                produto.IsAtivo = !produto.IsAtivo;
                produto.Status  = produto.IsAtivo ? "ativo" : "inativo";
                await _produtoRepo.AlterarStatus(produto.Id, produto.Status);
                // Raises a change for ProdutosFiltrados without rebuilding it, so an active status
                // filter is not reapplied until the next rebuild.
                OnPropertyChanged(nameof(ProdutosFiltrados));
                MessageService.ShowSuccess($"Produto {(produto.IsAtivo ? "ativado" : "inativado")}.");
            }
            catch (Exception ex)
            {
                // Undoes the optimistic flip from the try block, deriving Status again from the
                // restored IsAtivo.
                produto.IsAtivo = !produto.IsAtivo;
                produto.Status  = produto.IsAtivo ? "ativo" : "inativo";
                MessageService.ShowError($"Erro: {ex.Message}");
            }
            finally { IsLoading = false; }
        }

        // ── Clonar ────────────────────────────────────────────────────────────
        private static Produto ClonarProduto(Produto o) => new()
        {
            Id                      = o.Id,
            Codigo                  = o.Codigo,
            EmpresaId               = o.EmpresaId,
            CategoriaId             = o.CategoriaId,
            FornecedorId            = o.FornecedorId,
            GrupoId                 = o.GrupoId,
            SubgrupoId              = o.SubgrupoId,
            Nome                    = o.Nome,
            Descricao               = o.Descricao,
            DescricaoReduzida       = o.DescricaoReduzida,
            DescricaoDetalhada      = o.DescricaoDetalhada,
            TipoProduto             = o.TipoProduto,
            UnidadeMedida           = o.UnidadeMedida,
            Grupo                   = o.Grupo,
            Subgrupo                = o.Subgrupo,
            Marca                   = o.Marca,
            Modelo                  = o.Modelo,
            Referencia              = o.Referencia,
            CodigoBarras            = o.CodigoBarras,
            CodigoProduto           = o.CodigoProduto,
            Filial                  = o.Filial,
            Familia                 = o.Familia,
            Fabricante              = o.Fabricante,
            Localizacao             = o.Localizacao,
            ArmazemPadrao           = o.ArmazemPadrao,
            GrupoCodigo             = o.GrupoCodigo,
            GrupoDescricao          = o.GrupoDescricao,
            SubgrupoCodigo          = o.SubgrupoCodigo,
            SubgrupoDescricao       = o.SubgrupoDescricao,
            Ncm                     = o.Ncm,
            Cest                    = o.Cest,
            OrigemMercadoria        = o.OrigemMercadoria,
            GeneroNcm               = o.GeneroNcm,
            ClassificacaoFiscal     = o.ClassificacaoFiscal,
            CodigoServico           = o.CodigoServico,
            CodigoAnp               = o.CodigoAnp,
            DescricaoAnp            = o.DescricaoAnp,
            PercentualGlp           = o.PercentualGlp,
            PercentualGasNacional   = o.PercentualGasNacional,
            PercentualGasImportado  = o.PercentualGasImportado,
            ValorPartida            = o.ValorPartida,
            BasePisSt               = o.BasePisSt,
            AliquotaPisSt           = o.AliquotaPisSt,
            BaseCofinsSt            = o.BaseCofinsSt,
            AliquotaCofinsSt        = o.AliquotaCofinsSt,
            IpiValorFixo            = o.IpiValorFixo,
            CstIpiEntrada           = o.CstIpiEntrada,
            CstIpiSaida             = o.CstIpiSaida,
            BeneficioFiscalRedBc    = o.BeneficioFiscalRedBc,
            CreditoPresumido        = o.CreditoPresumido,
            IndEscala               = o.IndEscala,
            CnpjFabricante          = o.CnpjFabricante,
            PrecoMaximoConsumidor   = o.PrecoMaximoConsumidor,
            MotivoIsencao           = o.MotivoIsencao,
            NumeroFci               = o.NumeroFci,
            UnidadeMedidaEntrada    = o.UnidadeMedidaEntrada,
            UnidadeMedidaTributavel = o.UnidadeMedidaTributavel,
            QtdTributavel           = o.QtdTributavel,
            FatorConversao          = o.FatorConversao,
            PrecoVenda              = o.PrecoVenda,
            PrecoCusto              = o.PrecoCusto,
            MargemLucro             = o.MargemLucro,
            UltimoCusto             = o.UltimoCusto,
            CustoPadrao             = o.CustoPadrao,
            PrecoVenda2             = o.PrecoVenda2,
            PrecoVenda3             = o.PrecoVenda3,
            PrecoMaximo             = o.PrecoMaximo,
            Markup                  = o.Markup,
            PercentualComissao      = o.PercentualComissao,
            DescontoMaximo          = o.DescontoMaximo,
            TabelaPreco             = o.TabelaPreco,
            EstoqueAtual            = o.EstoqueAtual,
            EstoqueMinimo           = o.EstoqueMinimo,
            EstoqueMaximo           = o.EstoqueMaximo,
            EstoqueSeguranca        = o.EstoqueSeguranca,
            EstoqueReservado        = o.EstoqueReservado,
            EstoqueTransito         = o.EstoqueTransito,
            EstoqueTerceiros        = o.EstoqueTerceiros,
            EstoqueEmPoder          = o.EstoqueEmPoder,
            PontoPedido             = o.PontoPedido,
            LoteEconomico           = o.LoteEconomico,
            LeadTime                = o.LeadTime,
            ControlaEstoque         = o.ControlaEstoque,
            PermiteVendaSemEstoque  = o.PermiteVendaSemEstoque,
            ProdutoAtivoVenda       = o.ProdutoAtivoVenda,
            ControlaLote            = o.ControlaLote,
            ControlaSerie           = o.ControlaSerie,
            ControlaValidade        = o.ControlaValidade,
            DiasValidade            = o.DiasValidade,
            DiasAlertaValidade      = o.DiasAlertaValidade,
            Peso                    = o.Peso,
            Largura                 = o.Largura,
            Altura                  = o.Altura,
            Profundidade            = o.Profundidade,
            PesoLiquido             = o.PesoLiquido,
            PesoBruto               = o.PesoBruto,
            Comprimento             = o.Comprimento,
            Volume                  = o.Volume,
            QtdPorEmbalagem         = o.QtdPorEmbalagem,
            TipoEmbalagem           = o.TipoEmbalagem,
            TipoItemMrp             = o.TipoItemMrp,
            ItemFantasma            = o.ItemFantasma,
            TempoPadraoProducao     = o.TempoPadraoProducao,
            LoteMinimoProducao      = o.LoteMinimoProducao,
            LoteMultiploProducao    = o.LoteMultiploProducao,
            CentroCustoProducao     = o.CentroCustoProducao,
            RecursoPadrao           = o.RecursoPadrao,
            RoteiroPadrao           = o.RoteiroPadrao,
            DisponivelEcommerce     = o.DisponivelEcommerce,
            SkuEcommerce            = o.SkuEcommerce,
            PalavrasChave           = o.PalavrasChave,
            CodigoIntegracao        = o.CodigoIntegracao,
            ProdutoControlado       = o.ProdutoControlado,
            RegistroAnvisa          = o.RegistroAnvisa,
            ValidadeRegistroAnvisa  = o.ValidadeRegistroAnvisa,
            MotivoIsencaoAnvisa     = o.MotivoIsencaoAnvisa,
            CodigoSngpc             = o.CodigoSngpc,
            ListaControlado         = o.ListaControlado,
            Bloqueado               = o.Bloqueado,
            MotivoBloqueio          = o.MotivoBloqueio,
            DataUltimoInventario    = o.DataUltimoInventario,
            DataUltimaCompra        = o.DataUltimaCompra,
            DataUltimaVenda         = o.DataUltimaVenda,
            DataUltimaEntrada       = o.DataUltimaEntrada,
            DataUltimaSaida         = o.DataUltimaSaida,
            Status                  = o.Status,
            IsAtivo                 = o.IsAtivo,
            Observacoes             = o.Observacoes,
            ImagemUrl               = o.ImagemUrl,
            CreatedAt               = o.CreatedAt,
            UpdatedAt               = o.UpdatedAt,
            CriadoPor               = o.CriadoPor,
            AlteradoPor             = o.AlteradoPor
        };
    }
}
