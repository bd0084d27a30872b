/*
 * Hosts the password-change form for its own view model. The three PasswordBoxes push their text
 * into the view model, and Enter runs its AlterarSenhaCommand. The view model answers through
 * SenhaAlteradaComSucesso or Cancelado, which close the window with DialogResult true or false.
 * Escape and the close button also end with false.
 */
using System.Windows;
using System.Windows.Input;
using ERP.Virtual.ViewModels.Login;

namespace ERP.Virtual.Views.Login;

/// <summary>
/// Janela para alteração de senha do usuário
/// </summary>
public partial class AlterarSenhaUsuarioView : Window
{
    private readonly AlterarSenhaUsuarioViewModel _viewModel;

    public AlterarSenhaUsuarioView()
    {
        InitializeComponent();
        _viewModel = new AlterarSenhaUsuarioViewModel();
        DataContext = _viewModel;

        // These subscriptions let the view model close the dialog, and the success handler below
        // is the only place DialogResult becomes true.
        _viewModel.SenhaAlteradaComSucesso += ViewModel_SenhaAlteradaComSucesso;
        _viewModel.Cancelado += ViewModel_Cancelado;

        // Foco no primeiro campo
        Loaded += (s, e) => txtSenhaAtual.Focus();
    }

    #region Eventos da UI

    private void Window_MouseDown(object sender, MouseButtonEventArgs e)
    {
        // DragMove needs the left button held down, so presses of any other button are ignored.
        if (e.LeftButton == MouseButtonState.Pressed)
        {
            DragMove();
        }
    }

    private void btnClose_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    private void txtSenhaAtual_PasswordChanged(object sender, RoutedEventArgs e)
    {
        // PasswordBox.Password cannot be bound, so each change is copied into the view model by
        // hand.
        _viewModel.SenhaAtual = txtSenhaAtual.Password;
    }

    private void txtNovaSenha_PasswordChanged(object sender, RoutedEventArgs e)
    {
        _viewModel.NovaSenha = txtNovaSenha.Password;
    }

    private void txtConfirmarSenha_PasswordChanged(object sender, RoutedEventArgs e)
    {
        _viewModel.ConfirmarSenha = txtConfirmarSenha.Password;
    }

    private void PasswordBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            _viewModel.AlterarSenhaCommand.Execute(null);
        }
        else if (e.Key == Key.Escape)
        {
            DialogResult = false;
            Close();
        }
    }

    #endregion

    #region Eventos do ViewModel

    private void ViewModel_SenhaAlteradaComSucesso(object? sender, EventArgs e)
    {
        MessageBox.Show(
            "Sua senha foi alterada com sucesso!",
            "Sucesso",
            MessageBoxButton.OK,
            MessageBoxImage.Information);

        DialogResult = true;
        Close();
    }

    private void ViewModel_Cancelado(object? sender, EventArgs e)
    {
        DialogResult = false;
        Close();
    }

    #endregion
}
