/*
 * Runs the service-invoice (NFS-e) screen. It loads the company's invoices for a date window and
 * filters them in memory. An edit dialog keeps its state in NfseAtual, Itens, NovoItem and the
 * IsIncluindo/IsVisualizando flags, which the include, edit, view, save and close paths all share.
 * The opening paths fill NfseAtual and Itens before raising IsDialogOpen, and FecharDialog resets
 * them. The communication commands work on NotaSelecionada and on the company loaded at start-up:
 * they call INfseNacionalService, store the reply through INfseRepository and reload the list.
 * Changing a date reloads from the repository, while search text and status only refilter the rows
 * already loaded.
 */
using ERP.Virtual.Helpers;
using ERP.Virtual.Models.Cadastros;
using ERP.Virtual.Models.Fiscal;
using ERP.Virtual.Repositories.Cadastros;
using ERP.Virtual.Repositories.Fiscal;
using ERP.Virtual.Services.Fiscal;
using ERP.Virtual.Views.Comercial;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;

namespace ERP.Virtual.ViewModels.Fiscal
{
    /// <summary>
    /// The async command methods catch their own exceptions and report them in message boxes or in
    /// StatusComunicacao. List and save work show progress through IsLoading, and calls to the
    /// authority show it through IsComunicando.
    /// </summary>
    public class NfseViewModel : BaseViewModel
    {
        // ═══════════════════════════════════════════════════════════════════
        // Dependências
        // ═══════════════════════════════════════════════════════════════════

        private readonly INfseRepository _nfseRepo;
        /// <summary>
        /// Talks to the Emissor Nacional, and every call passes _empresaAtual along with it.
        /// </summary>
        private readonly INfseNacionalService _nfseService;
        /// <summary>
        /// Used only to fill the client lookup cache.
        /// </summary>
        private readonly IClienteRepository _clienteRepo;
        private readonly IEmpresaRepository _empresaRepo;

        /// <summary>
        /// Holds active clients only. It is filled at start-up, and filled again by the client
        /// lookup if it is empty. A failed load leaves it as an empty list instead of throwing.
        /// </summary>
        private List<Cliente> _clientesCache = new();

        /// <summary>
        /// The logged-in user's company, loaded once in InicializarAsync. Include, emit, cancel,
        /// consult and status check stop early while it is null, and the environment badge falls
        /// back to homologation.
        /// </summary>
        private Empresa? _empresaAtual;

        // ═══════════════════════════════════════════════════════════════════
        // Estado
        // ═══════════════════════════════════════════════════════════════════

        private ObservableCollection<NotaFiscalServico> _notas = new();
        public ObservableCollection<NotaFiscalServico> Notas
        {
            get => _notas;
            set
            {
                // The filter runs here on every assignment, so each reload in CarregarAsync also
                // rebuilds NotasFiltradas with the current search and status.
                SetProperty(ref _notas, value);
                AtualizarListaFiltrada();
            }
        }

        private ObservableCollection<NotaFiscalServico> _notasFiltradas = new();
        /// <summary>
        /// AtualizarListaFiltrada replaces this collection as a whole instead of editing it in
        /// place.
        /// </summary>
        public ObservableCollection<NotaFiscalServico> NotasFiltradas
        {
            get => _notasFiltradas;
            set => SetProperty(ref _notasFiltradas, value);
        }

        private NotaFiscalServico? _notaSelecionada;
        /// <summary>
        /// The CanExecute predicates of the edit, view, emit, cancel, consult, XML and URL commands
        /// all read this value.
        /// </summary>
        public NotaFiscalServico? NotaSelecionada
        {
            get => _notaSelecionada;
            set => SetProperty(ref _notaSelecionada, value);
        }

        private string _searchText = string.Empty;
        /// <summary>
        /// Only an actual change refilters, and that refilter works purely in memory against Notas
        /// without touching the repository.
        /// </summary>
        public string SearchText { get => _searchText; set { if (SetProperty(ref _searchText, value)) AtualizarListaFiltrada(); } }

        private string? _filtroStatus;
        /// <summary>
        /// Null or blank means no status filter. Any other value must equal Status exactly, for
        /// example "autorizada".
        /// </summary>
        public string? FiltroStatus { get => _filtroStatus; set { if (SetProperty(ref _filtroStatus, value)) AtualizarListaFiltrada(); } }

        private DateTime _dataInicio = DateTime.Today.AddMonths(-1);
        /// <summary>
        /// Defaults to one month before today. A changed value starts a repository reload without
        /// awaiting it, and CarregarAsync catches its own errors.
        /// </summary>
        public DateTime DataInicio { get => _dataInicio; set { if (SetProperty(ref _dataInicio, value)) _ = CarregarAsync(); } }

        private DateTime _dataFim = DateTime.Today;
        /// <summary>
        /// Defaults to today. Like DataInicio, a changed value starts a reload without awaiting it.
        /// </summary>
        public DateTime DataFim { get => _dataFim; set { if (SetProperty(ref _dataFim, value)) _ = CarregarAsync(); } }

        /// <summary>
        /// The null key means "no status filter" and lines up with the null check in the filter.
        /// </summary>
        public static List<KeyValuePair<string?, string>> StatusFiltro => new()
        {
            new KeyValuePair<string?, string>(null,         "Todos"),
            new KeyValuePair<string?, string>("digitacao",  "Em Digitação"),
            new KeyValuePair<string?, string>("enviada",    "Aguardando"),
            new KeyValuePair<string?, string>("autorizada", "Autorizadas"),
            new KeyValuePair<string?, string>("cancelada",  "Canceladas"),
            new KeyValuePair<string?, string>("rejeitada",  "Rejeitadas")
        };

