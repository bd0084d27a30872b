/*
 * View model for a delivery-route screen. It lists a company's routes filtered by status and date
 * window, and edits one route at a time in a second panel. In that panel, pending orders are
 * loaded from the repository and moved into the route's delivery list. The optimization service
 * then reorders the list and fills in distance and time before the route is saved. RotaAtual,
 * EntregasRota, PedidosPendentes and the _isPedidosCarregados flag are shared state between list
 * and edit modes. Voltar resets all of them, so each edit session starts from fresh repository
 * data.
 */
using ERP.Virtual.Helpers;
using ERP.Virtual.Models.Logistica;
using ERP.Virtual.Repositories.Logistica;
using ERP.Virtual.Services;
using Newtonsoft.Json;
using System.Collections.ObjectModel;
using System.Windows.Input;

namespace ERP.Virtual.ViewModels.Logistica
{
    public class EntregaRotaViewModel : BaseViewModel
    {
        /// <summary>
        /// Repository for routes, route items, pending orders, numbering and status changes; every
        /// data access in this class goes through it.
        /// </summary>
        private readonly IEntregaRotaRepository _rotaRepo;
        /// <summary>
        /// Supplies region grouping, city reference points, stop reordering and distance/time
        /// metrics; none of its calls here are awaited.
        /// </summary>
        private readonly IRotaOtimizacaoService _otimizacao;

        #region Coleções

        /// <summary>
        /// Replaced wholesale by CarregarRotas rather than edited in place, so the setter's
        /// notification is what refreshes the grid.
        /// </summary>
        private ObservableCollection<RotaEntrega> _rotas = new();
        public ObservableCollection<RotaEntrega> Rotas
        {
            get => _rotas;
            set => SetProperty(ref _rotas, value);
        }

        private RotaEntrega? _rotaSelecionada;
        /// <summary>
        /// Row picked in the list grid; the route-level commands (edit, delete, view, status
        /// changes) act on it, while the edit panel works on RotaAtual.
        /// </summary>
        public RotaEntrega? RotaSelecionada
        {
            get => _rotaSelecionada;
            // TemRotaSelecionada is computed, so it must be raised by hand here or bindings to it
            // would stay stale.
            set { SetProperty(ref _rotaSelecionada, value); OnPropertyChanged(nameof(TemRotaSelecionada)); }
        }
        public bool TemRotaSelecionada => RotaSelecionada != null;

        #endregion

        #region Propriedades de UI e Filtro

        private string _filtroStatus = "todos";
        public string FiltroStatus
        {
            get => _filtroStatus;
            set => SetProperty(ref _filtroStatus, value);
        }

        /// <summary>
        /// The default window runs from 30 days before today to 7 days after, a 37-day span read on
        /// each CarregarRotas call.
        /// </summary>
        private DateTime _filtroDataInicio = DateTime.Today.AddDays(-30);
        public DateTime FiltroDataInicio
        {
            get => _filtroDataInicio;
            set => SetProperty(ref _filtroDataInicio, value);
        }

        private DateTime _filtroDataFim = DateTime.Today.AddDays(7);
        public DateTime FiltroDataFim
        {
            get => _filtroDataFim;
            set => SetProperty(ref _filtroDataFim, value);
        }

        private RotaEntrega? _rotaAtual;
        /// <summary>
        /// Route being created, edited or viewed in the edit panel; null while the list is shown,
        /// because Voltar clears it.
        /// </summary>
        public RotaEntrega? RotaAtual
        {
            get => _rotaAtual;
            set => SetProperty(ref _rotaAtual, value);
        }

        private bool _isListaVisivel = true;
        /// <summary>
        /// IsListaVisivel and IsEdicaoVisivel are always set as an opposite pair, switching between
        /// the list panel and the edit panel.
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
        /// Set true only by ExecutarNovaRota; SalvarRota reads it to choose between inserting a new
        /// route and updating an existing one.
        /// </summary>
        public bool IsIncluindo
        {
            get => _isIncluindo;
            set => SetProperty(ref _isIncluindo, value);
        }

        private int _tabSelecionada;
        public int TabSelecionada
        {
            get => _tabSelecionada;
            set => SetProperty(ref _tabSelecionada, value);
        }

