/*
 * Drives a form where a logged-in user changes their own password. The command runs
 * ExecutarAlterarSenhaAsync. It first checks the three text fields locally. It then checks the
 * typed current password against the stored one through IAuthService, and only after that asks the
 * service to save the new password. The result is shown in MensagemErro or MensagemSucesso and is
 * also raised as SenhaAlteradaComSucesso, while cancelling raises Cancelado for whatever hosts the
 * view. Every edit to an input field clears both messages, so feedback from an earlier attempt
 * disappears once the text changes.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Input;
using ERP.Virtual.Helpers;
using ERP.Virtual.Services;

namespace ERP.Virtual.ViewModels.Login
{
    /// <summary>
    /// ViewModel para alteração de senha do próprio usuário
    /// Requer a senha atual para confirmar a alteração
    /// </summary>
    public class AlterarSenhaUsuarioViewModel : BaseViewModel
    {
        private readonly IAuthService _authService;

        #region Campos Privados

        private string _senhaAtual = string.Empty;
        private string _novaSenha = string.Empty;
        private string _confirmarSenha = string.Empty;
        private string _mensagemErro = string.Empty;
        private string _mensagemSucesso = string.Empty;
        private bool _senhaAlterada;

        #endregion

        #region Propriedades

        public string SenhaAtual
        {
            get => _senhaAtual;
            // Clearing here makes any success or error message vanish as soon as the user types
            // into any of the three input fields.
            set { SetProperty(ref _senhaAtual, value); LimparMensagens(); }
        }

        public string NovaSenha
        {
            get => _novaSenha;
            set { SetProperty(ref _novaSenha, value); LimparMensagens(); }
        }

        public string ConfirmarSenha
        {
            get => _confirmarSenha;
            set { SetProperty(ref _confirmarSenha, value); LimparMensagens(); }
        }

        public string MensagemErro
        {
            get => _mensagemErro;
            set => SetProperty(ref _mensagemErro, value);
        }

        public string MensagemSucesso
        {
            get => _mensagemSucesso;
            set => SetProperty(ref _mensagemSucesso, value);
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

        public AlterarSenhaUsuarioViewModel()
        {
            // The service comes from App's service locator, so App's services must already be set
            // up when this parameterless constructor runs.
            _authService = App.GetService<IAuthService>();

            AlterarSenhaCommand = new RelayCommand(async _ => await ExecutarAlterarSenhaAsync());
            CancelarCommand = new RelayCommand(_ => ExecutarCancelar());
        }

        #endregion

        #region Métodos

        private void LimparMensagens()
        {
            MensagemErro = string.Empty;
            MensagemSucesso = string.Empty;
        }

        private async Task ExecutarAlterarSenhaAsync()
        {
            // Clearing first ensures only the outcome of this attempt is shown, even when a
            // validation below returns early.
            LimparMensagens();

            // Validações
            if (string.IsNullOrWhiteSpace(SenhaAtual))
            {
                MensagemErro = "Informe a senha atual.";
                return;
            }

            if (string.IsNullOrWhiteSpace(NovaSenha))
            {
                MensagemErro = "Informe a nova senha.";
                return;
            }

            // Checks run in order and stop at the first failure. Six spaces are already caught as
            // blank above, while "abc" passes that check and fails here with length 3.
            if (NovaSenha.Length < 6)
            {
                MensagemErro = "A nova senha deve ter no mínimo 6 caracteres.";
                return;
            }

            // The comparison uses string inequality, which is ordinal and case-sensitive, so
            // "Senha1" and "senha1" are reported as not matching.
            if (NovaSenha != ConfirmarSenha)
            {
                MensagemErro = "As senhas não conferem.";
                return;
            }

            // Reached only after the confirmation matched, so this compares the typed values
            // exactly and rejects reuse before any service call.
            if (SenhaAtual == NovaSenha)
            {
                MensagemErro = "A nova senha deve ser diferente da atual.";
                return;
            }

            try
            {
                // IsLoading is reset in the finally block, so every return inside the try,
                // including the early ones below, still turns it off.
                IsLoading = true;
                LoadingMessage = "Verificando senha atual...";

                // Verificar a senha atual
                var usuario = _authService.CurrentUser;
                // A null CurrentUser means there is no session, and returning here keeps
                // AlterarSenhaAsync from running without a user.
                if (usuario == null)
                {
                    MensagemErro = "Usuário não está logado.";
                    return;
                }

                // Verificar se a senha atual está correta
                if (!_authService.VerifyPassword(SenhaAtual, usuario.Senha))
                {
                    MensagemErro = "Senha atual incorreta.";
                    return;
                }

                // Reached only once VerifyPassword has accepted the typed current password against
                // the user's stored Senha value.
                LoadingMessage = "Alterando senha...";

                // Alterar a senha
                var sucesso = await _authService.AlterarSenhaAsync(NovaSenha);

                // A false result is shown as a retry message, while a thrown exception is caught
                // below and its own message is shown instead.
                if (sucesso)
                {
                    // Nothing in this class sets SenhaAlterada back to false once it is true.
                    SenhaAlterada = true;
                    MensagemSucesso = "Senha alterada com sucesso!";

                    // Disparar evento de sucesso
                    SenhaAlteradaComSucesso?.Invoke(this, EventArgs.Empty);
                }
                else
                {
                    MensagemErro = "Erro ao alterar a senha. Tente novamente.";
                }
            }
            catch (Exception ex)
            {
                // The exception text goes directly into the visible error message.
                MensagemErro = $"Erro: {ex.Message}";
            }
            finally
            {
                IsLoading = false;
            }
        }

        private void ExecutarCancelar()
        {
            // Cancelling only raises the event and leaves the fields and the session unchanged.
            Cancelado?.Invoke(this, EventArgs.Empty);
        }

        #endregion
    }
}
