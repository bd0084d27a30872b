/*
 * Code-behind that takes its view model from the app's service container and binds it as
 * DataContext. Because the password box's text is set by hand, it is refreshed after each load.
 */
using System.Windows;
using System.Windows.Controls;
using ERP.Virtual.ViewModels.Cobranca;

namespace ERP.Virtual.Views.Cobranca;

public partial class ConfiguracaoCobrancaView : UserControl
{
    private readonly ConfiguracaoCobrancaViewModel _vm;

    public ConfiguracaoCobrancaView()
    {
        InitializeComponent();
        _vm = App.GetService<ConfiguracaoCobrancaViewModel>();
        DataContext = _vm;
    }

    /// <summary>
    /// Callers must invoke this after construction. As async void, it returns nothing to await, so
    /// callers continue before the load and password refresh finish.
    /// </summary>
    internal async void Carregar()
    {
        await _vm.CarregarAsync();
        // Sync the PasswordBox since PasswordChanged is one-way
        PbSmtpSenha.Password = _vm.SmtpSenha ?? string.Empty;
    }

    /// <summary>
    /// Copies each edit into the view model, skipped if DataContext holds another type.
    /// </summary>
    private void PbSmtpSenha_PasswordChanged(object sender, RoutedEventArgs e)
    {
        if (DataContext is ConfiguracaoCobrancaViewModel vm)
            vm.SmtpSenha = PbSmtpSenha.Password;
    }
}