        #endregion

        #region Pedidos Pendentes e Otimização

        private ObservableCollection<PedidoPendenteEntrega> _pedidosPendentes = new();
        /// <summary>
        /// Orders that can still be added to the route; AdicionarPedidosSelecionados removes from
        /// it and RemoverEntregaSelecionada puts entries back.
        /// </summary>
        public ObservableCollection<PedidoPendenteEntrega> PedidosPendentes
        {
            get => _pedidosPendentes;
            set => SetProperty(ref _pedidosPendentes, value);
        }

        private Dictionary<string, List<PedidoPendenteEntrega>> _pedidosAgrupados = new();
        /// <summary>
        /// Region key to orders, computed once per load in CarregarPedidosPendentes; later moves
        /// between the pending list and the route do not regroup it.
        /// </summary>
        public Dictionary<string, List<PedidoPendenteEntrega>> PedidosAgrupados
        {
            get => _pedidosAgrupados;
            set => SetProperty(ref _pedidosAgrupados, value);
        }

        /// <summary>
        /// Keeps pending orders from being reloaded within one edit session, which would bring back
        /// orders already moved into the route; set only after a successful load, and cleared by
        /// Voltar.
        /// </summary>
        private bool _isPedidosCarregados;
        private int _totalRotasHoje;
        public int TotalRotasHoje
        {
            get => _totalRotasHoje;
            set => SetProperty(ref _totalRotasHoje, value);
        }

        private int _totalEntregasPendentes;
        public int TotalEntregasPendentes
        {
            get => _totalEntregasPendentes;
            set => SetProperty(ref _totalEntregasPendentes, value);
        }

        private int _totalEntregasRealizadas;
        public int TotalEntregasRealizadas
        {
            get => _totalEntregasRealizadas;
            set => SetProperty(ref _totalEntregasRealizadas, value);
        }

        private string _statusOtimizacao = "";
        /// <summary>
        /// Status and progress text for the edit panel, also used to show errors from loading and
        /// optimizing.
        /// </summary>
        public string StatusOtimizacao
        {
            get => _statusOtimizacao;
            set => SetProperty(ref _statusOtimizacao, value);
        }

        #endregion

        #region Itens da Rota (Entregas)

        private ObservableCollection<EntregaItem> _entregasRota = new();
        /// <summary>
        /// Stops of RotaAtual in their current sequence; the optimizer replaces it with a new
        /// collection, while add and remove change it in place.
        /// </summary>
        public ObservableCollection<EntregaItem> EntregasRota
        {
            get => _entregasRota;
            set => SetProperty(ref _entregasRota, value);
        }

        private EntregaItem? _entregaSelecionada;
        public EntregaItem? EntregaSelecionada
        {
            get => _entregaSelecionada;
            // Raises TemEntregaSelecionada, which the remove and mark-delivered commands use as
            // their enable condition.
            set { SetProperty(ref _entregaSelecionada, value); OnPropertyChanged(nameof(TemEntregaSelecionada)); }
        }
        public bool TemEntregaSelecionada => EntregaSelecionada != null;

        #endregion

        #region Commands

        public ICommand PesquisarCommand { get; }
        public ICommand NovaRotaCommand { get; }
        public ICommand EditarRotaCommand { get; }
        public ICommand ExcluirRotaCommand { get; }
        public ICommand VisualizarRotaCommand { get; }
        public ICommand VoltarCommand { get; }
        public ICommand VoltarListaCommand { get; }
        public ICommand VoltarMenuCommand { get; }
        public ICommand CarregarPedidosPendentesCommand { get; }
        public ICommand SelecionarTodosCommand { get; }
        public ICommand AdicionarSelecionadosCommand { get; }
        public ICommand RemoverEntregaCommand { get; }
        public ICommand OtimizarRotaCommand { get; }
        public ICommand SalvarRotaCommand { get; }
        public ICommand IniciarRotaCommand { get; }
        public ICommand ConcluirRotaCommand { get; }
        public ICommand CancelarRotaCommand { get; }
        public ICommand MarcarEntregueCommand { get; }
        public ICommand MarcarNaoEntregueCommand { get; }

        #endregion

