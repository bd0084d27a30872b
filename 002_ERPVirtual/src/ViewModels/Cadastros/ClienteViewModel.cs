/*
 * Runs a customer registration screen. It loads the customer grid and the lookup lists for payment
 * terms, price tables, salespeople and carriers, and filters the grid by free text. An
 * include/edit/view dialog works on a copy of the selected customer, never on the grid row itself.
 * Saving normalizes the coded fields, enforces CPF/CNPJ validity and uniqueness through the
 * repository, then reloads the whole list and closes the dialog. Customers flagged as condominiums
 * also get a units sub-editor backed by a separate service, whose commands stay disabled until the
 * customer has been saved once. The constructor resolves every dependency through App.GetService
 * and starts loading in the background, lookup lists before customers.
 */
using System.Collections.ObjectModel;
using System.Windows.Input;
using ERP.Virtual.Helpers;
using ERP.Virtual.Models.Cadastros;
using ERP.Virtual.Repositories.Cadastros;

namespace ERP.Virtual.ViewModels.Cadastros
{
    /// <summary>
    /// Two objects drive the screen. ClienteSelecionado is the grid row and ClienteAtual is the
    /// dialog's working copy. Every dialog and unit command reads ClienteAtual, and only
    /// FecharDialog sets it back to null, resetting all unit state along with it.
    /// </summary>
    public class ClienteViewModel : BaseViewModel
    {
        /// <summary>
        /// Resolved once in the constructor from the application's service provider. It is used for
        /// listing, the next code, duplicate checks, link checks, insert, update, status change and
        /// physical delete.
        /// </summary>
        private readonly IClienteRepository _clienteRepository;
        
        // Listas para ComboBox
        private ObservableCollection<TipoPessoaItem> _tiposPessoa = new();
        /// <summary>
        /// Filled in the constructor with the two fixed choices. Their Codigo values "J" and "F"
        /// are the only results NormalizarTipoPessoa can return, so every loaded or cloned
        /// customer's TipoPessoa matches one of the items.
        /// </summary>
        public ObservableCollection<TipoPessoaItem> TiposPessoa { get => _tiposPessoa; set => SetProperty(ref _tiposPessoa, value); }
        // Listas para LookupModal - Comercial
        private ObservableCollection<ERP.Virtual.Models.Comercial.CondicaoPagamento> _condicoesPagamento = new();
        /// <summary>
        /// Filled once by CarregarListasComerciais. SelecionarCondicaoPagamento opens no window
        /// while this list is empty, and EnriquecerNomesComerciais resolves display names against
        /// it.
        /// </summary>
        public ObservableCollection<ERP.Virtual.Models.Comercial.CondicaoPagamento> CondicoesPagamento { get => _condicoesPagamento; set => SetProperty(ref _condicoesPagamento, value); }

        private ObservableCollection<ERP.Virtual.Models.Comercial.TabelaPreco> _tabelasPreco = new();
        public ObservableCollection<ERP.Virtual.Models.Comercial.TabelaPreco> TabelasPreco { get => _tabelasPreco; set => SetProperty(ref _tabelasPreco, value); }
        
        private readonly ERP.Virtual.Repositories.Comercial.ICondicaoPagamentoRepository _condPagRepo;
        private readonly ERP.Virtual.Repositories.Comercial.ITabelaPrecoRepository _tabelaPrecoRepo;
        private readonly ERP.Virtual.Repositories.Cadastros.IVendedorRepository _vendedorRepo;
        private readonly ERP.Virtual.Repositories.Cadastros.ITransportadoraRepository _transportadoraRepo;
        private readonly ERP.Virtual.Services.IClienteUnidadeService _unidadeService;
        /// <summary>
        /// Becomes true only after all four lookup lists have loaded without an exception. Once it
        /// is true, CarregarListasComerciais returns at once. A failed load leaves it false, so
        /// calling the method again would query the repositories again.
        /// </summary>
        private bool _listasCarregadas = false;

        // Listas para LookupModal - Empresa
        private ObservableCollection<ERP.Virtual.Models.Cadastros.Vendedor> _vendedores = new();
        public ObservableCollection<ERP.Virtual.Models.Cadastros.Vendedor> Vendedores { get => _vendedores; set => SetProperty(ref _vendedores, value); }

        private ObservableCollection<ERP.Virtual.Models.Cadastros.Transportadora> _transportadoras = new();
        public ObservableCollection<ERP.Virtual.Models.Cadastros.Transportadora> Transportadoras { get => _transportadoras; set => SetProperty(ref _transportadoras, value); }
        
        // Listas
        private ObservableCollection<Cliente> _clientes = new();
        /// <summary>
        /// The filtered list is rebuilt only when SetProperty reports a new value. Adding items to
        /// the existing collection does not refresh the grid. CarregarClientesAsync assigns a new
        /// collection on every successful load, so each reload rebuilds ClientesFiltrados.
        /// </summary>
        public ObservableCollection<Cliente> Clientes
        {
            get => _clientes;
            set
            {
                if (SetProperty(ref _clientes, value))
                {
                    AtualizarListaFiltrada();
                }
            }
        }
        private ObservableCollection<Cliente> _clientesFiltrados = new();
        /// <summary>
        /// This is what the grid shows. AtualizarListaFiltrada replaces it with a new collection on
        /// every run, so rows inside it are the same Cliente instances as in Clientes, not copies.
        /// </summary>
        public ObservableCollection<Cliente> ClientesFiltrados
        {
            get => _clientesFiltrados;
            set => SetProperty(ref _clientesFiltrados, value);
        }
        private Cliente? _clienteSelecionado;
        public Cliente? ClienteSelecionado
        {
            get => _clienteSelecionado;
            set => SetProperty(ref _clienteSelecionado, value);
        }
        private Cliente? _clienteAtual;
        /// <summary>
        /// The dialog binds to this object. Alterar and Visualizar fill it with a clone, so
        /// cancelling leaves the grid row untouched. Incluir fills it with a new Cliente whose Id
        /// is Guid.Empty until the first save.
        /// </summary>
        public Cliente? ClienteAtual
        {
            get => _clienteAtual;
            set => SetProperty(ref _clienteAtual, value);
        }
        private string _searchText = string.Empty;
        public string SearchText
        {
            get => _searchText;
            // The list is refiltered only when the text actually changes. SearchCommand runs the
            // same filter on demand.
            set { if (SetProperty(ref _searchText, value)) AtualizarListaFiltrada(); }
        }
        private bool _isDialogOpen;
        public bool IsDialogOpen
        {
            get => _isDialogOpen;
            set => SetProperty(ref _isDialogOpen, value);
        }
        private bool _isIncluindo;
        /// <summary>
        /// Selects the insert path in ExecutarSalvarAsync, which checks for duplicates without
        /// excluding an Id and assigns a new Guid. When false, the update path runs.
        /// </summary>
        public bool IsIncluindo
        {
            get => _isIncluindo;
            set => SetProperty(ref _isIncluindo, value);
        }
        private bool _isVisualizando;
        /// <summary>
        /// View mode disables the unit editing commands and skips the confirmation in
        /// ExecutarCancelar. Saving itself is not blocked by this flag.
        /// </summary>
        public bool IsVisualizando
        {
            get => _isVisualizando;
            set => SetProperty(ref _isVisualizando, value);
        }
        private string _dialogTitle = string.Empty;
        public string DialogTitle
        {
            get => _dialogTitle;
            set => SetProperty(ref _dialogTitle, value);
        }
        private string _dialogIcon = string.Empty;
        public string DialogIcon
        {
            get => _dialogIcon;
            set => SetProperty(ref _dialogIcon, value);
        }
        private int _proximoCodigo;
        public int ProximoCodigo
        {
            get => _proximoCodigo;
            set => SetProperty(ref _proximoCodigo, value);
        }
        