        // ═══════════════════════════════════════════════════════════════════
        // Dialog
        // ═══════════════════════════════════════════════════════════════════

        private bool _isDialogOpen;
        public bool IsDialogOpen { get => _isDialogOpen; set => SetProperty(ref _isDialogOpen, value); }

        private bool _isIncluindo;
        /// <summary>
        /// Save reads this flag to choose between inserting a new note and updating an existing
        /// one.
        /// </summary>
        public bool IsIncluindo { get => _isIncluindo; set => SetProperty(ref _isIncluindo, value); }

        private bool _isVisualizando;
        /// <summary>
        /// In view mode, cancelling closes the dialog without asking, and LimparClienteCommand is
        /// disabled.
        /// </summary>
        public bool IsVisualizando { get => _isVisualizando; set => SetProperty(ref _isVisualizando, value); }

        private string _dialogTitle = string.Empty;
        public string DialogTitle { get => _dialogTitle; set => SetProperty(ref _dialogTitle, value); }

        private NotaFiscalServico? _nfseAtual;
        /// <summary>
        /// The working copy bound to the dialog. For edit and view it is a clone, so the listed
        /// note stays unchanged until a save reloads the list.
        /// </summary>
        public NotaFiscalServico? NfseAtual { get => _nfseAtual; set => SetProperty(ref _nfseAtual, value); }

        // Itens (composição do serviço)
        private ObservableCollection<ItemServico> _itens = new();
        /// <summary>
        /// The rows of the open dialog. On save, the stored items for the note are replaced with
        /// exactly this set.
        /// </summary>
        public ObservableCollection<ItemServico> Itens { get => _itens; set => SetProperty(ref _itens, value); }

        // Novo item (grid de inclusão)
        private ItemServico _novoItem = new() { Ordem = 1 };
        /// <summary>
        /// Input buffer for the next row. Its Ordem is kept one above the current row count.
        /// </summary>
        public ItemServico NovoItem { get => _novoItem; set => SetProperty(ref _novoItem, value); }

        // ═══════════════════════════════════════════════════════════════════
        // Comunicação
        // ═══════════════════════════════════════════════════════════════════

        private string _statusComunicacao = string.Empty;
        /// <summary>
        /// A single line of text that reports the last exchange with the authority, with success or
        /// failure markers.
        /// </summary>
        public string StatusComunicacao { get => _statusComunicacao; set => SetProperty(ref _statusComunicacao, value); }

        private bool _isComunicando;
        public bool IsComunicando { get => _isComunicando; set => SetProperty(ref _isComunicando, value); }

        // Ambiente badge (bound no UserControl)
        public string AmbienteAtual => (_empresaAtual?.AmbienteNfe ?? "2") == "2" ? "🔶 HOMOLOGAÇÃO" : "✅ PRODUÇÃO";
        /// <summary>
        /// Any value other than "1" counts as homologation here, including a company that is
        /// missing or has no setting.
        /// </summary>
        public bool IsHomologacao => _empresaAtual?.AmbienteNfe != "1";

        // ═══════════════════════════════════════════════════════════════════
        // Commands
        // ═══════════════════════════════════════════════════════════════════

        public ICommand IncluirCommand { get; }
        public ICommand AlterarCommand { get; }
        public ICommand VisualizarCommand { get; }
        public ICommand SalvarCommand { get; }
        public ICommand CancelarDialogCommand { get; }
        public ICommand FecharDialogCommand { get; }
        public ICommand VoltarCommand { get; }
        public ICommand EmitirCommand { get; }
        public ICommand CancelarNfseCommand { get; }
        public ICommand ConsultarCommand { get; }
        public ICommand StatusServicoCommand { get; }
        public ICommand VisualizarXmlCommand { get; }
        public ICommand AbrirUrlNfseCommand { get; }
        public ICommand AbrirPastaLogsCommand { get; }
        public ICommand AdicionarItemCommand { get; }
        public ICommand RemoverItemCommand { get; }
        public ICommand BuscarClienteCommand { get; }
        public ICommand LimparClienteCommand { get; }
        public ICommand LimparFiltrosCommand { get; }

        // ═══════════════════════════════════════════════════════════════════
        // Construtor
        // ═══════════════════════════════════════════════════════════════════