        /// <summary>
        /// Builds every command and then starts the first list load without awaiting it;
        /// CarregarRotas catches its own exceptions, so the discarded task does not fault
        /// unobserved.
        /// </summary>
        public EntregaRotaViewModel(IEntregaRotaRepository rotaRepo, IRotaOtimizacaoService otimizacao)
        {
            _rotaRepo = rotaRepo;
            _otimizacao = otimizacao;

            PesquisarCommand = new AsyncRelayCommand(async _ => await CarregarRotas());
            NovaRotaCommand = new AsyncRelayCommand(async _ => await ExecuteAsync(ExecutarNovaRota));
            // Edit, delete, view and the three status commands pass TemRotaSelecionada as their
            // can-execute condition; the methods still recheck for null themselves.
            EditarRotaCommand = new AsyncRelayCommand(async _ => await ExecutarEditarRota(), _ => TemRotaSelecionada);
            ExcluirRotaCommand = new AsyncRelayCommand(async _ => await ExecutarExcluirRota(), _ => TemRotaSelecionada);
            VisualizarRotaCommand = new AsyncRelayCommand(async _ => await ExecutarVisualizarRota(), _ => TemRotaSelecionada);
            // Both back commands leave the edit panel and reload the list, so changes made to a
            // list instance during editing are dropped.
            VoltarCommand = new RelayCommand(_ => { Voltar(); _ = CarregarRotas(); });
            VoltarListaCommand = new RelayCommand(_ => { Voltar(); _ = CarregarRotas(); });
            
            VoltarMenuCommand = new RelayCommand(_ =>
            {
                // Goes back in navigation history if possible, otherwise opens the dashboard, so
                // the command always leaves this screen.
                if (NavigationService.CanGoBack)
                    NavigationService.GoBack();
                else
                    NavigationService.NavigateTo<DashboardViewModel>();
            });

            CarregarPedidosPendentesCommand = new AsyncRelayCommand(async _ => await CarregarPedidosPendentes());
            SelecionarTodosCommand = new RelayCommand(_ => SelecionarTodosPendentes());
            AdicionarSelecionadosCommand = new RelayCommand(_ => AdicionarPedidosSelecionados());
            RemoverEntregaCommand = new RelayCommand(_ => RemoverEntregaSelecionada(),_ => TemEntregaSelecionada);
            OtimizarRotaCommand = new RelayCommand(_ => ExecutarOtimizacao());
            SalvarRotaCommand = new AsyncRelayCommand(async _ => await SalvarRota());
            IniciarRotaCommand = new AsyncRelayCommand(async _ => await AlterarStatusRota("em_rota"), _ => TemRotaSelecionada);
            ConcluirRotaCommand = new AsyncRelayCommand(async _ => await AlterarStatusRota("concluida"), _ => TemRotaSelecionada);
            CancelarRotaCommand = new AsyncRelayCommand(async _ => await AlterarStatusRota("cancelada"), _ => TemRotaSelecionada);
            MarcarEntregueCommand = new AsyncRelayCommand(async _ => await MarcarStatusEntrega("entregue"), _ => TemEntregaSelecionada);
            MarcarNaoEntregueCommand = new AsyncRelayCommand(async _ => await MarcarStatusEntrega("nao_entregue"), _ => TemEntregaSelecionada);

            _ = CarregarRotas();
        }

        /// <summary>
        /// Company id comes from the logged-in user, then from the current company, and falls back
        /// to Guid.Empty when neither is set.
        /// </summary>
        public Guid EmpresaId => App.UsuarioLogado?.EmpresaId ?? App.EmpresaAtual?.Id ?? Guid.Empty;

        #region Métodos de Carregamento

