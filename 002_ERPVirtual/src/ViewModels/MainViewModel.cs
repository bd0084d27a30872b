/*
 * Drives the main shell window. It holds the view model shown in the content area, the module
 * title, the side menu state, the user and company header fields, and one command per module. Most
 * module commands check profile and licence through TemAcesso, or check only the administration
 * rights. They then navigate with NavigationService.NavigateReplacing and record the access, and
 * AbrirModuloPorNome later maps that recorded name, coming back from a Mais Acessados or Últimos
 * Acessados card, to the same screen. NavigationService.OnNavigated feeds CurrentView, whose
 * setter updates the title and may collapse the menu. Company branding, system settings and the
 * card lists load in the background after construction.
 */
using ERP.Virtual.Helpers;
using ERP.Virtual.Repositories.Configuracoes;
using ERP.Virtual.ViewModels.Cadastros;
using ERP.Virtual.ViewModels.Comercial;
using ERP.Virtual.ViewModels.Estoque;
using ERP.Virtual.Services;
using ERP.Virtual.Views.Login;
using System;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Input;
using ERP.Virtual.Repositories.Cadastros;
using ERP.Virtual.Models;
using System.Windows.Media.Imaging;
using System.Collections.ObjectModel;

namespace ERP.Virtual.ViewModels;

/// <summary>
/// Reads shared state kept on App (UsuarioLogado, Permissoes, ModuloLicenca, ConfiguracaoSistema,
/// EmpresaAtual), so what the header, the menu and the permission checks show depends on what the
/// login flow stored there before this instance reads it.
/// </summary>
public class MainViewModel : BaseViewModel
{
    #region Campos

    /// <summary>
    /// Both services are resolved once in the constructor through App.GetService. _authService is
    /// used by RealizarLogout, and _menuAcessoService by the access recording and the card loading.
    /// </summary>
    private readonly IAuthService _authService;
    private readonly IMenuAcessoService _menuAcessoService;

    /// <summary>
    /// Holds the view model shown in the content area. It is written through the CurrentView setter
    /// so that the title and menu side effects run with it.
    /// </summary>
    private object _currentView;
    private string _tituloModulo = "Dashboard";
    /// <summary>
    /// Starts expanded. In this class, AutoRecolherMenu and ToggleMenuCommand change it.
    /// </summary>
    private bool _menuExpandido = true;
    private BitmapImage _logoEmpresaSource;

    /// <summary>
    /// The card collections start empty, so the cards have nothing to show until
    /// CarregarMenusDinamicosAsync completes for a logged user.
    /// </summary>
    private ObservableCollection<MenuAcesso> _maisAcessados = new();
    private ObservableCollection<MenuAcesso> _ultimosAcessados = new();

    /// <summary>
    /// Default branding values shown until CarregarDadosEmpresaAsync finds a company with a usable
    /// name. If it finds none or fails, these values stay on screen.
    /// </summary>
    private string _nomeEmpresa = "ORION";
    private string _subtituloEmpresa = "Enterprise System";
    private string _inicialEmpresa = "O";

    #endregion

    #region Propriedades

    /// <summary>
    /// CarregarMenusDinamicosAsync swaps the whole collection instead of editing it in place, so
    /// this setter raises the change that makes bindings pick up the new list.
    /// </summary>
    public ObservableCollection<MenuAcesso> MaisAcessados
    {
        get => _maisAcessados;
        set => SetProperty(ref _maisAcessados, value);
    }

    public ObservableCollection<MenuAcesso> UltimosAcessados
    {
        get => _ultimosAcessados;
        set => SetProperty(ref _ultimosAcessados, value);
    }
    public string NomeSistema => "Orion Sistemas - Sistema Gerencial";

    /// <summary>
    /// Each user field falls back to a fixed text when no user is logged in or the field is null,
    /// so these properties never return null.
    /// </summary>
    public string UsuarioLogado => App.UsuarioLogado?.Nome ?? "Usuário";
    public string UsuarioIniciais => App.UsuarioLogado?.InicialNome ?? "?";
    public string UsuarioEmail => App.UsuarioLogado?.Email ?? "";
    public string UsuarioPerfil => App.UsuarioLogado?.PerfilNome ?? "Usuário";

    /// <summary>
    /// Formatted from the local clock on each read with a fixed day/month/year pattern. Nothing in
    /// this class raises a change notification for it.
    /// </summary>
    public string DataHoraAtual => DateTime.Now.ToString("dd/MM/yyyy HH:mm");
    public static string VersaoApp
    {
        get
        {
            var version = Assembly
                .GetExecutingAssembly()
                .GetName()
                .Version;

            if (version != null)
            {
                return $"{version.Major}.{version.Minor}.{version.Build}";
            }

            // Used when the assembly carries no version.
            return "0.0.0";
        }
    }

    public string VersaoSistema => "v" + VersaoApp;

    /// <summary>
    /// Re-reads the saved connection string on every access and shows only its host, upper-cased.
    /// For a string with Host=db.local it returns DB.LOCAL.
    /// </summary>
    public string HostConexao
    {
        get
        {
            try
            {
                var connString = ConfiguracaoConexao.CarregarConnString();
                // An empty connection string, a string without a host, and any exception from
                // loading or parsing all give the same LOCALHOST label.
                if (string.IsNullOrWhiteSpace(connString)) return "LOCALHOST";
                // NpgsqlConnectionStringBuilder parses the key/value string, and an invalid string
                // throws into the catch below.
                var host = new Npgsql.NpgsqlConnectionStringBuilder(connString).Host;
                return string.IsNullOrWhiteSpace(host) ? "LOCALHOST" : host.ToUpperInvariant();
            }
            catch
            {
                return "LOCALHOST";
            }
        }
    }

    /// <summary>
    /// CarregarDadosEmpresaAsync sets this from the first word of the company name, upper-cased.
    /// </summary>
    public string NomeEmpresa
    {
        get => _nomeEmpresa;
        set => SetProperty(ref _nomeEmpresa, value);
    }

    public string SubtituloEmpresa
    {
        get => _subtituloEmpresa;
        set => SetProperty(ref _subtituloEmpresa, value);
    }

    public string InicialEmpresa
    {
        get => _inicialEmpresa;
        set => SetProperty(ref _inicialEmpresa, value);
    }

    public BitmapImage LogoEmpresaSource
    {
        get => _logoEmpresaSource;
        set
        {
            // HasLogoEmpresa is computed from this property, so its change is raised by hand. That
            // happens only when SetProperty reports the value as changed.
            if (SetProperty(ref _logoEmpresaSource, value))
            {
                OnPropertyChanged(nameof(HasLogoEmpresa));
            }
        }
    }

    public bool HasLogoEmpresa => LogoEmpresaSource != null;

    public object CurrentView
    {
        get => _currentView;
        set
        {
            // Title and menu updates run only on a real change, so assigning the same view again
            // does nothing. AutoRecolherMenu reads App.ConfiguracaoSistema as it is at that
            // moment, which can be before CarregarConfiguracoesAsync has finished.
            if (SetProperty(ref _currentView, value))
            {
                AtualizarTituloModulo();
                AutoRecolherMenu();
            }
        }
    }

    /// <summary>
    /// AtualizarTituloModulo writes this on every view change. Its initial value matches the
    /// Dashboard title.
    /// </summary>
    public string TituloModulo
    {
        get => _tituloModulo;
        set => SetProperty(ref _tituloModulo, value);
    }

    public bool MenuExpandido
    {
        get => _menuExpandido;
        set => SetProperty(ref _menuExpandido, value);
    }