        // Comandos
        public ICommand IncluirCommand { get; }
        public ICommand AlterarCommand { get; }
        public ICommand VisualizarCommand { get; }
        public ICommand SalvarCommand { get; }
        public ICommand CancelarCommand { get; }
        public ICommand FecharDialogCommand { get; }
        public ICommand VoltarCommand { get; }
        public ICommand SearchCommand { get; }
        public ICommand AlternarStatusCommand { get; }
        public ICommand ExcluirCommand { get; }
        public ICommand CopiarEndCobrancaCommand { get; }
        public ICommand CopiarEndEntregaCommand { get; }
        public ICommand SelecionarCondicaoPagamentoCommand { get; }
        public ICommand LimparCondicaoPagamentoCommand { get; }
        public ICommand SelecionarTabelaPrecoCommand { get; }
        public ICommand LimparTabelaPrecoCommand { get; }
        public ICommand SelecionarVendedorCommand { get; }
        public ICommand LimparVendedorCommand { get; }
        public ICommand SelecionarTransportadoraCommand { get; }
        public ICommand LimparTransportadoraCommand { get; }
        
        // Unidades (Condomínio Expandido)
        private ObservableCollection<ERP.Virtual.Models.Cadastros.ClienteUnidade> _unidadesAtuais = new();
        /// <summary>
        /// Holds the units of the customer open in the dialog. Replaced by CarregarUnidadesAsync,
        /// and cleared on include, edit, view and close.
        /// </summary>
        public ObservableCollection<ERP.Virtual.Models.Cadastros.ClienteUnidade> UnidadesAtuais { get => _unidadesAtuais; set => SetProperty(ref _unidadesAtuais, value); }
        private ObservableCollection<ERP.Virtual.Models.Cadastros.ClienteUnidade> _unidadesFiltradas = new();
        public ObservableCollection<ERP.Virtual.Models.Cadastros.ClienteUnidade> UnidadesFiltradas { get => _unidadesFiltradas; set => SetProperty(ref _unidadesFiltradas, value); }
        private string _unidadesFiltro = string.Empty;
        public string UnidadesFiltro 
        { 
            get => _unidadesFiltro; 
            // Filtering runs on every assignment, whatever SetProperty returns. Setting the same
            // text again still rebuilds UnidadesFiltradas from UnidadesAtuais.
            set 
            { 
                SetProperty(ref _unidadesFiltro, value); 
                AtualizarUnidadesFiltradas(); 
            } 
        }
        /// <summary>
        /// An empty or blank filter copies every unit. Otherwise the filter is trimmed and
        /// lowercased and matched as a substring. For example, " Apto 1 " becomes "apto 1" and
        /// matches an Identificacao of "APTO 101". CpfMorador is matched without lowercasing and
        /// without removing punctuation, so "123.456" only matches a CPF stored with those dots.
        /// Units with all three fields null never match.
        /// </summary>
        private void AtualizarUnidadesFiltradas()
        {
            if (string.IsNullOrWhiteSpace(UnidadesFiltro))
            {
                UnidadesFiltradas = new ObservableCollection<ERP.Virtual.Models.Cadastros.ClienteUnidade>(UnidadesAtuais);
            }
            else
            {
                var f = UnidadesFiltro.Trim().ToLowerInvariant();
                UnidadesFiltradas = new ObservableCollection<ERP.Virtual.Models.Cadastros.ClienteUnidade>(
                    UnidadesAtuais.Where(u => 
                        (u.Identificacao?.ToLowerInvariant().Contains(f) ?? false) ||
                        (u.NomeMorador?.ToLowerInvariant().Contains(f) ?? false) ||
                        (u.CpfMorador?.Contains(f) ?? false)));
            }
        }
        
        private ERP.Virtual.Models.Cadastros.ClienteUnidade? _unidadeSelecionada;
        /// <summary>
        /// The row selected in the units grid. Editing and deleting act on it, and the edit and
        /// delete commands are disabled while it is null.
        /// </summary>
        public ERP.Virtual.Models.Cadastros.ClienteUnidade? UnidadeSelecionada { get => _unidadeSelecionada; set => SetProperty(ref _unidadeSelecionada, value); }
        
        private ERP.Virtual.Models.Cadastros.ClienteUnidade? _unidadeAtual;
        /// <summary>
        /// The unit being edited in the unit dialog. It is always a fresh object, either new or
        /// copied from UnidadeSelecionada, and its Id of 0 marks it as not yet inserted.
        /// </summary>
        public ERP.Virtual.Models.Cadastros.ClienteUnidade? UnidadeAtual { get => _unidadeAtual; set => SetProperty(ref _unidadeAtual, value); }
        
        private bool _isUnidadeDialogOpen;
        public bool IsUnidadeDialogOpen { get => _isUnidadeDialogOpen; set => SetProperty(ref _isUnidadeDialogOpen, value); }
        
        public ICommand AdicionarUnidadeCommand { get; }
        public ICommand EditarUnidadeCommand { get; }
        public ICommand ExcluirUnidadeCommand { get; }
        public ICommand SalvarUnidadeCommand { get; }
        public ICommand CancelarUnidadeCommand { get; }
        public ICommand GerarLoteCommand { get; }
        public ICommand ToggleExpandirCommand { get; }
        public ICommand AbrirHistoricoCobrancaCommand { get; }
        
