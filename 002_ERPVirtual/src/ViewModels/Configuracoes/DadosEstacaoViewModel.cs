/*
 * Shows the connection details another machine needs to reach this installation's database, and
 * lets the user copy each value. The constructor wires the commands and then calls Carregar
 * synchronously. Carregar reads the installation mode, and only in server mode does it fill the IP
 * list and read the password from the saved connection string. Port, database and user are fixed
 * defaults that nothing here reads from configuration. Each copy command sends one property's
 * current value to the clipboard with a success message, and Voltar returns to the previous screen
 * or to the dashboard.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Net.NetworkInformation;
using System.Windows;
using System.Windows.Input;
using ERP.Virtual.Helpers;

namespace ERP.Virtual.ViewModels.Configuracoes;

public class DadosEstacaoViewModel : BaseViewModel
{
    /// <summary>
    /// DetectarIps refills this same instance with Clear/Add instead of replacing it, so views
    /// bound to the collection receive change notifications.
    /// </summary>
    private ObservableCollection<string> _enderecoIps = new();
    private string _ipsFormatados = string.Empty;
    private string _porta        = "5433";
    private string _banco        = "virtual_erp";
    private string _usuario      = "erp_user";
    private string _senha        = string.Empty;
    private bool   _mostrarSenha;
    private bool   _ehServidor;

    public ObservableCollection<string> EnderecoIps
    {
        get => _enderecoIps;
        private set => SetProperty(ref _enderecoIps, value);
    }

    public string IpsFormatados
    {
        get => _ipsFormatados;
        private set => SetProperty(ref _ipsFormatados, value);
    }

    public string Porta
    {
        get => _porta;
        private set => SetProperty(ref _porta, value);
    }

    public string Banco
    {
        get => _banco;
        private set => SetProperty(ref _banco, value);
    }

    public string Usuario
    {
        get => _usuario;
        private set => SetProperty(ref _usuario, value);
    }

    public string Senha
    {
        get => _senha;
        private set => SetProperty(ref _senha, value);
    }

    public bool MostrarSenha
    {
        get => _mostrarSenha;
        set => SetProperty(ref _mostrarSenha, value);
    }

    public bool EhServidor
    {
        get => _ehServidor;
        private set => SetProperty(ref _ehServidor, value);
    }

    public ICommand CopiarIpCommand    { get; }
    public ICommand CopiarPortaCommand { get; }
    public ICommand CopiarBancoCommand { get; }
    public ICommand CopiarUsuarioCommand { get; }
    public ICommand CopiarSenhaCommand { get; }
    public ICommand AlternarSenhaCommand { get; }
    public ICommand VoltarCommand      { get; }

    public DadosEstacaoViewModel()
    {
        // Each lambda reads its property when the command executes, so the copied value is the
        // current one, not the one present at construction.
        CopiarIpCommand       = new RelayCommand(_ => Copiar(IpsFormatados, "IP(s) copiado(s)!"));
        CopiarPortaCommand    = new RelayCommand(_ => Copiar(Porta,         "Porta copiada!"));
        CopiarBancoCommand    = new RelayCommand(_ => Copiar(Banco,         "Nome do banco copiado!"));
        CopiarUsuarioCommand  = new RelayCommand(_ => Copiar(Usuario,       "Usuário copiado!"));
        CopiarSenhaCommand    = new RelayCommand(_ => Copiar(Senha,         "Senha copiada!"));
        AlternarSenhaCommand  = new RelayCommand(_ => MostrarSenha = !MostrarSenha);
        VoltarCommand         = new RelayCommand(_ => ExecutarVoltar());

        Carregar();
    }

    private void Carregar()
    {
        var modo = ConfiguracaoModo.Carregar();
        // Any mode other than Estacao counts as server. In station mode the method returns early,
        // leaving the IP list, IpsFormatados and Senha empty, so their copy commands do nothing.
        EhServidor = modo != ModoInstalacao.Estacao;

        if (!EhServidor)
            return;

        DetectarIps();
        Senha = ExtrairSenha(ConfiguracaoConexao.CarregarConnString() ?? string.Empty);
    }

    private void DetectarIps()
    {
        var ips = NetworkInterface.GetAllNetworkInterfaces()
            .Where(ni => ni.OperationalStatus == OperationalStatus.Up
                      && ni.NetworkInterfaceType != NetworkInterfaceType.Loopback)
            .SelectMany(ni => ni.GetIPProperties().UnicastAddresses)
            .Where(ua => ua.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
            .Select(ua => ua.Address.ToString())
            .Where(ip => !ip.StartsWith("127.") && !ip.StartsWith("169.254."))
            .Distinct()
            .OrderBy(ip => ip)
            .ToList();

        EnderecoIps.Clear();
        foreach (var ip in ips)
            EnderecoIps.Add(ip);

        // The placeholder is not blank, so CopiarIpCommand copies that text when no address was
        // found.
        IpsFormatados = ips.Count > 0
            ? string.Join(Environment.NewLine, ips)
            : "(nenhum IP de rede detectado)";
    }

    private static string ExtrairSenha(string connStr)
    {
        // A blank string, a string Npgsql cannot parse, or a null Password all produce the same
        // placeholder, so in server mode Senha is never empty.
        if (string.IsNullOrWhiteSpace(connStr)) return "(não disponível)";
        try
        {
            var builder = new Npgsql.NpgsqlConnectionStringBuilder(connStr);
            return builder.Password ?? "(não disponível)";
        }
        catch { return "(não disponível)"; }
    }

    private void Copiar(string texto, string mensagem)
    {
        try
        {
            // Blank text is skipped silently with no message. Clipboard errors are swallowed, so
            // neither case reaches the user.
            if (!string.IsNullOrWhiteSpace(texto))
            {
                Clipboard.SetText(texto);
                MessageService.ShowSuccess(mensagem, "Sucesso");
            }
        }
        catch { /* clipboard pode falhar em alguns ambientes */ }
    }

    private void ExecutarVoltar()
    {
        // When there is no back history, the method navigates to the dashboard instead.
        if (NavigationService.CanGoBack)
            NavigationService.GoBack();
        else
            NavigationService.NavigateTo<DashboardViewModel>();
    }
}