    #endregion

    #region Commands

    /// <summary>
    /// Every command property is assigned once in the constructor and never replaced, which is why
    /// they are get-only.
    /// </summary>
    public ICommand AbrirDashboardCommand { get; }
    public ICommand AbrirUsuariosCommand { get; }
    public ICommand AbrirClientesCommand { get; }
    public ICommand AbrirFornecedoresCommand { get; }
    public ICommand AbrirProdutosCommand { get; }
    public ICommand AbrirGruposCommand { get; }
    public ICommand AbrirVendedoresCommand { get; }
    public ICommand AbrirTransportadorasCommand { get; }
    public ICommand AbrirEmpresasCommand { get; }
    public ICommand AbrirPedidosVendaCommand { get; }
    public ICommand AbrirOrdemServicoCommand { get; }
    public ICommand AbrirCatalogoServicosCommand { get; }
    public ICommand AbrirTabelaPrecoCommand { get; }
    public ICommand AbrirCondicaoPagamentoCommand { get; }
    public ICommand AbrirOrcamentosCommand { get; }
    public ICommand AbrirContratosCommand { get; }
    public ICommand AbrirPerfisCommand { get; }
    public ICommand AbrirArmazensCommand { get; }
    public ICommand AbrirEstoqueCommand { get; }
    public ICommand AbrirInventarioCommand { get; }

    public ICommand AbrirContasReceberCommand { get; }
    public ICommand AbrirContasPagarCommand { get; }
    public ICommand AbrirFluxoCaixaCommand { get; }
    public ICommand AbrirBancosCommand { get; }
    public ICommand AbrirConciliacaoCommand { get; }
    public ICommand AbrirCobrancasCommand { get; }
    public ICommand AbrirRelatoriosCommand { get; }
    public ICommand AbrirPedidoCompraCommand { get; }
    public ICommand AbrirRoteirizacaoCommand { get; }
    public ICommand AbrirRomaneioCommand { get; }
    public ICommand AbrirCfopTributosCommand { get; }
    public ICommand AbrirNfeCommand { get; }
    public ICommand AbrirNfseCommand { get; }
    public ICommand AbrirCteCommand { get; }
    public ICommand AbrirSpedCommand { get; }
    public ICommand AbrirDfeEntradaCommand { get; }
    public ICommand AbrirContadorEnvioCommand { get; }

    public ICommand AbrirPlanoContasCommand { get; }
    public ICommand AbrirLancamentosContabeisCommand { get; }
    public ICommand AbrirRazaoCommand { get; }
    public ICommand AbrirBalanceteCommand { get; }
    public ICommand AbrirDreCommand { get; }
    public ICommand AbrirBalancoCommand { get; }
    public ICommand AbrirRegrasContabilizacaoCommand { get; }
    public ICommand AbrirCentroCustoCommand { get; }
    public ICommand AbrirLogSistemaCommand { get; }
    public ICommand AbrirBackupCommand { get; }
    public ICommand AbrirLicencaCommand { get; }
    public ICommand AbrirConfiguracaoSistemaCommand { get; }

    public ICommand ToggleMenuCommand { get; }
    public ICommand AlterarSenhaCommand { get; }
    public ICommand AbrirMeuPerfilCommand { get; }
    public ICommand LogoutCommand { get; }
    public ICommand SairCommand { get; }
    /// <summary>
    /// Receives the MenuAcesso of a clicked card as its parameter. Anything else becomes null
    /// through the as cast and is ignored by AbrirModuloPorNome.
    /// </summary>
    public ICommand AbrirModuloPorNomeCommand { get; }

    #endregion

    #region Construtor

