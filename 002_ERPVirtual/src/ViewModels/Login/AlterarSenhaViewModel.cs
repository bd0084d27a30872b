/*
 * Drives a forced password change, where the user sets a new password without entering the current
 * one. ExecutarAlterarSenhaAsync validates the two fields and saves the password through
 * IAuthService. On success it records a successful login for the current user and then raises
 * SenhaAlteradaComSucesso. Cancelling logs the user out before raising Cancelado. Errors appear in
 * MensagemErro, which is cleared only when the command runs, not when the fields are edited.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Input;
using ERP.Virtual.Helpers;
using ERP.Virtual.Services;

namespace ERP.Virtual.ViewModels.Login
{
    /// <summary>
    /// ViewModel para alteração de senha obrigatória
    /// </summary>
    public class AlterarSenhaViewModel : BaseViewModel
    {
        private readonly IAuthService _authService;

        #region Campos Privados

        private string _novaSenha = string.Empty;
        private string _confirmarSenha = string.Empty;
        private string _mensagemErro = string.Empty;
        private bool _senhaAlterada;

        #endregion

        #region Propriedades

        public string NovaSenha
        {
            get => _novaSenha;
            set => SetProperty(ref _novaSenha, value);
        }

        public string ConfirmarSenha
        {
            get => _confirmarSenha;
            set => SetProperty(ref _confirmarSenha, value);
        }

        public string MensagemErro
        {
            get => _mensagemErro;
            set => SetProperty(ref _mensagemErro, value);
        }

        public bool SenhaAlterada
        {
            get => _senhaAlterada;
            set => SetProperty(ref _senhaAlterada, value);
        }

        #endregion

        #region Commands

        public ICommand AlterarSenhaCommand { get; }
        public ICommand CancelarCommand { get; }

        #endregion

        #region Eventos

        public event EventHandler? SenhaAlteradaComSucesso;
        public event EventHandler? Cancelado;

        #endregion

        #region Construtor

        public AlterarSenhaViewModel()
        {
            // The service comes from App's service locator, so App's services must be available
            // before this view model is built.
            _authService = App.GetService<IAuthService>();

            AlterarSenhaCommand = new RelayCommand(async _ => await ExecutarAlterarSenhaAsync());
            CancelarCommand = new RelayCommand(_ => ExecutarCancelar());
        }

        #endregion

        #region Métodos

        private async Task ExecutarAlterarSenhaAsync()
        {
            // Clearing here keeps the error from a previous attempt from staying on screen beside
            // the new result.
            MensagemErro = string.Empty;

            // Validações
            if (string.IsNullOrWhiteSpace(NovaSenha))
            {
                MensagemErro = "Informe a nova senha.";
                return;
            }

            // Blank input is caught first, so six spaces get the blank message, while "12345"
            // passes that check and stops here with length 5.
            if (NovaSenha.Length < 6)
            {
                MensagemErro = "A senha deve ter no mínimo 6 caracteres.";
                return;
            }

            // The comparison uses string inequality, which is ordinal and case-sensitive, so
            // values differing only in letter case are rejected.
            if (NovaSenha != ConfirmarSenha)
            {
                MensagemErro = "As senhas não conferem.";
                return;
            }

            try
            {
                // IsLoading is turned off in the finally block on success, on failure and on
                // exceptions alike.
                IsLoading = true;
                LoadingMessage = "Alterando senha...";

                // Alterar a senha
                var sucesso = await _authService.AlterarSenhaAsync(NovaSenha);

                if (sucesso)
                {
                    // Registrar login bem-sucedido
                    if (_authService.CurrentUser != null)
                    {
                        // The login is registered only after AlterarSenhaAsync returns true and a
                        // current user exists. If this call throws, the catch shows its message
                        // and SenhaAlterada stays false, although the password was already saved.
                        await _authService.RegistrarLoginSucessoAsync(_authService.CurrentUser.Id);
                    }

                    SenhaAlterada = true;
                    SenhaAlteradaComSucesso?.Invoke(this, EventArgs.Empty);
                }
                else
                {
                    MensagemErro = "Erro ao alterar a senha. Tente novamente.";
                }
            }
            catch (Exception ex)
            {
                MensagemErro = $"Erro: {ex.Message}";
            }
            finally
            {
                IsLoading = false;
            }
        }

        private void ExecutarCancelar()
        {
            // Fazer logout ao cancelar
            _authService.Logout();
            // Logout runs before the event, so handlers of Cancelado see the session already
            // ended.
            Cancelado?.Invoke(this, EventArgs.Empty);
        }

        #endregion
    }
}