        public ClienteViewModel()
        {
            // Dependencies come from App.GetService rather than parameters, so this view model can
            // be created with new. Every repository and the unit service must be registered before
            // the screen opens.
            _clienteRepository = App.GetService<IClienteRepository>();
            _condPagRepo = App.GetService<ERP.Virtual.Repositories.Comercial.ICondicaoPagamentoRepository>();
            _tabelaPrecoRepo = App.GetService<ERP.Virtual.Repositories.Comercial.ITabelaPrecoRepository>();
            _vendedorRepo = App.GetService<ERP.Virtual.Repositories.Cadastros.IVendedorRepository>();
            _transportadoraRepo = App.GetService<ERP.Virtual.Repositories.Cadastros.ITransportadoraRepository>();
            _unidadeService = App.GetService<ERP.Virtual.Services.IClienteUnidadeService>();
            
            TiposPessoa = new ObservableCollection<TipoPessoaItem>
            {
                new TipoPessoaItem { Codigo = "J", Descricao = "Pessoa Jurídica" },
                new TipoPessoaItem { Codigo = "F", Descricao = "Pessoa Física" }
            };
            
            // The async lambdas are fire-and-forget from the command's point of view, so each
            // Executar method catches its own exceptions and reports them through MessageService.
            IncluirCommand = new RelayCommand(async _ => await ExecutarIncluirAsync());
            // Enabled only while a grid row is selected. The methods still check
            // ClienteSelecionado and show a warning in case they are invoked without one.
            AlterarCommand = new RelayCommand(_ => ExecutarAlterar(), _ => ClienteSelecionado != null);
            VisualizarCommand = new RelayCommand(_ => ExecutarVisualizar(), _ => ClienteSelecionado != null);
            SalvarCommand = new RelayCommand(async _ => await ExecutarSalvarAsync());
            CancelarCommand = new RelayCommand(_ => ExecutarCancelar());
            FecharDialogCommand = new RelayCommand(_ => FecharDialog());
            VoltarCommand = new RelayCommand(_ => ExecutarVoltar());
            SearchCommand = new RelayCommand(_ => AtualizarListaFiltrada());
            
            // The view passes the grid row as the parameter. The `as Cliente` cast turns anything
            // else into null: AlternarStatus then does nothing, while Excluir falls back to
            // ClienteSelecionado.
            AlternarStatusCommand = new RelayCommand(async param => await ExecutarAlternarStatusAsync(param as Cliente));
            ExcluirCommand = new RelayCommand(async param => await ExecutarExcluirAsync(param as Cliente), param => param is Cliente || ClienteSelecionado != null);
            
            // Both do nothing while no dialog is open, because ClienteAtual is null then.
            CopiarEndCobrancaCommand = new RelayCommand(_ => ClienteAtual?.CopiarEnderecoParaCobranca());
            CopiarEndEntregaCommand = new RelayCommand(_ => ClienteAtual?.CopiarEnderecoParaEntrega());
            
            // Comandos de lookup comercial
            SelecionarCondicaoPagamentoCommand = new RelayCommand(_ => SelecionarCondicaoPagamento());
            // Each Limpar command clears both the stored code and its display text. This keeps the
            // dialog field and the saved record consistent.
            LimparCondicaoPagamentoCommand = new RelayCommand(_ => { if (ClienteAtual != null) { ClienteAtual.CondicaoPagamento = null; ClienteAtual.NomeCondicaoPagamento = null; } });
            SelecionarTabelaPrecoCommand = new RelayCommand(_ => SelecionarTabelaPreco());
            LimparTabelaPrecoCommand = new RelayCommand(_ => { if (ClienteAtual != null) { ClienteAtual.TabelaPreco = null; ClienteAtual.NomeTabelaPreco = null; } });
            
            SelecionarVendedorCommand = new RelayCommand(_ => SelecionarVendedor());
            LimparVendedorCommand = new RelayCommand(_ => { if (ClienteAtual != null) { ClienteAtual.CodigoVendedor = null; ClienteAtual.NomeVendedor = null; } });
            SelecionarTransportadoraCommand = new RelayCommand(_ => SelecionarTransportadora());
            LimparTransportadoraCommand = new RelayCommand(_ => { if (ClienteAtual != null) { ClienteAtual.CodigoTransportadora = null; ClienteAtual.NomeTransportadora = null; } });
            
            // Inicializa Unidades Comands
            AdicionarUnidadeCommand = new RelayCommand(_ => ExecutarAdicionarUnidade(), _ => ClienteAtual?.EhCondominio == true && ClienteAtual?.Id != Guid.Empty && !IsVisualizando);
            EditarUnidadeCommand = new RelayCommand(_ => ExecutarEditarUnidade(), _ => UnidadeSelecionada != null && !IsVisualizando);
            ExcluirUnidadeCommand = new RelayCommand(async _ => await ExecutarExcluirUnidadeAsync(), _ => UnidadeSelecionada != null && !IsVisualizando);
            SalvarUnidadeCommand = new RelayCommand(async _ => await ExecutarSalvarUnidadeAsync());
            CancelarUnidadeCommand = new RelayCommand(_ => { IsUnidadeDialogOpen = false; UnidadeAtual = null; });
            GerarLoteCommand = new RelayCommand(async _ => await ExecutarGerarLoteAsync(), _ => ClienteAtual?.EhCondominio == true && ClienteAtual?.Id != Guid.Empty && !IsVisualizando);
            // Expanding a condominium row loads its units only while Unidades is null. Later
            // expansions reuse the list already stored on the row until the grid is reloaded with
            // fresh objects.
            ToggleExpandirCommand = new RelayCommand(param => 
            {
                if (param is ERP.Virtual.Models.Cadastros.Cliente c)
                {
                    c.IsExpanded = !c.IsExpanded;
                    if (c.IsExpanded && c.EhCondominio && c.Unidades == null)
                    {
                        // Carregar unidades deste cliente na memória da grid
                        _ = CarregarUnidadesClienteGridAsync(c);
                    }
                }
            });
            // Only ClienteUnidade parameters open the billing history; any other parameter is
            // ignored.
            AbrirHistoricoCobrancaCommand = new RelayCommand(param =>
            {
                if (param is ERP.Virtual.Models.Cadastros.ClienteUnidade u)
                    AbrirHistoricoCobranca(u);
            });
            
            // Fire-and-forget: the constructor returns before any data arrives. Both loaders
            // handle their own exceptions, so nothing is left unobserved here.
            _ = InicializarAsync();
        }
        
        /// <summary>
        /// The lookup lists load first. That way EnriquecerNomesComerciais can resolve payment
        /// term, price table, salesperson and carrier names as soon as a customer can be opened.
        /// </summary>
        private async Task InicializarAsync()
        {
            await CarregarListasComerciais();
            await CarregarClientesAsync();
        }

        private async Task CarregarListasComerciais()
        {
            // Guarded by _listasCarregadas, so a second call after a successful load costs
            // nothing.
            if (_listasCarregadas) return;
            try
            {
                // When nobody is logged in, the company id falls back to Guid.Empty and that value
                // is what the repositories receive.
                var empresaId = App.UsuarioLogado?.EmpresaId ?? Guid.Empty;
                var lstCond = await _condPagRepo.ListarAtivas(empresaId);
                CondicoesPagamento = new ObservableCollection<ERP.Virtual.Models.Comercial.CondicaoPagamento>(lstCond);

                var lstTab = await _tabelaPrecoRepo.ListarVigentes(empresaId);
                TabelasPreco = new ObservableCollection<ERP.Virtual.Models.Comercial.TabelaPreco>(lstTab);

                var lstVen = await _vendedorRepo.ListarAtivos(empresaId);
                Vendedores = new ObservableCollection<ERP.Virtual.Models.Cadastros.Vendedor>(lstVen);

                var lstTrans = await _transportadoraRepo.ListarAtivas(empresaId);
                Transportadoras = new ObservableCollection<ERP.Virtual.Models.Cadastros.Transportadora>(lstTrans);

                _listasCarregadas = true;
            }
            catch { }
        }

        /// <summary>
        /// Opens the payment term lookup preselected with the current code. On OK with a selection,
        /// it stores the code and a "Codigo - Descricao" display text. Raising PropertyChanged for
        /// ClienteAtual makes bindings reread the whole object.
        /// </summary>
        private void SelecionarCondicaoPagamento()
        {
            if (ClienteAtual == null || !CondicoesPagamento.Any()) return;
            var win = new ERP.Virtual.Views.Comercial.LookupCondicaoPagWindow(
                CondicoesPagamento.ToList(), ClienteAtual.CondicaoPagamento);
            if (win.ShowDialog() == true && win.CondicaoSelecionada != null)
            {
                ClienteAtual.CondicaoPagamento = win.CondicaoSelecionada.Codigo;
                ClienteAtual.NomeCondicaoPagamento = $"{win.CondicaoSelecionada.Codigo} - {win.CondicaoSelecionada.Descricao}";
                OnPropertyChanged(nameof(ClienteAtual));
            }
        }

        /// <summary>
        /// Same flow as the payment term lookup, applied to the valid price tables and the
        /// TabelaPreco and NomeTabelaPreco fields.
        /// </summary>
        private void SelecionarTabelaPreco()
        {
            if (ClienteAtual == null || !TabelasPreco.Any()) return;
            var win = new ERP.Virtual.Views.Comercial.LookupTabelaPrecoWindow(
                TabelasPreco.ToList(), ClienteAtual.TabelaPreco);
            if (win.ShowDialog() == true && win.TabelaSelecionada != null)
            {
                ClienteAtual.TabelaPreco = win.TabelaSelecionada.Codigo;
                ClienteAtual.NomeTabelaPreco = $"{win.TabelaSelecionada.Codigo} - {win.TabelaSelecionada.Descricao}";
                OnPropertyChanged(nameof(ClienteAtual));
            }
        }

        /// <summary>
        /// The customer stores the salesperson code as text, while the lookup window preselects by
        /// Id. So a numeric code is parsed and matched against Vendedor.Codigo to find that Id.
        /// Text that does not parse, or an unknown code, opens the window with nothing preselected.
        /// </summary>
        private void SelecionarVendedor()
        {
            if (ClienteAtual == null || !Vendedores.Any()) return;
            Guid? selecionadoId = null;
            if (!string.IsNullOrWhiteSpace(ClienteAtual.CodigoVendedor) && int.TryParse(ClienteAtual.CodigoVendedor, out int codInt))
            {
                var atual = Vendedores.FirstOrDefault(v => v.Codigo == codInt);
                selecionadoId = atual?.Id;
            }

            var win = new ERP.Virtual.Views.Comercial.LookupVendedorWindow(Vendedores, selecionadoId);
            if (win.ShowDialog() == true && win.VendedorSelecionado != null)
            {
                // The code is saved zero-padded to six digits. For example, Codigo 42 is stored as
                // "000042" and shown as "000042 - " followed by the name.
                ClienteAtual.CodigoVendedor = win.VendedorSelecionado.Codigo.ToString("D6");
                ClienteAtual.NomeVendedor = $"{win.VendedorSelecionado.Codigo:D6} - {win.VendedorSelecionado.Nome}";
                OnPropertyChanged(nameof(ClienteAtual));
            }
        }