    /// <summary>
    /// Order matters here: services first, then commands, then the OnNavigated subscription, then
    /// the initial view, then the background loads. The Dashboard is assigned straight to
    /// CurrentView from the service container, not through NavegarPara, so opening the shell
    /// records no access.
    /// </summary>
    public MainViewModel()
    {
        _authService = App.GetService<IAuthService>();
        _menuAcessoService = App.GetService<IMenuAcessoService>();

        // Dashboard — liberado para todos (sempre existe)
        AbrirDashboardCommand = new RelayCommand(_ =>
            NavegarPara<DashboardViewModel>("Dashboard", "ViewDashboard", nameof(AbrirDashboardCommand)));

        // Pattern used by each module command below. The CanExecute predicate lets the menu
        // disable the entry, and the execute body checks TemAcesso again, so a run while access is
        // denied neither navigates nor shows a message. The string given to TemAcesso is the
        // permission and licence key; the first string given to NavegarPara is the name recorded
        // for the cards.
        AbrirUsuariosCommand = new RelayCommand(
            _ => { if (TemAcesso("Usuários")) NavegarPara<UsuarioViewModel>("Usuários", "AccountMultiple", nameof(AbrirUsuariosCommand)); },
            _ => TemAcesso("Usuários"));

        AbrirClientesCommand = new RelayCommand(
            _ => { if (TemAcesso("Clientes")) NavegarPara<ClienteViewModel>("Clientes", "AccountGroup", nameof(AbrirClientesCommand)); },
            _ => TemAcesso("Clientes"));

        AbrirFornecedoresCommand = new RelayCommand(
            _ => { if (TemAcesso("Fornecedores")) NavegarPara<FornecedorViewModel>("Fornecedores", "TruckOutline", nameof(AbrirFornecedoresCommand)); },
            _ => TemAcesso("Fornecedores"));

        AbrirProdutosCommand = new RelayCommand(
            _ => { if (TemAcesso("Produtos")) NavegarPara<ProdutoViewModel>("Produtos", "Package", nameof(AbrirProdutosCommand)); },
            _ => TemAcesso("Produtos"));

        AbrirGruposCommand = new RelayCommand(
            _ => { if (TemAcesso("Grupos/Subgrupos")) NavegarPara<GrupoProdutoViewModel>("Grupos/Subgrupos", "FolderMultiple", nameof(AbrirGruposCommand)); },
            _ => TemAcesso("Grupos/Subgrupos"));

        AbrirVendedoresCommand = new RelayCommand(
            _ => { if (TemAcesso("Vendedores")) NavegarPara<VendedorViewModel>("Vendedores", "AccountTie", nameof(AbrirVendedoresCommand)); },
            _ => TemAcesso("Vendedores"));

        AbrirTransportadorasCommand = new RelayCommand(
            _ => { if (TemAcesso("Transportadoras")) NavegarPara<TransportadoraViewModel>("Transportadoras", "Truck", nameof(AbrirTransportadorasCommand)); },
            _ => TemAcesso("Transportadoras"));

        // Key and recorded name differ here: access is checked as Empresas/Filiais but recorded as
        // Empresas. The Empresas case in AbrirModuloPorNome checks the Empresas/Filiais key again.
        AbrirEmpresasCommand = new RelayCommand(
            _ => { if (TemAcesso("Empresas/Filiais")) NavegarPara<EmpresaViewModel>("Empresas", "Domain", nameof(AbrirEmpresasCommand)); },
            _ => TemAcesso("Empresas/Filiais"));

        AbrirPedidosVendaCommand = new RelayCommand(
            _ => { if (TemAcesso("Pedidos de Venda")) NavegarPara<PedidoVendaViewModel>("Pedidos de Venda", "ClipboardText", nameof(AbrirPedidosVendaCommand)); },
            _ => TemAcesso("Pedidos de Venda"));

        AbrirOrdemServicoCommand = new RelayCommand(
            _ => { if (TemAcesso("Ordem de Serviço")) NavegarPara<OrdemServico.OrdemServicoViewModel>("Ordem de Serviço", "Wrench", nameof(AbrirOrdemServicoCommand)); },
            _ => TemAcesso("Ordem de Serviço"));

        AbrirCatalogoServicosCommand = new RelayCommand(
            _ => { if (TemAcesso("Catálogo de Serviços")) NavegarPara<ServicoViewModel>("Catálogo de Serviços", "Toolbox", nameof(AbrirCatalogoServicosCommand)); },
            _ => TemAcesso("Catálogo de Serviços"));

        AbrirTabelaPrecoCommand = new RelayCommand(
            _ => { if (TemAcesso("Tabela de Preços")) NavegarPara<TabelaPrecoViewModel>("Tabela de Preços", "TagMultiple", nameof(AbrirTabelaPrecoCommand)); },
            _ => TemAcesso("Tabela de Preços"));

        // Checked as Condição de Pagto but recorded as Condição de Pagamento. The card switch has
        // a case for the recorded text and checks the same key.
        AbrirCondicaoPagamentoCommand = new RelayCommand(
            _ => { if (TemAcesso("Condição de Pagto")) NavegarPara<CondicaoPagamentoViewModel>("Condição de Pagamento", "CreditCardOutline", nameof(AbrirCondicaoPagamentoCommand)); },
            _ => TemAcesso("Condição de Pagto"));
        AbrirOrcamentosCommand = new RelayCommand(
            _ => { if (TemAcesso("Orçamentos")) NavegarPara<OrcamentoViewModel>("Orçamentos", "FileDocumentEdit", nameof(AbrirOrcamentosCommand)); },
            _ => TemAcesso("Orçamentos"));

        // Checked as Contratos but recorded as Contratos de Parceria, and both spellings have a
        // case in AbrirModuloPorNome.
        AbrirContratosCommand = new RelayCommand(
            _ => { if (TemAcesso("Contratos")) NavegarPara<ContratoViewModel>("Contratos de Parceria", "Handshake", nameof(AbrirContratosCommand)); },
            _ => TemAcesso("Contratos"));
        AbrirPerfisCommand = new RelayCommand(
            _ => { if (TemAcesso("Perfis de Acesso")) NavegarPara<PerfilAcessoViewModel>("Perfis de Acesso", "ShieldAccount", nameof(AbrirPerfisCommand)); },
            _ => TemAcesso("Perfis de Acesso"));

        AbrirArmazensCommand = new RelayCommand(
            _ => { if (TemAcesso("Armazéns")) NavegarPara<ArmazemViewModel>("Armazéns", "Warehouse", nameof(AbrirArmazensCommand)); },
            _ => TemAcesso("Armazéns"));

        AbrirEstoqueCommand = new RelayCommand(
            _ => { if (TemAcesso("Estoque")) NavegarPara<EstoqueViewModel>("Controle de Estoque", "PackageVariant", nameof(AbrirEstoqueCommand)); },
            _ => TemAcesso("Estoque"));

        // The inventory screen shares the Estoque key with the stock screen, so a profile or
        // licence that allows one allows the other.
        AbrirInventarioCommand = new RelayCommand(
            _ => { if (TemAcesso("Estoque")) NavegarPara<InventarioViewModel>("Inventário Físico", "ClipboardListOutline", nameof(AbrirInventarioCommand)); },
            _ => TemAcesso("Estoque"));

        // Every Financeiro screen, including Cobranças, uses the single Financeiro key, so access
        // is granted or denied for the group as a whole.
        AbrirContasReceberCommand = new RelayCommand(
            _ => { if (TemAcesso("Financeiro")) NavegarPara<Financeiro.ContasReceberViewModel>("Contas a Receber", "CashPlus", nameof(AbrirContasReceberCommand)); },
            _ => TemAcesso("Financeiro"));
        AbrirContasPagarCommand = new RelayCommand(
            _ => { if (TemAcesso("Financeiro")) NavegarPara<Financeiro.ContasPagarViewModel>("Contas a Pagar", "CashMinus", nameof(AbrirContasPagarCommand)); },
            _ => TemAcesso("Financeiro"));

        AbrirFluxoCaixaCommand = new RelayCommand(
            _ => { if (TemAcesso("Financeiro")) NavegarPara<Financeiro.FluxoCaixaViewModel>("Fluxo de Caixa", "ChartLine", nameof(AbrirFluxoCaixaCommand)); },
            _ => TemAcesso("Financeiro"));

        AbrirBancosCommand = new RelayCommand(
            _ => { if (TemAcesso("Financeiro")) NavegarPara<Financeiro.BancoViewModel>("Bancos / Portadores", "Bank", nameof(AbrirBancosCommand)); },
            _ => TemAcesso("Financeiro"));

        AbrirConciliacaoCommand = new RelayCommand(
            _ => { if (TemAcesso("Financeiro")) NavegarPara<Financeiro.ConciliacaoBancariaViewModel>("Conciliação Bancária", "BankCheck", nameof(AbrirConciliacaoCommand)); },
            _ => TemAcesso("Financeiro"));

        AbrirCobrancasCommand = new RelayCommand(
            _ => { if (TemAcesso("Financeiro")) NavegarPara<Cobranca.CobrancasListaViewModel>("Cobranças", "CashMultiple", nameof(AbrirCobrancasCommand)); },
            _ => TemAcesso("Financeiro"));

        AbrirRelatoriosCommand = new RelayCommand(
            _ => { if (TemAcesso("Relatórios")) NavegarPara<Relatorios.RelatoriosHubViewModel>("Relatórios", "FileChartOutline", nameof(AbrirRelatoriosCommand)); },
            _ => TemAcesso("Relatórios"));

        AbrirPedidoCompraCommand = new RelayCommand(
            _ => { if (TemAcesso("Compras")) NavegarPara<Compras.PedidoCompraViewModel>("Pedidos de Compra", "CartArrowDown", nameof(AbrirPedidoCompraCommand)); },
            _ => TemAcesso("Compras"));

        AbrirRoteirizacaoCommand = new RelayCommand(
            _ => { if (TemAcesso("Logística")) NavegarPara<Logistica.EntregaRotaViewModel>("Roteirização Inteligente", "TruckDelivery", nameof(AbrirRoteirizacaoCommand)); },
            _ => TemAcesso("Logística"));
        AbrirRomaneioCommand = new RelayCommand(
            _ => { if (TemAcesso("Logística")) NavegarPara<Logistica.RomaneioViewModel>("Romaneio de Expedição", "ClipboardList", nameof(AbrirRomaneioCommand)); },
            _ => TemAcesso("Logística"));

        // The Fiscal screens share one Fiscal key and record their long titles, each of which has
        // a matching case in AbrirModuloPorNome.
        AbrirCfopTributosCommand = new RelayCommand(
            _ => { if (TemAcesso("Fiscal")) NavegarPara<Fiscal.CfopTributoViewModel>("CFOP / Regras Tributárias", "TagMultiple", nameof(AbrirCfopTributosCommand)); },
            _ => TemAcesso("Fiscal"));

        AbrirNfeCommand = new RelayCommand(
            _ => { if (TemAcesso("Fiscal")) NavegarPara<Fiscal.NotaFiscalViewModel>("Notas Fiscais Eletrônicas", "FileDocument", nameof(AbrirNfeCommand)); },
            _ => TemAcesso("Fiscal"));

        AbrirNfseCommand = new RelayCommand(
            _ => { if (TemAcesso("Fiscal")) NavegarPara<Fiscal.NfseViewModel>("NFS-e — Nota Fiscal de Serviços", "FileDocumentOutline", nameof(AbrirNfseCommand)); },
            _ => TemAcesso("Fiscal"));

        AbrirCteCommand = new RelayCommand(
            _ => { if (TemAcesso("Fiscal")) NavegarPara<Fiscal.CteViewModel>("CT-e — Conhecimento de Transporte", "TruckFast", nameof(AbrirCteCommand)); },
            _ => TemAcesso("Fiscal"));

        AbrirSpedCommand = new RelayCommand(
            _ => { if (TemAcesso("Fiscal")) NavegarPara<Fiscal.SpedViewModel>("SPED — Escrituração Digital", "FileCertificate", nameof(AbrirSpedCommand)); },
            _ => TemAcesso("Fiscal"));

        AbrirDfeEntradaCommand = new RelayCommand(
            _ => { if (TemAcesso("Fiscal")) NavegarPara<Fiscal.DistribuicaoDFeViewModel>("Entrada NF-e de Compra (DF-e)", "CloudDownloadOutline", nameof(AbrirDfeEntradaCommand)); },
            _ => TemAcesso("Fiscal"));

        AbrirContadorEnvioCommand = new RelayCommand(
            _ => { if (TemAcesso("Envio ao Contador")) NavegarPara<Contador.ContadorEnvioViewModel>("Envio ao Contador", "EmailFastOutline", nameof(AbrirContadorEnvioCommand)); },
            _ => TemAcesso("Envio ao Contador"));

        // The Contábil screens share one Contábil key, and each recorded name has a case in
        // AbrirModuloPorNome.
        AbrirPlanoContasCommand = new RelayCommand(
            _ => { if (TemAcesso("Contábil")) NavegarPara<Contabil.PlanoContasViewModel>("Plano de Contas", "FamilyTree", nameof(AbrirPlanoContasCommand)); },
            _ => TemAcesso("Contábil"));

        AbrirLancamentosContabeisCommand = new RelayCommand(
            _ => { if (TemAcesso("Contábil")) NavegarPara<Contabil.LancamentosContabeisViewModel>("Lançamentos Contábeis", "BookOpen", nameof(AbrirLancamentosContabeisCommand)); },
            _ => TemAcesso("Contábil"));

        AbrirRazaoCommand = new RelayCommand(
            _ => { if (TemAcesso("Contábil")) NavegarPara<Contabil.RazaoViewModel>("Razão", "BookOpenPageVariant", nameof(AbrirRazaoCommand)); },
            _ => TemAcesso("Contábil"));

        AbrirBalanceteCommand = new RelayCommand(
            _ => { if (TemAcesso("Contábil")) NavegarPara<Contabil.BalanceteViewModel>("Balancete", "FormatListChecks", nameof(AbrirBalanceteCommand)); },
            _ => TemAcesso("Contábil"));

        AbrirDreCommand = new RelayCommand(
            _ => { if (TemAcesso("Contábil")) NavegarPara<Contabil.DreViewModel>("DRE", "FileChartOutline", nameof(AbrirDreCommand)); },
            _ => TemAcesso("Contábil"));

        AbrirBalancoCommand = new RelayCommand(
            _ => { if (TemAcesso("Contábil")) NavegarPara<Contabil.BalancoPatrimonialViewModel>("Balanço Patrimonial", "ScaleBalance", nameof(AbrirBalancoCommand)); },
            _ => TemAcesso("Contábil"));

        AbrirRegrasContabilizacaoCommand = new RelayCommand(
            _ => { if (TemAcesso("Contábil")) NavegarPara<Contabil.RegrasContabilizacaoViewModel>("Regras Contábeis", "Cog", nameof(AbrirRegrasContabilizacaoCommand)); },
            _ => TemAcesso("Contábil"));

        AbrirCentroCustoCommand = new RelayCommand(
            _ => { if (TemAcesso("Contábil")) NavegarPara<Contabil.CentroCustoViewModel>("Centro de Custo", "ChartPie", nameof(AbrirCentroCustoCommand)); },
            _ => TemAcesso("Contábil"));

        // Administration screens use TemAcessoAdministracao instead of TemAcesso, so neither
        // per-module profile flags nor licence modules are consulted. Only the owner flag and
        // IsAdmin decide.
        AbrirLogSistemaCommand = new RelayCommand(
            _ => { if (TemAcessoAdministracao()) NavegarPara<Administracao.LogSistemaViewModel>("Logs do Sistema", "TextBoxSearch", nameof(AbrirLogSistemaCommand)); },
            _ => TemAcessoAdministracao());

        AbrirBackupCommand = new RelayCommand(
            _ => { if (TemAcessoAdministracao()) NavegarPara<Ferramentas.BackupViewModel>("Backup", "DatabaseSync", nameof(AbrirBackupCommand)); },
            _ => TemAcessoAdministracao());

        AbrirLicencaCommand = new RelayCommand(
            _ => { if (TemAcessoAdministracao()) NavegarPara<Configuracoes.ConfiguracaoLicencaViewModel>("Licença do Sistema", "KeyOutline", nameof(AbrirLicencaCommand)); },
            _ => TemAcessoAdministracao());

        AbrirConfiguracaoSistemaCommand = new RelayCommand(
            _ => { if (TemAcessoAdministracao()) NavegarPara<Configuracoes.ConfiguracaoSistemaViewModel>("Configurações", "CogOutline", nameof(AbrirConfiguracaoSistemaCommand)); },
            _ => TemAcessoAdministracao());

        // Abrir módulo por nome (para cliques em "Mais Acessados")
        AbrirModuloPorNomeCommand = new RelayCommand(param =>
            AbrirModuloPorNome(param as MenuAcesso));

        // Manual toggle. The next view change may set the state again through AutoRecolherMenu.
        ToggleMenuCommand = new RelayCommand(_ =>
            MenuExpandido = !MenuExpandido);

        AlterarSenhaCommand = new RelayCommand(_ =>
            AbrirAlterarSenha());

        // Navigation runs synchronously first, and then NavigationService.CurrentView is
        // inspected. Only when it holds a UsuarioViewModel is the logged user's own profile opened
        // on it. This command has no CanExecute predicate and records its access under the
        // Usuários name.
        AbrirMeuPerfilCommand = new AsyncRelayCommand(async _ =>
        {
            // Abre o módulo Usuários e, após navegar, o perfil do usuário logado
            NavegarPara<UsuarioViewModel>("Usuários", "AccountMultiple", nameof(AbrirMeuPerfilCommand));
            if (NavigationService.CurrentView is UsuarioViewModel usuarioVm)
            {
                await usuarioVm.AbrirMeuPerfilAsync();
            }
        });

        LogoutCommand = new RelayCommand(_ =>
            RealizarLogout());

        SairCommand = new RelayCommand(_ =>
            SairDoSistema());

        // Mirrors the navigation service into CurrentView. A navigation that leaves
        // NavigationService.CurrentView null keeps the previous view on screen instead of clearing
        // it.
        NavigationService.OnNavigated += () =>
        {
            if (NavigationService.CurrentView != null)
            {
                CurrentView = NavigationService.CurrentView;
            }
        };

        // Inicializa apenas o Dashboard
        CurrentView = App.GetService<DashboardViewModel>();

        // Carrega menus dinâmicos (Mais Acessados / Últimos Acessados)
        _ = CarregarMenusDinamicosAsync();

        // Carrega dados da empresa em segundo plano
        _ = CarregarDadosEmpresaAsync();

        // Carrega configuracoes gerais em segundo plano (menu fixo, pasta base, timeout...)
        _ = CarregarConfiguracoesAsync();
    }