        public NfseViewModel()
        {
            _nfseRepo = App.GetService<INfseRepository>();
            _nfseService = App.GetService<INfseNacionalService>();
            _clienteRepo = App.GetService<IClienteRepository>();
            _empresaRepo = App.GetService<IEmpresaRepository>();

            // A command built without a second argument has no enabling condition in this class.
            // Those with one are enabled only while their predicate holds.
            IncluirCommand = new RelayCommand(async _ => await ExecutarIncluirAsync());
            AlterarCommand = new RelayCommand(_ => ExecutarAlterar(), _ => NotaSelecionada != null);
            VisualizarCommand = new RelayCommand(_ => ExecutarVisualizar(), _ => NotaSelecionada != null);
            SalvarCommand = new RelayCommand(async _ => await ExecutarSalvarAsync());
            CancelarDialogCommand = new RelayCommand(_ => ExecutarCancelarDialog());
            FecharDialogCommand = new RelayCommand(_ => FecharDialog());
            VoltarCommand = new RelayCommand(_ =>
            {
                // Volta pro menu que abriu (fiscal); se não houver, vai pro Dashboard
                if (NavigationService.CanGoBack)
                    NavigationService.GoBack();
                else
                    NavigationService.NavigateTo<DashboardViewModel>();
            });
            // Emit requires PodeEnviar and cancel requires PodeCancelar on the selected note. The
            // methods they call check the same flags again before doing anything.
            EmitirCommand = new RelayCommand(async _ => await ExecutarEmitirAsync(), _ => NotaSelecionada?.PodeEnviar == true);
            CancelarNfseCommand = new RelayCommand(async _ => await ExecutarCancelarNfseAsync(), _ => NotaSelecionada?.PodeCancelar == true);
            ConsultarCommand = new RelayCommand(async _ => await ExecutarConsultarAsync(), _ => NotaSelecionada != null);
            StatusServicoCommand = new RelayCommand(async _ => await ExecutarStatusServicoAsync());
            VisualizarXmlCommand = new RelayCommand(_ => ExecutarVisualizarXml(), _ => NotaSelecionada != null);
            AbrirUrlNfseCommand = new RelayCommand(_ => ExecutarAbrirUrl(), _ => !string.IsNullOrWhiteSpace(NotaSelecionada?.UrlNfse));
            AbrirPastaLogsCommand = new RelayCommand(_ => AppFolders.AbrirNoExplorer(AppFolders.Logs));
            AdicionarItemCommand = new RelayCommand(_ => ExecutarAdicionarItem());
            // The parameter is the row's own item, so the command is disabled for any argument
            // that is not an ItemServico.
            RemoverItemCommand = new RelayCommand(p => ExecutarRemoverItem(p as ItemServico), p => p is ItemServico);
            BuscarClienteCommand = new RelayCommand(async _ => await ExecutarBuscarClienteAsync());
            // Clearing the client is allowed only while a dialog is open and not in view mode.
            LimparClienteCommand = new RelayCommand(_ => LimparCliente(), _ => NfseAtual != null && !IsVisualizando);
            LimparFiltrosCommand = new RelayCommand(_ => LimparFiltros());

            // Started without awaiting because a constructor cannot await. InicializarAsync
            // catches every exception itself, so a failure shows as a message instead of escaping.
            _ = InicializarAsync();
        }

        // ═══════════════════════════════════════════════════════════════════
        // Carregamento / Filtros
        // ═══════════════════════════════════════════════════════════════════

        private async Task InicializarAsync()
        {
            try
            {
                IsLoading = true;
                LoadingMessage = "Carregando módulo NFS-e...";

                // With no logged-in user, the company lookup uses Guid.Empty.
                var empresaId = App.UsuarioLogado?.EmpresaId ?? Guid.Empty;
                _empresaAtual = await _empresaRepo.BuscarPorId(empresaId);
                // The badge properties are computed from _empresaAtual, which has no notifying
                // setter, so their change is raised by hand after the load.
                OnPropertyChanged(nameof(AmbienteAtual));
                OnPropertyChanged(nameof(IsHomologacao));

                // The invoice list loads before the client cache. Errors from CarregarAsync are
                // reported there, and the cache swallows its own errors, so this catch mostly
                // covers the company lookup.
                await CarregarAsync();
                await CarregarClientesCacheAsync();
            }
            catch (Exception ex) 
            { 
                MessageService.ShowError($"Erro ao inicializar NFS-e: {ex.Message}", "Erro"); 
            }
            finally 
            { 
                // CarregarAsync also clears IsLoading, so the flag drops after the list loads and
                // does not come back on for the cache load.
                IsLoading = false; 
            }
        }

        private async Task CarregarAsync()
        {
            try
            {
                IsLoading = true;
                LoadingMessage = "Carregando NFS-e...";

                var empresaId = App.UsuarioLogado?.EmpresaId ?? Guid.Empty;
                // Status is passed as null, so the whole period comes back and status filtering
                // stays in memory.
                var lista = await _nfseRepo.ListarPorEmpresa(
                    empresaId,
                    status: null,
                    dataInicio: _dataInicio,
                    dataFim: _dataFim
                );

                // Assigning through the property reruns the filter, so the current search and
                // status apply to the new rows.
                Notas = new ObservableCollection<NotaFiscalServico>(lista);
            }
            catch (Exception ex) 
            { 
                MessageService.ShowError($"Erro ao carregar NFS-e: {ex.Message}", "Erro"); 
            }
            finally 
            { 
                IsLoading = false; 
            }
        }

        private async Task CarregarClientesCacheAsync()
        {
            try
            {
                var empresaId = App.UsuarioLogado?.EmpresaId ?? Guid.Empty;
                var all = await _clienteRepo.ListarPorEmpresa(empresaId);
                // Status must equal "ativo" exactly, so clients with any other or a missing status
                // never appear in the lookup.
                _clientesCache = all.Where(c => c.Status == "ativo").ToList();
            }
            catch { _clientesCache = new(); }
        }