        private void SelecionarTransportadora()
        {
            if (ClienteAtual == null || !Transportadoras.Any()) return;
            Guid? selecionadoId = null;
            if (!string.IsNullOrWhiteSpace(ClienteAtual.CodigoTransportadora) && int.TryParse(ClienteAtual.CodigoTransportadora, out int codInt))
            {
                var atual = Transportadoras.FirstOrDefault(t => t.Codigo == codInt);
                selecionadoId = atual?.Id;
            }

            // The dialog result is read once into resultado, because both branches below depend on
            // it.
            var win = new ERP.Virtual.Views.Comercial.LookupTransportadoraWindow(Transportadoras, selecionadoId);
            var resultado = win.ShowDialog();
            if (resultado == true && win.TransportadoraSelecionada != null)
            {
                var trans = win.TransportadoraSelecionada;
                // The display name prefers NomeFantasia and falls back to RazaoSocial when the
                // trade name is blank.
                var nome = !string.IsNullOrWhiteSpace(trans.NomeFantasia) ? trans.NomeFantasia : trans.RazaoSocial;
                ClienteAtual.CodigoTransportadora = trans.Codigo.ToString("D6"); // Transportadora Codigo is int
                ClienteAtual.NomeTransportadora = $"{trans.Codigo:D6} - {nome}";
                OnPropertyChanged(nameof(ClienteAtual));
            }
            else if (resultado == true && win.Limpar)
            {
                ClienteAtual.CodigoTransportadora = null;
                ClienteAtual.NomeTransportadora = null;
                OnPropertyChanged(nameof(ClienteAtual));
            }
        }

        /// <summary>
        /// Reduces any person-type text to "J" or "F". Blank or unrecognized input yields "J". The
        /// accented checks are needed because "fis" does not match "Fís": for example, "Pessoa
        /// Física" fails the "fis" test and is caught by "Física", giving "F".
        /// </summary>
        private string NormalizarTipoPessoa(string? valor)
        {
            if (string.IsNullOrWhiteSpace(valor)) return "J";
            var val = valor.Trim();
            if (string.Equals(val, "J", StringComparison.OrdinalIgnoreCase)) return "J";
            if (string.Equals(val, "F", StringComparison.OrdinalIgnoreCase)) return "F";
            if (val.Contains("jur", StringComparison.OrdinalIgnoreCase) || val.Contains("Jurídica", StringComparison.OrdinalIgnoreCase)) return "J";
            if (val.Contains("fis", StringComparison.OrdinalIgnoreCase) || val.Contains("Física", StringComparison.OrdinalIgnoreCase)) return "F";
            return "J"; // fallback
        }

        /// <summary>
        /// Reduces the ICMS taxpayer field to "1", "2" or "9". Those exact codes pass through
        /// unchanged. Text containing "Não" or "Nao" gives "2", and text containing "Isento" gives
        /// "9". Because the "Não" test runs first, text containing both words gives "2". Blank or
        /// any other text gives "1".
        /// </summary>
        private string NormalizarContribuinteIcms(string? valor)
        {
            if (string.IsNullOrWhiteSpace(valor)) return "1";
            var val = valor.Trim();
            if (val == "1" || val == "2" || val == "9") return val;
            if (val.Contains("Não", StringComparison.OrdinalIgnoreCase) || val.Contains("Nao", StringComparison.OrdinalIgnoreCase)) return "2";
            if (val.Contains("Isento", StringComparison.OrdinalIgnoreCase)) return "9";
            return "1";
        }

        /// <summary>
        /// Uppercases before comparing, so "r" is kept as "R". Longer text is matched by fragment,
        /// for example "Revendedor" becomes "REVENDEDOR" and maps to "R". Blank or unmatched input
        /// gives "F".
        /// </summary>
        private string NormalizarTipoCliente(string? valor)
        {
            if (string.IsNullOrWhiteSpace(valor)) return "F";
            var val = valor.Trim().ToUpper();
            if (val == "F" || val == "L" || val == "R" || val == "S" || val == "X") return val;
            if (val.Contains("REVEND")) return "R";
            if (val.Contains("RURAL")) return "L";
            if (val.Contains("SOLID")) return "S";
            if (val.Contains("EXPORT")) return "X";
            return "F";
        }
        
        /// <summary>
        /// Loads every customer and rebuilds the grid through the Clientes setter. IsLoading is
        /// cleared in finally even after an error, and on failure the previous list stays in place.
        /// </summary>
        private async Task CarregarClientesAsync()
        {
            try
            {
                IsLoading = true;
                LoadingMessage = "Carregando clientes...";
                
                var lista = await _clienteRepository.ListarTodos();
                
                // Normalizar TipoPessoa para ser compatível com o ComboBox (Códigos em vez de Descrições)
                Clientes = new ObservableCollection<Cliente>(lista.Select(c => 
                {
                    // IsAtivo is derived from the stored text case-insensitively. "Ativo" gives
                    // true, while "inativo" or a null Status gives false. The same objects
                    // returned by the repository are modified in place.
                    c.IsAtivo = c.Status?.ToLower() == "ativo";
                    // TipoPessoa is normalized so the ComboBox, whose items use "J" and "F", can
                    // match a value even when the database returns a description.
                    c.TipoPessoa = NormalizarTipoPessoa(c.TipoPessoa);
                    return c;
                }));
            }
            catch (Exception ex)
            {
                MessageService.ShowError($"Erro ao carregar clientes: {ex.Message}", "Erro");
            }
            finally
            {
                IsLoading = false;
            }
        }
        
        /// <summary>
        /// A blank search copies all customers. Otherwise each customer matches on any of name,
        /// trade name, document, e-mail or city as a lowercase substring, or on its code.
        /// </summary>
        private void AtualizarListaFiltrada()
        {
            if (Clientes == null)
            {
                ClientesFiltrados = new ObservableCollection<Cliente>();
                return;
            }
            
            if (string.IsNullOrWhiteSpace(SearchText))
            {
                ClientesFiltrados = new ObservableCollection<Cliente>(Clientes);
                return;
            }
            
            // TryParse leaves codigoPesquisa at 0 when the text is not a number, which switches
            // off the exact-code test. The text match on Codigo still runs. For example, searching
            // "12" matches codes 12, 112 and 120, while "abc" never matches a code. CpfCnpj is
            // compared as typed, punctuation included.
            var searchLower = SearchText.ToLower().Trim();
            int.TryParse(searchLower, out int codigoPesquisa);
            var filtrados = Clientes.Where(c =>
                (c.RazaoSocial?.ToLower().Contains(searchLower) ?? false) ||
                (c.NomeFantasia?.ToLower().Contains(searchLower) ?? false) ||
                (c.CpfCnpj?.Contains(searchLower) ?? false) ||
                (c.Email?.ToLower().Contains(searchLower) ?? false) ||
                (c.Cidade?.ToLower().Contains(searchLower) ?? false) ||
                (codigoPesquisa > 0 && c.Codigo == codigoPesquisa) ||
                c.Codigo.ToString().Contains(searchLower)
            ).ToList();
            
            ClientesFiltrados = new ObservableCollection<Cliente>(filtrados);
        }