    /// <summary>
    /// This is started without await from the constructor, and awaited by the login screen at each
    /// login. App.ConfiguracaoSistema stays at its
    /// previous value until the repository call returns, and any failure leaves it and the files
    /// root unchanged.
    /// </summary>
    public async Task CarregarConfiguracoesAsync()
    {
        try
        {
            var repo = App.GetService<IConfiguracaoSistemaRepository>();
            // The company id comes from the logged user first, then from App.EmpresaAtual, and
            // Guid.Empty is passed when neither is set.
            var empresaId = App.UsuarioLogado?.EmpresaId ?? App.EmpresaAtual?.Id ?? Guid.Empty;
            var config = await repo.ObterPorEmpresa(empresaId);
            // The settings are stored before DefinirRaiz reads them back. A null result from the
            // repository sets App.ConfiguracaoSistema to null and passes null to DefinirRaiz.
            App.ConfiguracaoSistema = config;

            AppFolders.DefinirRaiz(App.ConfiguracaoSistema?.PastaArquivosBase);
        }
        catch { }
    }

    /// <summary>Auto-recolhe o menu em telas que precisam de mais espaco.
    ///   So faz isso se a configuracao "Menu fixo/expandido" estiver desligada (padrao).</summary>
    private void AutoRecolherMenu()
    {
        // A fixed menu skips both collapsing and re-expanding. A null ConfiguracaoSistema, as
        // before the settings first load, counts as not fixed.
        if (App.ConfiguracaoSistema?.MenuFixo == true) return;

        // Listed screens collapse the menu, and the Dashboard re-expands it. A view matched by
        // neither branch leaves MenuExpandido as it was, so a new screen that should collapse the
        // menu needs its type added here.
        if (CurrentView is UsuarioViewModel ||
            CurrentView is ClienteViewModel ||
            CurrentView is FornecedorViewModel ||
            CurrentView is ProdutoViewModel ||
            CurrentView is GrupoProdutoViewModel ||
            CurrentView is VendedorViewModel ||
            CurrentView is TransportadoraViewModel ||
            CurrentView is EmpresaViewModel ||
            CurrentView is PedidoVendaViewModel ||
            CurrentView is TabelaPrecoViewModel ||
            CurrentView is CondicaoPagamentoViewModel ||
            CurrentView is OrcamentoViewModel || CurrentView is ContratoViewModel ||
            CurrentView is ArmazemViewModel ||
            CurrentView is EstoqueViewModel ||
            CurrentView is Financeiro.ContasReceberViewModel ||
            CurrentView is Financeiro.ContasPagarViewModel ||
            CurrentView is Financeiro.FluxoCaixaViewModel ||
            CurrentView is Financeiro.BancoViewModel ||
            CurrentView is Financeiro.ConciliacaoBancariaViewModel ||
            CurrentView is Compras.PedidoCompraViewModel ||
            CurrentView is Logistica.EntregaRotaViewModel ||
            CurrentView is Logistica.RomaneioViewModel ||
            CurrentView is Fiscal.NotaFiscalViewModel ||
            CurrentView is Fiscal.CfopTributoViewModel ||
            CurrentView is Fiscal.NfseViewModel ||
            CurrentView is Fiscal.CteViewModel ||
            CurrentView is Fiscal.SpedViewModel ||
            CurrentView is Relatorios.RelatoriosHubViewModel ||
            CurrentView is Configuracoes.ConfiguracaoSistemaViewModel ||
            CurrentView is Contabil.PlanoContasViewModel ||
            CurrentView is Contabil.LancamentosContabeisViewModel ||
            CurrentView is Contabil.BalancoPatrimonialViewModel ||
            CurrentView is Contabil.RegrasContabilizacaoViewModel ||
            CurrentView is Contabil.CentroCustoViewModel ||
            CurrentView is Administracao.LogSistemaViewModel ||
            CurrentView is Ferramentas.BackupViewModel ||
            CurrentView is Contador.ContadorEnvioViewModel)
        {
            MenuExpandido = false;
        }
        else if (CurrentView is DashboardViewModel)
        {
            // volta a exibir o menu quando retorna ao Dashboard
            MenuExpandido = true;
        }
    }

