/*
 * Code-behind for a carrier registration form that masks CNPJ and phone text boxes and fills the
 * form from a CNPJ lookup. Digit-only keystroke filters and a CNPJ mask run while the user types.
 * Phone numbers are formatted when their field loses focus. When the CNPJ field loses focus, the
 * handler validates the view model's Cnpj, calls CnpjService and copies the result into
 * TransportadoraAtual. Per-field flags stop a handler from re-entering itself when it writes back
 * to the same box or while a lookup is still pending.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ERP.Virtual.Helpers;
using ERP.Virtual.Services;
using ERP.Virtual.ViewModels.Cadastros;

namespace ERP.Virtual.Views.Cadastros
{
    public partial class TransportadoraView : UserControl
    {
        /// <summary>
        /// Set while Cnpj_TextChanged rewrites the box, so the TextChanged raised by that write
        /// returns at once instead of recursing.
        /// </summary>
        private bool _isUpdatingCnpj;
        private bool _isUpdatingTelefone;
        private bool _isUpdatingCelular;
        /// <summary>
        /// True while a lookup is awaiting its result, so a second LostFocus cannot start an
        /// overlapping query.
        /// </summary>
        private bool _isBuscandoCnpj;

        public TransportadoraView()
        {
            InitializeComponent();
        }

        public TransportadoraView(TransportadoraViewModel viewModel) : this()
        {
            DataContext = viewModel;
        }

        private void Cnpj_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            // Rejects a keystroke batch if any character is not a digit; pasted text still reaches
            // TextChanged, which reformats it.
            e.Handled = !e.Text.All(char.IsDigit);
        }

        private void Cnpj_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (_isUpdatingCnpj) return;
            if (sender is not TextBox txt) return;
            _isUpdatingCnpj = true;
            try
            {
                var digits = Helpers.Formatters.ApenasNumeros(txt.Text);
                // Extra digits beyond the 14 a CNPJ holds are dropped.
                if (digits.Length > 14) digits = digits[..14];
                var formatted = digits;
                // Each step's index counts the separators already inserted; for example
                // "12345678901234" becomes "12.345.678/9012-34" after all four steps, and a
                // shorter entry gets only the separators its length reaches.
                if (digits.Length > 2) formatted = digits[..2] + "." + digits[2..];
                if (digits.Length > 5) formatted = formatted[..6] + "." + formatted[6..];
                if (digits.Length > 8) formatted = formatted[..10] + "/" + formatted[10..];
                if (digits.Length > 12) formatted = formatted[..15] + "-" + formatted[15..];
                txt.Text = formatted;
                // Rewriting Text would otherwise reset the caret, so it is moved to the end to
                // keep typing natural.
                txt.SelectionStart = formatted.Length;
            }
            finally { _isUpdatingCnpj = false; }
        }

        private async void Cnpj_LostFocus(object sender, RoutedEventArgs e)
        {
            if (_isBuscandoCnpj) return;
            if (DataContext is not TransportadoraViewModel vm) return;
            if (vm.TransportadoraAtual == null) return;

            // Reads the bound model value rather than the TextBox, so it relies on the binding
            // having already pushed the text.
            var cnpjDigits = Helpers.Formatters.ApenasNumeros(vm.TransportadoraAtual.Cnpj);
            // Incomplete entries are ignored silently, with no status message.
            if (cnpjDigits.Length != 14) return;

            // An invalid check digit sets an error status and returns before any network call.
            if (!ERP.Virtual.Helpers.Validators.ValidarCpfCnpj(cnpjDigits))
            {
                vm.CnpjStatusIsError = true;
                vm.CnpjStatusMsg = "✗ CNPJ inválido.";
                return;
            }

            _isBuscandoCnpj = true;
            try
            {
                vm.CnpjStatusMsg = string.Empty;
                vm.IsLoading = true;
                vm.LoadingMessage = "Consultando CNPJ...";
                var resultado = await CnpjService.ConsultarAsync(cnpjDigits);
                if (resultado.Sucesso)
                {
                    // Field assignments run on the UI dispatcher because the model is bound to the
                    // view.
                    await Application.Current.Dispatcher.InvokeAsync(() =>
                    {
                        vm.TransportadoraAtual.RazaoSocial = resultado.RazaoSocial;
                        vm.TransportadoraAtual.NomeFantasia = resultado.NomeFantasia;
                        vm.TransportadoraAtual.Cep = resultado.Cep;
                        vm.TransportadoraAtual.Logradouro = resultado.LogradouroCompleto;
                        vm.TransportadoraAtual.Numero = resultado.Numero;
                        vm.TransportadoraAtual.Complemento = resultado.Complemento;
                        vm.TransportadoraAtual.Bairro = resultado.Bairro;
                        vm.TransportadoraAtual.Municipio = resultado.Cidade;
                        vm.TransportadoraAtual.Uf = resultado.Uf;
                        // Phone and e-mail are overwritten only when the lookup returned a
                        // non-blank value, so existing entries survive an empty result.
                        if (!string.IsNullOrWhiteSpace(resultado.Telefone)) vm.TransportadoraAtual.Telefone = resultado.Telefone;
                        if (!string.IsNullOrWhiteSpace(resultado.Email)) vm.TransportadoraAtual.Email = resultado.Email;
                        vm.CnpjStatusIsError = false;
                        vm.CnpjStatusMsg = $"✓ Dados carregados via {resultado.FonteApi} — {resultado.SituacaoCadastral}";
                    });
                }
                else
                {
                    vm.CnpjStatusIsError = true;
                    vm.CnpjStatusMsg = $"✗ {resultado.MensagemErro}";
                }
            }
            catch (Exception ex)
            {
                vm.CnpjStatusIsError = true;
                vm.CnpjStatusMsg = $"✗ Erro: {ex.Message}";
            }
            finally
            {
                // Runs on success, failure and exception alike, so the busy indicator and the
                // lookup guard are always cleared.
                _isBuscandoCnpj = false;
                vm.IsLoading = false;
            }
        }

        private void Telefone_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            e.Handled = !e.Text.All(char.IsDigit);
        }

        private void Telefone_LostFocus(object sender, RoutedEventArgs e)
        {
            if (_isUpdatingTelefone) return;
            if (sender is not TextBox txt) return;
            _isUpdatingTelefone = true;
            try
            {
                var f = ERP.Virtual.Helpers.Formatters.FormatarTelefone(txt.Text);
                // A blank formatter result leaves the user's text unchanged instead of emptying
                // the box.
                if (!string.IsNullOrWhiteSpace(f)) txt.Text = f;
            }
            finally { _isUpdatingTelefone = false; }
        }

        private void Celular_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            e.Handled = !e.Text.All(char.IsDigit);
        }

        private void Celular_LostFocus(object sender, RoutedEventArgs e)
        {
            if (_isUpdatingCelular) return;
            if (sender is not TextBox txt) return;
            _isUpdatingCelular = true;
            try
            {
                var f = ERP.Virtual.Helpers.Formatters.FormatarCelular(txt.Text);
                // Same rule as the phone field: only a non-blank formatted value replaces the
                // typed text.
                if (!string.IsNullOrWhiteSpace(f)) txt.Text = f;
            }
            finally { _isUpdatingCelular = false; }
        }
    }
}