        /// <summary>
        /// Reloads the route list with the current filters and recomputes the two summary counters
        /// from that list only.
        /// </summary>
        private async Task CarregarRotas()
        {
            try
            {
                IsLoading = true;
                string? status = FiltroStatus == "todos" ? null : FiltroStatus;
                var lista = await _rotaRepo.ListarPorEmpresa(EmpresaId, FiltroDataInicio, FiltroDataFim, status);
                Rotas = new ObservableCollection<RotaEntrega>(lista);

                var hoje = DateTime.Today;
                // Counts only routes inside the loaded date window whose DataRota falls on today,
                // ignoring the time part.
                TotalRotasHoje = Rotas.Count(r => r.DataRota.Date == hoje);
                // Sums stops, not routes: two concluded routes with 4 and 6 stops give 10.
                TotalEntregasRealizadas = Rotas.Where(r => r.Status == "concluida").Sum(r => r.TotalParadas);
            }
            catch (Exception ex)
            {
                MessageService?.ShowError("Erro ao carregar rotas: " + ex.Message, "Erro");
            }
            finally
            {
                IsLoading = false;
            }
        }

        /// <summary>
        /// Fetches pending orders and groups them by region. Progress goes to StatusOtimizacao
        /// instead of a dialog, so failures show inline in the edit panel.
        /// </summary>
        private async Task CarregarPedidosPendentes()
        {
            try
            {
                IsLoading = true;
                StatusOtimizacao = "Buscando pedidos aprovados pendentes de entrega...";

                var pedidos = await _rotaRepo.ListarPedidosPendentesEntrega(EmpresaId);
                PedidosPendentes = new ObservableCollection<PedidoPendenteEntrega>(pedidos);
                TotalEntregasPendentes = PedidosPendentes.Count;

                // Agrupar por região para sugestão visual
                StatusOtimizacao = "Agrupando pedidos por corredor logístico (IA)...";
                // ToList passes the service a snapshot, so the grouping does not follow later
                // changes to PedidosPendentes.
                PedidosAgrupados = _otimizacao.AgruparPorRegiao(PedidosPendentes.ToList());
                OnPropertyChanged(nameof(PedidosAgrupados));

                // With 12 orders in 3 regions the text reads "12 pedido(s) pendente(s) — 3
                // região(ões)".
                StatusOtimizacao = $"{PedidosPendentes.Count} pedido(s) pendente(s) — {PedidosAgrupados.Count} região(ões)";
                _isPedidosCarregados = true;
            }
            catch (Exception ex)
            {
                StatusOtimizacao = "Erro: " + ex.Message;
            }
            finally
            {
                IsLoading = false;
            }
        }

        #endregion

        #region Ações CRUD

        /// <summary>
        /// Starts a new route. It asks the repository for the next route number, then fills
        /// RotaAtual with today's date and the current user as creator.
        /// </summary>
        private async Task ExecutarNovaRota()
        {
            var proximoNumero = await _rotaRepo.ObterProximoNumero(EmpresaId);
            RotaAtual = new RotaEntrega
            {
                Numero = proximoNumero,
                EmpresaId = EmpresaId,
                DataRota = DateTime.Today,
                CriadoPor = App.UsuarioLogado?.Nome
            };
            EntregasRota = new ObservableCollection<EntregaItem>();
            IsIncluindo = true;
            
            IsListaVisivel = false;
            IsEdicaoVisivel = true;
            // Only a new route resets the tab to the first one; edit and view keep whatever tab
            // was last shown.
            TabSelecionada = 0;
            StatusOtimizacao = "";

            // Carregar pedidos pendentes automaticamente ao criar nova rota
            if (!_isPedidosCarregados)
                await CarregarPedidosPendentes();
        }

        /// <summary>
        /// Opens the selected route for editing, with its stored items and, once per session, the
        /// pending orders.
        /// </summary>
        private async Task ExecutarEditarRota()
        {
            if (RotaSelecionada == null) return;
            // The edit works directly on the list instance, so going back reloads the list with
            // CarregarRotas to discard unsaved changes.
            RotaAtual = RotaSelecionada;
            // Sets the modifier name before any save; it reaches the database only if SalvarRota
            // is run.
            RotaAtual.AlteradoPor = App.UsuarioLogado?.Nome;

            var itens = await _rotaRepo.ListarItensPorRota(RotaAtual.Id);
            EntregasRota = new ObservableCollection<EntregaItem>(itens);
            
            IsIncluindo = false;
            IsListaVisivel = false;
            IsEdicaoVisivel = true;

            if (!_isPedidosCarregados)
                await CarregarPedidosPendentes();
        }