        /// <summary>
        /// The next code is fetched before anything else. If that call fails, the dialog is not
        /// opened and ClienteAtual stays as it was.
        /// </summary>
        private async Task ExecutarIncluirAsync()
        {
            try
            {
                int proximoCod = await _clienteRepository.ObterProximoCodigo();
                
                // Id stays Guid.Empty until the save assigns one. This keeps the unit commands
                // disabled while including, and the defaults here already satisfy the normalizers.
                ClienteAtual = new Cliente
                {
                    Id = Guid.Empty,
                    Codigo = proximoCod,
                    EmpresaId = App.UsuarioLogado?.EmpresaId ?? Guid.Empty,
                    TipoPessoa = "J",
                    TipoCliente = "F",
                    ContribuinteIcms = "1",
                    RiscoCredito = "A",
                    Pais = "Brasil",
                    Status = "ativo",
                    IsAtivo = true
                };
                // Clears the unit list left over from a previous customer. A new customer has no
                // units yet.
                UnidadesAtuais.Clear();
                
                DialogTitle = "Incluir Cliente";
                DialogIcon = "AccountPlus";
                IsIncluindo = true;
                IsVisualizando = false;
                IsDialogOpen = true;
            }
            catch (Exception ex)
            {
                MessageService.ShowError($"Erro ao preparar inclusão: {ex.Message}", "Erro");
            }
        }
        
        private void ExecutarAlterar()
        {
            if (ClienteSelecionado == null)
            {
                MessageService.ShowWarning("Selecione um cliente para alterar.", "Aviso");
                return;
            }
            
            // The dialog edits a clone, so the grid row changes only after a successful save and
            // reload.
            ClienteAtual = ClonarCliente(ClienteSelecionado);
            // Display names are rebuilt from the current lookup lists. If a code is not found, the
            // names copied from the grid row are kept.
            EnriquecerNomesComerciais(ClienteAtual);
            UnidadesAtuais.Clear();
            // Units load in the background and only for saved condominiums. The dialog opens
            // immediately and the unit list fills in when the service answers.
            if (ClienteAtual.EhCondominio && ClienteAtual.Id != Guid.Empty)
                _ = CarregarUnidadesAsync(ClienteAtual.Id);
            DialogTitle = "Alterar Cliente";
            DialogIcon = "AccountEdit";
            IsIncluindo = false;
            IsVisualizando = false;
            IsDialogOpen = true;
        }
        
        private void ExecutarVisualizar()
        {
            if (ClienteSelecionado == null)
            {
                MessageService.ShowWarning("Selecione um cliente para visualizar.", "Aviso");
                return;
            }
            
            // Same preparation as Alterar. The only differences are IsVisualizando, which disables
            // unit editing, and the dialog title and icon.
            ClienteAtual = ClonarCliente(ClienteSelecionado);
            EnriquecerNomesComerciais(ClienteAtual);
            UnidadesAtuais.Clear();
            if (ClienteAtual.EhCondominio && ClienteAtual.Id != Guid.Empty)
                _ = CarregarUnidadesAsync(ClienteAtual.Id);
            DialogTitle = "Visualizar Cliente";
            DialogIcon = "AccountEye";
            IsIncluindo = false;
            IsVisualizando = true;
            IsDialogOpen = true;
        }

        /// <summary>
        /// For each code that is filled in, it looks up the matching lookup entry and writes a
        /// "Codigo - Descricao" or "Codigo - Nome" display text. Payment terms and price tables
        /// compare codes as text, ignoring case.
        /// </summary>
        private void EnriquecerNomesComerciais(Cliente c)
        {
            if (!string.IsNullOrWhiteSpace(c.CondicaoPagamento))
            {
                var cp = CondicoesPagamento.FirstOrDefault(x => string.Equals(x.Codigo, c.CondicaoPagamento, StringComparison.OrdinalIgnoreCase));
                if (cp != null) c.NomeCondicaoPagamento = $"{cp.Codigo} - {cp.Descricao}";
            }

            if (!string.IsNullOrWhiteSpace(c.TabelaPreco))
            {
                var tab = TabelasPreco.FirstOrDefault(x => string.Equals(x.Codigo, c.TabelaPreco, StringComparison.OrdinalIgnoreCase));
                if (tab != null) c.NomeTabelaPreco = $"{tab.Codigo} - {tab.Descricao}";
            }

            if (!string.IsNullOrWhiteSpace(c.CodigoVendedor))
            {
                Vendedor? ven = null;
                var codStr = c.CodigoVendedor.Trim();
                // The salesperson code is first matched numerically, so "000042", "42" and " 42"
                // all find Codigo 42.
                if (int.TryParse(codStr, out var codInt))
                {
                    ven = Vendedores.FirstOrDefault(v => v.Codigo == codInt);
                }
                if (ven == null)
                {
                    // The fallback handles codes that do not parse as an int. It compares them
                    // with leading zeros stripped, or against the six-digit padded form.
                    ven = Vendedores.FirstOrDefault(v => 
                        v.Codigo.ToString().TrimStart('0') == codStr.TrimStart('0') || 
                        v.Codigo.ToString("D6") == codStr);
                }
                if (ven != null)
                {
                    c.NomeVendedor = $"{ven.Codigo:D6} - {ven.Nome}";
                }
            }

            if (!string.IsNullOrWhiteSpace(c.CodigoTransportadora))
            {
                Transportadora? tr = null;
                var codStr = c.CodigoTransportadora.Trim();
                // Carriers are matched only by numeric code. A code that does not parse keeps
                // whatever NomeTransportadora was already present.
                if (int.TryParse(codStr, out var codInt))
                {
                    tr = Transportadoras.FirstOrDefault(t => t.Codigo == codInt);
                }
                if (tr != null)
                {
                    var nomeDisplay = !string.IsNullOrWhiteSpace(tr.NomeFantasia) ? tr.NomeFantasia : tr.RazaoSocial;
                    c.NomeTransportadora = $"{tr.Codigo:D6} - {nomeDisplay}";
                }
            }
        }
        
        /// <summary>
        /// Copies the listed properties one by one into a new Cliente. A property not listed here
        /// keeps its initial value in ClienteAtual, so Atualizar receives that value instead of the
        /// stored one. IsExpanded and Unidades are not copied, and TipoPessoa is normalized on the
        /// way.
        /// </summary>
        private Cliente ClonarCliente(Cliente original)
        {
            return new Cliente
            {
                Id = original.Id,
                Codigo = original.Codigo,
                Loja = original.Loja,
                EmpresaId = original.EmpresaId,
                TipoPessoa = NormalizarTipoPessoa(original.TipoPessoa),
                RazaoSocial = original.RazaoSocial,
                NomeFantasia = original.NomeFantasia,
                CpfCnpj = original.CpfCnpj,
                InscricaoEstadual = original.InscricaoEstadual,
                InscricaoMunicipal = original.InscricaoMunicipal,
                ContribuinteIcms = original.ContribuinteIcms,
                Suframa = original.Suframa,
                TipoCliente = original.TipoCliente,
                Cep = original.Cep,
                Logradouro = original.Logradouro,
                Numero = original.Numero,
                Complemento = original.Complemento,
                Bairro = original.Bairro,
                Cidade = original.Cidade,
                Uf = original.Uf,
                Pais = original.Pais,
                CodigoIbge = original.CodigoIbge,
                CepCob = original.CepCob,
                LogradouroCob = original.LogradouroCob,
                NumeroCob = original.NumeroCob,
                ComplementoCob = original.ComplementoCob,
                BairroCob = original.BairroCob,
                CidadeCob = original.CidadeCob,
                UfCob = original.UfCob,
                CepEnt = original.CepEnt,
                LogradouroEnt = original.LogradouroEnt,
                NumeroEnt = original.NumeroEnt,
                ComplementoEnt = original.ComplementoEnt,
                BairroEnt = original.BairroEnt,
                CidadeEnt = original.CidadeEnt,
                UfEnt = original.UfEnt,
                Telefone = original.Telefone,
                TelefoneComercial = original.TelefoneComercial,
                Celular = original.Celular,
                Fax = original.Fax,
                Email = original.Email,
                EmailNfe = original.EmailNfe,
                EmailFinanceiro = original.EmailFinanceiro,
                Contato = original.Contato,
                Website = original.Website,
                CondicaoPagamento = original.CondicaoPagamento,
                NomeCondicaoPagamento = original.NomeCondicaoPagamento,
                TabelaPreco = original.TabelaPreco,
                NomeTabelaPreco = original.NomeTabelaPreco,
                CodigoVendedor = original.CodigoVendedor,
                NomeVendedor = original.NomeVendedor,
                CodigoTransportadora = original.CodigoTransportadora,
                NomeTransportadora = original.NomeTransportadora,
                LimiteCredito = original.LimiteCredito,
                SaldoCredito = original.SaldoCredito,
                DataVencimentoCredito = original.DataVencimentoCredito,
                RiscoCredito = original.RiscoCredito,
                Regiao = original.Regiao,
                Atividade = original.Atividade,
                Cnae = original.Cnae,
                Rg = original.Rg,
                OrgaoEmissor = original.OrgaoEmissor,
                DataNascimento = original.DataNascimento,
                Sexo = original.Sexo,
                Status = original.Status,
                IsAtivo = original.IsAtivo,
                EhCondominio = original.EhCondominio,
                Observacoes = original.Observacoes,
                DataPrimeiraCompra = original.DataPrimeiraCompra,
                DataUltimaCompra = original.DataUltimaCompra,
                CreatedAt = original.CreatedAt,
                UpdatedAt = original.UpdatedAt,
                CriadoPor = original.CriadoPor,
                AlteradoPor = original.AlteradoPor
            };
        }
        
