/*
 * Drives the service-order screen. It loads a company's orders and lookup caches and filters the
 * order list. It also runs an edit form whose actions add parts, services and checklist items,
 * attach photos, change status, invoice through an NFS-e draft and print a PDF. The company id
 * comes from the logged-in user, falling back to EmpresaAtualId. After a successful save, delete
 * or status change, data is reread from the repositories and replaces Ordens or OrdemAtual
 * wholesale. OrdemAtual is the shared edit state: most commands consult IsSomenteLeitura, which
 * depends on it and on IsVisualizando, and its Status changes are listened to so the transition
 * buttons refresh.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows;
using System.Windows.Input;
using ERP.Virtual.Helpers;
using ERP.Virtual.Models.Cadastros;
using ERP.Virtual.Models.Fiscal;
using ERP.Virtual.Models.OrdemServico;
using ERP.Virtual.Models.OrdemServico.Segmentos;
using ERP.Virtual.Repositories.Cadastros;
using ERP.Virtual.Repositories.OrdemServico;
using ERP.Virtual.Repositories.OrdemServico.Segmentos;
using ERP.Virtual.Services.OrdemServico;
using ERP.Virtual.Services.Reports;
using ERP.Virtual.Views.Comercial;
using ERP.Virtual.Views.OrdemServico;

namespace ERP.Virtual.ViewModels.OrdemServico
{
    using OrdemServico = ERP.Virtual.Models.OrdemServico.OrdemServico;

    /// <summary>
    /// View model for both the order list and the order form; IsFormularioVisivel decides which of
    /// the two is in use.
    /// </summary>
    public class OrdemServicoViewModel : BaseViewModel
    {
        /// <summary>
        /// Full set of the company's orders as last read from the repository; it is replaced as a
        /// whole after each load, save or delete, and the filters read it but never change it.
        /// </summary>
        private ObservableCollection<OrdemServico> _ordens = new();
        public ObservableCollection<OrdemServico> Ordens { get => _ordens; set => SetProperty(ref _ordens, value); }
        /// <summary>
        /// Filtered and sorted view rebuilt by AtualizarListaFiltrada as a new collection each
        /// time, so bindings see a property change rather than individual collection changes.
        /// </summary>
        private ObservableCollection<OrdemServico> _ordensFiltradas = new();
        public ObservableCollection<OrdemServico> OrdensFiltradas { get => _ordensFiltradas; set => SetProperty(ref _ordensFiltradas, value); }

        // Filtros
        private OrdemServico? _ordemSelecionada;
        /// <summary>
        /// Row selected in the list; Editar, Visualizar and Excluir act on it, while the form works
        /// on OrdemAtual.
        /// </summary>
        public OrdemServico? OrdemSelecionada { get => _ordemSelecionada; set => SetProperty(ref _ordemSelecionada, value); }
        private StatusOrdemServico? _filtroStatus;
        /// <summary>
        /// Each filter setter reruns AtualizarListaFiltrada only when SetProperty reports a change,
        /// so choosing the same value again does not rebuild the list.
        /// </summary>
        public StatusOrdemServico? FiltroStatus
        {
            get => _filtroStatus;
            set { if (SetProperty(ref _filtroStatus, value)) AtualizarListaFiltrada(); }
        }
        private TipoOrdemServico? _filtroTipo;
        public TipoOrdemServico? FiltroTipo
        {
            get => _filtroTipo;
            set { if (SetProperty(ref _filtroTipo, value)) AtualizarListaFiltrada(); }
        }
        private Guid? _filtroTecnicoId;
        public Guid? FiltroTecnicoId
        {
            get => _filtroTecnicoId;
            set { if (SetProperty(ref _filtroTecnicoId, value)) AtualizarListaFiltrada(); }
        }
        private Guid? _filtroClienteId;
        public Guid? FiltroClienteId
        {
            get => _filtroClienteId;
            set { if (SetProperty(ref _filtroClienteId, value)) AtualizarListaFiltrada(); }
        }
        private DateTime? _filtroDataInicio;
        public DateTime? FiltroDataInicio
        {
            get => _filtroDataInicio;
            set { if (SetProperty(ref _filtroDataInicio, value)) AtualizarListaFiltrada(); }
        }
        private DateTime? _filtroDataFim;
        public DateTime? FiltroDataFim
        {
            get => _filtroDataFim;
            set { if (SetProperty(ref _filtroDataFim, value)) AtualizarListaFiltrada(); }
        }

        public List<KeyValuePair<StatusOrdemServico?, string>> StatusFiltroOptions { get; } =
            new List<KeyValuePair<StatusOrdemServico?, string>> { new(null, "Todos") }
                .Concat(Enum.GetValues<StatusOrdemServico>().Select(s => new KeyValuePair<StatusOrdemServico?, string>(s, s.Descricao())))
                .ToList();

        public List<KeyValuePair<TipoOrdemServico?, string>> TipoFiltroOptions { get; } = new()
        {
            new KeyValuePair<TipoOrdemServico?, string>(null, "Todos"),
            new KeyValuePair<TipoOrdemServico?, string>(TipoOrdemServico.AssistenciaTecnica, TipoOrdemServico.AssistenciaTecnica.Descricao()),
            new KeyValuePair<TipoOrdemServico?, string>(TipoOrdemServico.ServicoExterno, TipoOrdemServico.ServicoExterno.Descricao())
        };

        public List<KeyValuePair<PrioridadeOs, string>> PrioridadeOptions { get; } =
            Enum.GetValues<PrioridadeOs>().Select(p => new KeyValuePair<PrioridadeOs, string>(p, p.Descricao())).ToList();

        /// <summary>
        /// Lookup caches filled by CarregarDadosIniciaisAsync; the lookup dialogs and
        /// ClienteAtualDescricao read from them instead of querying the repositories again.
        /// </summary>
        public ObservableCollection<Cliente> ClientesCache { get; } = new();
        public ObservableCollection<Produto> ProdutosCache { get; } = new();
        public ObservableCollection<Usuario> TecnicosCache { get; } = new();
        public ObservableCollection<Servico> ServicosCache { get; } = new();
        /// <summary>
        /// Active checklist items for the company. A new AssistenciaTecnica order copies them as
        /// unchecked answers, and the add and remove checklist commands keep this cache in step
        /// with the repository.
        /// </summary>
        public ObservableCollection<ChecklistItemOficina> ChecklistCatalogo { get; } = new();
        /// <summary>
        /// History rows of the order open in the form; cleared whenever a form opens or closes and
        /// refilled after each successful status change.
        /// </summary>
        public ObservableCollection<HistoricoOs> HistoricoAtual { get; } = new();

        public List<KeyValuePair<Guid?, string>> TecnicoFiltroOptions => new List<KeyValuePair<Guid?, string>> { new(null, "Todos") }
            .Concat(TecnicosCache.Select(u => new KeyValuePair<Guid?, string>(u.Id, u.Nome))).ToList();

        /// <summary>
        /// Same pattern as the technician options, using each client's RazaoSocial as the label.
        /// </summary>
        public List<KeyValuePair<Guid?, string>> ClienteFiltroOptions => new List<KeyValuePair<Guid?, string>> { new(null, "Todos") }
            .Concat(ClientesCache.Select(c => new KeyValuePair<Guid?, string>(c.Id, c.RazaoSocial))).ToList();

        // Formulário
        private bool _isFormularioVisivel;
        /// <summary>
        /// Switches the screen between list and form; VoltarCommand checks it to decide whether
        /// Back closes the form or leaves the page.
        /// </summary>
        public bool IsFormularioVisivel { get => _isFormularioVisivel; set => SetProperty(ref _isFormularioVisivel, value); }
        private bool _isVisualizando;
        /// <summary>
        /// Read-only viewing mode set by VisualizarCommand; it feeds IsSomenteLeitura, so the
        /// setter raises that as well.
        /// </summary>
        public bool IsVisualizando
        {
            get => _isVisualizando;
            set { if (SetProperty(ref _isVisualizando, value)) OnPropertyChanged(nameof(IsSomenteLeitura)); }
        }
        private OrdemServico? _ordemAtual;
        /// <summary>
        /// The order being edited or viewed. The setter detaches the Status listener from the
        /// previous instance, attaches it to the new one, and raises the computed properties the
        /// form binds to, since none of them has its own backing field.
        /// </summary>
        public OrdemServico? OrdemAtual
        {
            get => _ordemAtual;
            set
            {
                if (_ordemAtual != null) _ordemAtual.PropertyChanged -= OrdemAtual_PropertyChanged;
                if (SetProperty(ref _ordemAtual, value))
                {
                    if (_ordemAtual != null) _ordemAtual.PropertyChanged += OrdemAtual_PropertyChanged;
                    OnPropertyChanged(nameof(IsSomenteLeitura));
                    OnPropertyChanged(nameof(TransicoesDisponiveis));
                    OnPropertyChanged(nameof(TemTransicoesDisponiveis));
                    OnPropertyChanged(nameof(MostrarDetalheOficina));
                    OnPropertyChanged(nameof(ClienteAtualDescricao));
                }
            }
        }

        /// <summary>Segmento OficinaMecanica: usa ChecklistCatalogo + fotos de entrada/saida da OS.</summary>
        private OrdemServicoDetalheOficina? _detalheOficinaAtual;
        /// <summary>
        /// Workshop data (entry checklist and photos) for the open order; SalvarAsync and
        /// ImprimirAsync copy it onto the order only when MostrarDetalheOficina is true.
        /// </summary>
        public OrdemServicoDetalheOficina? DetalheOficinaAtual { get => _detalheOficinaAtual; set => SetProperty(ref _detalheOficinaAtual, value); }
        private string? _novoItemChecklistNome;
        public string? NovoItemChecklistNome { get => _novoItemChecklistNome; set => SetProperty(ref _novoItemChecklistNome, value); }
        /// <summary>
        /// True only when the loaded company's segment is OficinaMecanica. It stays false until
        /// CarregarDadosIniciaisAsync sets _empresaAtual, which is why that method raises it
        /// explicitly.
        /// </summary>
        public bool MostrarDetalheOficina => _empresaAtual?.SegmentoEmpresaEnum == SegmentoEmpresa.OficinaMecanica;

        /// <summary>
        /// Only a Status change on the current order matters here, because it alters read-only
        /// state and the allowed next statuses. Other changes are ignored, so ClienteAtualDescricao
        /// is raised by hand wherever ClienteId is set.
        /// </summary>
        private void OrdemAtual_PropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(OrdemServico.Status))
            {
                OnPropertyChanged(nameof(IsSomenteLeitura));
                OnPropertyChanged(nameof(TransicoesDisponiveis));
                OnPropertyChanged(nameof(TemTransicoesDisponiveis));
            }
        }
        /// <summary>
        /// The form is read-only when viewing, when no order is open, or when the order is Faturada
        /// or Cancelada. For example, an Aberta order opened with EditarCommand is editable, while
        /// the same order opened with VisualizarCommand is not.
        /// </summary>
        public bool IsSomenteLeitura => IsVisualizando || OrdemAtual == null || OrdemAtual.Status == StatusOrdemServico.Faturada || OrdemAtual.Status == StatusOrdemServico.Cancelada;

        // Transicoes de status
        public IReadOnlyList<StatusOrdemServico> TransicoesDisponiveis => OrdemAtual?.Status.ProximosStatusValidos() ?? Array.Empty<StatusOrdemServico>();
        /// <summary>
        /// Allowed next statuses come from ProximosStatusValidos on the current status; with no
        /// order open the list is empty and this is false.
        /// </summary>
        public bool TemTransicoesDisponiveis => TransicoesDisponiveis.Count > 0;
        private string? _observacaoTransicao;
        /// <summary>
        /// Optional note for a status change. Cancellation and the generic transition send it,
        /// while conclusion and invoicing do not; it is cleared after each successful transition
        /// and whenever a form opens.
        /// </summary>
        public string? ObservacaoTransicao { get => _observacaoTransicao; set => SetProperty(ref _observacaoTransicao, value); }

        private OrdemServicoItem? _itemSelecionado;
        public OrdemServicoItem? ItemSelecionado { get => _itemSelecionado; set => SetProperty(ref _itemSelecionado, value); }

        // Servicos vinculados a OS
        private OrdemServicoServico? _servicoSelecionado;
        public OrdemServicoServico? ServicoSelecionado { get => _servicoSelecionado; set => SetProperty(ref _servicoSelecionado, value); }
        private Servico? _servicoCatalogoParaAdicionar;
        /// <summary>
        /// Picking a catalog service pre-fills the free-text description and price with its Nome
        /// and Preco, which the user may still edit before adding; clearing the pick leaves those
        /// fields as they are.
        /// </summary>
        public Servico? ServicoCatalogoParaAdicionar
        {
            get => _servicoCatalogoParaAdicionar;
            set { if (SetProperty(ref _servicoCatalogoParaAdicionar, value) && value != null) { DescricaoServicoAvulso = value.Nome; ValorServicoAvulso = value.Preco; } }
        }
        private string? _descricaoServicoAvulso;
        public string? DescricaoServicoAvulso { get => _descricaoServicoAvulso; set => SetProperty(ref _descricaoServicoAvulso, value); }
        private decimal _valorServicoAvulso;
        public decimal ValorServicoAvulso { get => _valorServicoAvulso; set => SetProperty(ref _valorServicoAvulso, value); }
        private decimal _quantidadeServicoAvulso = 1m;
        /// <summary>
        /// Starts at 1 and is reset to 1 after each service is added.
        /// </summary>
        public decimal QuantidadeServicoAvulso { get => _quantidadeServicoAvulso; set => SetProperty(ref _quantidadeServicoAvulso, value); }

        // Comandos
        public ICommand NovaAssistenciaTecnicaCommand { get; }
        public ICommand NovoServicoExternoCommand { get; }
        public ICommand EditarCommand { get; }
        public ICommand VisualizarCommand { get; }
        public ICommand SalvarCommand { get; }
        public ICommand CancelarFormularioCommand { get; }
        public ICommand ExcluirCommand { get; }
        public ICommand LimparFiltrosCommand { get; }
        public ICommand SelecionarClienteCommand { get; }
        public ICommand AdicionarPecaCommand { get; }
        public ICommand RemoverPecaCommand { get; }
        public ICommand AdicionarServicoCommand { get; }
        public ICommand RemoverServicoCommand { get; }
        public ICommand TransicionarStatusCommand { get; }
        public ICommand ImprimirCommand { get; }
        public ICommand AdicionarItemChecklistCommand { get; }
        public ICommand RemoverItemChecklistCommand { get; }
        public ICommand SelecionarFotoEntradaCommand { get; }
        public ICommand SelecionarFotoSaidaCommand { get; }
        public ICommand VoltarCommand { get; }

        /// <summary>
        /// Repositories plus the integration service that moves stock and handles NFS-e; all are
        /// injected through the constructor.
        /// </summary>
        private readonly IOrdemServicoRepository _osRepo;
        private readonly IClienteRepository _clienteRepo;
        private readonly IProdutoRepository _produtoRepo;
        private readonly IUsuarioRepository _usuarioRepo;
        private readonly IServicoRepository _servicoRepo;
        private readonly IOrdemServicoIntegracaoService _integracaoService;
        private readonly IEmpresaRepository _empresaRepo;
        private readonly IChecklistItemOficinaRepository _checklistItemOficinaRepo;
        /// <summary>
        /// Company record loaded at start-up; here only its segment is read, through
        /// MostrarDetalheOficina, while invoicing and printing fetch the company again.
        /// </summary>
        private Empresa? _empresaAtual;

        public OrdemServicoViewModel(
            IOrdemServicoRepository osRepo,
            IClienteRepository clienteRepo,
            IProdutoRepository produtoRepo,
            IUsuarioRepository usuarioRepo,
            IServicoRepository servicoRepo,
            IOrdemServicoIntegracaoService integracaoService,
            IEmpresaRepository empresaRepo,
            IChecklistItemOficinaRepository checklistItemOficinaRepo)
        {
            _osRepo = osRepo;
            _clienteRepo = clienteRepo;
            _produtoRepo = produtoRepo;
            _usuarioRepo = usuarioRepo;
            _servicoRepo = servicoRepo;
            _integracaoService = integracaoService;
            _empresaRepo = empresaRepo;
            _checklistItemOficinaRepo = checklistItemOficinaRepo;

            // Predicates that check IsLoading keep a command disabled while it is set; the
            // edit-related commands also check IsSomenteLeitura.
            NovaAssistenciaTecnicaCommand = new RelayCommand(_ => AbrirNovaOrdem(TipoOrdemServico.AssistenciaTecnica));
            NovoServicoExternoCommand = new RelayCommand(_ => AbrirNovaOrdem(TipoOrdemServico.ServicoExterno));
            // Editing and viewing share one loader; the flag only decides read-only mode.
            EditarCommand = new AsyncRelayCommand(async _ => await AbrirParaEdicaoAsync(false), _ => OrdemSelecionada != null && !IsLoading);
            VisualizarCommand = new AsyncRelayCommand(async _ => await AbrirParaEdicaoAsync(true), _ => OrdemSelecionada != null && !IsLoading);
            SalvarCommand = new AsyncRelayCommand(async _ => await SalvarAsync(), _ => !IsLoading && !IsSomenteLeitura);
            CancelarFormularioCommand = new RelayCommand(_ => VoltarParaLista());
            // Deletion is offered only for an order that is still Aberta.
            ExcluirCommand = new AsyncRelayCommand(async _ => await ExcluirAsync(), _ => OrdemSelecionada != null && OrdemSelecionada.Status == StatusOrdemServico.Aberta && !IsLoading);
            LimparFiltrosCommand = new RelayCommand(_ => LimparFiltros());
            SelecionarClienteCommand = new RelayCommand(_ => SelecionarCliente(), _ => !IsSomenteLeitura);
            AdicionarPecaCommand = new RelayCommand(_ => AdicionarPeca(), _ => !IsSomenteLeitura);
            RemoverPecaCommand = new RelayCommand(p => RemoverPeca(p as OrdemServicoItem), _ => !IsSomenteLeitura);
            AdicionarServicoCommand = new RelayCommand(_ => AdicionarServico(), _ => !IsSomenteLeitura);
            RemoverServicoCommand = new RelayCommand(p => RemoverServico(p as OrdemServicoServico), _ => !IsSomenteLeitura);
            // Status transitions are gated only by IsLoading, not by IsSomenteLeitura, so they
            // stay available while viewing.
            TransicionarStatusCommand = new AsyncRelayCommand(async p => await TransicionarStatusAsync(p), _ => !IsLoading);
            ImprimirCommand = new AsyncRelayCommand(async _ => await ImprimirAsync(), _ => OrdemAtual != null && !IsLoading);
            // Adding a checklist item also needs a non-blank name in NovoItemChecklistNome.
            AdicionarItemChecklistCommand = new AsyncRelayCommand(async _ => await AdicionarItemChecklistAsync(), _ => !IsSomenteLeitura && !string.IsNullOrWhiteSpace(NovoItemChecklistNome));
            RemoverItemChecklistCommand = new AsyncRelayCommand(async p => await RemoverItemChecklistAsync(p as ChecklistItemResposta), _ => !IsSomenteLeitura);
            // With OrdemAtual null, the lifted comparison with Guid.Empty is true, so the command
            // can be enabled with no order; SelecionarFoto repeats the checks and warns instead.
            SelecionarFotoEntradaCommand = new RelayCommand(_ => SelecionarFoto(true), _ => !IsSomenteLeitura && OrdemAtual?.Id != Guid.Empty);
            SelecionarFotoSaidaCommand = new RelayCommand(_ => SelecionarFoto(false), _ => !IsSomenteLeitura && OrdemAtual?.Id != Guid.Empty);
            // Back closes the form first. From the list, it goes to the previous page, or replaces
            // the page with the dashboard when there is no history.
            VoltarCommand = new RelayCommand(_ =>
            {
                if (IsFormularioVisivel) { VoltarParaLista(); return; }
                if (NavigationService.CanGoBack) NavigationService.GoBack();
                else NavigationService.NavigateReplacing<DashboardViewModel>();
            });

            // Started without awaiting so construction returns at once; the method catches its own
            // exceptions and reports them through MessageService.
            _ = CarregarDadosIniciaisAsync();
        }

        /// <summary>
        /// Resolves the company, runs every lookup and the order query in parallel, then fills the
        /// caches and the list on the UI thread in a single pass.
        /// </summary>
        private async Task CarregarDadosIniciaisAsync()
        {
            var empresaId = App.UsuarioLogado?.EmpresaId ?? EmpresaAtualId;
            // Without a company id nothing is queried and the screen keeps its empty caches.
            if (empresaId == Guid.Empty)
            {
                RunOnUI(() => MessageService.ShowWarning("Empresa não identificada. Faça login novamente.", "Aviso"));
                return;
            }

            try
            {
                // All seven queries are started before any is awaited, so they run concurrently;
                // Task.WhenAll waits for all of them and rethrows if any fails, which lands in the
                // catch below.
                var clientesTask = _clienteRepo.ListarPorEmpresa(empresaId);
                var produtosTask = _produtoRepo.ListarPorEmpresa(empresaId);
                var usuariosTask = _usuarioRepo.ListarPorEmpresa(empresaId);
                var servicosTask = _servicoRepo.ListarAtivos(empresaId);
                var ordensTask = _osRepo.ListarPorEmpresa(empresaId);
                var empresaTask = _empresaRepo.BuscarPorId(empresaId);
                var checklistTask = _checklistItemOficinaRepo.ListarAtivosPorEmpresa(empresaId);

                await Task.WhenAll(clientesTask, produtosTask, usuariosTask, servicosTask, ordensTask, empresaTask, checklistTask).ConfigureAwait(false);

                // The tasks are complete here, so these awaits only take results. Clients and
                // services are sorted by name, and only active users flagged as technicians become
                // TecnicosCache.
                var clientes = (await clientesTask).OrderBy(c => c.RazaoSocial).ToList();
                var produtos = (await produtosTask).ToList();
                var tecnicos = (await usuariosTask).Where(u => u.IsAtivo && u.EhTecnico).OrderBy(u => u.Nome).ToList();
                var servicos = (await servicosTask).OrderBy(s => s.Nome).ToList();
                // Orders stay unsorted because AtualizarListaFiltrada orders them by Numero.
                var ordens = (await ordensTask).ToList();
                var empresa = await empresaTask;
                var checklist = (await checklistTask).ToList();

                // Bound collections and notifications are changed through RunOnUI because, after
                // ConfigureAwait(false), this code may be running on a thread-pool thread.
                RunOnUI(() =>
                {
                    ClientesCache.Clear();
                    foreach (var c in clientes)
                        ClientesCache.Add(c);
                    ProdutosCache.Clear();
                    foreach (var p in produtos)
                        ProdutosCache.Add(p);
                    TecnicosCache.Clear();
                    foreach (var t in tecnicos)
                        TecnicosCache.Add(t);
                    ServicosCache.Clear();
                    foreach (var s in servicos)
                        ServicosCache.Add(s);
                    ChecklistCatalogo.Clear();
                    foreach (var item in checklist)
                        ChecklistCatalogo.Add(item);
                    // _empresaAtual has no notifying property, so MostrarDetalheOficina is raised
                    // by hand; the two filter option lists are raised because they are rebuilt
                    // from the caches just filled.
                    _empresaAtual = empresa;
                    OnPropertyChanged(nameof(MostrarDetalheOficina));
                    OnPropertyChanged(nameof(TecnicoFiltroOptions));
                    OnPropertyChanged(nameof(ClienteFiltroOptions));
                    Ordens = new ObservableCollection<OrdemServico>(ordens);
                    AtualizarListaFiltrada();
                });
            }
            catch (Exception ex)
            {
                // Any failure, even from a single query, is reported once and leaves the caches
                // and list as they were, since nothing is applied before every result is in.
                RunOnUI(() => MessageService.ShowError("Erro ao carregar dados: " + ex.Message, "Erro"));
            }
        }

        /// <summary>
        /// Applies each filter that has a value, all combined with AND, then sorts by Numero
        /// descending into a new collection. Date bounds compare calendar dates and are inclusive:
        /// an order opened at 08:00 still matches a start filter holding 18:00 on the same day.
        /// With no filters set, all of Ordens is shown.
        /// </summary>
        private void AtualizarListaFiltrada()
        {
            IEnumerable<OrdemServico> resultado = Ordens;

            if (FiltroStatus.HasValue) resultado = resultado.Where(o => o.Status == FiltroStatus.Value);
            if (FiltroTipo.HasValue) resultado = resultado.Where(o => o.Tipo == FiltroTipo.Value);
            if (FiltroTecnicoId.HasValue) resultado = resultado.Where(o => o.TecnicoResponsavelId == FiltroTecnicoId.Value);
            if (FiltroClienteId.HasValue) resultado = resultado.Where(o => o.ClienteId == FiltroClienteId.Value);
            if (FiltroDataInicio.HasValue) resultado = resultado.Where(o => o.DataAbertura.Date >= FiltroDataInicio.Value.Date);
            if (FiltroDataFim.HasValue) resultado = resultado.Where(o => o.DataAbertura.Date <= FiltroDataFim.Value.Date);

            OrdensFiltradas = new ObservableCollection<OrdemServico>(resultado.OrderByDescending(o => o.Numero));
        }

        /// <summary>
        /// Writes the backing fields directly, because going through the setters would rebuild the
        /// list up to six times. It then raises the six notifications so the combos reset, and
        /// filters once.
        /// </summary>
        private void LimparFiltros()
        {
            _filtroStatus = null;
            _filtroTipo = null;
            _filtroTecnicoId = null;
            _filtroClienteId = null;
            _filtroDataInicio = null;
            _filtroDataFim = null;
            OnPropertyChanged(nameof(FiltroStatus)); OnPropertyChanged(nameof(FiltroTipo));
            OnPropertyChanged(nameof(FiltroTecnicoId)); OnPropertyChanged(nameof(FiltroClienteId));
            OnPropertyChanged(nameof(FiltroDataInicio)); OnPropertyChanged(nameof(FiltroDataFim));
            AtualizarListaFiltrada();
        }

        /// <summary>
        /// Starts an unsaved order stamped with company, type, opening time and creator;
        /// SalvarAsync decides from its Id that it is new. A workshop detail is always created, but
        /// only AssistenciaTecnica orders get the catalog copied into the entry checklist, each
        /// item unchecked.
        /// </summary>
        private void AbrirNovaOrdem(TipoOrdemServico tipo)
        {
            var empresaId = App.UsuarioLogado?.EmpresaId ?? EmpresaAtualId;
            // Setting OrdemAtual first hooks the Status listener and raises the derived properties
            // before the form becomes visible.
            OrdemAtual = new OrdemServico
            {
                EmpresaId = empresaId,
                Tipo = tipo,
                DataAbertura = DateTime.Now,
                CriadoPor = App.UsuarioLogado?.Nome
            };
            HistoricoAtual.Clear();
            ObservacaoTransicao = null;
            IsVisualizando = false;
            IsFormularioVisivel = true;
            DetalheOficinaAtual = new OrdemServicoDetalheOficina();
            if (tipo == TipoOrdemServico.AssistenciaTecnica)
            {
                foreach (var item in ChecklistCatalogo)
                    DetalheOficinaAtual.ChecklistEntrada.Add(new ChecklistItemResposta { ItemId = item.Id, Nome = item.Nome, Marcado = false });
            }
        }

        /// <summary>
        /// Copies OrdemSelecionada to a local before the awaits, so a selection change during
        /// loading does not switch the order being opened. The order is fetched again by Id
        /// together with its history; if it no longer exists, a warning is shown and the form stays
        /// closed.
        /// </summary>
        private async Task AbrirParaEdicaoAsync(bool somenteLeitura)
        {
            var selecionada = OrdemSelecionada;
            if (selecionada == null) return;

            await ExecuteAsync(async () =>
            {
                var completa = await _osRepo.BuscarPorId(selecionada.Id).ConfigureAwait(false);
                if (completa == null)
                {
                    RunOnUI(() => MessageService.ShowWarning("Ordem de Serviço não encontrada — pode ter sido removida.", "Aviso"));
                    return;
                }
                var historico = (await _osRepo.ListarHistorico(selecionada.Id).ConfigureAwait(false)).ToList();

                RunOnUI(() =>
                {
                    OrdemAtual = completa;
                    HistoricoAtual.Clear();
                    foreach (var h in historico)
                        HistoricoAtual.Add(h);
                    ObservacaoTransicao = null;
                    IsVisualizando = somenteLeitura;
                    IsFormularioVisivel = true;
                    // An order without saved workshop data gets an empty detail tied to its Id, so
                    // the checklist and photo bindings have an object to work on.
                    DetalheOficinaAtual = completa.DetalheOficina ?? new OrdemServicoDetalheOficina { OrdemServicoId = completa.Id };
                });
            }, "Abrindo Ordem de Serviço...");
        }

        /// <summary>
        /// Leaves the form and drops all per-order state; setting OrdemAtual to null also detaches
        /// the Status listener from the closed order.
        /// </summary>
        private void VoltarParaLista()
        {
            OrdemAtual = null;
            HistoricoAtual.Clear();
            DetalheOficinaAtual = null;
            NovoItemChecklistNome = null;
            IsFormularioVisivel = false;
        }

        /// <summary>
        /// Validates before any busy state, so a rejected order never reaches the repository.
        /// Inside ExecuteAsync it recomputes the total, attaches workshop data only for
        /// OficinaMecanica companies, inserts or updates, rereads the whole list and closes the
        /// form.
        /// </summary>
        private async Task SalvarAsync()
        {
            var os = OrdemAtual;
            if (os == null) return;

            var (isValid, error) = os.Validar();
            if (!isValid)
            {
                MessageService.ShowWarning(error, "Aviso");
                return;
            }

            await ExecuteAsync(async () =>
            {
                os.RecalcularValorTotal();
                var empresaId = App.UsuarioLogado?.EmpresaId ?? EmpresaAtualId;
                // An Id equal to Guid.Empty marks an order that was never saved.
                var ehNova = os.Id == Guid.Empty;

                os.DetalheOficina = MostrarDetalheOficina ? DetalheOficinaAtual : null;

                if (ehNova)
                {
                    os.EmpresaId = empresaId;
                    // The next number is requested just before the insert and stored on the
                    // object, so the success message can show it.
                    os.Numero = await _osRepo.ObterProximoNumero(empresaId).ConfigureAwait(false);
                    await _osRepo.Inserir(os).ConfigureAwait(false);
                }
                else
                {
                    os.AlteradoPor = App.UsuarioLogado?.Nome;
                    await _osRepo.Atualizar(os).ConfigureAwait(false);
                }

                // The list is reread rather than patched, so it shows the saved values.
                var ordens = (await _osRepo.ListarPorEmpresa(empresaId).ConfigureAwait(false)).ToList();
                RunOnUI(() =>
                {
                    Ordens = new ObservableCollection<OrdemServico>(ordens);
                    AtualizarListaFiltrada();
                    MessageService.ShowSuccess(ehNova ? $"OS #{os.Numero} aberta com sucesso." : $"OS #{os.Numero} atualizada com sucesso.", "Sucesso");
                    VoltarParaLista();
                });
            }, "Salvando Ordem de Serviço...");
        }

        /// <summary>
        /// Works on the list selection, not the open form: it asks for confirmation, deletes, then
        /// rereads the list.
        /// </summary>
        private async Task ExcluirAsync()
        {
            var os = OrdemSelecionada;
            if (os == null) return;

            if (!MessageService.Confirm($"Excluir a OS #{os.Numero}? Esta ação não pode ser desfeita.", "Excluir Ordem de Serviço")) return;

            await ExecuteAsync(async () =>
            {
                await _osRepo.Excluir(os.Id).ConfigureAwait(false);
                var empresaId = App.UsuarioLogado?.EmpresaId ?? EmpresaAtualId;
                var ordens = (await _osRepo.ListarPorEmpresa(empresaId).ConfigureAwait(false)).ToList();
                RunOnUI(() =>
                {
                    Ordens = new ObservableCollection<OrdemServico>(ordens);
                    AtualizarListaFiltrada();
                    MessageService.ShowSuccess("Ordem de Serviço excluída.", "Sucesso");
                });
            }, "Excluindo...");
        }

        /// <summary>
        /// Opens the client lookup modally over the active window or the main window, preselecting
        /// the current client unless the order has none yet.
        /// </summary>
        private void SelecionarCliente()
        {
            if (OrdemAtual == null) return;
            var owner = System.Windows.Application.Current.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive) ?? System.Windows.Application.Current.MainWindow;
            var lookup = new LookupClienteWindow(ClientesCache, OrdemAtual.ClienteId == Guid.Empty ? null : OrdemAtual.ClienteId);
            if (owner != null && owner != lookup) lookup.Owner = owner;

            if (lookup.ShowDialog() == true && lookup.ClienteSelecionado != null)
            {
                // ClienteId changes are not watched by OrdemAtual_PropertyChanged, so the
                // description is raised here.
                OrdemAtual.ClienteId = lookup.ClienteSelecionado.Id;
                OnPropertyChanged(nameof(ClienteAtualDescricao));

                // For external-service orders, the client's address is copied into the service
                // address only while the street is still blank, so an address already typed is not
                // overwritten.
                if (OrdemAtual.Tipo == TipoOrdemServico.ServicoExterno && string.IsNullOrWhiteSpace(OrdemAtual.EnderecoAtendimentoLogradouro))
                {
                    var c = lookup.ClienteSelecionado;
                    OrdemAtual.EnderecoAtendimentoCep = c.Cep;
                    OrdemAtual.EnderecoAtendimentoLogradouro = c.Logradouro;
                    OrdemAtual.EnderecoAtendimentoNumero = c.Numero;
                    OrdemAtual.EnderecoAtendimentoComplemento = c.Complemento;
                    OrdemAtual.EnderecoAtendimentoBairro = c.Bairro;
                    OrdemAtual.EnderecoAtendimentoCidade = c.Cidade;
                    OrdemAtual.EnderecoAtendimentoUf = c.Uf;
                }
            }
        }

        /// <summary>
        /// Looks the client up in ClientesCache, not the repository, so a client missing from the
        /// cache shows the not-found text even though the order refers to it.
        /// </summary>
        public string ClienteAtualDescricao
        {
            get
            {
                if (OrdemAtual == null || OrdemAtual.ClienteId == Guid.Empty) return "(nenhum cliente selecionado)";
                return ClientesCache.FirstOrDefault(c => c.Id == OrdemAtual.ClienteId)?.RazaoSocial ?? "(cliente não encontrado no cache)";
            }
        }

        /// <summary>
        /// Each product picked in the lookup becomes a new line with quantity 1, its PrecoVenda as
        /// unit price and BaixaEstoque set. A product already on the order gets a second line
        /// rather than a higher quantity, and the total is recomputed once after all lines are
        /// added.
        /// </summary>
        private void AdicionarPeca()
        {
            if (OrdemAtual == null) return;
            var owner = System.Windows.Application.Current.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive) ?? System.Windows.Application.Current.MainWindow;
            var lookup = new LookupProdutoWindow(ProdutosCache);
            if (owner != null && owner != lookup) lookup.Owner = owner;

            if (lookup.ShowDialog() == true && lookup.ProdutosSelecionados.Count > 0)
            {
                foreach (var p in lookup.ProdutosSelecionados)
                {
                    OrdemAtual.Itens.Add(new OrdemServicoItem
                    {
                        ProdutoId = p.Id,
                        ProdutoNome = p.Nome,
                        Quantidade = 1m,
                        ValorUnitario = p.PrecoVenda,
                        BaixaEstoque = true
                    });
                }
                OrdemAtual.RecalcularValorTotal();
            }
        }

        /// <summary>
        /// Removes the given line and recomputes the total; a null parameter, such as a
        /// CommandParameter that is not an OrdemServicoItem, does nothing.
        /// </summary>
        private void RemoverPeca(OrdemServicoItem? item)
        {
            if (OrdemAtual == null || item == null) return;
            OrdemAtual.Itens.Remove(item);
            OrdemAtual.RecalcularValorTotal();
        }

        /// <summary>
        /// Adds either a catalog service with ServicoId set or a free-text one with ServicoId null,
        /// and the description is required. A quantity of zero or below is stored as 1, so -2
        /// becomes 1 while 3 stays 3. Afterwards, the inputs are reset to their defaults for the
        /// next entry.
        /// </summary>
        private void AdicionarServico()
        {
            if (OrdemAtual == null) return;
            if (string.IsNullOrWhiteSpace(DescricaoServicoAvulso))
            {
                MessageService.ShowWarning("Informe a descrição do serviço (ou selecione um serviço do catálogo).", "Aviso");
                return;
            }

            OrdemAtual.Servicos.Add(new OrdemServicoServico
            {
                ServicoId = ServicoCatalogoParaAdicionar?.Id,
                Descricao = DescricaoServicoAvulso!,
                Quantidade = QuantidadeServicoAvulso <= 0 ? 1m : QuantidadeServicoAvulso,
                ValorUnitario = ValorServicoAvulso
            });
            OrdemAtual.RecalcularValorTotal();

            ServicoCatalogoParaAdicionar = null;
            DescricaoServicoAvulso = null;
            ValorServicoAvulso = 0;
            QuantidadeServicoAvulso = 1m;
        }

        /// <summary>
        /// Same rule as RemoverPeca, for service lines.
        /// </summary>
        private void RemoverServico(OrdemServicoServico? servico)
        {
            if (OrdemAtual == null || servico == null) return;
            OrdemAtual.Servicos.Remove(servico);
            OrdemAtual.RecalcularValorTotal();
        }

        /// <summary>
        /// Inserts the new item into the company's checklist catalog in the repository, then adds
        /// it to the cached catalog and to the open order's entry checklist. The Id check avoids a
        /// duplicate in the cache if the repository returns an item already present.
        /// </summary>
        private async Task AdicionarItemChecklistAsync()
        {
            var nome = NovoItemChecklistNome?.Trim();
            if (string.IsNullOrWhiteSpace(nome)) return;

            await ExecuteAsync(async () =>
            {
                var empresaId = App.UsuarioLogado?.EmpresaId ?? EmpresaAtualId;
                var item = await _checklistItemOficinaRepo.Inserir(empresaId, nome).ConfigureAwait(false);
                RunOnUI(() =>
                {
                    if (!ChecklistCatalogo.Any(c => c.Id == item.Id))
                        ChecklistCatalogo.Add(item);
                    DetalheOficinaAtual?.ChecklistEntrada.Add(new ChecklistItemResposta { ItemId = item.Id, Nome = item.Nome, Marcado = false });
                    NovoItemChecklistNome = null;
                });
            }, "Adicionando item...");
        }

        /// <summary>
        /// Inactivates the catalog item in the repository rather than deleting it, then removes it
        /// from the cache and from the open order's entry checklist; answers without an ItemId are
        /// ignored.
        /// </summary>
        private async Task RemoverItemChecklistAsync(ChecklistItemResposta? resposta)
        {
            if (resposta?.ItemId == null) return;
            if (!MessageService.Confirm($"Remover \"{resposta.Nome}\" do catálogo de checklist? Itens já usados em OS salvas não são afetados.", "Remover item")) return;

            var itemId = resposta.ItemId.Value;
            await ExecuteAsync(async () =>
            {
                await _checklistItemOficinaRepo.Inativar(itemId).ConfigureAwait(false);
                RunOnUI(() =>
                {
                    var noCatalogo = ChecklistCatalogo.FirstOrDefault(c => c.Id == itemId);
                    if (noCatalogo != null) ChecklistCatalogo.Remove(noCatalogo);
                    DetalheOficinaAtual?.ChecklistEntrada.Remove(resposta);
                });
            }, "Removendo item...");
        }

        /// <summary>
        /// Photos need a saved order because the copy is made using the order's Id. The relative
        /// path returned by AppFolders.CopiarFotoOrdemServico goes into the entry or exit field of
        /// DetalheOficinaAtual, and it reaches the order only when SalvarAsync attaches that
        /// detail.
        /// </summary>
        private void SelecionarFoto(bool entrada)
        {
            if (OrdemAtual == null || OrdemAtual.Id == Guid.Empty || DetalheOficinaAtual == null)
            {
                MessageService.ShowWarning("Salve a Ordem de Serviço antes de anexar fotos.", "Aviso");
                return;
            }
            var dlg = new Microsoft.Win32.OpenFileDialog
            {
                Title = entrada ? "Selecionar foto de entrada do veículo" : "Selecionar foto de saída do veículo",
                Filter = "Imagens|*.jpg;*.jpeg;*.png",
                Multiselect = false
            };
            if (dlg.ShowDialog() != true) return;

            // A copy error is shown to the user and leaves the previous photo path in place.
            try
            {
                var caminhoRelativo = AppFolders.CopiarFotoOrdemServico(dlg.FileName, OrdemAtual.Id);
                if (entrada)
                    DetalheOficinaAtual.FotoEntradaArquivo = caminhoRelativo;
                else
                    DetalheOficinaAtual.FotoSaidaArquivo = caminhoRelativo;
            }
            catch (Exception ex)
            {
                MessageService.ShowError("Erro ao anexar foto: " + ex.Message, "Erro");
            }
        }

        /// <summary>
        /// Routes a requested status. Concluida needs at least one part or service, and Faturada
        /// goes to the NFS-e flow, whose review dialog stands in for the confirmation prompt.
        /// Concluida and Cancelada go through the integration service so stock is moved, and any
        /// other status is written directly with the note, sending a blank note as null. Each
        /// successful path reloads the order and its history.
        /// </summary>
        private async Task TransicionarStatusAsync(object? parametro)
        {
            // The parameter comes from the view; anything that is not a StatusOrdemServico is
            // ignored.
            if (OrdemAtual == null || parametro is not StatusOrdemServico novoStatus) return;

            // The check reads the part and service lines currently held in memory on OrdemAtual.
            if (novoStatus == StatusOrdemServico.Concluida && OrdemAtual.Itens.Count == 0 && OrdemAtual.Servicos.Count == 0)
            {
                MessageService.ShowWarning("Não é possível concluir a OS sem ao menos 1 peça ou 1 serviço vinculado.", "Aviso");
                return;
            }

            if (novoStatus == StatusOrdemServico.Faturada)
            {
                await FaturarComNfseAsync();
                return;
            }

            if (!MessageService.Confirm($"Mudar o status da OS #{OrdemAtual.Numero} para \"{novoStatus.Descricao()}\"?", "Confirmar mudança de status")) return;

            // Id captured before the awaits, so later changes to OrdemAtual do not redirect the
            // call.
            var osId = OrdemAtual.Id;

            // Concluida e Cancelada movimentam estoque (baixa/estorno) — passam pelo servico compartilhado.
            if (novoStatus == StatusOrdemServico.Concluida)
            {
                await ExecuteAsync(async () =>
                {
                    // Failure comes back in the tuple, not as an exception; on failure the order
                    // is not reloaded and keeps its current status on screen.
                    var (sucesso, erro) = await _integracaoService.ConcluirComBaixaEstoqueAsync(osId, App.UsuarioLogado?.Id, App.UsuarioLogado?.Nome).ConfigureAwait(false);
                    if (!sucesso)
                    {
                        RunOnUI(() => MessageService.ShowError(erro ?? "Não foi possível concluir a OS.", "Erro"));
                        return;
                    }
                    await RecarregarOrdemEHistoricoAsync(osId, "Concluída (estoque baixado, se aplicável).");
                }, "Concluindo e baixando estoque...");
                return;
            }

            if (novoStatus == StatusOrdemServico.Cancelada)
            {
                await ExecuteAsync(async () =>
                {
                    var (sucesso, erro) = await _integracaoService.CancelarComEstornoAsync(osId, App.UsuarioLogado?.Id, App.UsuarioLogado?.Nome, ObservacaoTransicao).ConfigureAwait(false);
                    if (!sucesso)
                    {
                        RunOnUI(() => MessageService.ShowError(erro ?? "Não foi possível cancelar a OS.", "Erro"));
                        return;
                    }
                    await RecarregarOrdemEHistoricoAsync(osId, "Cancelada (estoque já baixado foi estornado, se houvesse).");
                }, "Cancelando e estornando estoque...");
                return;
            }

            await ExecuteAsync(async () =>
            {
                await _osRepo.AlterarStatus(osId, novoStatus, App.UsuarioLogado?.Id, App.UsuarioLogado?.Nome, string.IsNullOrWhiteSpace(ObservacaoTransicao) ? null : ObservacaoTransicao).ConfigureAwait(false);
                await RecarregarOrdemEHistoricoAsync(osId, $"Status alterado para \"{novoStatus.Descricao()}\".");
            }, "Alterando status...");
        }

        private async Task RecarregarOrdemEHistoricoAsync(Guid osId, string mensagemSucesso)
        {
            // If the order can no longer be found, the old OrdemAtual is kept, but the history,
            // the note and the success message are still applied.
            var atualizada = await _osRepo.BuscarPorId(osId).ConfigureAwait(false);
            var historico = (await _osRepo.ListarHistorico(osId).ConfigureAwait(false)).ToList();
            RunOnUI(() =>
            {
                if (atualizada != null) OrdemAtual = atualizada;
                HistoricoAtual.Clear();
                foreach (var h in historico)
                    HistoricoAtual.Add(h);
                ObservacaoTransicao = null;
                MessageService.ShowSuccess(mensagemSucesso, "Sucesso");
            });
        }

        /// <summary>
        /// Builds an NFS-e draft from the order and lets the user review it in NfseRascunhoWindow.
        /// It then saves the draft and asks the integration service to emit it and invoice the
        /// order. Closing or cancelling the dialog changes nothing; if emission fails, the saved
        /// draft remains and the order keeps its status, as the warning says.
        /// </summary>
        private async Task FaturarComNfseAsync()
        {
            if (OrdemAtual == null) return;
            var osId = OrdemAtual.Id;
            var empresaId = App.UsuarioLogado?.EmpresaId ?? EmpresaAtualId;

            var empresa = await _empresaRepo.BuscarPorId(empresaId);
            // The company is reread here rather than taken from _empresaAtual.
            if (empresa == null) { MessageService.ShowWarning("Empresa não encontrada — não é possível montar o rascunho de NFS-e.", "Aviso"); return; }

            NotaFiscalServico rascunho;
            try
            {
                rascunho = await _integracaoService.MontarRascunhoNfseAsync(osId, empresa);
            }
            catch (Exception ex)
            {
                MessageService.ShowError("Erro ao montar o rascunho de NFS-e: " + ex.Message, "Erro");
                return;
            }

            // Exibe um dialog de revisao antes de emitir — o usuario pode corrigir os campos;
            // cancelar aqui nao faz nada, a OS continua igual.
            var owner = System.Windows.Application.Current.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive) ?? System.Windows.Application.Current.MainWindow;
            var janelaRascunho = new NfseRascunhoWindow(rascunho);
            if (owner != null && owner != janelaRascunho) janelaRascunho.Owner = owner;
            if (janelaRascunho.ShowDialog() != true || !janelaRascunho.Confirmado) return;

            await ExecuteAsync(async () =>
            {
                // The draft is saved first because emission is requested by rascunho.Id.
                var (salvou, erroSalvar) = await _integracaoService.SalvarRascunhoAsync(rascunho).ConfigureAwait(false);
                if (!salvou)
                {
                    RunOnUI(() => MessageService.ShowError(erroSalvar ?? "Não foi possível salvar o rascunho de NFS-e.", "Erro"));
                    return;
                }

                var (emitiu, erro, respostaNfse) = await _integracaoService
                    .EmitirEFaturarAsync(osId, rascunho.Id, empresa, App.UsuarioLogado?.Id, App.UsuarioLogado?.Nome)
                    .ConfigureAwait(false);
                if (!emitiu)
                {
                    RunOnUI(() => MessageService.ShowWarning($"O rascunho de NFS-e foi salvo, mas a emissão não foi concluída: {erro}\n\nA OS permanece no status anterior — corrija o problema e tente faturar novamente.", "Aviso"));
                    return;
                }

                // A missing number or access key in the response is shown as a dash.
                await RecarregarOrdemEHistoricoAsync(osId, $"OS faturada. NFS-e nº {respostaNfse?.NumeroNfse ?? "—"}, chave {respostaNfse?.ChaveAcesso ?? "—"}.");
            }, "Emitindo NFS-e...");
        }

        /// <summary>
        /// Generates and opens the PDF for the order in the form, even an unsaved one, whose
        /// history is then empty. The client comes from the cache and may be null, and the workshop
        /// detail is attached under the same rule as SalvarAsync so the PDF matches the form.
        /// </summary>
        private async Task ImprimirAsync()
        {
            var os = OrdemAtual;
            if (os == null) return;

            await ExecuteAsync(async () =>
            {
                var empresaId = App.UsuarioLogado?.EmpresaId ?? EmpresaAtualId;
                var empresa = await _empresaRepo.BuscarPorId(empresaId);
                if (empresa == null)
                {
                    RunOnUI(() => MessageService.ShowWarning("Empresa não encontrada — não é possível gerar o PDF.", "Aviso"));
                    return;
                }

                var cliente = ClientesCache.FirstOrDefault(c => c.Id == os.ClienteId);
                var historico = os.Id != Guid.Empty
                    ? (await _osRepo.ListarHistorico(os.Id).ConfigureAwait(false)).ToList()
                    : new List<HistoricoOs>();
                os.DetalheOficina = MostrarDetalheOficina ? DetalheOficinaAtual : null;

                OrdemServicoPdfService.GerarEAbrir(os, empresa, cliente, historico);
                RunOnUI(() => MessageService.ShowSuccess($"PDF da OS #{os.Numero} gerado com sucesso.", "Sucesso"));
            }, "Gerando PDF...");
        }

        /// <summary>
        /// Detaches the handler from the current order, since the event would otherwise keep a
        /// reference to this view model, and empties every collection before the base cleanup.
        /// </summary>
        public override void Liberar()
        {
            if (_ordemAtual != null)
                _ordemAtual.PropertyChanged -= OrdemAtual_PropertyChanged;
            Ordens.Clear();
            OrdensFiltradas.Clear();
            ClientesCache.Clear();
            ProdutosCache.Clear();
            TecnicosCache.Clear();
            ServicosCache.Clear();
            ChecklistCatalogo.Clear();
            HistoricoAtual.Clear();
            base.Liberar();
        }
    }
}
