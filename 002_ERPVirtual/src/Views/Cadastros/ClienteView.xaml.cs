/*
 * Drives the client registration screen: it masks CPF/CNPJ, CEP and phone fields while the user
 * types, and fills the bound view model from online lookups when a field loses focus. Each mask
 * handler strips the text to digits, rebuilds the mask and writes it back. A per-field boolean
 * stops the handler from reacting to its own write. Leaving a complete CNPJ calls CnpjService and
 * copies company, address and contact data into ClienteAtual. Leaving a complete CEP queries the
 * public ViaCEP service and fills the main, billing or delivery address, or the delivery unit in
 * UnidadeAtual. Each lookup kind has its own busy flag so only one runs at a time.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ERP.Virtual.Services;
using ERP.Virtual.ViewModels.Cadastros;

using MessageBox = System.Windows.MessageBox;

namespace ERP.Virtual.Views.Cadastros
{
    public partial class ClienteView : UserControl
    {
        /// <summary>
        /// Builds the XAML content and then sets pt-BR as the culture of the thread running the
        /// constructor.
        /// </summary>
        public ClienteView()
        {
            InitializeComponent();
            // Setting both CurrentCulture and CurrentUICulture affects culture-sensitive
            // formatting and resources used later by code on this thread.
            var cultura = new CultureInfo("pt-BR");
            Thread.CurrentThread.CurrentCulture = cultura;
            Thread.CurrentThread.CurrentUICulture = cultura;
        }

        // Permite apenas números no CPF/CNPJ
        private void CpfCnpj_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            // Setting Handled to true drops the typed text; IsNumeric needs at least one ASCII
            // digit, so empty input is dropped too.
            e.Handled = !IsNumeric(e.Text);
        }

        // Formata CPF ou CNPJ enquanto digita
        private bool _isUpdatingCpfCnpj = false;
        /// <summary>
        /// Rebuilds the CPF or CNPJ mask from the digits after every change; _isUpdatingCpfCnpj
        /// guards against the TextChanged that the handler's own Text assignment raises.
        /// </summary>
        private void CpfCnpj_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Assigning textBox.Text below fires this event again; without this early return the
            // handler would re-enter itself.
            if (_isUpdatingCpfCnpj) return;

            if (sender is not TextBox textBox) return;

            // The flag is raised before the write and cleared in finally, so a failure while
            // formatting cannot leave later edits ignored.
            _isUpdatingCpfCnpj = true;
            try
            {
                // Remove caracteres que não são dígitos
                string digits = new string(textBox.Text.Where(char.IsDigit).ToArray());
                // Up to 11 digits get the CPF mask, e.g. 12345678901 becomes 123.456.789-01; from
                // the 12th digit on the CNPJ mask is used, so the display switches layouts while a
                // CNPJ is being typed. There is no length cap here.
                string formatted = digits;

                // Formata como CPF (11 dígitos) ou CNPJ (14 dígitos)
                if (digits.Length <= 11)
                {
                    // Each insert position counts characters already added by earlier inserts, so
                    // the order of the three steps matters.
                    if (formatted.Length > 3) formatted = formatted.Insert(3, ".");
                    if (formatted.Length > 7) formatted = formatted.Insert(7, ".");
                    if (formatted.Length > 11) formatted = formatted.Insert(11, "-");
                }
                else
                {
                    // CNPJ trace: 11222333000144 gives 11.222333000144, then 11.222.333000144,
                    // then 11.222.333/000144, then 11.222.333/0001-44.
                    if (formatted.Length > 2) formatted = formatted.Insert(2, ".");
                    if (formatted.Length > 6) formatted = formatted.Insert(6, ".");
                    if (formatted.Length > 10) formatted = formatted.Insert(10, "/");
                    if (formatted.Length > 15) formatted = formatted.Insert(15, "-");
                }

                // Replacing the whole text resets the caret, so it is moved to the end to let
                // typing continue after the last character.
                textBox.Text = formatted;
                textBox.SelectionStart = formatted.Length;
            }
            finally
            {
                _isUpdatingCpfCnpj = false;
            }
        }

        // Busca automaticamente os dados do CNPJ quando o campo perde o foco
        private bool _isBuscandoCnpj = false;
        /// <summary>
        /// Starts a CNPJ lookup only when exactly 14 digits remain after removing the mask; an
        /// 11-digit CPF triggers nothing. If a lookup is already running, the event is ignored and
        /// not queued.
        /// </summary>
        private async void CpfCnpj_LostFocus(object sender, RoutedEventArgs e)
        {
            if (_isBuscandoCnpj) return;

            if (sender is not TextBox textBox) return;

            // Any earlier status message is hidden first, so a stale success or error text does
            // not stay visible when the field is left with a CPF or an incomplete number.
            OcultarMensagemCnpjStatus();

            string cnpj = new string(textBox.Text.Where(char.IsDigit).ToArray());

            if (cnpj.Length == 14)
            {
                await BuscarDadosCnpjAsync(cnpj);
            }
        }

        /// <summary>
        /// Queries CnpjService and copies the result into vm.ClienteAtual. Nothing happens unless
        /// the DataContext is a ClienteViewModel with a non-null ClienteAtual, but the busy flag is
        /// still cleared in finally.
        /// </summary>
        private async Task BuscarDadosCnpjAsync(string cnpj)
        {
            // Checked again here as well as in the caller, so the method also refuses overlapping
            // calls if it is invoked from elsewhere.
            if (_isBuscandoCnpj) return;
            _isBuscandoCnpj = true;
            // Declared outside the try so the catch block can switch the loading indicator off.
            ClienteViewModel vm = null;

            try
            {
                var vmObj = this.DataContext;
                vm = vmObj as ClienteViewModel;
                if (vm != null && vm.ClienteAtual != null)
                {
                    // IsLoading and LoadingMessage on the view model presumably drive a busy
                    // overlay; both the success path and the catch path set IsLoading back to
                    // false.
                    vm.IsLoading = true;
                    vm.LoadingMessage = "Consultando CNPJ...";

                    // Only Sucesso and the data fields of the result are read; on failure the view
                    // shows a generic message, not a reason from the service.
                    var resultado = await CnpjService.ConsultarAsync(cnpj);
                    if (resultado.Sucesso)
                    {
                        // The field updates, the UF combo update and the status message all run as
                        // one dispatcher operation, because they touch bound objects and UI
                        // elements.
                        await Application.Current.Dispatcher.InvokeAsync(() =>
                        {
                            // Atualiza dados principais
                            vm.ClienteAtual.RazaoSocial = resultado.RazaoSocial;
                            vm.ClienteAtual.NomeFantasia = resultado.NomeFantasia;
                            // A successful CNPJ lookup always marks the client as a legal entity
                            // ("J").
                            vm.ClienteAtual.TipoPessoa = "J";

                            // Atualiza endereço principal
                            vm.ClienteAtual.Cep = resultado.Cep;
                            vm.ClienteAtual.Logradouro = resultado.LogradouroCompleto;
                            vm.ClienteAtual.Numero = resultado.Numero;
                            vm.ClienteAtual.Complemento = resultado.Complemento;
                            vm.ClienteAtual.Bairro = resultado.Bairro;
                            vm.ClienteAtual.Cidade = resultado.Cidade;
                            vm.ClienteAtual.Uf = resultado.Uf;
                            vm.ClienteAtual.CodigoIbge = resultado.CodigoIbge;

                            // Atualiza contato
                            if (!string.IsNullOrWhiteSpace(resultado.Telefone))
                                vm.ClienteAtual.Telefone = resultado.Telefone;
                            // Telefone keeps its old value when the service returns a blank phone,
                            // but Email is always overwritten, even with an empty value.
                            vm.ClienteAtual.Email = resultado.Email;

                            // Atualiza CNAE e Atividade
                            vm.ClienteAtual.Cnae = resultado.CnaePrincipal;
                            vm.ClienteAtual.Atividade = resultado.CnaeDescricao;

                            // Atualiza ComboBox de UF
                            AtualizarUFComboBox(resultado.Uf);

                            // Mostra mensagem de sucesso
                            MostrarMensagemCnpjStatus($"✓ Dados carregados via {resultado.FonteApi} - {resultado.SituacaoCadastral}", false);
                        });
                    }
                    else
                    {
                        // This branch handles a lookup that finished but reported no success;
                        // exceptions are handled separately and show the exception message.
                        MostrarMensagemCnpjStatus("Erro - Verifique o CNPJ", isError: true);
                    }

                    // Skipped if the lookup throws; the catch block repeats the reset for that
                    // case.
                    vm.IsLoading = false;
                }
            }
            catch (Exception ex)
            {
                // vm can still be null here if the exception came before the cast, so the check
                // avoids a second exception inside the catch.
                if (vm != null) vm.IsLoading = false;
                MostrarMensagemCnpjStatus($"✗ Erro: {ex.Message}", isError: true);
            }
            finally
            {
                // Always cleared so later focus changes can start a new lookup even after an
                // error.
                _isBuscandoCnpj = false;
            }
        }

        /// <summary>
        /// Shows a message in the TxtCnpjStatus element, found by name; if no element has that
        /// name, the call does nothing.
        /// </summary>
        private void MostrarMensagemCnpjStatus(string mensagem, bool isError = false)
        {
            var txtStatus = this.FindName("TxtCnpjStatus") as TextBlock;
            if (txtStatus != null)
            {
                txtStatus.Text = mensagem;
                // Chooses between two fixed colors: RGB 239,68,68 for errors and 34,197,94 for
                // success. A new brush is created on each call.
                txtStatus.Foreground = isError
                    ? new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(239, 68, 68))
                    : new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(34, 197, 94));
                txtStatus.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// Collapses the status element so it takes up no layout space; as with showing, a missing
        /// element is ignored.
        /// </summary>
        private void OcultarMensagemCnpjStatus()
        {
            var txtStatus = this.FindName("TxtCnpjStatus") as TextBlock;
            if (txtStatus != null)
            {
                txtStatus.Visibility = Visibility.Collapsed;
            }
        }

        // Permite apenas números no CEP
        private void CEP_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            // Same digit-only filter as the other numeric fields.
            e.Handled = !IsNumeric(e.Text);
        }

        // Formata CEP enquanto digita
        private bool _isUpdatingCEP = false;
        /// <summary>
        /// Masks the main CEP as 00000-000; _isUpdatingCEP blocks the nested event raised by the
        /// Text assignment.
        /// </summary>
        private void CEP_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (_isUpdatingCEP) return;

            if (sender is not TextBox textBox) return;

            _isUpdatingCEP = true;
            try
            {
                // Remove caracteres que não são dígitos
                string digits = new string(textBox.Text.Where(char.IsDigit).ToArray());
                string formatted = digits;

                // Formata como CEP - 00000-000 (8 dígitos)
                if (digits.Length > 5)
                {
                    // The hyphen is added only from the sixth digit on, e.g. 12345 stays 12345 and
                    // 123456 becomes 12345-6.
                    formatted = formatted.Insert(5, "-");
                }

                // Limita a 9 caracteres (8 dígitos + hífen)
                if (formatted.Length > 9)
                    formatted = formatted.Substring(0, 9);

                // The 9-character cap keeps eight digits: 123456789 becomes 12345-6789 and is then
                // cut to 12345-678.
                textBox.Text = formatted;
                textBox.SelectionStart = formatted.Length;
            }
            finally
            {
                _isUpdatingCEP = false;
            }
        }

        // Busca dados do CEP quando o campo principal perde o foco
        private async void CEP_LostFocus(object sender, RoutedEventArgs e)
        {
            if (sender is not TextBox textBox) return;

            string cep = new string(textBox.Text.Where(char.IsDigit).ToArray());

            // _isBuscandoCep is shared by the main, billing and delivery CEP fields, so only one
            // of these three lookups can run at a time; a blur during a running lookup starts
            // nothing.
            if (cep.Length == 8 && !_isBuscandoCep)
            {
                await BuscarEnderecoPorCEP(cep, "principal");
            }
        }


        // CEP Cobrança
        private bool _isUpdatingCEPCob = false;
        /// <summary>
        /// Billing CEP mask, with the same rules as CEP_TextChanged in a compact form and its own
        /// guard flag.
        /// </summary>
        private void CEPCob_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (_isUpdatingCEPCob) return;
            if (sender is not TextBox tb) return;
            _isUpdatingCEPCob = true;
            try
            {
                string d = new string(tb.Text.Where(char.IsDigit).ToArray());
                // The hyphen goes in before the length cap, so the cap counts the hyphen: nine
                // characters hold eight digits.
                if (d.Length > 5) d = d.Insert(5, "-");
                if (d.Length > 9) d = d.Substring(0, 9);
                tb.Text = d; tb.SelectionStart = d.Length;
            }
            finally { _isUpdatingCEPCob = false; }
        }

        /// <summary>
        /// Looks up a complete eight-digit billing CEP and writes the result into the fields ending
        /// in Cob.
        /// </summary>
        private async void CEPCob_LostFocus(object sender, RoutedEventArgs e)
        {
            if (sender is not TextBox tb) return;
            string cep = new string(tb.Text.Where(char.IsDigit).ToArray());
            if (cep.Length == 8 && !_isBuscandoCep)
                await BuscarEnderecoPorCEP(cep, "cobranca");
        }

        // CEP Entrega
        private bool _isUpdatingCEPEnt = false;
        /// <summary>
        /// Delivery CEP mask with its own guard flag; the logic matches the billing version.
        /// </summary>
        private void CEPEnt_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (_isUpdatingCEPEnt) return;
            if (sender is not TextBox tb) return;
            _isUpdatingCEPEnt = true;
            try
            {
                string d = new string(tb.Text.Where(char.IsDigit).ToArray());
                if (d.Length > 5) d = d.Insert(5, "-");
                if (d.Length > 9) d = d.Substring(0, 9);
                tb.Text = d; tb.SelectionStart = d.Length;
            }
            finally { _isUpdatingCEPEnt = false; }
        }

        /// <summary>
        /// Looks up a complete eight-digit delivery CEP and writes the result into the fields
        /// ending in Ent.
        /// </summary>
        private async void CEPEnt_LostFocus(object sender, RoutedEventArgs e)
        {
            if (sender is not TextBox tb) return;
            string cep = new string(tb.Text.Where(char.IsDigit).ToArray());
            if (cep.Length == 8 && !_isBuscandoCep)
                await BuscarEnderecoPorCEP(cep, "entrega");
        }

        // Busca endereço pelo CEP
        private bool _isBuscandoCep = false;
        /// <summary>
        /// Fetches a CEP from ViaCEP and copies the address into the field set chosen by tipo. Any
        /// value other than "principal", "cobranca" or "entrega" downloads the data but changes
        /// nothing.
        /// </summary>
        private async Task BuscarEnderecoPorCEP(string cep, string tipo)
        {
            // Repeats the caller's busy check so overlapping calls from any source are refused;
            // finally always clears the flag.
            if (_isBuscandoCep) return;
            _isBuscandoCep = true;

            try
            {
                // A new HttpClient is created and disposed for each lookup; the 10-second Timeout
                // shows up as a TaskCanceledException handled below.
                using var client = new HttpClient();
                client.Timeout = TimeSpan.FromSeconds(10);

                var url = $"https://viacep.com.br/ws/{cep}/json/";
                // The CEP goes into the URL path as digits only, because every caller strips the
                // mask first.
                var response = await client.GetAsync(url);

                // A non-success HTTP status ends the method with no message and no change to any
                // field.
                if (response.IsSuccessStatusCode)
                {
                    var json = await response.Content.ReadAsStringAsync();
                    // Newtonsoft maps the lowercase JSON names through the JsonProperty attributes
                    // on ViaCEPResponse.
                    var endereco = Newtonsoft.Json.JsonConvert.DeserializeObject<ViaCEPResponse>(json);

                    // A null result or a response with erro set counts as not found and only shows
                    // the warning below.
                    if (endereco != null && !endereco.Erro)
                    {
                        await Application.Current.Dispatcher.InvokeAsync(() =>
                        {
                            var vmObj = this.DataContext;
                            var vm = vmObj as ClienteViewModel;
                            if (vm != null && vm.ClienteAtual != null)
                            {
                                // Each branch writes null API fields as empty strings, so a lookup
                                // clears old street, district, city and UF values. Complemento is
                                // replaced only when the API returns a non-blank value.
                                switch (tipo)
                                {
                                    case "principal":
                                        // Only the main address also receives the IBGE code, syncs
                                        // the UF combo box and moves focus to the number field.
                                        vm.ClienteAtual.Logradouro = endereco.Logradouro ?? "";
                                        vm.ClienteAtual.Bairro = endereco.Bairro ?? "";
                                        vm.ClienteAtual.Cidade = endereco.Localidade ?? "";
                                        vm.ClienteAtual.Uf = endereco.Uf ?? "";
                                        if (!string.IsNullOrWhiteSpace(endereco.Complemento))
                                            vm.ClienteAtual.Complemento = endereco.Complemento;
                                        if (!string.IsNullOrWhiteSpace(endereco.Ibge))
                                            vm.ClienteAtual.CodigoIbge = endereco.Ibge;
                                        // The combo is synced by hand in case its selection is not
                                        // bound to Uf.
                                        AtualizarUFComboBox(endereco.Uf);
                                        // Foca no número
                                        var txtNumero = this.FindName("TxtNumero") as TextBox;
                                        // Focus goes to the house number, which the CEP does not
                                        // supply; the null-conditional call skips this if no
                                        // TxtNumero element exists.
                                        txtNumero?.Focus();
                                        break;
                                    case "cobranca":
                                        vm.ClienteAtual.LogradouroCob = endereco.Logradouro ?? "";
                                        vm.ClienteAtual.BairroCob = endereco.Bairro ?? "";
                                        vm.ClienteAtual.CidadeCob = endereco.Localidade ?? "";
                                        vm.ClienteAtual.UfCob = endereco.Uf ?? "";
                                        if (!string.IsNullOrWhiteSpace(endereco.Complemento))
                                            vm.ClienteAtual.ComplementoCob = endereco.Complemento;
                                        break;
                                    case "entrega":
                                        vm.ClienteAtual.LogradouroEnt = endereco.Logradouro ?? "";
                                        vm.ClienteAtual.BairroEnt = endereco.Bairro ?? "";
                                        vm.ClienteAtual.CidadeEnt = endereco.Localidade ?? "";
                                        vm.ClienteAtual.UfEnt = endereco.Uf ?? "";
                                        if (!string.IsNullOrWhiteSpace(endereco.Complemento))
                                            vm.ClienteAtual.ComplementoEnt = endereco.Complemento;
                                        break;
                                }
                            }
                        });
                    }
                    else
                    {
                        // Shown on the calling thread after the await, outside the dispatcher
                        // block.
                        MessageBox.Show("CEP não encontrado.", "Aviso", MessageBoxButton.OK, MessageBoxImage.Warning);
                    }
                }
            }
            catch (TaskCanceledException)
            {
                // The client timeout surfaces as TaskCanceledException, so this handler must come
                // before the general Exception handler to show the timeout message.
                MessageBox.Show("Tempo de consulta excedido.", "Erro", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            catch (HttpRequestException ex)
            {
                MessageBox.Show($"Erro de conexão: {ex.Message}", "Erro", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            catch (Exception ex)
            {
                // Catches everything else, including JSON deserialization errors and exceptions
                // thrown inside the dispatcher block.
                MessageBox.Show($"Erro ao buscar CEP: {ex.Message}", "Erro", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                _isBuscandoCep = false;
            }
        }

        // ==================== FORMATAÇÃO DOS NOVOS CAMPOS ====================

        // Telefone e Celular
        private bool _isUpdatingTelefone = false;
        private bool _isUpdatingCelular = false;

        /// <summary>
        /// Digit-only filter for the landline field.
        /// </summary>
        private void Telefone_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            e.Handled = !IsNumeric(e.Text);
        }

        /// <summary>
        /// Masks the landline as (00) 0000-0000. The 14-character cap keeps ten digits, e.g.
        /// 1133334444 becomes (1133334444, then (11) 33334444, then (11) 3333-4444.
        /// </summary>
        private void Telefone_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (_isUpdatingTelefone) return;
            if (sender is not TextBox textBox) return;

            _isUpdatingTelefone = true;
            try
            {
                string digits = new string(textBox.Text.Where(char.IsDigit).ToArray());
                // The opening parenthesis is added first, so the later insert positions 3 and 9
                // count it.
                string formatted = digits;

                // Formata como (00) 0000-0000 ou (00) 00000-0000
                if (formatted.Length > 0)
                    formatted = "(" + digits;
                if (formatted.Length > 3)
                    formatted = formatted.Insert(3, ") ");
                // The hyphen goes in at index 9, after four local digits; in the ten-digit example
                // that splits 3333 from 4444.
                if (formatted.Length > 9)
                    formatted = formatted.Insert(9, "-");

                // Limita tamanho máximo
                if (formatted.Length > 14)
                    formatted = formatted.Substring(0, 14);

                // The caret is moved to the end because the whole text was replaced.
                textBox.Text = formatted;
                textBox.SelectionStart = formatted.Length;
            }
            finally
            {
                _isUpdatingTelefone = false;
            }
        }

        private void Celular_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            e.Handled = !IsNumeric(e.Text);
        }

        /// <summary>
        /// Masks the mobile number. The hyphen goes in at index 10, after five local digits, e.g.
        /// 11987654321 becomes (11) 98765-4321. The 16-character cap lets up to twelve digits stay.
        /// </summary>
        private void Celular_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (_isUpdatingCelular) return;
            if (sender is not TextBox textBox) return;

            _isUpdatingCelular = true;
            try
            {
                string digits = new string(textBox.Text.Where(char.IsDigit).ToArray());
                string formatted = digits;

                // Formata como (00) 9 0000-0000
                if (formatted.Length > 0)
                    formatted = "(" + digits;
                if (formatted.Length > 3)
                    formatted = formatted.Insert(3, ") ");
                // The condition uses the length after ") " is inserted, so the hyphen appears only
                // from the seventh digit on.
                if (formatted.Length > 10)
                    formatted = formatted.Insert(10, "-");

                // Limita tamanho máximo
                if (formatted.Length > 16)
                    formatted = formatted.Substring(0, 16);

                textBox.Text = formatted;
                textBox.SelectionStart = formatted.Length;
            }
            finally
            {
                _isUpdatingCelular = false;
            }
        }

        // ==================== UNIDADE DE ENTREGA ====================

        private bool _isUpdatingUnidadeCpf = false;
        private bool _isUpdatingUnidadeTelefone = false;
        private bool _isUpdatingUnidadeCep = false;
        /// <summary>
        /// The unit CEP lookup has its own busy flag, so it can run while a client address lookup
        /// is in progress.
        /// </summary>
        private bool _isBuscandoCepUnidade = false;

        private void UnidadeCpf_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            e.Handled = !IsNumeric(e.Text);
        }

        /// <summary>
        /// The unit document field always uses the CPF mask, never CNPJ.
        /// </summary>
        private void UnidadeCpf_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (_isUpdatingUnidadeCpf) return;
            if (sender is not TextBox textBox) return;

            _isUpdatingUnidadeCpf = true;
            try
            {
                string digits = new string(textBox.Text.Where(char.IsDigit).ToArray());
                string formatted = digits;
                if (formatted.Length > 3) formatted = formatted.Insert(3, ".");
                if (formatted.Length > 7) formatted = formatted.Insert(7, ".");
                if (formatted.Length > 11) formatted = formatted.Insert(11, "-");
                // The 14-character cap keeps exactly 11 digits in 000.000.000-00 form; further
                // digits are cut off.
                if (formatted.Length > 14) formatted = formatted.Substring(0, 14);
                textBox.Text = formatted;
                textBox.SelectionStart = formatted.Length;
            }
            finally { _isUpdatingUnidadeCpf = false; }
        }

        private void UnidadeTelefone_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            e.Handled = !IsNumeric(e.Text);
        }

        /// <summary>
        /// Same mask as the mobile field, but the 15-character cap keeps eleven digits, e.g.
        /// 11987654321 becomes (11) 98765-4321.
        /// </summary>
        private void UnidadeTelefone_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (_isUpdatingUnidadeTelefone) return;
            if (sender is not TextBox textBox) return;

            _isUpdatingUnidadeTelefone = true;
            try
            {
                string digits = new string(textBox.Text.Where(char.IsDigit).ToArray());
                string formatted = digits;

                // Formata como (00) 00000-0000
                if (formatted.Length > 0)
                    formatted = "(" + digits;
                if (formatted.Length > 3)
                    formatted = formatted.Insert(3, ") ");
                if (formatted.Length > 10)
                    formatted = formatted.Insert(10, "-");

                // Limita tamanho máximo
                if (formatted.Length > 15)
                    formatted = formatted.Substring(0, 15);

                textBox.Text = formatted;
                textBox.SelectionStart = formatted.Length;
            }
            finally
            {
                _isUpdatingUnidadeTelefone = false;
            }
        }

        private void UnidadeCep_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            e.Handled = !IsNumeric(e.Text);
        }

        /// <summary>
        /// Masks the unit CEP as 00000-000, with the same rules and cap as the main CEP field.
        /// </summary>
        private void UnidadeCep_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (_isUpdatingUnidadeCep) return;
            if (sender is not TextBox textBox) return;

            _isUpdatingUnidadeCep = true;
            try
            {
                string digits = new string(textBox.Text.Where(char.IsDigit).ToArray());
                string formatted = digits;

                // Formata como 00000-000
                if (digits.Length > 5)
                {
                    formatted = formatted.Insert(5, "-");
                }
                if (formatted.Length > 9)
                    formatted = formatted.Substring(0, 9);

                textBox.Text = formatted;
                textBox.SelectionStart = formatted.Length;
            }
            finally
            {
                _isUpdatingUnidadeCep = false;
            }
        }

        /// <summary>
        /// Starts the unit address lookup only for eight digits and when no unit lookup is running.
        /// </summary>
        private async void UnidadeCep_LostFocus(object sender, RoutedEventArgs e)
        {
            if (sender is not TextBox textBox) return;

            string cep = new string(textBox.Text.Where(char.IsDigit).ToArray());
            if (cep.Length == 8 && !_isBuscandoCepUnidade)
            {
                await BuscarCepUnidadeAsync(cep);
            }
        }

        /// <summary>
        /// Same ViaCEP request as BuscarEnderecoPorCEP, but the result goes to vm.UnidadeAtual and
        /// not ClienteAtual. A CEP that is not found, an HTTP error or any exception shows nothing
        /// to the user.
        /// </summary>
        private async Task BuscarCepUnidadeAsync(string cep)
        {
            if (_isBuscandoCepUnidade) return;
            _isBuscandoCepUnidade = true;

            try
            {
                using var client = new HttpClient();
                client.Timeout = TimeSpan.FromSeconds(10);

                var url = $"https://viacep.com.br/ws/{cep}/json/";
                var response = await client.GetAsync(url);

                if (response.IsSuccessStatusCode)
                {
                    var json = await response.Content.ReadAsStringAsync();
                    var endereco = Newtonsoft.Json.JsonConvert.DeserializeObject<ViaCEPResponse>(json);

                    if (endereco != null && !endereco.Erro)
                    {
                        await Application.Current.Dispatcher.InvokeAsync(() =>
                        {
                            var vmObj = this.DataContext;
                            var vm = vmObj as ClienteViewModel;
                            // Nothing is written when no unit is selected; there UnidadeAtual is
                            // null.
                            if (vm != null && vm.UnidadeAtual != null)
                            {
                                vm.UnidadeAtual.Endereco = endereco.Logradouro ?? "";
                                vm.UnidadeAtual.Bairro = endereco.Bairro ?? "";
                                vm.UnidadeAtual.Cidade = endereco.Localidade ?? "";
                                vm.UnidadeAtual.Uf = endereco.Uf ?? "";
                                if (!string.IsNullOrWhiteSpace(endereco.Complemento))
                                    vm.UnidadeAtual.Complemento = endereco.Complemento;
                            }
                        });
                    }
                }
            }
            catch (Exception)
            {
                // Silencioso para unidade
            }
            finally
            {
                // Cleared in finally so an error that was swallowed does not block later unit
                // lookups.
                _isBuscandoCepUnidade = false;
            }
        }

        // Verifica se o texto é um número
        private bool IsNumeric(string text)
        {
            // Matches only ASCII 0 to 9 and needs at least one of them; the culture set in the
            // constructor does not change this pattern.
            return Regex.IsMatch(text, @"^[0-9]+$");
        }

        // Atualiza ComboBox UF quando vem do CEP
        private void AtualizarUFComboBox(string siglaUf)
        {
            // A null or blank UF leaves the current selection unchanged.
            if (string.IsNullOrWhiteSpace(siglaUf)) return;

            try
            {
                var cmbUF = this.FindName("CmbUF") as ComboBox;
                if (cmbUF != null)
                {
                    foreach (var item in cmbUF.Items)
                    {
                        // Only ComboBoxItem entries are compared, by their Content text and
                        // ignoring case. Items of any other type are skipped, and if no item
                        // matches, the selection stays as it was.
                        if (item is ComboBoxItem comboItem && comboItem.Content?.ToString()?.Equals(siglaUf, StringComparison.OrdinalIgnoreCase) == true)
                        {
                            cmbUF.SelectedItem = item;
                            break;
                        }
                    }
                }
            }
            catch (Exception)
            {
                // Silencioso
            }
        }

        // Model para resposta do ViaCEP
        private class ViaCEPResponse
        {
            /// <summary>
            /// DTO for the ViaCEP JSON; each attribute binds a lowercase JSON key to the matching
            /// property.
            /// </summary>
            [Newtonsoft.Json.JsonProperty("cep")]
            public string Cep { get; set; }

            [Newtonsoft.Json.JsonProperty("logradouro")]
            public string Logradouro { get; set; }

            [Newtonsoft.Json.JsonProperty("complemento")]
            public string Complemento { get; set; }

            [Newtonsoft.Json.JsonProperty("bairro")]
            public string Bairro { get; set; }

            [Newtonsoft.Json.JsonProperty("localidade")]
            public string Localidade { get; set; }

            [Newtonsoft.Json.JsonProperty("uf")]
            public string Uf { get; set; }

            [Newtonsoft.Json.JsonProperty("ibge")]
            public string Ibge { get; set; }

            /// <summary>
            /// Absent from a normal response, so it stays false; the lookups treat true as not
            /// found.
            /// </summary>
            [Newtonsoft.Json.JsonProperty("erro")]
            public bool Erro { get; set; }
        }
    }
}