        /// <summary>
        /// Shares the edit panel with ExecutarEditarRota, but sets no modifier name and does not
        /// load pending orders.
        /// </summary>
        private async Task ExecutarVisualizarRota()
        {
            if (RotaSelecionada == null) return;
            RotaAtual = RotaSelecionada;

            var itens = await _rotaRepo.ListarItensPorRota(RotaAtual.Id);
            EntregasRota = new ObservableCollection<EntregaItem>(itens);
            
            IsIncluindo = false;
            IsListaVisivel = false;
            IsEdicaoVisivel = true;
        }

        /// <summary>
        /// Deletes only routes still in "pendente" status, and only after the user confirms.
        /// </summary>
        private async Task ExecutarExcluirRota()
        {
            if (RotaSelecionada == null) return;
            if (RotaSelecionada.Status != "pendente")
            {
                MessageService?.ShowWarning("Só é possível excluir rotas com status 'Pendente'.", "Aviso");
                return;
            }
            
            // Comparing to true means a null MessageService or a declined or cancelled dialog
            // leaves the route untouched.
            if (MessageService?.Confirm($"Excluir a Rota #{RotaSelecionada.Numero} e todas as suas entregas?", "Confirmar Exclusão") == true)
            {
                await _rotaRepo.Excluir(RotaSelecionada.Id);
                await CarregarRotas();
            }
        }

        #endregion

        #region Gestão de Entregas na Rota

        /// <summary>
        /// Toggles selection: if every order is already selected, all are cleared; otherwise all
        /// are selected. With 3 orders and 2 selected, all 3 become selected.
        /// </summary>
        private void SelecionarTodosPendentes()
        {
            var todosSelecionados = PedidosPendentes.All(p => p.Selecionado);
            foreach (var p in PedidosPendentes)
                p.Selecionado = !todosSelecionados;
        }

        /// <summary>
        /// Moves the selected pending orders into the route as new stops, appended after the
        /// existing ones.
        /// </summary>
        private void AdicionarPedidosSelecionados()
        {
            if (RotaAtual == null) return;
            // The copy made by ToList is needed because the loop removes items from
            // PedidosPendentes while iterating.
            var selecionados = PedidosPendentes.Where(p => p.Selecionado).ToList();
            if (!selecionados.Any())
            {
                MessageService?.ShowInfo("Selecione ao menos um pedido.", "Informação");
                return;
            }

            // Numbering continues from the current count: with 2 stops, two newly added orders get
            // sequence 3 and 4.
            int seq = EntregasRota.Count;
            foreach (var ped in selecionados)
            {
                // Evitar duplicatas
                if (EntregasRota.Any(e => e.PedidoVendaId == ped.PedidoId))
                    continue;

                seq++;
                // The coordinates come from the city's reference point, not from the street
                // address. When no point is found, latitude and longitude stay 0, which the
                // optimizer reads as a stop without location.
                var pr = _otimizacao.ObterPontoReferencia(ped.Cidade);
                var entrega = new EntregaItem
                {
                    RotaId = RotaAtual.Id,
                    PedidoVendaId = ped.PedidoId,
                    PedidoNumero = ped.PedidoNumero,
                    ClienteId = ped.ClienteId,
                    ClienteNome = ped.ClienteNome,
                    Sequencia = seq,
                    Cidade = ped.Cidade,
                    Uf = ped.Uf ?? "SP",
                    Endereco = ped.Endereco,
                    Bairro = ped.Bairro,
                    Cep = ped.Cep,
                    Latitude = pr?.Latitude ?? 0,
                    Longitude = pr?.Longitude ?? 0,
                    TelefoneContato = ped.Telefone,
                    PesoKg = ped.PesoKg
                };
                EntregasRota.Add(entrega);
                PedidosPendentes.Remove(ped);
            }
            // Refreshes stop count, weight and volume on RotaAtual after the batch.
            AtualizarMetricasRota();
            StatusOtimizacao = $"{EntregasRota.Count} entrega(s) na rota. Clique em 'Otimizar Rota (IA)' para calcular a melhor sequência.";
        }