        /// <summary>
        /// Validates first, then normalizes the coded fields, checks for duplicates, writes the
        /// record, reloads the grid and closes the dialog. Any early return inside the try still
        /// runs finally, so IsLoading is always cleared.
        /// </summary>
        private async Task ExecutarSalvarAsync()
        {
            if (!ValidarCliente())
                return;
            
            try
            {
                IsLoading = true;
                LoadingMessage = "Salvando cliente...";
                
                // Garantir que os valores estão nos formatos compatíveis com a banco
                ClienteAtual!.TipoPessoa = NormalizarTipoPessoa(ClienteAtual.TipoPessoa);
                // The codes are normalized on save as well, in case the form or a clone left a
                // description or lowercase letter in these fields.
                ClienteAtual.ContribuinteIcms = NormalizarContribuinteIcms(ClienteAtual.ContribuinteIcms);
                ClienteAtual.TipoCliente = NormalizarTipoCliente(ClienteAtual.TipoCliente);

                // Detectar automático se mudou auto CPF <-> CNPJ
                if (!string.IsNullOrWhiteSpace(ClienteAtual.CpfCnpj))
                {
                    // The document length overrides the chosen person type. For example,
                    // "123.456.789-09" has 11 digits and gives "F", while a 14-digit document
                    // gives "J". Any other length keeps the normalized choice.
                    var doc = Helpers.Formatters.ApenasNumeros(ClienteAtual.CpfCnpj);
                    if (doc.Length == 14) ClienteAtual.TipoPessoa = "J";
                    else if (doc.Length == 11) ClienteAtual.TipoPessoa = "F";
                }
                
                // Status is the stored form of the IsAtivo checkbox, written as "ativo" or
                // "inativo".
                ClienteAtual.Status = ClienteAtual.IsAtivo ? "ativo" : "inativo";
                
                if (IsIncluindo)
                {
                    // Validar CPF/CNPJ duplicado
                    if (!string.IsNullOrWhiteSpace(ClienteAtual.CpfCnpj))
                    {
                        // Only the cleaned digits decide which rule applies. The repository is
                        // still queried with the document exactly as entered.
                        var cpfLimpo = Helpers.Formatters.ApenasNumeros(ClienteAtual.CpfCnpj);
                        
                        // Caso especial: CPF 000.000.000-00 = Consumidor Final (único)
                        // Só bloqueia se já existe um Consumidor Final cadastrado
                        if (cpfLimpo == "00000000000")
                        {
                            // The all-zero CPF is accepted by ValidarCliente. Here it is refused
                            // only if the repository already reports it, so it can exist just
                            // once.
                            var jaExisteCF = await _clienteRepository.CpfCnpjExiste(ClienteAtual.CpfCnpj);
                            if (jaExisteCF)
                            {
                                MessageService.ShowWarning(
                                    "Já existe um Consumidor Final cadastrado com CPF 000.000.000-00.\n\n" +
                                    "Utilize o cadastro existente para vendas ao consumidor final.",
                                    "Aviso");
                                return;
                            }
                        }
                        // Demais CPF/CNPJs: deve ser único
                        else if (!string.IsNullOrEmpty(cpfLimpo) && await _clienteRepository.CpfCnpjExiste(ClienteAtual.CpfCnpj))
                        {
                            // Documents with no digits at all skip this check and can be saved
                            // repeatedly.
                            MessageService.ShowWarning("Já existe um cliente com este CPF/CNPJ cadastrado.", "Aviso");
                            return;
                        }
                    }
                    
                    // The Id, creation time and author are assigned only after the duplicate
                    // checks pass. A blocked attempt therefore leaves ClienteAtual with Guid.Empty
                    // and keeps the dialog open.
                    ClienteAtual.Id = Guid.NewGuid();
                    ClienteAtual.CreatedAt = DateTime.Now;
                    ClienteAtual.CriadoPor = App.UsuarioLogado?.Nome ?? "Sistema";
                    
                    await _clienteRepository.Inserir(ClienteAtual);
                    MessageService.ShowSuccess("Cliente incluído com sucesso!", "Sucesso");
                }
                else
                {
                    // Validar CPF/CNPJ duplicado excluindo o próprio
                    if (!string.IsNullOrWhiteSpace(ClienteAtual.CpfCnpj))
                    {
                        var cpfLimpo = Helpers.Formatters.ApenasNumeros(ClienteAtual.CpfCnpj);
                        // Usa ClienteAtual.Id que contém o GUID correto do cliente
                        if (!string.IsNullOrEmpty(cpfLimpo) && await _clienteRepository.CpfCnpjExiste(ClienteAtual.CpfCnpj, ClienteAtual.Id))
                        {
                            MessageService.ShowWarning("Já existe outro cliente com este CPF/CNPJ.", "Aviso");
                            return;
                        }
                    }
                    
                    ClienteAtual.UpdatedAt = DateTime.Now;
                    ClienteAtual.AlteradoPor = App.UsuarioLogado?.Nome ?? "Sistema";
                    
                    await _clienteRepository.Atualizar(ClienteAtual);
                    MessageService.ShowSuccess("Cliente alterado com sucesso!", "Sucesso");
                }
                
                // The grid is reloaded from the repository instead of patching the edited row,
                // because the dialog worked on a clone.
                await CarregarClientesAsync();
                FecharDialog();
            }
            catch (Exception ex)
            {
                MessageService.ShowError($"Erro ao salvar cliente: {ex.Message}", "Erro");
            }
            finally
            {
                IsLoading = false;
            }
        }
        