        private void AtualizarListaFiltrada()
        {
            // A null list gives an empty filtered list instead of an exception.
            if (Notas == null) { NotasFiltradas = new(); return; }

            IEnumerable<NotaFiscalServico> filtrado = Notas;

            if (!string.IsNullOrWhiteSpace(SearchText))
            {
                // The term is lower-cased and trimmed. TomadorNome is lower-cased too, so "silva"
                // finds "SILVA SERVIÇOS", while the NFS-e number, access key and formatted number
                // are compared as stored.
                var search = SearchText.ToLower().Trim();
                filtrado = filtrado.Where(n =>
                    (n.TomadorNome?.ToLower().Contains(search) == true) ||
                    (n.NumeroNfse?.Contains(search) == true) ||
                    (n.ChaveAcesso?.Contains(search) == true) ||
                    (n.NumeroFormatado.Contains(search)));
            }

            // Every status of the period is loaded, so changing the status only filters here.
            if (!string.IsNullOrWhiteSpace(FiltroStatus))
                filtrado = filtrado.Where(n => n.Status == FiltroStatus);

            // The result is copied into a new collection, so later changes to Notas do not show up
            // until the filter runs again.
            NotasFiltradas = new ObservableCollection<NotaFiscalServico>(filtrado);
        }

        private void LimparFiltros()
        {
            // The status is written to the field with a manual notification, so it triggers no
            // filtering pass of its own. The setters below refilter or reload only when their
            // values actually change.
            _filtroStatus = null;
            OnPropertyChanged(nameof(FiltroStatus));
            SearchText = string.Empty;
            // Each date that changes starts its own reload, so resetting both dates can start two
            // loads.
            DataInicio = DateTime.Today.AddMonths(-1);
            DataFim = DateTime.Today;
        }

        // ═══════════════════════════════════════════════════════════════════
        // Incluir / Alterar / Visualizar
        // ═══════════════════════════════════════════════════════════════════

        private async Task ExecutarIncluirAsync()
        {
            // A note cannot be prepared without the company, because its environment, CNAE and
            // place of service come from there.
            if (_empresaAtual == null) 
            { 
                MessageService.ShowWarning("Empresa não configurada.", "Aviso"); 
                return; 
            }

            try
            {
                var empresaId = App.UsuarioLogado?.EmpresaId ?? Guid.Empty;
                // The number is asked for in series "1", which matches the Serie set below. The
                // DPS number comes from a separate sequence.
                int numero = await _nfseRepo.ObterProximoNumero(empresaId, "1");
                long numeroDps = await _nfseRepo.ObterProximoNumeroDps(empresaId);

                // The environment falls back to "2" when the company has none. CNAE, IBGE code and
                // city of service start from the company's data and can be edited in the dialog.
                NfseAtual = new NotaFiscalServico
                {
                    Id = Guid.NewGuid(),
                    EmpresaId = empresaId,
                    Numero = numero,
                    NumeroDps = numeroDps,
                    Serie = "1",
                    Ambiente = _empresaAtual.AmbienteNfe ?? "2",
                    DataEmissao = DateTime.Now,
                    DataCompetencia = DateTime.Today,
                    Cnae = _empresaAtual.Cnae,
                    CodigoIbgeLocalPrestacao = _empresaAtual.CodigoIbge,
                    CidadeLocalPrestacao = _empresaAtual.Cidade
                };

                Itens = new ObservableCollection<ItemServico>();
                NovoItem = new ItemServico { Ordem = 1 };

                // D9 pads to nine digits, so number 42 shows as "Nº 000000042".
                DialogTitle = $"Nova NFS-e — Nº {numero:D9}";
                // The mode flags are set before IsDialogOpen, so the dialog opens already in
                // include mode.
                IsIncluindo = true; IsVisualizando = false; IsDialogOpen = true;
            }
            catch (Exception ex) 
            { 
                MessageService.ShowError($"Erro ao preparar NFS-e: {ex.Message}", "Erro"); 
            }
        }

        private void ExecutarAlterar()
        {
            if (NotaSelecionada == null) return;
            // Only "autorizada" is blocked here. Notes in any other status open for editing.
            if (NotaSelecionada.Status == "autorizada")
            { 
                MessageService.ShowWarning("NFS-e autorizada não pode ser editada. Use 'Cancelar NFS-e'.", "Aviso"); 
                return; 
            }

            // Clonar copies the header fields but not the items. The items are loaded into Itens
            // separately on the next line.
            NfseAtual = Clonar(NotaSelecionada);
            // Itens is a new collection, so adding or removing rows in the dialog does not change
            // the list held in NotaSelecionada.Itens.
            Itens = new ObservableCollection<ItemServico>(NotaSelecionada.Itens);
            // The next order follows the existing rows, so a note with 3 items gives Ordem 4.
            NovoItem = new ItemServico { Ordem = Itens.Count + 1 };

            DialogTitle = $"Editar NFS-e Nº {NfseAtual.NumeroFormatado}";
            IsIncluindo = false; IsVisualizando = false; IsDialogOpen = true;
        }

        private void ExecutarVisualizar()
        {
            if (NotaSelecionada == null) return;
            NfseAtual = Clonar(NotaSelecionada);
            Itens = new ObservableCollection<ItemServico>(NotaSelecionada.Itens);
            NovoItem = new ItemServico { Ordem = Itens.Count + 1 };

            // Uses the authority's NFS-e number once it exists, and the internal formatted number
            // before that.
            DialogTitle = $"NFS-e Nº {NfseAtual.NumeroNfse ?? NfseAtual.NumeroFormatado}";
            // View mode reuses the edit dialog. IsVisualizando switches off clearing the client
            // and the discard prompt.
            IsIncluindo = false; IsVisualizando = true; IsDialogOpen = true;
        }