    #endregion

    #region Métodos — Permissões

    /// <summary>True se o perfil de permissão do usuário libera o módulo.
    ///   Quem for marcado como IsOwner destrava tudo.
    ///   Se o perfil ainda não carregou, libera por padrão (evita bloquear o sistema por falha de carga).</summary>
    private static bool TemAcessoPerfil(string modulo)
    {
        // The owner flag is checked first and grants everything. A null PerfilId, which also
        // covers having no logged user, grants access, and so does a null App.Permissoes; only a
        // loaded permission set can deny a module.
        if (App.UsuarioLogado?.IsOwner == true) return true;
        if (App.UsuarioLogado?.PerfilId == null) return true;
        return App.Permissoes?.PodeVisualizar(modulo) ?? true;
    }

    /// <summary>True se o módulo está incluído na licença do cliente. Sem licença carregada libera tudo.</summary>
    private static bool TemAcessoLicenca(string modulo) =>
        App.ModuloLicenca?.TemModulo(modulo) ?? true;

    /// <summary>Combina perfil E licença — para o menu habilitar/desabilitar visualmente.</summary>
    private static bool TemAcesso(string modulo) =>
        TemAcessoPerfil(modulo) && TemAcessoLicenca(modulo);

    /// <summary>Somente o owner ou um administrador pode acessar configuracoes, backup e logs.</summary>
    private static bool TemAcessoAdministracao()
    {
        if (App.UsuarioLogado?.IsOwner == true) return true;
        // Unlike the profile check, a missing permission set denies here: with App.Permissoes
        // null, only the owner gets in.
        return App.Permissoes?.IsAdmin ?? false;
    }

    #endregion

    #region Métodos

    /// <summary>Navega e registra o acesso (fire-and-forget) para alimentar o analytics
    ///   "Mais Acessados"/"Últimos Acessados".</summary>
    private void NavegarPara<T>(string moduloNome, string moduloIcone, string moduloComando) where T : BaseViewModel
    {
        // The screen is replaced before the access is recorded. The recording starts without
        // await, so navigation does not wait for it.
        NavigationService.NavigateReplacing<T>();

        // No access is recorded without a logged user.
        if (App.UsuarioLogado != null)
        {
            _ = RegistrarAcessoAsync(moduloNome, moduloIcone, moduloComando);
        }
    }

    private async Task RegistrarAcessoAsync(string moduloNome, string moduloIcone, string moduloComando)
    {
        // Guards its own dereference of App.UsuarioLogado.Id instead of relying on the caller's
        // check.
        if (App.UsuarioLogado == null) return;

        // Both card lists are reloaded only after the access is stored, so the module just opened
        // appears in them. An exception from this call ends the method before the reload.
        await _menuAcessoService.RegistrarAcessoAsync(
            App.UsuarioLogado.Id,
            moduloNome,
            moduloIcone,
            moduloComando);

        // Atualiza os cards do menu
        await CarregarMenusDinamicosAsync();
    }

