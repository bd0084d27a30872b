/*
 * Resets the password of the Usuario passed in. The form first checks the new password locally,
 * then calls IAuthService.ResetarSenhaAsync with the user's Id and reports the result. On success
 * it raises SenhaResetada and then closes. Errors appear in txtError rather than in dialogs, and
 * the inputs stay disabled while the call runs.
 */
using System.Windows;
using System.Windows.Input;
using ERP.Virtual.Services;
using ERP.Virtual.Models.Cadastros;

namespace ERP.Virtual.Views.ReseteSenha;

public partial class ResetPasswordView : Window
{
    private readonly IAuthService _authService;
    private readonly Usuario _usuario;

    /// <summary>
    /// Raised only after a successful reset and before the window closes, so an owner can refresh
    /// its data.
    /// </summary>
    public event EventHandler? SenhaResetada;

    public ResetPasswordView(Usuario usuario)
    {
        InitializeComponent();
        // The auth service comes from the application's service lookup, not from a constructor
        // argument.
        _authService = App.GetService<IAuthService>();
        _usuario = usuario;
        
        txtNomeUsuario.Text = $"Usuário: {usuario.Nome} ({usuario.Login})";
        
        Loaded += (s, e) => txtNovaSenha.Focus();
    }

    private void Window_MouseDown(object sender, MouseButtonEventArgs e)
    {
        if (e.LeftButton == MouseButtonState.Pressed)
            DragMove();
    }

    private void btnClose_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }

    private void btnCancelar_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }

    private void PasswordBox_KeyDown(object sender, KeyEventArgs e)
    {
        // Enter in either password box runs the same path as the reset button.
        if (e.Key == Key.Enter)
            btnResetar_Click(sender, e);
    }

    private async void btnResetar_Click(object sender, RoutedEventArgs e)
    {
        // Hides the previous error so a message from an earlier attempt does not linger.
        txtError.Visibility = Visibility.Collapsed;

        var novaSenha = txtNovaSenha.Password;
        var confirmarSenha = txtConfirmarSenha.Password;

        // Validações
        if (string.IsNullOrWhiteSpace(novaSenha))
        {
            MostrarErro("Informe a nova senha.");
            txtNovaSenha.Focus();
            return;
        }

        // Blank or whitespace-only input was rejected above. Here "abc12" (5 characters) fails,
        // while "abc123" passes.
        if (novaSenha.Length < 6)
        {
            MostrarErro("A senha deve ter no mínimo 6 caracteres.");
            txtNovaSenha.Focus();
            return;
        }

        if (novaSenha != confirmarSenha)
        {
            MostrarErro("As senhas não conferem.");
            txtConfirmarSenha.Focus();
            return;
        }

        try
        {
            // Disabling the button and boxes during the await stops Enter or a second click from
            // starting another reset.
            SetLoading(true);

            var sucesso = await _authService.ResetarSenhaAsync(_usuario.Id, novaSenha);
            
            if (sucesso)
            {
                MessageBox.Show(
                    $"Senha do usuário '{_usuario.Nome}' foi resetada com sucesso!\n\nNo próximo login, o usuário será obrigado a criar uma nova senha.", 
                    "Sucesso", 
                    MessageBoxButton.OK, 
                    MessageBoxImage.Information);
                
                SenhaResetada?.Invoke(this, EventArgs.Empty);
                Close();
            }
            else
            {
                MostrarErro("Erro ao resetar a senha. Tente novamente.");
            }
        }
        catch (Exception ex)
        {
            MostrarErro($"Erro: {ex.Message}");
        }
        finally
        {
            // Runs on success, failure and exception alike, so the inputs are always re-enabled.
            SetLoading(false);
        }
    }

    private void MostrarErro(string mensagem)
    {
        txtError.Text = mensagem;
        txtError.Visibility = Visibility.Visible;
    }

    private void SetLoading(bool loading)
    {
        btnResetar.IsEnabled = !loading;
        txtNovaSenha.IsEnabled = !loading;
        txtConfirmarSenha.IsEnabled = !loading;
        pnlLoading.Visibility = loading ? Visibility.Visible : Visibility.Collapsed;
    }
}