        /// <summary>
        /// Takes the selected stop out of the route and rebuilds a pending-order entry from the
        /// stop's own fields. A null PedidoVendaId becomes Guid.Empty.
        /// </summary>
        private void RemoverEntregaSelecionada()
        {
            if (EntregaSelecionada == null) return;
            
            // Devolver para pendentes
            PedidosPendentes.Add(new PedidoPendenteEntrega
            {
                PedidoId = EntregaSelecionada.PedidoVendaId ?? Guid.Empty,
                PedidoNumero = EntregaSelecionada.PedidoNumero,
                ClienteNome = EntregaSelecionada.ClienteNome,
                ClienteId = EntregaSelecionada.ClienteId,
                Cidade = EntregaSelecionada.Cidade,
                Uf = EntregaSelecionada.Uf,
                Endereco = EntregaSelecionada.Endereco,
                Bairro = EntregaSelecionada.Bairro,
                Cep = EntregaSelecionada.Cep,
                Telefone = EntregaSelecionada.TelefoneContato,
                PesoKg = EntregaSelecionada.PesoKg
            });

            EntregasRota.Remove(EntregaSelecionada);
            // Remaining stops keep their Sequencia values, so numbering can have gaps until the
            // route is optimized again.
            AtualizarMetricasRota();
        }

        /// <summary>
        /// Reorders the stops and stores distance, time, stop count and the ordered id list on
        /// RotaAtual. A route with no stops is left as is.
        /// </summary>
        private void ExecutarOtimizacao()
        {
            if (RotaAtual == null || !EntregasRota.Any())
                return;

            StatusOtimizacao = "Calculando rota otimizada (Nearest Neighbor + 2-opt)...";
            try
            {
                var otimizada = _otimizacao.OtimizarRota(EntregasRota.ToList());
                // A new collection is assigned rather than reordering in place, so the bound list
                // is swapped through the property setter.
                EntregasRota = new ObservableCollection<EntregaItem>(otimizada);

                var (distKm, tempoMin) = _otimizacao.CalcularMetricasRota(otimizada);
                RotaAtual.DistanciaTotalKm = distKm;
                RotaAtual.TempoEstimadoMin = tempoMin;
                RotaAtual.TotalParadas = otimizada.Count;
                RotaAtual.IsOtimizada = true;
                // The optimized order is stored as a JSON array of the items' Id values, in route
                // order.
                RotaAtual.OrdemOtimizada = JsonConvert.SerializeObject(otimizada.Select(e => e.Id));
                // Raised by hand because only members of the RotaAtual object changed, not the
                // reference held in the property.
                OnPropertyChanged(nameof(RotaAtual));

                AtualizarMetricasRota();

                // Each city appears once in the summary path, however many stops it has.
                var sequenciaResumo = otimizada.Select(e => e.Cidade).Distinct();
                StatusOtimizacao = $"Rota otimizada! {RotaAtual.TotalParadas} paradas | " +
                                   $"{RotaAtual.DistanciaTotalKm:N1} km | {RotaAtual.TempoEstimadoFormatado}\n" +
                                   $"Percurso: Votuporanga → {string.Join(" → ", sequenciaResumo)} → Votuporanga";
            }
            catch (Exception ex)
            {
                StatusOtimizacao = "Erro na otimização: " + ex.Message;
            }
        }

        /// <summary>
        /// Recomputes stop count, total weight and total volume from EntregasRota onto RotaAtual.
        /// Distance and time are left untouched; only ExecutarOtimizacao sets them.
        /// </summary>
        private void AtualizarMetricasRota()
        {
            if (RotaAtual == null) return;
            RotaAtual.TotalParadas = EntregasRota.Count;
            RotaAtual.PesoTotalKg = EntregasRota.Sum(e => e.PesoKg);
            RotaAtual.VolumeTotal = EntregasRota.Sum(e => e.Volume);
            OnPropertyChanged(nameof(RotaAtual));
        }

        #endregion

        #region Salvar e Status

