using System.Windows;
using System.Windows.Input;
using ERP.Virtual.Repositories.Cadastros;
using ERP.Virtual.Services;
using ERP.Virtual.ViewModels.Login;

namespace ERP.Virtual.Views.Login
{
    /// <summary>
    /// Login do sistema. Com usuário e senha válidos define App.UsuarioLogado e App.EmpresaAtual e
    /// abre a MainView como janela principal. Fechar sem logar encerra o programa.
    /// </summary>
    public partial class LoginView : Window
    {
        private readonly IAuthService _authService;
        private AlterarSenhaViewModel? _alterarSenhaVm;
        private bool _logado;

        public LoginView()
        {
            InitializeComponent();
            _authService = App.GetService<IAuthService>();

            Loaded += (_, _) => TxtUsuario.Focus();
            // The app runs with OnExplicitShutdown, so closing this window must end it explicitly.
            Closed += (_, _) => { if (!_logado) Application.Current.Shutdown(); };
        }

        private async void BtnEntrar_Click(object sender, RoutedEventArgs e) => await EntrarAsync(TxtSenha.Password);

        private async void TxtSenha_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
                await EntrarAsync(TxtSenha.Password);
        }

        private void BtnSair_Click(object sender, RoutedEventArgs e) => Close();

        private async Task EntrarAsync(string senha)
        {
            TxtErro.Text = string.Empty;
            BtnEntrar.IsEnabled = false;
            try
            {
                var resultado = await _authService.LoginAsync(TxtUsuario.Text.Trim(), senha);
                if (!resultado.Success)
                {
                    TxtErro.Text = resultado.Message;
                    return;
                }

                if (resultado.RequiresPasswordChange)
                {
                    MostrarAlterarSenha();
                    return;
                }

                await AbrirSistemaAsync();
            }
            finally
            {
                BtnEntrar.IsEnabled = true;
            }
        }

        private void MostrarAlterarSenha()
        {
            _alterarSenhaVm = new AlterarSenhaViewModel();
            // The change clears deve_alterar_senha, so logging in again with the new password
            // takes the normal path, which also loads the profile rights.
            _alterarSenhaVm.SenhaAlteradaComSucesso += async (_, _) =>
            {
                PanelAlterarSenha.Visibility = Visibility.Collapsed;
                PanelLogin.Visibility = Visibility.Visible;
                await EntrarAsync(_alterarSenhaVm.NovaSenha);
            };
            // Cancelling has already logged the user out; the login form comes back empty.
            _alterarSenhaVm.Cancelado += (_, _) =>
            {
                PanelAlterarSenha.Visibility = Visibility.Collapsed;
                PanelLogin.Visibility = Visibility.Visible;
                TxtSenha.Clear();
                TxtSenha.Focus();
            };

            PanelAlterarSenha.DataContext = _alterarSenhaVm;
            TxtNovaSenha.Clear();
            TxtConfirmarSenha.Clear();
            PanelLogin.Visibility = Visibility.Collapsed;
            PanelAlterarSenha.Visibility = Visibility.Visible;
            TxtNovaSenha.Focus();
        }

        private void TxtNovaSenha_PasswordChanged(object sender, RoutedEventArgs e)
        {
            if (_alterarSenhaVm != null) _alterarSenhaVm.NovaSenha = TxtNovaSenha.Password;
        }

        private void TxtConfirmarSenha_PasswordChanged(object sender, RoutedEventArgs e)
        {
            if (_alterarSenhaVm != null) _alterarSenhaVm.ConfirmarSenha = TxtConfirmarSenha.Password;
        }

        private async Task AbrirSistemaAsync()
        {
            var usuario = App.UsuarioLogado!;
            var empresaRepo = App.GetService<IEmpresaRepository>();
            // A user whose company row is gone still opens against the head office.
            App.EmpresaAtual = await empresaRepo.BuscarPorId(usuario.EmpresaId)
                               ?? await empresaRepo.BuscarMatriz();

            // The shell survives a logout: the next user starts on the Dashboard with their own menus,
            // their company's settings, files root and branding.
            var shell = App.GetService<ViewModels.MainViewModel>();
            await shell.CarregarConfiguracoesAsync();
            await shell.CarregarDadosEmpresaAsync();
            shell.AbrirDashboardCommand.Execute(null);
            var main = new MainView();
            // Dialogs across the app take Application.Current.MainWindow as owner.
            Application.Current.MainWindow = main;
            main.Show();

            _logado = true;
            Close();
        }
    }
}