        // ═══════════════════════════════════════════════════════════════════
        // Salvar
        // ═══════════════════════════════════════════════════════════════════

        private async Task ExecutarSalvarAsync()
        {
            if (NfseAtual == null) return;
            // ValidarNfse shows its own warning, so a failed check returns here without any
            // further message.
            if (!ValidarNfse()) return;

            try
            {
                IsLoading = true;
                LoadingMessage = "Salvando NFS-e...";

                // Recalcula valor do serviço
                if (Itens.Any())
                    NfseAtual.ValorServico = Itens.Sum(i => i.ValorTotal);

                // Include mode writes the note first and then each item, so the items are stored
                // after the note they point to through NfseId.
                if (IsIncluindo)
                {
                    NfseAtual.CriadoEm = DateTime.Now;
                    NfseAtual.CriadoPor = App.UsuarioLogado?.Nome ?? "Sistema";

                    await _nfseRepo.Inserir(NfseAtual);

                    foreach (var item in Itens)
                    {
                        item.NfseId = NfseAtual.Id;
                        await _nfseRepo.InserirItem(item);
                    }

                    MessageService.ShowSuccess("NFS-e salva. Use 'Emitir' para enviar ao Emissor Nacional.", "Sucesso");
                }
                else
                {
                    // Edit mode updates the header, deletes every stored item of the note and
                    // reinserts the current Itens. Removed rows disappear, and order numbers
                    // follow the dialog.
                    NfseAtual.AlteradoEm = DateTime.Now;
                    NfseAtual.AlteradoPor = App.UsuarioLogado?.Nome ?? "Sistema";

                    await _nfseRepo.Atualizar(NfseAtual);
                    await _nfseRepo.ExcluirItens(NfseAtual.Id);

                    foreach (var item in Itens)
                    {
                        item.NfseId = NfseAtual.Id;
                        await _nfseRepo.InserirItem(item);
                    }

                    MessageService.ShowSuccess("NFS-e atualizada.", "Sucesso");
                }

                // The list reloads before the dialog closes. An exception in any step skips
                // FecharDialog, so the user's data stays open.
                await CarregarAsync();
                FecharDialog();
            }
            catch (Exception ex) 
            { 
                MessageService.ShowError($"Erro ao salvar: {ex.Message}", "Erro"); 
            }
            finally 
            { 
                IsLoading = false; 
            }
        }

        /// <summary>
        /// Checks run in order and stop at the first failure with a warning. Value and description
        /// are relaxed when items exist, because the items supply both the total and the detail.
        /// </summary>
        private bool ValidarNfse()
        {
            if (NfseAtual == null) return false;

            if (string.IsNullOrWhiteSpace(NfseAtual.TomadorNome))
            { 
                MessageService.ShowWarning("Informe o tomador do serviço.", "Aviso"); 
                return false; 
            }
            // Either a description or at least one item is enough to pass this check.
            if (string.IsNullOrWhiteSpace(NfseAtual.DescricaoServico) && !Itens.Any())
            { 
                MessageService.ShowWarning("Informe a descrição do serviço ou adicione itens.", "Aviso"); 
                return false; 
            }
            // This check applies only without items. With items, the total is recomputed from them
            // on save.
            if (!Itens.Any() && NfseAtual.ValorServico <= 0)
            { 
                MessageService.ShowWarning("Valor do serviço deve ser maior que zero.", "Aviso"); 
                return false; 
            }
            if (string.IsNullOrWhiteSpace(NfseAtual.CodigoTributacaoNacional))
            { 
                MessageService.ShowWarning("Informe o Código de Tributação Nacional (LC 116).", "Aviso"); 
                return false; 
            }
            // A rate of zero or below is refused, so a note with an ISS rate of 0 cannot be saved.
            if (NfseAtual.AliquotaIss <= 0)
            { 
                MessageService.ShowWarning("Informe a alíquota do ISS.", "Aviso"); 
                return false; 
            }

            return true;
        }

        // ═══════════════════════════════════════════════════════════════════
        // Cancelar / Fechar dialog
        // ═══════════════════════════════════════════════════════════════════

        private void ExecutarCancelarDialog()
        {
            // In view mode there is nothing to discard, so the dialog closes without asking.
            if (IsVisualizando) { FecharDialog(); return; }
            if (MessageService.Confirm("Descartar alterações?", "Confirmar")) 
                FecharDialog();
        }

        private void FecharDialog()
        {
            // Resets everything the opening paths set except NovoItem. Each opening path replaces
            // NovoItem itself.
            IsDialogOpen = false;
            NfseAtual = null;
            IsIncluindo = false;
            IsVisualizando = false;
            Itens = new ObservableCollection<ItemServico>();
        }

        // ═══════════════════════════════════════════════════════════════════
        // Itens de serviço
        // ═══════════════════════════════════════════════════════════════════