        /// <summary>
        /// Checks driver, vehicle and at least one stop in that order and stops at the first
        /// failure. It then writes the route and its items and returns to the refreshed list.
        /// </summary>
        private async Task SalvarRota()
        {
            if (RotaAtual == null) return;
            if (string.IsNullOrWhiteSpace(RotaAtual.Motorista))
            {
                MessageService?.ShowWarning("Informe o motorista.", "Aviso");
                return;
            }
            if (string.IsNullOrWhiteSpace(RotaAtual.Veiculo))
            {
                MessageService?.ShowWarning("Informe o veículo.", "Aviso");
                return;
            }
            if (!EntregasRota.Any())
            {
                MessageService?.ShowWarning("Adicione ao menos uma entrega.", "Aviso");
                return;
            }

            try
            {
                IsLoading = true;
                RotaAtual.TotalParadas = EntregasRota.Count;

                if (IsIncluindo)
                {
                    // The route is inserted before its items, and each item's RotaId is set after
                    // that insert, so the items point to the route's Id as it stands after
                    // Inserir.
                    await _rotaRepo.Inserir(RotaAtual);
                    foreach (var item in EntregasRota)
                    {
                        item.RotaId = RotaAtual.Id;
                        await _rotaRepo.InserirItem(item);
                    }
                }
                else
                {
                    await _rotaRepo.Atualizar(RotaAtual);
                    // Remover itens antigos e reinserir
                    var antigos = await _rotaRepo.ListarItensPorRota(RotaAtual.Id);
                    foreach (var a in antigos)
                        await _rotaRepo.RemoverItem(a.Id);
                    foreach (var item in EntregasRota)
                    {
                        item.RotaId = RotaAtual.Id;
                        await _rotaRepo.InserirItem(item);
                    }
                }

                MessageService?.ShowSuccess("Rota salva com sucesso!", "Sucesso");
                // Voltar runs before the reload, so the list is fetched only after the edit panel
                // state is cleared.
                Voltar();
                await CarregarRotas();
            }
            catch (Exception ex)
            {
                MessageService?.ShowError("Erro ao salvar: " + ex.Message, "Erro");
            }
            finally
            {
                IsLoading = false;
            }
        }

        /// <summary>
        /// Sends the selected list route to a new status. Routes already concluded or cancelled are
        /// rejected, using the status as it was when the list was loaded.
        /// </summary>
        private async Task AlterarStatusRota(string novoStatus)
        {
            if (RotaSelecionada == null) return;
            if (RotaSelecionada.Status == "concluida" || RotaSelecionada.Status == "cancelada")
            {
                MessageService?.ShowWarning("Rotas concluídas ou canceladas não podem ter o status alterado.", "Aviso");
                return;
            }
            string titulo = RotaEntrega.StatusOptions.GetValueOrDefault(novoStatus, novoStatus);
            
            string? motivo = null;
            // Only cancellation sends a reason, a fixed text; other statuses send null.
            if (novoStatus == "cancelada")
            {
                motivo = "Cancelamento solicitado pelo usuário";
            }

            // Any route not yet concluded or cancelled can be sent to any of the three statuses,
            // and the list is reloaded afterwards to show the result.
            await _rotaRepo.AlterarStatus(RotaSelecionada.Id, novoStatus, motivo, App.UsuarioLogado?.Nome);
            await CarregarRotas();
        }

        /// <summary>
        /// Saves the status of the selected stop and mirrors it on the local object, so the grid
        /// updates without a reload.
        /// </summary>
        private async Task MarcarStatusEntrega(string status)
        {
            if (EntregaSelecionada == null) return;
            // A time is recorded only for "entregue"; "nao_entregue" stores null, which also
            // clears any earlier delivery time locally.
            DateTime? hora = status == "entregue" ? DateTime.Now : null;
            await _rotaRepo.AtualizarStatusEntrega(EntregaSelecionada.Id, status, App.UsuarioLogado?.Nome, hora);
            EntregaSelecionada.StatusEntrega = status;
            EntregaSelecionada.HoraEntrega = hora;
        }

        #endregion

        /// <summary>
        /// Returns to the list and clears edit state. Resetting _isPedidosCarregados makes the next
        /// new or edit session fetch pending orders again.
        /// </summary>
        private void Voltar()
        {
            IsListaVisivel = true;
            IsEdicaoVisivel = false;
            RotaAtual = null;
            // Clears the current collection in place rather than replacing it.
            EntregasRota.Clear();
            StatusOtimizacao = "";
            _isPedidosCarregados = false;
        }
    }
}