    /// <summary>
    /// Turns the company returned by BuscarMatriz into the header name, subtitle, initials and
    /// logo. The fields are set one by one, so a failure partway keeps the fields already set.
    /// </summary>
    public async Task CarregarDadosEmpresaAsync()
    {
        // Any failure while loading the company, including a decode error on the logo, leaves the
        // default branding in place. The method is started without await from the constructor (the
        // login screen awaits it), so an exception here would otherwise go unobserved.
        try
        {
            var empresaRepo = App.GetService<IEmpresaRepository>();
            var matriz = await empresaRepo.BuscarMatriz();

            // With no company returned, every branding field keeps its default.
            if (matriz == null) return;

            // Nome e subtítulo do sistema (nome da empresa matriz)
            var nomeExibir = !string.IsNullOrWhiteSpace(matriz.NomeFantasia)
                ? matriz.NomeFantasia
                : matriz.RazaoSocial;

            // When both names are blank, the text fields keep their defaults, but the logo below
            // is still loaded.
            if (!string.IsNullOrWhiteSpace(nomeExibir))
            {
                // Trim and RemoveEmptyEntries drop extra spaces. For "  mercado  central sul "
                // this gives [mercado, central, sul], and then NomeEmpresa is MERCADO,
                // SubtituloEmpresa is "Central Sul" and InicialEmpresa is ME.
                var partes = nomeExibir.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
                // partes has at least one entry here because nomeExibir was checked for
                // non-whitespace, so partes[0] exists.
                NomeEmpresa = partes[0].ToUpperInvariant();
                // The rest is lower-cased before ToTitleCase because ToTitleCase leaves words
                // written in all capitals unchanged. A single-word name gets the fixed subtitle
                // instead.
                SubtituloEmpresa = partes.Length > 1
                    ? System.Globalization.CultureInfo.CurrentCulture.TextInfo
                        .ToTitleCase(string.Join(" ", partes[1..]).ToLowerInvariant())
                    : "Sistema de Gestão";
                // Takes up to two characters of the first word, so a one-letter first word such as
                // X gives X instead of an out-of-range slice.
                InicialEmpresa = partes[0][..Math.Min(2, partes[0].Length)].ToUpperInvariant();
            }

            // Logo da empresa
            if (matriz.Logotipo != null && matriz.Logotipo.Length > 0)
            {
                // Only non-empty logo bytes are decoded. Without them, LogoEmpresaSource and
                // HasLogoEmpresa keep their current values.
                LogoEmpresaSource = EmpresaViewModel.BytesToBitmapImage(matriz.Logotipo, 400);
            }
        }
        catch
        {
            // Falha silenciosa — mantém dados padrão
        }
    }

    private async Task CarregarMenusDinamicosAsync()
    {
        // Without a logged user, both collections keep whatever they already held.
        if (App.UsuarioLogado == null) return;

        try
        {
            // Requests five entries per list. The two queries run one after the other, so if the
            // second one fails, MaisAcessados has already been replaced while UltimosAcessados
            // keeps its old list.
            var maisAcessados = await _menuAcessoService.ObterMaisAcessadosAsync(
                App.UsuarioLogado.Id,
                5);

            MaisAcessados = new ObservableCollection<MenuAcesso>(maisAcessados);

            var ultimosAcessados = await _menuAcessoService.ObterUltimosAcessadosAsync(
                App.UsuarioLogado.Id,
                5);

            UltimosAcessados = new ObservableCollection<MenuAcesso>(ultimosAcessados);
        }
        catch (Exception)
        {
            // Silencia erros para não travar a interface
        }
    }

    /// <summary>Abre o modulo respeitando perfil + licenca. Se negado, mostra aviso e mantem tela atual.</summary>
    private void AbrirSeAutorizado<T>(string modulo, string moduloNome, string moduloIcone, string moduloComando) where T : BaseViewModel
    {
        // Profile is checked before licence, so a user lacking both sees only the permission
        // warning. Either denial leaves the current screen in place.
        if (!TemAcessoPerfil(modulo))
        {
            MessageService.ShowWarning(
                $"Você não tem permissão para acessar \"{moduloNome}\".",
                "Aviso");
            return;
        }

        if (!TemAcessoLicenca(modulo))
        {
            MessageService.ShowWarning(
                $"O módulo \"{moduloNome}\" não está incluído na sua licença atual. Entre em contato com a Orion Sistemas para fazer upgrade do seu plano.",
                "Aviso");
            return;
        }

        NavegarPara<T>(moduloNome, moduloIcone, moduloComando);
    }