        private void ExecutarAdicionarItem()
        {
            // A blank description makes adding a silent no-op, while a price of zero or below gets
            // a warning.
            if (NfseAtual == null || string.IsNullOrWhiteSpace(NovoItem.Descricao)) return;
            if (NovoItem.ValorUnitario <= 0)
            { 
                MessageService.ShowWarning("Valor unitário deve ser > 0.", "Aviso"); 
                return; 
            }

            // The fields are copied into a new object, so replacing NovoItem afterwards does not
            // touch the added row. Ordem is the count plus one, so two existing rows give 3.
            Itens.Add(new ItemServico
            {
                Id = Guid.NewGuid(),
                NfseId = NfseAtual.Id,
                Ordem = Itens.Count + 1,
                Descricao = NovoItem.Descricao,
                Quantidade = NovoItem.Quantidade,
                ValorUnitario = NovoItem.ValorUnitario,
                ValorDesconto = NovoItem.ValorDesconto
            });

            // Recalcula total da NFSe
            NfseAtual.ValorServico = Itens.Sum(i => i.ValorTotal);

            // A fresh buffer clears the input row and numbers it after the new last item.
            NovoItem = new ItemServico { Ordem = Itens.Count + 1 };
        }

        private void ExecutarRemoverItem(ItemServico? item)
        {
            if (item == null) return;
            Itens.Remove(item);
            // Renumbers from 1 so the order stays contiguous. Removing the second of three rows
            // leaves Ordem 1 and 2.
            for (int i = 0; i < Itens.Count; i++) Itens[i].Ordem = i + 1;
            // With no rows left the value becomes 0, and ValidarNfse then refuses it unless a
            // value is typed in.
            if (NfseAtual != null)
                NfseAtual.ValorServico = Itens.Any() ? Itens.Sum(x => x.ValorTotal) : 0;
        }

        // ═══════════════════════════════════════════════════════════════════
        // Lookup de cliente
        // ═══════════════════════════════════════════════════════════════════

        private async Task ExecutarBuscarClienteAsync()
        {
            if (NfseAtual == null) return;

            try
            {
                // A cache left empty by a failed or empty load is tried again here before the
                // lookup opens.
                if (_clientesCache.Count == 0) 
                    await CarregarClientesCacheAsync();

                // The active window owns the lookup so it stays in front of the dialog. The main
                // window is the fallback when no window is active.
                var owner = System.Windows.Application.Current.Windows
                    .OfType<System.Windows.Window>()
                    .FirstOrDefault(w => w.IsActive)
                    ?? System.Windows.Application.Current.MainWindow;
                
                var lookup = new LookupClienteWindow(_clientesCache)
                {
                    Owner = owner
                };

                // Only an OK result with a chosen client fills the tomador fields. Any other
                // outcome leaves NfseAtual as it was.
                if (lookup.ShowDialog() == true && lookup.ClienteSelecionado != null)
                {
                    var c = lookup.ClienteSelecionado;
                    NfseAtual.ClienteId = c.Id;
                    // The name falls back from RazaoSocial to NomeFantasia and then to an empty
                    // string. The e-mail falls back from Email to EmailNfe.
                    NfseAtual.TomadorNome = c.RazaoSocial ?? c.NomeFantasia ?? string.Empty;
                    NfseAtual.TomadorCpfCnpj = c.CpfCnpj;
                    NfseAtual.TomadorIm = c.InscricaoMunicipal;
                    NfseAtual.TomadorEmail = c.Email ?? c.EmailNfe;
                    NfseAtual.TomadorLogradouro = c.Logradouro;
                    NfseAtual.TomadorNumero = c.Numero;
                    NfseAtual.TomadorComplemento = c.Complemento;
                    NfseAtual.TomadorBairro = c.Bairro;
                    NfseAtual.TomadorCidade = c.Cidade;
                    NfseAtual.TomadorUf = c.Uf;
                    NfseAtual.TomadorCep = c.Cep;
                    NfseAtual.TomadorCodigoIbge = c.CodigoIbge;
                    NfseAtual.TomadorFone = c.Telefone;
                }
            }
            catch (Exception ex) 
            { 
                MessageService.ShowError($"Erro ao buscar cliente: {ex.Message}", "Erro"); 
            }
        }

        private void LimparCliente()
        {
            if (NfseAtual == null) return;
            NfseAtual.ClienteId = null;
            // The name becomes empty rather than null, so ValidarNfse refuses to save until a new
            // tomador is set.
            NfseAtual.TomadorNome = string.Empty;
            NfseAtual.TomadorCpfCnpj = null;
            NfseAtual.TomadorEmail = null;
        }

        // ═══════════════════════════════════════════════════════════════════
        // Comunicação com Emissor Nacional NFS-e
        // ═══════════════════════════════════════════════════════════════════