        /// <summary>
        /// Shows the first failing rule as a warning and returns false. A null ClienteAtual fails
        /// without any message.
        /// </summary>
        private bool ValidarCliente()
        {
            if (ClienteAtual == null)
                return false;
            
            if (string.IsNullOrWhiteSpace(ClienteAtual.RazaoSocial))
            {
                MessageService.ShowWarning("O campo Razão Social / Nome é obrigatório.", "Aviso");
                return false;
            }
            
            // The length is measured untrimmed, so "  A" passes as three characters.
            if (ClienteAtual.RazaoSocial.Length < 3)
            {
                MessageService.ShowWarning("A Razão Social deve ter pelo menos 3 caracteres.", "Aviso");
                return false;
            }
            
            // Validar CPF/CNPJ se informado
            if (!string.IsNullOrWhiteSpace(ClienteAtual.CpfCnpj))
            {
                // The all-zero CPF skips the check-digit validation. A document with no digits
                // also passes, and the empty-digits case is handled again in the save checks.
                var cpfCnpj = Helpers.Formatters.ApenasNumeros(ClienteAtual.CpfCnpj);
                
                // O CPF 000.000.000-00 (Consumidor Final) passa; a inclusão o aceita uma única vez.
                if (!string.IsNullOrEmpty(cpfCnpj) && cpfCnpj != "00000000000" && !Helpers.Validators.ValidarCpfCnpj(cpfCnpj))
                {
                    MessageService.ShowWarning("O CPF/CNPJ informado é inválido.", "Aviso");
                    return false;
                }
            }
            
            // Validar Email se informado
            if (!string.IsNullOrWhiteSpace(ClienteAtual.Email))
            {
                if (!Helpers.Validators.ValidarEmail(ClienteAtual.Email))
                {
                    MessageService.ShowWarning("O e-mail informado é inválido.", "Aviso");
                    return false;
                }
            }
            
            return true;
        }
        
        /// <summary>
        /// Asks for confirmation only in include and edit modes, because view mode has nothing to
        /// lose.
        /// </summary>
        private void ExecutarCancelar()
        {
            if (!IsVisualizando)
            {
                if (MessageService.Confirm("Deseja realmente cancelar? As alterações não salvas serão perdidas.", "Confirmação"))
                {
                    FecharDialog();
                }
            }
            else
            {
                FecharDialog();
            }
        }
        
        /// <summary>
        /// Resets the dialog and every piece of unit state in one place. Setting UnidadesFiltro
        /// runs the filter, which then rebuilds UnidadesFiltradas from the now-empty
        /// UnidadesAtuais.
        /// </summary>
        private void FecharDialog()
        {
            IsDialogOpen = false;
            ClienteAtual = null;
            IsIncluindo = false;
            IsVisualizando = false;
            UnidadesAtuais.Clear();
            UnidadesFiltradas.Clear();
            UnidadesFiltro = string.Empty;
            IsUnidadeDialogOpen = false;
            UnidadeAtual = null;
            UnidadeSelecionada = null;
        }
        
        /// <summary>
        /// Returns to the previous page when there is one, otherwise opens the dashboard.
        /// </summary>
        private void ExecutarVoltar()
        {
            if (NavigationService.CanGoBack)
            {
                NavigationService.GoBack();
            }
            else
            {
                NavigationService.NavigateTo<DashboardViewModel>();
            }
        }
        
        /// <summary>
        /// The parameter from the grid takes priority, and ClienteSelecionado is used when none is
        /// passed.
        /// </summary>
        private async Task ExecutarExcluirAsync(Cliente? cliente)
        {
            if (cliente == null)
                cliente = ClienteSelecionado;
            
            if (cliente == null)
            {
                MessageService.ShowWarning("Selecione um cliente para excluir.", "Aviso");
                return;
            }
            
            try
            {
                IsLoading = true;
                LoadingMessage = "Verificando vínculos...";
                
                // Verificar se o cliente tem vínculos com outras tabelas (pedidos, NFs, contas, etc.)
                var temVinculos = await _clienteRepository.PossuiVinculos(cliente.Id);
                
                // A customer with links in other tables is never deleted. The user is offered
                // inactivation instead, and declining leaves the record unchanged.
                if (temVinculos)
                {
                    // Cliente tem vínculos: não pode excluir fisicamente, apenas inativar
                    var confirmInativar = MessageService.Confirm(
                        $"O cliente '{cliente.RazaoSocial}' possui vínculos com pedidos, notas fiscais ou contas e NÃO pode ser excluído fisicamente.\n\n" +
                        "Deseja inativá-lo em vez de excluir?\n\n" +
                        "O cliente continuará visível nos registros históricos.",
                        "Exclusão não permitida — Inativar?");
                    
                    if (!confirmInativar) return;
                    
                    // IsLoading is set again with a new message after the confirmation. The
                    // finally block clears it on every path, including the early returns when the
                    // user declines.
                    IsLoading = true;
                    LoadingMessage = "Inativando cliente...";
                    await _clienteRepository.AlterarStatus(cliente.Id, "inativo");
                    await CarregarClientesAsync();
                    
                    MessageService.ShowSuccess(
                        $"Cliente '{cliente.RazaoSocial}' inativado com sucesso.",
                        "Sucesso");
                }
                else
                {
                    // Cliente sem vínculos: pode excluir fisicamente
                    var confirmExcluir = MessageService.Confirm(
                        $"Deseja excluir permanentemente o cliente '{cliente.RazaoSocial}'?\n\n⚠ Esta ação é irreversível e não poderá ser desfeita.",
                        "Confirmar Exclusão Permanente");
                    
                    if (!confirmExcluir) return;
                    
                    IsLoading = true;
                    LoadingMessage = "Excluindo cliente...";
                    // Only reached when PossuiVinculos reported no links and the user confirmed.
                    // The list is then reloaded so the row disappears.
                    await _clienteRepository.ExcluirFisico(cliente.Id);
                    await CarregarClientesAsync();
                    
                    MessageService.ShowSuccess(
                        $"Cliente '{cliente.RazaoSocial}' excluído permanentemente.",
                        "Sucesso");
                }
            }
            catch (Exception ex)
            {
                MessageService.ShowError($"Erro ao excluir cliente: {ex.Message}", "Erro");
            }
            finally
            {
                IsLoading = false;
            }
        }

        /// <summary>
        /// Acts directly on the grid row rather than on a clone, then persists only the new status.
        /// </summary>
        private async Task ExecutarAlternarStatusAsync(Cliente? cliente)
        {
            if (cliente == null) return;

            var acao = cliente.IsAtivo ? "inativar" : "ativar";
            if (!MessageService.Confirm($"Deseja realmente {acao} o cliente '{cliente.RazaoSocial}'?", "Confirmação"))
                return;

            try
            {
                IsLoading = true;
                // The message is chosen before the flip, so an active customer shows "Inativando
                // cliente...".
                LoadingMessage = cliente.IsAtivo ? "Inativando cliente..." : "Ativando cliente...";

                // Inverte o status
                cliente.IsAtivo = !cliente.IsAtivo;
                // The change is optimistic: the row shows the new state before the repository
                // call. If the call throws, the catch flips both fields back.
                cliente.Status = cliente.IsAtivo ? "ativo" : "inativo";

                await _clienteRepository.AlterarStatus(cliente.Id, cliente.Status);
                
                // Nudges the grid to refresh the row without reloading the list from the
                // repository.
                OnPropertyChanged(nameof(ClientesFiltrados)); // Força atualizar o Grid
                
                MessageService.ShowSuccess($"Cliente {(cliente.IsAtivo ? "ativado" : "inativado")} com sucesso!", "Sucesso");
            }
            catch (Exception ex)
            {
                cliente.IsAtivo = !cliente.IsAtivo;
                cliente.Status = cliente.IsAtivo ? "ativo" : "inativo";
                MessageService.ShowError($"Erro ao alterar status: {ex.Message}", "Erro");
            }
            finally
            {
                IsLoading = false;
            }
        }
        
        // ── Unidades (Condomínio) ───────────────────────────────────────────────

        private async Task CarregarUnidadesAsync(Guid clienteId)
        {
            // Replaces UnidadesAtuais with a new collection, then reapplies the current filter
            // text so the visible list matches it.
            try
            {
                var lista = await _unidadeService.ListarPorClienteAsync(clienteId);
                UnidadesAtuais = new ObservableCollection<ERP.Virtual.Models.Cadastros.ClienteUnidade>(lista);
                AtualizarUnidadesFiltradas();
            }
            catch (Exception ex)
            {
                MessageService.ShowError($"Erro ao carregar unidades: {ex.Message}", "Erro");
            }
        }

