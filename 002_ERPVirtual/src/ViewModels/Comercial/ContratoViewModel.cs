/*
 * Drives the screen for partnership contracts. It loads the company's clients, products, sellers,
 * current price tables, active payment terms and contracts into in-memory caches, and exposes a
 * filtered list plus a form bound to ContratoAtual. Commands open the form in new, edit or
 * read-only mode, fill header fields and items through modal lookup windows fed from the caches,
 * and save through the contract repository. Deletes work on the list selection, while status
 * changes (activate, suspend, close) work on the form's contract when one is open and otherwise on
 * the list selection. Every successful write reloads all data through CarregarDados, and the
 * status strings decide which actions are allowed.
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
using ERP.Virtual.Views.Comercial;

namespace ERP.Virtual.ViewModels.Comercial
{
    public class ContratoViewModel : BaseViewModel
    {
        private readonly IContratoRepository _contratoRepo;
        private readonly IClienteRepository _clienteRepo;
        private readonly IProdutoRepository _produtoRepo;
        private readonly IVendedorRepository _vendedorRepo;
        private readonly ITabelaPrecoRepository _tabelaPrecoRepo;
        private readonly ICondicaoPagamentoRepository _condPagRepo;

        /// <summary>
        /// Snapshots filled by CarregarDados. The lookup dialogs read from these lists rather than
        /// from the repositories, so they show data as of the last reload. Only the client and
        /// seller caches are refetched on demand, and only when they are empty.
        /// </summary>
        private List<Cliente> _clientesCache = new();
        private List<Produto> _produtosCache = new();
        private List<Vendedor> _vendedoresCache = new();
        private List<TabelaPreco> _tabelasPrecoCache = new();
        private List<CondicaoPagamento> _condicoesPagCache = new();

        /// <summary>
        /// Company scope for every repository call: the logged user's company when a user is set,
        /// otherwise the base class's EmpresaAtualId.
        /// </summary>
        private Guid EmpresaId => App.UsuarioLogado?.EmpresaId ?? EmpresaAtualId;

        #region Listagem
        /// <summary>
        /// Replacing the whole collection, as CarregarDados does, rebuilds ContratosFiltrados
        /// through the setter. Adding to or removing from the existing collection does not re-run
        /// the filter.
        /// </summary>
        private ObservableCollection<ContratoParceria> _contratos = new();
        public ObservableCollection<ContratoParceria> Contratos
        {
            get => _contratos;
            set { if (SetProperty(ref _contratos, value)) AtualizarListaFiltrada(); }
        }

        /// <summary>
        /// Bound view of the list. In this class it is only replaced with a new collection by
        /// AtualizarListaFiltrada and is never edited in place.
        /// </summary>
        private ObservableCollection<ContratoParceria> _contratosFiltrados = new();
        public ObservableCollection<ContratoParceria> ContratosFiltrados
        {
            get => _contratosFiltrados;
            set => SetProperty(ref _contratosFiltrados, value);
        }

        private ContratoParceria? _contratoSelecionado;
        public ContratoParceria? ContratoSelecionado
        {
            get => _contratoSelecionado;
            set => SetProperty(ref _contratoSelecionado, value);
        }

        private string _searchText = string.Empty;
        public string SearchText
        {
            get => _searchText;
            // Each change to the search text re-runs the filter immediately.
            set { if (SetProperty(ref _searchText, value)) AtualizarListaFiltrada(); }
        }

        private string _filtroStatus = "todos";
        public string FiltroStatus
        {
            get => _filtroStatus;
            set { if (SetProperty(ref _filtroStatus, value)) AtualizarListaFiltrada(); }
        }

        private int _contratosVencendoBreve;
        public int ContratosVencendoBreve
        {
            get => _contratosVencendoBreve;
            // TemAlertaVencimento is computed from this count, so its change is raised here as
            // well.
            set { if (SetProperty(ref _contratosVencendoBreve, value)) OnPropertyChanged(nameof(TemAlertaVencimento)); }
        }

        public bool TemAlertaVencimento => ContratosVencendoBreve > 0;
        #endregion

        #region Formulário
        /// <summary>
        /// Contract loaded in the form. Null means the form is closed, and most form commands
        /// return early in that case.
        /// </summary>
        private ContratoParceria? _contratoAtual;
        public ContratoParceria? ContratoAtual
        {
            get => _contratoAtual;
            set => SetProperty(ref _contratoAtual, value);
        }

        private ContratoItem? _itemSelecionado;
        public ContratoItem? ItemSelecionado
        {
            get => _itemSelecionado;
            set => SetProperty(ref _itemSelecionado, value);
        }

        private bool _isFormularioVisivel;
        public bool IsFormularioVisivel
        {
            get => _isFormularioVisivel;
            set => SetProperty(ref _isFormularioVisivel, value);
        }

        private bool _isVisualizando;
        public bool IsVisualizando
        {
            get => _isVisualizando;
            // IsEditavel is the negation of this flag, so bindings on it are notified whenever it
            // changes.
            set { if (SetProperty(ref _isVisualizando, value)) OnPropertyChanged(nameof(IsEditavel)); }
        }

        public bool IsEditavel => !_isVisualizando;

        /// <summary>
        /// Chooses between Atualizar and Inserir when saving, and also when a contract is saved as
        /// part of activation.
        /// </summary>
        private bool _isEdicao;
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
        /// Reset to the first tab each time the form is opened.
        /// </summary>
        private int _abaAtiva;
        public int AbaAtiva
        {
            get => _abaAtiva;
            set => SetProperty(ref _abaAtiva, value);
        }
        #endregion

        #region Commands
        public ICommand NovoCommand { get; }
        public ICommand EditarCommand { get; }
        public ICommand VisualizarCommand { get; }
        public ICommand ExcluirCommand { get; }
        public ICommand SalvarCommand { get; }
        public ICommand CancelarEdicaoCommand { get; }
        public ICommand SelecionarClienteCommand { get; }
        public ICommand SelecionarVendedorCommand { get; }
        public ICommand SelecionarTabelaPrecoCommand { get; }
        public ICommand SelecionarCondicaoPagCommand { get; }
        public ICommand AdicionarItemCommand { get; }
        public ICommand RemoverItemCommand { get; }
        public ICommand AtivarContratoCommand { get; }
        public ICommand SuspenderContratoCommand { get; }
        public ICommand EncerrarContratoCommand { get; }
        public ICommand AdicionarAditivoCommand { get; }
        public ICommand AtualizarListaCommand { get; }
        public ICommand VoltarMenuCommand { get; }
        #endregion

        public ContratoViewModel(
            IContratoRepository contratoRepo,
            IClienteRepository clienteRepo,
            IProdutoRepository produtoRepo,
            IVendedorRepository vendedorRepo,
            ITabelaPrecoRepository tabelaPrecoRepo,
            ICondicaoPagamentoRepository condPagRepo)
        {
            _contratoRepo = contratoRepo;
            _clienteRepo = clienteRepo;
            _produtoRepo = produtoRepo;
            _vendedorRepo = vendedorRepo;
            _tabelaPrecoRepo = tabelaPrecoRepo;
            _condPagRepo = condPagRepo;

            // Each command only forwards to a private method. The async ones await it so that the
            // method's own guards and messages run in order.
            NovoCommand = new AsyncRelayCommand(async _ => await ExecutarNovo());
            EditarCommand = new AsyncRelayCommand(async _ => await ExecutarEditar());
            VisualizarCommand = new AsyncRelayCommand(async _ => await ExecutarVisualizar());
            ExcluirCommand = new AsyncRelayCommand(async _ => await ExecutarExcluir());
            SalvarCommand = new AsyncRelayCommand(async _ => await ExecutarSalvar());
            CancelarEdicaoCommand = new RelayCommand(_ => ExecutarCancelarEdicao());
            SelecionarClienteCommand = new AsyncRelayCommand(async _ => await ExecutarSelecionarCliente());
            SelecionarVendedorCommand = new AsyncRelayCommand(async _ => await ExecutarSelecionarVendedor());
            SelecionarTabelaPrecoCommand = new AsyncRelayCommand(async _ => await ExecutarSelecionarTabelaPreco());
            SelecionarCondicaoPagCommand = new AsyncRelayCommand(async _ => await ExecutarSelecionarCondicaoPag());
            AdicionarItemCommand = new AsyncRelayCommand(async _ => await ExecutarAdicionarItem());
            RemoverItemCommand = new RelayCommand(_ => ExecutarRemoverItem());
            AtivarContratoCommand = new AsyncRelayCommand(async _ => await ExecutarAtivarContrato());
            SuspenderContratoCommand = new AsyncRelayCommand(async _ => await ExecutarSuspenderContrato());
            EncerrarContratoCommand = new AsyncRelayCommand(async _ => await ExecutarEncerrarContrato());
            AdicionarAditivoCommand = new AsyncRelayCommand(async _ => await ExecutarAdicionarAditivo());
            AtualizarListaCommand = new AsyncRelayCommand(async _ => await CarregarDados());
            // Goes back when there is navigation history, otherwise falls back to the dashboard.
            VoltarMenuCommand = new RelayCommand(_ =>
            {
                if (NavigationService.CanGoBack) NavigationService.GoBack();
                else NavigationService.NavigateTo<DashboardViewModel>();
            });

            // Started without awaiting because a constructor cannot await. The lists and caches
            // fill in once the task completes.
            _ = CarregarDados();
        }

        /// <summary>
        /// Reloads every cache and the contract list, one repository call after another, all scoped
        /// to EmpresaId. It also runs after every successful save, delete or status change, so the
        /// grid and the expiry alert always reflect the repository afterwards.
        /// </summary>
        public async Task CarregarDados()
        {
            await ExecuteAsync(async () =>
            {
                var clientes = await _clienteRepo.ListarPorEmpresa(EmpresaId);
                _clientesCache = clientes.ToList();

                var produtos = await _produtoRepo.ListarPorEmpresa(EmpresaId);
                _produtosCache = produtos.ToList();

                var vendedores = await _vendedorRepo.ListarPorEmpresa(EmpresaId);
                _vendedoresCache = vendedores.ToList();

                var tabelasPreco = await _tabelaPrecoRepo.ListarVigentes(EmpresaId);
                _tabelasPrecoCache = tabelasPreco.ToList();
                // The form's combo lists are rebuilt from the fresh caches, so they match what the
                // lookups will offer.
                TabelasPrecoLista = new ObservableCollection<TabelaPreco>(_tabelasPrecoCache);

                var condicoesPag = await _condPagRepo.ListarPorEmpresa(EmpresaId);
                // Only payment terms with status "ativo" are kept. The lookup dialog and the
                // client-based mapping therefore never offer inactive terms.
                _condicoesPagCache = condicoesPag.Where(c => c.Status == "ativo").ToList();
                CondicoesPagLista = new ObservableCollection<CondicaoPagamento>(_condicoesPagCache);

                var contratos = await _contratoRepo.ListarPorEmpresa(EmpresaId);
                // Assigning through the property setter triggers AtualizarListaFiltrada, so the
                // current filter is re-applied to the new data.
                Contratos = new ObservableCollection<ContratoParceria>(contratos);

                // Looks ahead 30 days. Only the count is kept, and it drives the alert banner.
                var proximosVencer = await _contratoRepo.ListarVigentesComVencimentoProximo(EmpresaId, 30);
                ContratosVencendoBreve = proximosVencer.Count();
            }, "Carregando contratos...");
        }

        /// <summary>
        /// Applies the status filter first, then a case-insensitive text match on the formatted
        /// number, client name or seller name. A null seller name counts as no match. For example,
        /// the term "ana" keeps a contract whose client is "Mariana".
        /// </summary>
        private void AtualizarListaFiltrada()
        {
            var query = Contratos.AsEnumerable();

            if (FiltroStatus != "todos")
                query = query.Where(c => c.Status == FiltroStatus);

            if (!string.IsNullOrWhiteSpace(SearchText))
            {
                var termo = SearchText.ToLower();
                query = query.Where(c =>
                    c.NumeroFormatado.ToLower().Contains(termo) ||
                    c.ClienteNome.ToLower().Contains(termo) ||
                    (c.VendedorNome?.ToLower().Contains(termo) ?? false));
            }

            ContratosFiltrados = new ObservableCollection<ContratoParceria>(query);
        }

        private async Task ExecutarNovo()
        {
            await ExecuteAsync(async () =>
            {
                // The next sequential number comes from the repository before the object is built,
                // so the new contract carries it from the start.
                var proximoNumero = await _contratoRepo.ObterProximoNumero(EmpresaId);

                // Defaults: a term of one year from today, a 30-day renewal notice, and the draft
                // status "rascunho". Draft is the only status that can be deleted and one of two
                // that can be activated.
                ContratoAtual = new ContratoParceria
                {
                    Id = Guid.NewGuid(),
                    EmpresaId = EmpresaId,
                    Numero = proximoNumero,
                    DataInicio = DateTime.Today,
                    DataFim = DateTime.Today.AddYears(1),
                    DiasAvisoRenovacao = 30,
                    Status = "rascunho"
                };

                TabelasPrecoLista = new ObservableCollection<TabelaPreco>(_tabelasPrecoCache);
                CondicoesPagLista = new ObservableCollection<CondicaoPagamento>(_condicoesPagCache);
                // IsEdicao false makes a later save call Inserir instead of Atualizar.
                IsEdicao = false;
                IsVisualizando = false;
                AbaAtiva = 0;
                DialogTitulo = "Novo Contrato de Parceria";
                IsFormularioVisivel = true;
            }, "Preparando novo contrato...");
        }

        private async Task ExecutarEditar()
        {
            if (ContratoSelecionado == null) return;

            // Closed or cancelled contracts are rejected before anything is loaded.
            if (ContratoSelecionado.Status is "encerrado" or "cancelado")
            {
                MessageService.ShowWarning("Contratos encerrados ou cancelados não podem ser editados.", "Aviso");
                return;
            }

            await ExecuteAsync(async () =>
            {
                // Loads the record from the repository by the selected Id instead of using the
                // grid row, so the form works on the stored items and amendments.
                ContratoAtual = await _contratoRepo.BuscarPorId(ContratoSelecionado.Id);
                // When the record is missing, an error is shown and the form stays closed.
                if (ContratoAtual == null)
                {
                    MessageService.ShowError("Contrato não encontrado.", "Erro");
                    return;
                }

                TabelasPrecoLista = new ObservableCollection<TabelaPreco>(_tabelasPrecoCache);
                CondicoesPagLista = new ObservableCollection<CondicaoPagamento>(_condicoesPagCache);
                IsEdicao = true;
                IsVisualizando = false;
                AbaAtiva = 0;
                DialogTitulo = "Alterando Contrato " + ContratoAtual.NumeroFormatado;
                IsFormularioVisivel = true;
            }, "Carregando contrato...");
        }

        private async Task ExecutarVisualizar()
        {
            if (ContratoSelecionado == null) return;

            await ExecuteAsync(async () =>
            {
                // Unlike editing, a missing record here just returns without a message.
                ContratoAtual = await _contratoRepo.BuscarPorId(ContratoSelecionado.Id);
                if (ContratoAtual == null) return;

                TabelasPrecoLista = new ObservableCollection<TabelaPreco>(_tabelasPrecoCache);
                CondicoesPagLista = new ObservableCollection<CondicaoPagamento>(_condicoesPagCache);
                // IsEdicao is true because the record exists. IsVisualizando makes IsEditavel
                // false and makes the lookup and item commands return early.
                IsEdicao = true;
                IsVisualizando = true;
                AbaAtiva = 0;
                DialogTitulo = "Visualizando Contrato " + ContratoAtual.NumeroFormatado;
                IsFormularioVisivel = true;
            }, "Carregando contrato...");
        }

        private async Task ExecutarExcluir()
        {
            if (ContratoSelecionado == null) return;

            // Only drafts can be deleted; every other status gets a warning.
            if (ContratoSelecionado.Status != "rascunho")
            {
                MessageService.ShowWarning("Apenas contratos em Rascunho podem ser excluídos.", "Aviso");
                return;
            }

            // Nothing is deleted unless the user confirms.
            var confirm = MessageService.ShowQuestion(
                $"Excluir o contrato {ContratoSelecionado.NumeroFormatado}?\n\nEsta ação não pode ser desfeita.",
                "Confirmar");
            if (!confirm) return;

            await ExecuteAsync(async () =>
            {
                // The repository reports success as a bool. The list is reloaded only on success;
                // on failure the current list stays as it is.
                var ok = await _contratoRepo.Excluir(ContratoSelecionado.Id);
                if (ok)
                {
                    MessageService.ShowSuccess("Contrato excluído.", "Sucesso");
                    await CarregarDados();
                }
                else
                {
                    MessageService.ShowError("Erro ao excluir.", "Erro");
                }
            }, "Excluindo...");
        }

        private async Task ExecutarSalvar()
        {
            if (ContratoAtual == null) return;

            // Validation runs before any write. When it fails, its message is shown and the form
            // stays open with the user's data.
            var (valido, erro) = ContratoAtual.Validar();
            if (!valido)
            {
                MessageService.ShowWarning(erro, "Aviso");
                return;
            }

            await ExecuteAsync(async () =>
            {
                bool ok;
                // Audit fields depend on the mode: updates stamp UpdatedAt and AlteradoPor,
                // inserts stamp CreatedAt and CriadoPor. "Sistema" is used when no user is logged
                // in.
                if (IsEdicao)
                {
                    ContratoAtual.UpdatedAt = DateTime.Now;
                    ContratoAtual.AlteradoPor = App.UsuarioLogado?.Nome ?? "Sistema";
                    ok = await _contratoRepo.Atualizar(ContratoAtual);
                }
                else
                {
                    ContratoAtual.CriadoPor = App.UsuarioLogado?.Nome ?? "Sistema";
                    ContratoAtual.CreatedAt = DateTime.Now;
                    ok = await _contratoRepo.Inserir(ContratoAtual);
                }

                if (ok)
                {
                    MessageService.ShowSuccess(
                        IsEdicao ? "Contrato " + ContratoAtual.NumeroFormatado + " alterado com sucesso."
                                 : "Contrato " + ContratoAtual.NumeroFormatado + " incluído com sucesso.",
                        "Sucesso");
                    // The form is closed and ContratoAtual cleared before the reload, so status
                    // commands fall back to the list selection afterwards.
                    IsFormularioVisivel = false;
                    ContratoAtual = null;
                    await CarregarDados();
                }
                else
                {
                    MessageService.ShowError("Erro ao salvar o contrato.", "Erro");
                }
            }, "Salvando contrato...");
        }

        /// <summary>
        /// Closes the form and drops the form contract without any repository call.
        /// </summary>
        private void ExecutarCancelarEdicao()
        {
            IsFormularioVisivel = false;
            ContratoAtual = null;
        }

        private async Task ExecutarSelecionarCliente()
        {
            // Does nothing when no form is open or the form is read-only.
            if (ContratoAtual == null || IsVisualizando) return;

            // Refetches clients if the cache is still empty, for example when the initial load has
            // not finished yet.
            if (_clientesCache.Count == 0)
                _clientesCache = (await _clienteRepo.ListarPorEmpresa(EmpresaId)).ToList();

            // The dialog's owner is the active window, or the main window when no window is
            // active.
            var owner = Application.Current.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive)
                        ?? Application.Current.MainWindow;

            var dlg = new LookupClienteWindow(_clientesCache, ContratoAtual.ClienteId) { Owner = owner };
            // Changes are applied only when the dialog is confirmed and a client was actually
            // picked.
            if (dlg.ShowDialog() == true && dlg.ClienteSelecionado != null)
            {
                var cli = dlg.ClienteSelecionado;
                ContratoAtual.ClienteId = cli.Id;
                ContratoAtual.ClienteCodigo = cli.Codigo;
                // The name falls back from RazaoSocial to NomeFantasia, then to the literal
                // "Cliente".
                ContratoAtual.ClienteNome = cli.RazaoSocial ?? cli.NomeFantasia ?? "Cliente";

                // Condição de pagamento do cliente (mapeia pelo código legado gravado no cadastro)
                if (!string.IsNullOrWhiteSpace(cli.NomeCondicaoPagamento))
                {
                    // A payment-term name stored on the client takes precedence over looking up
                    // its code.
                    ContratoAtual.CondicaoPagamento = cli.NomeCondicaoPagamento;
                }
                else if (!string.IsNullOrWhiteSpace(cli.CondicaoPagamento))
                {
                    // Matches the client's code against the cached active terms, ignoring case.
                    // The result is stored as "Codigo - Descricao", the same format the
                    // payment-term lookup writes. With no match, the contract keeps its current
                    // value.
                    var condPag = _condicoesPagCache.FirstOrDefault(c =>
                        string.Equals(c.Codigo, cli.CondicaoPagamento, StringComparison.OrdinalIgnoreCase));
                    if (condPag != null)
                        ContratoAtual.CondicaoPagamento = condPag.Codigo + " - " + condPag.Descricao;
                }

                // Tabela de preço do cliente (mapeia pelo código legado gravado no cadastro)
                if (!string.IsNullOrWhiteSpace(cli.NomeTabelaPreco))
                {
                    ContratoAtual.TabelaPreco = cli.NomeTabelaPreco;
                }
                else if (!string.IsNullOrWhiteSpace(cli.TabelaPreco))
                {
                    // Same mapping for price tables, but the cache holds only the tables returned
                    // by ListarVigentes. A client code pointing to a table outside that list
                    // changes nothing.
                    var tabela = _tabelasPrecoCache.FirstOrDefault(t =>
                        string.Equals(t.Codigo, cli.TabelaPreco, StringComparison.OrdinalIgnoreCase));
                    if (tabela != null)
                        ContratoAtual.TabelaPreco = tabela.Codigo + " - " + tabela.Descricao;
                }

                // Vendedor do cliente (associa e puxa para o contrato quando o vendedor estiver cadastrado)
                if (!string.IsNullOrWhiteSpace(cli.CodigoVendedor))
                {
                    Vendedor? vend = null;
                    // The client keeps the seller code as text, while Vendedor.Codigo is an int.
                    // The text is trimmed and parsed, so " 12" becomes 12. A non-numeric or
                    // unknown code leaves the contract's seller unchanged.
                    if (int.TryParse(cli.CodigoVendedor.Trim(), out var codVend))
                        vend = _vendedoresCache.FirstOrDefault(v => v.Codigo == codVend);
                    if (vend != null)
                    {
                        ContratoAtual.VendedorId = vend.Id;
                        ContratoAtual.VendedorNome = vend.Nome;
                    }
                }
            }
        }

        private async Task ExecutarSelecionarVendedor()
        {
            if (ContratoAtual == null || IsVisualizando) return;

            // Refetches sellers if the cache is empty, the same way clients are refetched.
            if (_vendedoresCache.Count == 0)
                _vendedoresCache = (await _vendedorRepo.ListarPorEmpresa(EmpresaId)).ToList();

            var owner = Application.Current.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive)
                        ?? Application.Current.MainWindow;

            // Passes the contract's current VendedorId along with the seller list.
            var dlg = new LookupVendedorWindow(_vendedoresCache, ContratoAtual.VendedorId) { Owner = owner };
            if (dlg.ShowDialog() == true && dlg.VendedorSelecionado != null)
            {
                ContratoAtual.VendedorId = dlg.VendedorSelecionado.Id;
                ContratoAtual.VendedorNome = dlg.VendedorSelecionado.Nome;
            }
        }

        private async Task ExecutarSelecionarTabelaPreco()
        {
            if (ContratoAtual == null || IsVisualizando) return;

            var owner = Application.Current.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive)
                        ?? Application.Current.MainWindow;

            // Uses the price-table cache as loaded, with no refetch, so the list is empty until
            // CarregarDados has run. The contract's current text value is passed to the dialog.
            var dlg = new LookupTabelaPrecoWindow(_tabelasPrecoCache, ContratoAtual.TabelaPreco) { Owner = owner };
            if (dlg.ShowDialog() == true && dlg.TabelaSelecionada != null)
                ContratoAtual.TabelaPreco = dlg.TabelaSelecionada.Codigo + " - " + dlg.TabelaSelecionada.Descricao;
        }

        private async Task ExecutarSelecionarCondicaoPag()
        {
            if (ContratoAtual == null || IsVisualizando) return;

            var owner = Application.Current.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive)
                        ?? Application.Current.MainWindow;

            // Same pattern for payment terms, also limited to the active terms in the cache.
            var dlg = new LookupCondicaoPagWindow(_condicoesPagCache, ContratoAtual.CondicaoPagamento) { Owner = owner };
            if (dlg.ShowDialog() == true && dlg.CondicaoSelecionada != null)
                ContratoAtual.CondicaoPagamento = dlg.CondicaoSelecionada.Codigo + " - " + dlg.CondicaoSelecionada.Descricao;
        }

        private async Task ExecutarAdicionarItem()
        {
            if (ContratoAtual == null || IsVisualizando) return;

            var owner = Application.Current.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive)
                        ?? Application.Current.MainWindow;

            // Products come from the cache, and the dialog can return several products in one
            // selection.
            var dlg = new LookupProdutoWindow(_produtosCache) { Owner = owner };
            if (dlg.ShowDialog() == true && dlg.ProdutosSelecionados.Count > 0)
            {
                foreach (var prod in dlg.ProdutosSelecionados)
                {
                    // Products already in the contract are matched by ProdutoId. Each duplicate
                    // gets its own warning and is skipped, while the rest of the selection is
                    // still added.
                    var jaExiste = ContratoAtual.Itens.FirstOrDefault(i => i.ProdutoId == prod.Id);
                    if (jaExiste != null)
                    {
                        MessageService.ShowWarning($"O produto '{prod.Nome}' já está no contrato.", "Aviso");
                        continue;
                    }

                    // ProdutoCodigo prefers CodigoProduto. Otherwise it uses Codigo zero-padded to
                    // six digits (42 becomes "000042"), and when Codigo is 0 it uses the first 8
                    // characters of the product Id. PrecoEspecial starts at the product's sale
                    // price and QuantidadeMinima at 1.
                    ContratoAtual.Itens.Add(new ContratoItem
                    {
                        Id = Guid.NewGuid(),
                        ContratoId = ContratoAtual.Id,
                        ProdutoId = prod.Id,
                        ProdutoCodigo = !string.IsNullOrWhiteSpace(prod.CodigoProduto)
                            ? prod.CodigoProduto
                            : (prod.Codigo > 0 ? prod.Codigo.ToString("D6") : prod.Id.ToString().Substring(0, 8)),
                        ProdutoNome = prod.Nome,
                        PrecoEspecial = prod.PrecoVenda,
                        QuantidadeMinima = 1
                    });
                }
            }
        }

        private void ExecutarRemoverItem()
        {
            // Does nothing without an editable form and a selected item.
            if (ContratoAtual == null || IsVisualizando || ItemSelecionado == null) return;
            ContratoAtual.Itens.Remove(ItemSelecionado);
            // The selection is cleared so it no longer points at the removed item.
            ItemSelecionado = null;
        }

        private async Task ExecutarAtivarContrato()
        {
            // An open form takes precedence over the grid selection. The same rule applies to
            // suspending and closing.
            var contrato = ContratoAtual ?? ContratoSelecionado;
            if (contrato == null) return;

            // Only drafts and suspended contracts can be activated.
            if (contrato.Status != "rascunho" && contrato.Status != "suspenso")
            {
                MessageService.ShowWarning("Apenas contratos em Rascunho ou Suspenso podem ser ativados.", "Aviso");
                return;
            }

            // With the form open for editing, its data are validated and stored before activation.
            var salvarAntes = ReferenceEquals(contrato, ContratoAtual) && !IsVisualizando;
            if (salvarAntes)
            {
                // If validation fails, nothing is saved and the status stays as it was.
                var (valido, erro) = contrato.Validar();
                if (!valido)
                {
                    MessageService.ShowWarning(erro, "Aviso");
                    return;
                }
            }

            // A start date in the future needs confirmation. A contract starting next week, for
            // example, asks first, and declining cancels the activation.
            if (contrato.DataInicio > DateTime.Today)
            {
                var confirm = MessageService.ShowQuestion(
                    $"A vigência inicia em {contrato.DataInicio:dd/MM/yyyy}.\nAtivar mesmo assim?",
                    "Confirmar");
                if (!confirm) return;
            }

            await ExecuteAsync(async () =>
            {
                // Saves with the same insert-or-update logic and audit stamps as ExecutarSalvar. A
                // failed save stops before the status is changed.
                if (salvarAntes)
                {
                    bool salvo;
                    if (IsEdicao)
                    {
                        contrato.UpdatedAt = DateTime.Now;
                        contrato.AlteradoPor = App.UsuarioLogado?.Nome ?? "Sistema";
                        salvo = await _contratoRepo.Atualizar(contrato);
                    }
                    else
                    {
                        contrato.CriadoPor = App.UsuarioLogado?.Nome ?? "Sistema";
                        contrato.CreatedAt = DateTime.Now;
                        salvo = await _contratoRepo.Inserir(contrato);
                    }
                    if (!salvo)
                    {
                        MessageService.ShowError("Erro ao salvar o contrato.", "Erro");
                        return;
                    }
                }

                // The status change is persisted before the summary is built, so the summary reads
                // the contract as it was loaded or saved above.
                await _contratoRepo.AlterarStatus(contrato.Id, "vigente", null, App.UsuarioLogado?.Nome);

                // Resumo das condições do contrato (para o usuário aplicar manualmente, se necessário)
                var condicoes = new List<string>();
                // The summary lists only fields that have a value. Credit limit and global
                // discount are listed only when they are greater than 0, shown with two decimals.
                if (!string.IsNullOrWhiteSpace(contrato.TabelaPreco)) condicoes.Add("Tabela de Preço: " + contrato.TabelaPreco);
                if (!string.IsNullOrWhiteSpace(contrato.CondicaoPagamento)) condicoes.Add("Condição de Pagamento: " + contrato.CondicaoPagamento);
                if (contrato.LimiteCredito > 0) condicoes.Add($"Limite de Crédito: R$ {contrato.LimiteCredito:N2}");
                if (contrato.PercentualDescontoGlobal > 0) condicoes.Add($"Desconto Global: {contrato.PercentualDescontoGlobal:N2}%");

                var msg = $"Contrato #{contrato.NumeroFormatado} ativado com sucesso — vigência iniciada em {contrato.DataInicio:dd/MM/yyyy}.";
                // The bulleted list and the manual-application note are appended only when at
                // least one condition was collected.
                if (condicoes.Count > 0)
                {
                    msg += "\n\nEste módulo ainda não aplica essas condições automaticamente nos cadastros ou pedidos — " +
                           "aplique manualmente no cadastro do Cliente/Vendedor e nos Pedidos de Venda conforme necessário:\n" +
                           string.Join("\n", condicoes.ConvertAll(c => "  • " + c));
                }

                MessageService.ShowSuccess(msg, "Sucesso");
                // Closes the form and reloads, so the grid shows the new "vigente" status.
                IsFormularioVisivel = false;
                ContratoAtual = null;
                await CarregarDados();
            }, "Ativando contrato...");
        }

        private async Task ExecutarSuspenderContrato()
        {
            var contrato = ContratoAtual ?? ContratoSelecionado;
            if (contrato == null) return;

            // Only contracts with status "vigente" can be suspended.
            if (contrato.Status != "vigente")
            {
                MessageService.ShowWarning("Apenas contratos Vigentes podem ser suspensos.", "Aviso");
                return;
            }

            // The Visual Basic InputBox returns an empty string when cancelled, so a cancelled
            // dialog and a blank reason both abort.
            var motivo = Microsoft.VisualBasic.Interaction.InputBox(
                "Informe o motivo da suspensão:", "Suspender Contrato", "");
            if (string.IsNullOrWhiteSpace(motivo)) return;

            await ExecuteAsync(async () =>
            {
                // The reason and the user's name are passed to the repository along with the new
                // status.
                await _contratoRepo.AlterarStatus(contrato.Id, "suspenso", motivo, App.UsuarioLogado?.Nome);
                MessageService.ShowSuccess("Contrato suspenso.", "Sucesso");
                IsFormularioVisivel = false;
                ContratoAtual = null;
                await CarregarDados();
            }, "Suspendendo...");
        }

        private async Task ExecutarEncerrarContrato()
        {
            var contrato = ContratoAtual ?? ContratoSelecionado;
            if (contrato == null) return;

            // Any status other than closed or cancelled can be closed, drafts included.
            if (contrato.Status is "encerrado" or "cancelado")
            {
                MessageService.ShowWarning("Este contrato já está encerrado.", "Aviso");
                return;
            }

            var motivo = Microsoft.VisualBasic.Interaction.InputBox(
                "Informe o motivo do encerramento:", "Encerrar Contrato", "");
            if (string.IsNullOrWhiteSpace(motivo)) return;

            await ExecuteAsync(async () =>
            {
                // A false result means the repository did not find the contract, for example a new
                // one from the form that was never saved.
                if (!await _contratoRepo.AlterarStatus(contrato.Id, "encerrado", motivo, App.UsuarioLogado?.Nome))
                {
                    MessageService.ShowWarning("Contrato não encontrado. Salve o contrato antes de encerrá-lo.", "Aviso");
                    return;
                }
                MessageService.ShowSuccess("Contrato encerrado.", "Sucesso");
                IsFormularioVisivel = false;
                ContratoAtual = null;
                await CarregarDados();
            }, "Encerrando...");
        }

        private async Task ExecutarAdicionarAditivo()
        {
            // Does nothing without an editable form.
            if (ContratoAtual == null || IsVisualizando) return;

            var descricao = Microsoft.VisualBasic.Interaction.InputBox(
                "Informe a descrição do aditivo:", "Novo Aditivo", "");
            if (string.IsNullOrWhiteSpace(descricao)) return;

            // The next amendment number is the highest existing number plus one, so amendments
            // numbered 1 and 3 lead to 4, and an empty list starts at 1.
            var num = ContratoAtual.Aditivos.Count == 0 ? 1 : ContratoAtual.Aditivos.Max(a => a.NumeroAditivo) + 1;
            // The amendment is only added to ContratoAtual in memory; no repository call is made
            // here.
            ContratoAtual.Aditivos.Add(new ContratoAditivo
            {
                Id = Guid.NewGuid(),
                ContratoId = ContratoAtual.Id,
                NumeroAditivo = num,
                DataAditivo = DateTime.Today,
                Descricao = descricao
            });
        }
    }
}