        private async Task ExecutarEmitirAsync()
        {
            // The selection is captured once, so the rest of the method keeps working on the same
            // note even if NotaSelecionada changes during the awaits.
            var nota = NotaSelecionada;
            if (nota == null || !nota.PodeEnviar) return;

            if (_empresaAtual == null) 
            { 
                MessageService.ShowWarning("Empresa não configurada.", "Aviso"); 
                return; 
            }
            // Only the presence of certificate content is checked here.
            if (_empresaAtual.CertificadoDigitalConteudo == null)
            { 
                MessageService.ShowWarning("Certificado A1 não configurado.\nAcesse: Cadastros → Empresa → Certificado Digital.", "Aviso"); 
                return; 
            }

            // The confirmation shows the note's own environment, not the company's current
            // setting.
            if (!MessageService.Confirm(
                $"Emitir NFS-e Nº {nota.NumeroFormatado} para '{nota.TomadorNome}'?\n\n" +
                $"Valor: R$ {nota.ValorServico:N2}  |  ISS: R$ {nota.ValorIss:N2}\n" +
                $"Ambiente: {(nota.IsHomologacao ? "⚠ HOMOLOGAÇÃO" : "✅ PRODUÇÃO")}",
                "Confirmar")) return;

            try
            {
                IsComunicando = true;
                StatusComunicacao = "Construindo DPS XML e enviando ao Emissor Nacional...";

                var result = await _nfseService.EmitirAsync(nota, _empresaAtual);

                // The reply is stored whether or not the note was authorized: Sucesso maps to
                // "autorizada" and anything else to "rejeitada". An exception from the service
                // skips this save and leaves the note unchanged.
                await _nfseRepo.SalvarRetornoEmissor(
                    nota.Id,
                    result.CodigoStatus,
                    result.Sucesso ? "autorizada" : "rejeitada",
                    result.NumeroNfse,
                    result.ChaveAcesso,
                    result.CodigoVerificacao,
                    result.XmlNfse,
                    result.QrCode,
                    result.UrlNfse,
                    result.RetornoRaw
                );

                await CarregarAsync();
                // Notas is a new collection after the reload, so the selection is found again by
                // Id. It becomes null if the note falls outside the date window.
                NotaSelecionada = Notas.FirstOrDefault(n => n.Id == nota.Id);

                if (result.Sucesso)
                {
                    StatusComunicacao = $"✅ Autorizada! NFS-e Nº {result.NumeroNfse}";
                    MessageService.ShowSuccess(
                        $"NFS-e Autorizada!\n\nNúmero NFS-e    : {result.NumeroNfse}\nCód. Verificação: {result.CodigoVerificacao}\nChave           : {result.ChaveAcesso}",
                        "Sucesso");
                }
                else
                {
                    // The rejection text prefers MotivoRejeicao and falls back to Mensagem.
                    StatusComunicacao = $"❌ Rejeitada [{result.CodigoStatus}]: {result.MotivoRejeicao ?? result.Mensagem}";
                    MessageService.ShowError(
                        $"NFS-e Rejeitada — Código {result.CodigoStatus}\n\n{result.MotivoRejeicao ?? result.Mensagem}",
                        "Erro");
                }
            }
            catch (Exception ex)
            {
                StatusComunicacao = $"❌ {ex.Message}";
                MessageService.ShowError($"Erro ao emitir: {ex.Message}", "Erro");
            }
            finally { IsComunicando = false; }
        }

        private async Task ExecutarCancelarNfseAsync()
        {
            var nota = NotaSelecionada;
            if (nota == null || !nota.PodeCancelar) return;
            if (_empresaAtual == null) return;

            // An empty answer, including one from pressing Cancel, aborts silently. The
            // 15-character minimum counts every character, spaces included.
            var motivo = Microsoft.VisualBasic.Interaction.InputBox(
                "Informe o motivo do cancelamento (mínimo 15 caracteres):",
                "Cancelar NFS-e", "");

            if (string.IsNullOrWhiteSpace(motivo)) return;
            if (motivo.Length < 15)
            { 
                MessageService.ShowWarning("Motivo deve ter pelo menos 15 caracteres.", "Aviso"); 
                return; 
            }

            if (!MessageService.Confirm(
                $"Cancelar NFS-e Nº {nota.NumeroNfse}?\n\n⚠ Esta ação é irreversível.",
                "Confirmar")) return;

            try
            {
                IsComunicando = true;
                StatusComunicacao = "Enviando cancelamento ao Emissor Nacional...";

                // The authority is called with the access key. Local data changes only after a
                // successful reply.
                var result = await _nfseService.CancelarAsync(nota.ChaveAcesso!, motivo, _empresaAtual);

                if (result.Sucesso)
                {
                    // The cancellation is recorded with the reason and the local time, and then
                    // the list reloads to show the new status.
                    await _nfseRepo.MarcarCancelada(nota.Id, motivo, DateTime.Now);
                    await CarregarAsync();
                    StatusComunicacao = "✅ NFS-e cancelada.";
                    MessageService.ShowSuccess("NFS-e cancelada com sucesso!", "Sucesso");
                }
                else
                {
                    StatusComunicacao = $"❌ {result.Mensagem}";
                    MessageService.ShowError($"Erro ao cancelar: {result.Mensagem}", "Erro");
                }
            }
            catch (Exception ex)
            {
                StatusComunicacao = $"❌ {ex.Message}";
                MessageService.ShowError($"Erro: {ex.Message}", "Erro");
            }
            finally { IsComunicando = false; }
        }

        private async Task ExecutarConsultarAsync()
        {
            var nota = NotaSelecionada;
            // Without an access key there is nothing to query at the authority, so the method
            // warns instead.
            if (nota == null || string.IsNullOrWhiteSpace(nota.ChaveAcesso))
            { 
                MessageService.ShowWarning("NFS-e sem chave de acesso.", "Aviso"); 
                return; 
            }

            if (_empresaAtual == null) return;

            try
            {
                IsComunicando = true;
                StatusComunicacao = "Consultando Emissor Nacional...";

                var result = await _nfseService.ConsultarAsync(nota.ChaveAcesso, _empresaAtual);

                // The note's current status is passed back unchanged, so a query refreshes the
                // returned fields without changing the status.
                await _nfseRepo.SalvarRetornoEmissor(
                    nota.Id, result.CodigoStatus, nota.Status,
                    result.NumeroNfse, result.ChaveAcesso, result.CodigoVerificacao,
                    result.XmlNfse, result.QrCode, result.UrlNfse, result.RetornoRaw);

                await CarregarAsync();
                // Unlike emitting, this reload does not select the note again.
                StatusComunicacao = result.Sucesso ? $"✅ {result.Mensagem}" : $"❌ {result.Mensagem}";

                MessageService.ShowInfo($"Consulta NFS-e:\n{result.Mensagem}", "Informação");
            }
            catch (Exception ex) { MessageService.ShowError($"Erro: {ex.Message}", "Erro"); }
            finally { IsComunicando = false; }
        }