    /// <summary>
    /// Administration variant with a single check and a single warning. The licence is not
    /// consulted.
    /// </summary>
    private void AbrirSeAutorizadoAdministracao<T>(string moduloNome, string moduloIcone, string moduloComando) where T : BaseViewModel
    {
        if (!TemAcessoAdministracao())
        {
            MessageService.ShowWarning(
                $"Você não tem permissão para acessar \"{moduloNome}\".",
                "Aviso");
            return;
        }

        NavegarPara<T>(moduloNome, moduloIcone, moduloComando);
    }
    private void AbrirModuloPorNome(MenuAcesso acesso)
    {
        // A null card, which includes a command parameter that was not a MenuAcesso, does nothing.
        if (acesso == null) return;

        // Matches the ModuloNome stored when the access was recorded, using exact, case-sensitive
        // string comparison. Several cases accept alternate spellings, with and without accents,
        // for the same screen. For AbrirSeAutorizado, the first string is the permission key and
        // the second is the name recorded again.
        switch (acesso.ModuloNome)
        {
            case "Dashboard":
                // The Dashboard entry bypasses both the profile and the licence checks.
                NavegarPara<DashboardViewModel>("Dashboard", "ViewDashboard", nameof(AbrirDashboardCommand));
                break;
            case "Clientes":
                AbrirSeAutorizado<ClienteViewModel>("Clientes", "Clientes", "AccountGroup", nameof(AbrirClientesCommand));
                break;
            case "Fornecedores":
                AbrirSeAutorizado<FornecedorViewModel>("Fornecedores", "Fornecedores", "TruckOutline", nameof(AbrirFornecedoresCommand));
                break;
            case "Produtos":
                AbrirSeAutorizado<ProdutoViewModel>("Produtos", "Produtos", "Package", nameof(AbrirProdutosCommand));
                break;
            case "Grupos/Subgrupos":
                AbrirSeAutorizado<GrupoProdutoViewModel>("Grupos/Subgrupos", "Grupos/Subgrupos", "FolderMultiple", nameof(AbrirGruposCommand));
                break;
            case "Vendedores":
                AbrirSeAutorizado<VendedorViewModel>("Vendedores", "Vendedores", "AccountTie", nameof(AbrirVendedoresCommand));
                break;
            case "Transportadoras":
                AbrirSeAutorizado<TransportadoraViewModel>("Transportadoras", "Transportadoras", "Truck", nameof(AbrirTransportadorasCommand));
                break;
            case "Usuários":
                AbrirSeAutorizado<UsuarioViewModel>("Usuários", "Usuários", "AccountMultiple", nameof(AbrirUsuariosCommand));
                break;
            case "Empresas":
                // The card name Empresas is checked against the Empresas/Filiais key, the same key
                // the menu command uses.
                AbrirSeAutorizado<EmpresaViewModel>("Empresas/Filiais", "Empresas", "Domain", nameof(AbrirEmpresasCommand));
                break;
            case "Pedidos de Venda":
            case "Pedido de Venda":
                AbrirSeAutorizado<PedidoVendaViewModel>("Pedidos de Venda", "Pedidos de Venda", "ClipboardText", nameof(AbrirPedidosVendaCommand));
                break;
            case "Ordem de Serviço":
            case "Ordem de Servico":
                AbrirSeAutorizado<OrdemServico.OrdemServicoViewModel>("Ordem de Serviço", "Ordem de Serviço", "Wrench", nameof(AbrirOrdemServicoCommand));
                break;
            case "Catálogo de Serviços":
            case "Catalogo de Servicos":
                AbrirSeAutorizado<ServicoViewModel>("Catálogo de Serviços", "Catálogo de Serviços", "Toolbox", nameof(AbrirCatalogoServicosCommand));
                break;
            case "Tabela de Preços":
            case "Tabela de Preco":
                AbrirSeAutorizado<TabelaPrecoViewModel>("Tabela de Preços", "Tabela de Preços", "TagMultiple", nameof(AbrirTabelaPrecoCommand));
                break;
            case "Cond. Pagamento":
            case "Condição de Pagamento":
                // Checked under Condição de Pagto, the key the menu command uses, and recorded
                // again as Condição de Pagamento.
                AbrirSeAutorizado<CondicaoPagamentoViewModel>("Condição de Pagto", "Condição de Pagamento", "CreditCardOutline", nameof(AbrirCondicaoPagamentoCommand));
                break;
            case "Orçamento":
            case "Orçamentos":
                AbrirSeAutorizado<OrcamentoViewModel>("Orçamentos", "Orçamentos", "FileDocumentEdit", nameof(AbrirOrcamentosCommand));
                break;

            case "Contratos":
            case "Contratos de Parceria":
                AbrirSeAutorizado<ContratoViewModel>("Contratos", "Contratos de Parceria", "Handshake", nameof(AbrirContratosCommand));
                break;
            case "Perfis de Acesso":
                AbrirSeAutorizado<PerfilAcessoViewModel>("Perfis de Acesso", "Perfis de Acesso", "ShieldAccount", nameof(AbrirPerfisCommand));
                break;
            case "Armazéns":
            case "Armazens":
                AbrirSeAutorizado<ArmazemViewModel>("Armazéns", "Armazéns", "Warehouse", nameof(AbrirArmazensCommand));
                break;
            case "Estoque":
            case "Controle de Estoque":
                AbrirSeAutorizado<EstoqueViewModel>("Estoque", "Controle de Estoque", "PackageVariant", nameof(AbrirEstoqueCommand));
                break;
            case "Inventário Físico":
                // The inventory screen opens under the Estoque key, as in its menu command.
                AbrirSeAutorizado<InventarioViewModel>("Estoque", "Inventário Físico", "ClipboardListOutline", nameof(AbrirInventarioCommand));
                break;
            case "Contas a Receber":
                AbrirSeAutorizado<Financeiro.ContasReceberViewModel>("Financeiro", "Contas a Receber", "CashPlus", nameof(AbrirContasReceberCommand));
                break;
            case "Contas a Pagar":
                AbrirSeAutorizado<Financeiro.ContasPagarViewModel>("Financeiro", "Contas a Pagar", "CashMinus", nameof(AbrirContasPagarCommand));
                break;
            case "Fluxo de Caixa":
                AbrirSeAutorizado<Financeiro.FluxoCaixaViewModel>("Financeiro", "Fluxo de Caixa", "ChartLine", nameof(AbrirFluxoCaixaCommand));
                break;
            case "Bancos / Portadores":
                AbrirSeAutorizado<Financeiro.BancoViewModel>("Financeiro", "Bancos / Portadores", "Bank", nameof(AbrirBancosCommand));
                break;
            case "Conciliação Bancária":
                AbrirSeAutorizado<Financeiro.ConciliacaoBancariaViewModel>("Financeiro", "Conciliação Bancária", "BankCheck", nameof(AbrirConciliacaoCommand));
                break;
            case "Cobranças":
                AbrirSeAutorizado<Cobranca.CobrancasListaViewModel>("Financeiro", "Cobranças", "CashMultiple", nameof(AbrirCobrancasCommand));
                break;
            case "Pedidos de Compra":
                AbrirSeAutorizado<Compras.PedidoCompraViewModel>("Compras", "Pedidos de Compra", "CartArrowDown", nameof(AbrirPedidoCompraCommand));
                break;
            case "Roteirização":
            case "Roteirização Inteligente":
                AbrirSeAutorizado<Logistica.EntregaRotaViewModel>("Logística", "Roteirização Inteligente", "TruckDelivery", nameof(AbrirRoteirizacaoCommand));
                break;
            case "Romaneio":
            case "Romaneio de Expedição":
                AbrirSeAutorizado<Logistica.RomaneioViewModel>("Logística", "Romaneio de Expedição", "ClipboardList", nameof(AbrirRomaneioCommand));
                break;
            case "NF-e":
            case "Notas Fiscais Eletrônicas":
                AbrirSeAutorizado<Fiscal.NotaFiscalViewModel>("Fiscal", "Notas Fiscais Eletrônicas", "FileDocument", nameof(AbrirNfeCommand));
                break;
            case "CFOP / Tributos":
            case "CFOP":
            case "CFOP / Regras Tributárias":
                AbrirSeAutorizado<Fiscal.CfopTributoViewModel>("Fiscal", "CFOP / Regras Tributárias", "TagMultiple", nameof(AbrirCfopTributosCommand));
                break;
            case "NFS-e":
            case "NFS-e — Nota Fiscal de Serviços":
                // Reopening from a card records the short names NFS-e, CT-e and SPED, and each of
                // these has its own case, so later clicks still resolve.
                AbrirSeAutorizado<Fiscal.NfseViewModel>("Fiscal", "NFS-e", "FileDocumentOutline", nameof(AbrirNfseCommand));
                break;
            case "CT-e":
            case "CT-e — Conhecimento de Transporte":
                AbrirSeAutorizado<Fiscal.CteViewModel>("Fiscal", "CT-e", "TruckFast", nameof(AbrirCteCommand));
                break;
            case "SPED":
            case "SPED — Escrituração Digital":
                AbrirSeAutorizado<Fiscal.SpedViewModel>("Fiscal", "SPED", "FileCertificate", nameof(AbrirSpedCommand));
                break;
            case "Entrada NF-e":
            case "DF-e":
            case "Entrada NF-e de Compra":
            case "Entrada NF-e de Compra (DF-e)":
                AbrirSeAutorizado<Fiscal.DistribuicaoDFeViewModel>("Fiscal", "Entrada NF-e de Compra (DF-e)", "CloudDownloadOutline", nameof(AbrirDfeEntradaCommand));
                break;
            case "Contador":
            case "Envio ao Contador":
                AbrirSeAutorizado<Contador.ContadorEnvioViewModel>("Envio ao Contador", "Envio ao Contador", "EmailFastOutline", nameof(AbrirContadorEnvioCommand));
                break;
            case "Licença":
            case "Licenca":
            case "Licença do Sistema":
            case "Licenca do Sistema":
                // Licence and settings use the administration check, matching their menu commands.
                AbrirSeAutorizadoAdministracao<Configuracoes.ConfiguracaoLicencaViewModel>("Licença do Sistema", "KeyOutline", nameof(AbrirLicencaCommand));
                break;
            case "Configurações":
            case "Configuracoes":
                AbrirSeAutorizadoAdministracao<Configuracoes.ConfiguracaoSistemaViewModel>("Configurações", "CogOutline", nameof(AbrirConfiguracaoSistemaCommand));
                break;

            case "Relatórios":
            case "Central de Relatórios":
                AbrirSeAutorizado<Relatorios.RelatoriosHubViewModel>("Relatórios", "Relatórios", "FileChartOutline", nameof(AbrirRelatoriosCommand));
                break;

            // Contabil
            case "Plano de Contas":
                AbrirSeAutorizado<Contabil.PlanoContasViewModel>("Contábil", "Plano de Contas", "FamilyTree", nameof(AbrirPlanoContasCommand));
                break;
            case "Lançamentos Contábeis":
            case "Lançamentos":
                AbrirSeAutorizado<Contabil.LancamentosContabeisViewModel>("Contábil", "Lançamentos Contábeis", "BookOpen", nameof(AbrirLancamentosContabeisCommand));
                break;
            case "Razão":
                AbrirSeAutorizado<Contabil.RazaoViewModel>("Contábil", "Razão", "BookOpenPageVariant", nameof(AbrirRazaoCommand));
                break;
            case "Balancete":
                AbrirSeAutorizado<Contabil.BalanceteViewModel>("Contábil", "Balancete", "FormatListChecks", nameof(AbrirBalanceteCommand));
                break;
            case "DRE":
                AbrirSeAutorizado<Contabil.DreViewModel>("Contábil", "DRE", "FileChartOutline", nameof(AbrirDreCommand));
                break;
            case "Balanco":
            case "Balanço Patrimonial":
                AbrirSeAutorizado<Contabil.BalancoPatrimonialViewModel>("Contábil", "Balanço Patrimonial", "ScaleBalance", nameof(AbrirBalancoCommand));
                break;
            case "Regras Contábeis":
            case "Regras Contabilizacao":
                AbrirSeAutorizado<Contabil.RegrasContabilizacaoViewModel>("Contábil", "Regras Contábeis", "Cog", nameof(AbrirRegrasContabilizacaoCommand));
                break;
            case "Centro de Custo":
                AbrirSeAutorizado<Contabil.CentroCustoViewModel>("Contábil", "Centro de Custo", "ChartPie", nameof(AbrirCentroCustoCommand));
                break;

            // Ferramentas e Administracao
            case "Logs do Sistema":
            case "Logs":
                // Logs and Backup also use only the administration check.
                AbrirSeAutorizadoAdministracao<Administracao.LogSistemaViewModel>("Logs do Sistema", "TextBoxSearch", nameof(AbrirLogSistemaCommand));
                break;
            case "Backup":
                AbrirSeAutorizadoAdministracao<Ferramentas.BackupViewModel>("Backup", "DatabaseSync", nameof(AbrirBackupCommand));
                break;

            // Any ModuloNome not listed above lands here. Adding a command that records a new
            // name needs a matching case, or clicking its card shows this message.
            default:
                MessageService.ShowInfo(
                    $"Módulo '{acesso.ModuloNome}' em desenvolvimento.",
                    "Informação");
                break;
        }
    }

