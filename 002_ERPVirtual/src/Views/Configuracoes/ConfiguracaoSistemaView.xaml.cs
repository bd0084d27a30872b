/*
 * Keeps the SMTP password PasswordBox in sync with ConfiguracaoSistemaViewModel, because Password
 * cannot be data-bound. It rewires the box every time DataContext changes.
 */
using System.Windows;
using System.Windows.Controls;
using ERP.Virtual.ViewModels.Configuracoes;

namespace ERP.Virtual.Views.Configuracoes
{
    public partial class ConfiguracaoSistemaView : UserControl
    {
        /// <summary>
        /// Holds the current PasswordChanged handler so it can be detached when the view model
        /// changes.
        /// </summary>
        private RoutedEventHandler? _senhaHandler;

        public ConfiguracaoSistemaView()
        {
            InitializeComponent();

            // Ao mudar DataContext, sincroniza o PasswordBox que é ignorado pelo binding WPF.
            DataContextChanged += (_, _) => SincronizarPasswordBox();
        }

        private void SincronizarPasswordBox()
        {
            // Detaching first stops a previous view model from receiving later edits.
            if (_senhaHandler != null)
            {
                PbSmtpSenha.PasswordChanged -= _senhaHandler;
                _senhaHandler = null;
            }

            if (DataContext is not ConfiguracaoSistemaViewModel vm) return;

            // The box is filled before the handler is attached, so this programmatic
            // PasswordChanged is not echoed back into AtualizarSenha.
            PbSmtpSenha.Password = vm.SmtpSenha ?? string.Empty;
            _senhaHandler = (_, _) => vm.AtualizarSenha(PbSmtpSenha.Password);
            PbSmtpSenha.PasswordChanged += _senhaHandler;
        }
    }
}