        private async Task ExecutarStatusServicoAsync()
        {
            if (_empresaAtual == null) return;

            try
            {
                IsComunicando = true;
                StatusComunicacao = "Verificando Emissor Nacional...";

                // The service status check reads nothing from the selected note and does not touch
                // the repository or the list.
                var result = await _nfseService.ConsultarStatusServicoAsync(_empresaAtual);
                // Errors from this check are shown only in StatusComunicacao, not in a message
                // box.
                StatusComunicacao = result.Sucesso ? $"✅ {result.Mensagem}" : $"❌ {result.Mensagem}";

                MessageService.ShowInfo($"Status Emissor Nacional:\n{result.Mensagem}", "Informação");
            }
            catch (Exception ex) { StatusComunicacao = $"❌ {ex.Message}"; }
            finally { IsComunicando = false; }
        }

        // ═══════════════════════════════════════════════════════════════════
        // Visualizar XML / Abrir URL
        // ═══════════════════════════════════════════════════════════════════

        private void ExecutarVisualizarXml()
        {
            var nota = NotaSelecionada;
            if (nota == null) return;

            // Prefers the authorized XML, then the DPS XML, and then a placeholder text.
            var xml = nota.XmlNfse ?? nota.XmlDps ?? "(XML não disponível — emita a NFS-e primeiro)";
            // Shows at most the first 2000 characters, so a 5000-character XML is cut to 2000
            // while a 300-character one shows in full.
            MessageService.ShowInfo($"XML NFS-e:\n\n{xml[..Math.Min(xml.Length, 2000)]}", "Informação");
        }

        private void ExecutarAbrirUrl()
        {
            // The URL is opened through the shell, so the system's default handler for the link
            // opens it.
            var url = NotaSelecionada?.UrlNfse;
            if (!string.IsNullOrWhiteSpace(url))
                Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }

        // ═══════════════════════════════════════════════════════════════════
        // Clonar
        // ═══════════════════════════════════════════════════════════════════

        private static NotaFiscalServico Clonar(NotaFiscalServico o) => new()
        {
            Id = o.Id, EmpresaId = o.EmpresaId, Numero = o.Numero,
            Serie = o.Serie, NumeroDps = o.NumeroDps, Ambiente = o.Ambiente,
            Status = o.Status, ChaveAcesso = o.ChaveAcesso,
            CodigoVerificacao = o.CodigoVerificacao, NumeroNfse = o.NumeroNfse,
            DataEmissao = o.DataEmissao, DataCompetencia = o.DataCompetencia,
            ClienteId = o.ClienteId,
            TomadorNome = o.TomadorNome, TomadorCpfCnpj = o.TomadorCpfCnpj,
            TomadorIm = o.TomadorIm, TomadorEmail = o.TomadorEmail,
            TomadorLogradouro = o.TomadorLogradouro, TomadorNumero = o.TomadorNumero,
            TomadorComplemento = o.TomadorComplemento, TomadorBairro = o.TomadorBairro,
            TomadorCidade = o.TomadorCidade, TomadorUf = o.TomadorUf,
            TomadorCep = o.TomadorCep, TomadorCodigoIbge = o.TomadorCodigoIbge,
            TomadorFone = o.TomadorFone,
            CodigoTributacaoNacional = o.CodigoTributacaoNacional,
            CodigoTributacaoMunicipal = o.CodigoTributacaoMunicipal,
            Cnae = o.Cnae, DescricaoServico = o.DescricaoServico,
            CodigoIbgeLocalPrestacao = o.CodigoIbgeLocalPrestacao,
            CidadeLocalPrestacao = o.CidadeLocalPrestacao,
            InformacoesComplementares = o.InformacoesComplementares,
            AliquotaIss = o.AliquotaIss, IssRetido = o.IssRetido,
            AliquotaPis = o.AliquotaPis, AliquotaCofins = o.AliquotaCofins,
            AliquotaCsll = o.AliquotaCsll, AliquotaIrrf = o.AliquotaIrrf,
            AliquotaInss = o.AliquotaInss,
            ValorServico = o.ValorServico, ValorDesconto = o.ValorDesconto,
            ValorDeducoes = o.ValorDeducoes,
            XmlDps = o.XmlDps, XmlNfse = o.XmlNfse, QrCode = o.QrCode,
            UrlNfse = o.UrlNfse, RetornoEmissor = o.RetornoEmissor,
            CodigoRetorno = o.CodigoRetorno, MotivoRejeicao = o.MotivoRejeicao,
            MotivoCancelamento = o.MotivoCancelamento,
            CriadoEm = o.CriadoEm, AlteradoEm = o.AlteradoEm,
            CriadoPor = o.CriadoPor, AlteradoPor = o.AlteradoPor
        };
    }
}