        /// <summary>
        /// Loads units for an expanded grid row. It is separate from CarregarUnidadesAsync because
        /// the result goes onto the Cliente object in the grid, not into the dialog's unit list.
        /// </summary>
        private async Task CarregarUnidadesClienteGridAsync(ERP.Virtual.Models.Cadastros.Cliente cliente)
        {
            try
            {
                var lista = await _unidadeService.ListarPorClienteAsync(cliente.Id);
                
                // Atualiza na UI thread a lista dentro do próprio modelo de grid
                System.Windows.Application.Current.Dispatcher.Invoke(() =>
                {
                    // The row is looked up again by Id because the grid may have been reloaded
                    // with new objects while the call was running. If the row is no longer in the
                    // filtered list, the original object is updated instead.
                    var itemNaGrid = ClientesFiltrados.FirstOrDefault(x => x.Id == cliente.Id) ?? cliente;
                    itemNaGrid.Unidades = new ObservableCollection<ERP.Virtual.Models.Cadastros.ClienteUnidade>(lista);
                });
            }
            catch (Exception ex)
            {
                // The error is shown through RunOnUI, since the exception may surface off the UI
                // thread after the await.
                RunOnUI(() => MessageService.ShowError($"Erro ao carregar unidades: {ex.Message}", "Erro"));
            }
        }

        /// <summary>
        /// A new unit keeps the default Id of 0, which makes ExecutarSalvarUnidadeAsync insert it.
        /// The command's enable condition ensures ClienteAtual has a real Id here.
        /// </summary>
        private void ExecutarAdicionarUnidade()
        {
            UnidadeAtual = new ERP.Virtual.Models.Cadastros.ClienteUnidade { ClienteId = ClienteAtual?.Id ?? Guid.Empty, Ativo = true };
            IsUnidadeDialogOpen = true;
        }

        /// <summary>
        /// The unit dialog edits a copy of the selected unit, so cancelling leaves the grid row
        /// unchanged. The fields listed here are the only ones carried into the update.
        /// </summary>
        private void ExecutarEditarUnidade()
        {
            if (UnidadeSelecionada == null) return;
            UnidadeAtual = new ERP.Virtual.Models.Cadastros.ClienteUnidade 
            { 
                Id = UnidadeSelecionada.Id, 
                ClienteId = UnidadeSelecionada.ClienteId, 
                Identificacao = UnidadeSelecionada.Identificacao, 
                NomeMorador = UnidadeSelecionada.NomeMorador, 
                CpfMorador = UnidadeSelecionada.CpfMorador, 
                Endereco = UnidadeSelecionada.Endereco, 
                Numero = UnidadeSelecionada.Numero, 
                Complemento = UnidadeSelecionada.Complemento, 
                Bairro = UnidadeSelecionada.Bairro, 
                Cidade = UnidadeSelecionada.Cidade, 
                Uf = UnidadeSelecionada.Uf, 
                Cep = UnidadeSelecionada.Cep, 
                Email = UnidadeSelecionada.Email, 
                Telefone = UnidadeSelecionada.Telefone, 
                Ativo = UnidadeSelecionada.Ativo, 
                Observacao = UnidadeSelecionada.Observacao 
            };
            IsUnidadeDialogOpen = true;
        }

        /// <summary>
        /// Identificacao is the only required field. On success the dialog closes and the list
        /// reloads. On failure the dialog stays open with its data.
        /// </summary>
        private async Task ExecutarSalvarUnidadeAsync()
        {
            if (UnidadeAtual == null) return;
            if (string.IsNullOrWhiteSpace(UnidadeAtual.Identificacao))
            {
                MessageService.ShowWarning("A identificação da unidade é obrigatória.", "Aviso");
                return;
            }

            try
            {
                // An Id of 0 means the unit was never inserted. The returned Id is written back so
                // the object matches the stored row.
                if (UnidadeAtual.Id == 0)
                {
                    UnidadeAtual.ClienteId = ClienteAtual!.Id;
                    var newId = await _unidadeService.InserirAsync(UnidadeAtual);
                    UnidadeAtual.Id = newId;
                }
                else
                {
                    await _unidadeService.AtualizarAsync(UnidadeAtual);
                }
                // The list is reloaded from the service rather than patched, so inserts and
                // updates show exactly what was stored.
                await CarregarUnidadesAsync(ClienteAtual!.Id);
                IsUnidadeDialogOpen = false;
                UnidadeAtual = null;
            }
            catch (Exception ex)
            {
                MessageService.ShowError($"Erro ao salvar unidade: {ex.Message}", "Erro");
            }
        }

        /// <summary>
        /// Asks for confirmation with the unit's Identificacao, deletes by Id, and reloads the
        /// list. The selection is not cleared here.
        /// </summary>
        private async Task ExecutarExcluirUnidadeAsync()
        {
            if (UnidadeSelecionada == null) return;
            if (!MessageService.Confirm($"Excluir unidade '{UnidadeSelecionada.Identificacao}'?", "Confirmar exclusão")) return;
            try
            {
                await _unidadeService.ExcluirAsync(UnidadeSelecionada.Id);
                await CarregarUnidadesAsync(ClienteAtual!.Id);
            }
            catch (Exception ex)
            {
                MessageService.ShowError($"Erro ao excluir unidade: {ex.Message}", "Erro");
            }
        }

        private async Task ExecutarGerarLoteAsync()
        {
            // The same condition as the command's enable check, rechecked with a warning in case
            // the method runs anyway.
            if (ClienteAtual == null || ClienteAtual.Id == Guid.Empty) 
            {
                MessageService.ShowWarning("Salve o cliente antes de gerar unidades em lote.", "Aviso");
                return;
            }

            // The window receives the customer and returns the units to create in Resultado. A
            // cancelled window or an empty result does nothing.
            var dlg = new ERP.Virtual.Views.Cadastros.GerarUnidadesLoteWindow(ClienteAtual);
            if (dlg.ShowDialog() == true && dlg.Resultado != null && dlg.Resultado.Count > 0)
            {
                try
                {
                    IsLoading = true;
                    LoadingMessage = "Gerando unidades...";
                    // All generated units are sent in one call, and the success message reports
                    // how many were requested.
                    await _unidadeService.InserirLoteAsync(ClienteAtual.Id, dlg.Resultado);
                    await CarregarUnidadesAsync(ClienteAtual.Id);
                    MessageService.ShowSuccess($"{dlg.Resultado.Count} unidade(s) gerada(s) com sucesso!", "Sucesso");
                }
                catch (Exception ex)
                {
                    MessageService.ShowError($"Erro ao gerar unidades: {ex.Message}", "Erro");
                }
                finally
                {
                    IsLoading = false;
                }
            }
        }

        /// <summary>
        /// Opens the billing history as a modal window for one unit, using a view model resolved
        /// from the service provider and initialized with that unit before the window is built.
        /// </summary>
        private void AbrirHistoricoCobranca(ERP.Virtual.Models.Cadastros.ClienteUnidade unidade)
        {
            try
            {
                var vm = App.GetService<ERP.Virtual.ViewModels.Cobranca.CobrancaHistoricoViewModel>();
                vm.Inicializar(unidade);

                var win = new ERP.Virtual.Views.Cobranca.CobrancaHistoricoWindow(vm);
                // The owner is the active window, or the main window when none is active. A window
                // cannot own itself, so the check below skips that case.
                var owner = System.Windows.Application.Current.Windows
                    .OfType<System.Windows.Window>()
                    .FirstOrDefault(w => w.IsActive) ?? System.Windows.Application.Current.MainWindow;
                if (owner != null && owner != win) win.Owner = owner;
                win.ShowDialog();
            }
            catch (Exception ex)
            {
                MessageService.ShowError($"Erro ao abrir histórico de cobrança: {ex.Message}", "Erro");
            }
        }
        
        /// <summary>
        /// An item of the person-type ComboBox. Codigo is the value stored on Cliente.TipoPessoa,
        /// and Descricao is the text the user sees.
        /// </summary>
        public class TipoPessoaItem
        {
            public string Codigo { get; set; } = string.Empty;
            public string Descricao { get; set; } = string.Empty;
        }
    }
}