    private void AtualizarTituloModulo()
    {
        // Maps the runtime type of CurrentView to the header title. A null CurrentView or a type
        // with no arm falls to the discard and gets the generic title.
        TituloModulo = CurrentView switch
        {
            DashboardViewModel => "Dashboard",
            UsuarioViewModel => "Cadastro de Usuários", ClienteViewModel => "Cadastro de Clientes",
                FornecedorViewModel => "Cadastro de Fornecedores", ProdutoViewModel => "Cadastro de Produtos",
                GrupoProdutoViewModel => "Grupos e Subgrupos de Produtos", VendedorViewModel => "Cadastro de Vendedores",
                TransportadoraViewModel => "Cadastro de Transportadoras", EmpresaViewModel => "Cadastro de Empresas / Filiais",
                PedidoVendaViewModel => "Pedidos de Venda",
                TabelaPrecoViewModel => "Tabela de Preços",
                CondicaoPagamentoViewModel => "Condição de Pagamento",
                OrcamentoViewModel => "Orçamentos",
                ContratoViewModel => "Contratos de Parceria",
                ArmazemViewModel =>
                "Armazéns / Depósitos", EstoqueViewModel => "Controle de Estoque",
                Financeiro.ContasReceberViewModel => "Contas a Receber", Financeiro.ContasPagarViewModel => "Contas a Pagar",
                Financeiro.FluxoCaixaViewModel => "Fluxo de Caixa", Financeiro.BancoViewModel => "Bancos / Portadores",
                Financeiro.ConciliacaoBancariaViewModel => "Conciliação Bancária", Compras.PedidoCompraViewModel => "Pedidos de Compra",
                Logistica.EntregaRotaViewModel => "Roteirização Inteligente", Logistica.RomaneioViewModel => "Romaneio de Expedição", Fiscal.NotaFiscalViewModel => "Notas Fiscais Eletrônicas",
                Fiscal.CfopTributoViewModel => "CFOP / Regras Tributárias",
                Fiscal.NfseViewModel => "NFS-e — Nota Fiscal de Serviços",
                Fiscal.CteViewModel => "CT-e — Conhecimento de Transporte",
                Fiscal.SpedViewModel => "SPED — Escrituração Digital",
                Configuracoes.ConfiguracaoLicencaViewModel => "Licença do Sistema",
                Configuracoes.ConfiguracaoSistemaViewModel => "Configurações Gerais",
                Relatorios.RelatoriosHubViewModel => "Relatórios",
                Contabil.PlanoContasViewModel => "Plano de Contas Contábil",
                Contabil.LancamentosContabeisViewModel => "Lançamentos Contábeis",
                Contabil.RazaoViewModel => "Razão Analítico",
                Contabil.BalanceteViewModel => "Balancete de Verificação",
                Contabil.DreViewModel => "DRE — Demonstração do Resultado",
                Contabil.BalancoPatrimonialViewModel => "Balanço Patrimonial",
                Contabil.RegrasContabilizacaoViewModel => "Regras de Contabilização",
                Contabil.CentroCustoViewModel => "Centro de Custo",
                Administracao.LogSistemaViewModel => "Logs do Sistema",
                Ferramentas.BackupViewModel => "Backup",
                Contador.ContadorEnvioViewModel => "Envio ao Contador",
                _ => "Orion ERP"
        };
    }

    private void RealizarLogout()
    {
        // Nothing happens unless the user confirms.
        var result = MessageService.Confirm(
            "Deseja realmente sair do sistema?",
            "Logout");

        if (!result)
            return;

        // The logout entry is written before _authService.Logout is called. When TryGetService
        // returns null, the ?. skips the entry.
        App.TryGetService<ERP.Virtual.Services.Auditoria.ILogSistemaService>()
            ?.Registrar("INFO", "Login", "Logout realizado");
        _authService.Logout();

        // The login window is shown before the main window is closed, so one window is open
        // throughout the switch.
        var loginView = new LoginView();
        loginView.Show();

        // Only the first MainView found is closed, and the loop stops there.
        foreach (System.Windows.Window window in System.Windows.Application.Current.Windows)
        {
            if (window is Views.MainView)
            {
                window.Close();
                break;
            }
        }
    }

    private void AbrirAlterarSenha()
    {
        // The dialog's Owner is the first open MainView, if there is one; otherwise it opens
        // without an owner. ShowDialog blocks until the dialog closes.
        var window = new Views.Login.AlterarSenhaUsuarioView();

        foreach (System.Windows.Window w in System.Windows.Application.Current.Windows)
        {
            if (w is Views.MainView)
            {
                window.Owner = w;
                break;
            }
        }

        window.ShowDialog();
    }

    private void SairDoSistema()
    {
        // Shutdown ends the application after confirmation. It does not call _authService.Logout
        // or write the log entry that RealizarLogout writes.
        var result = MessageService.Confirm(
            "Deseja realmente fechar o sistema?",
            "Sair");

        if (result)
            System.Windows.Application.Current.Shutdown();
    }

    #endregion
}
