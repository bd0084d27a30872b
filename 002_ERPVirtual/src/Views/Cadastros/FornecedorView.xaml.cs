/*
 * Code-behind for the supplier form that masks the CPF/CNPJ, CEP, phone and mobile text boxes as
 * the user types, and fills address and company data from remote lookups when certain boxes lose
 * focus. Each TextChanged handler reduces the text to digits, reinserts separators, writes it back
 * and moves the caret to the end, guarded by its own _isUpdating flag. The three CEP boxes share
 * BuscarEnderecoPorCEP, which queries ViaCEP and writes into the FornecedorViewModel's
 * FornecedorAtual, choosing the fields by a tipo string. A 14-digit CPF/CNPJ goes through
 * BuscarDadosCnpjAsync to CnpjService. The two _isBuscando flags allow at most one CEP lookup and
 * one CNPJ lookup in flight at a time.
 */
using System;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Linq;
using System.Net.Http;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using ERP.Virtual.ViewModels.Cadastros;

namespace ERP.Virtual.Views.Cadastros;

public partial class FornecedorView : UserControl
{
    /// <summary>
    /// Reentrancy guards, one per masked box: setting textBox.Text inside a TextChanged handler
    /// raises TextChanged again, and the flag makes that nested call return at once instead of
    /// reformatting.
    /// </summary>
    private bool _isUpdatingCEP = false;
    private bool _isUpdatingCEPCob = false;
    private bool _isUpdatingCEPEnt = false;
    private bool _isUpdatingTelefone = false;
    private bool _isUpdatingCelular = false;
    private bool _isUpdatingCpfCnpj = false;
    /// <summary>
    /// Shared by all three CEP boxes, so while any address lookup runs, leaving another CEP box
    /// starts no lookup and shows no message.
    /// </summary>
    private bool _isBuscandoCep = false;
    /// <summary>
    /// Checked both in CpfCnpj_LostFocus and in BuscarDadosCnpjAsync, so a second focus loss during
    /// a lookup is ignored.
    /// </summary>
    private bool _isBuscandoCnpj = false;

    public FornecedorView()
    {
        InitializeComponent();
        
        // Sets pt-BR only on the thread that builds the view, which affects culture-sensitive
        // formatting and parsing done later on that thread.
        var culture = new System.Globalization.CultureInfo("pt-BR");
        System.Threading.Thread.CurrentThread.CurrentCulture = culture;
        System.Threading.Thread.CurrentThread.CurrentUICulture = culture;
    }

    // CPF/CNPJ - Formatação automática
    private void CpfCnpj_PreviewTextInput(object sender, System.Windows.Input.TextCompositionEventArgs e)
    {
        // Rejects any typed text that is not all ASCII digits. The TextChanged handler also strips
        // non-digits, so text that reaches the box by other routes is still cleaned.
        e.Handled = !IsNumeric(e.Text);
    }

    private void CpfCnpj_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (_isUpdatingCpfCnpj) return;
        
        var textBox = sender as TextBox;
        if (textBox == null) return;

        _isUpdatingCpfCnpj = true;
        try
        {
            // Rebuilds the mask from the digits alone each time, so separators already in the text
            // never accumulate.
            string determinado = new string(textBox.Text.Where(char.IsDigit).ToArray());
            
            // Eleven digits or fewer use the CPF layout, so the twelfth digit switches to the CNPJ
            // layout. Example: 12345678901 gains a dot at index 3, a dot at 7 and a dash at 11,
            // giving 123.456.789-01.
            if (determinado.Length <= 11)
            {
                if (determinado.Length > 3)
                    determinado = determinado.Insert(3, ".");
                if (determinado.Length > 7)
                    determinado = determinado.Insert(7, ".");
                if (determinado.Length > 11)
                    determinado = determinado.Insert(11, "-");
            }
            else
            {
                // Each insert shifts later positions, so the indexes count the separators already
                // added. Example: 12345678000195 becomes 12.345.678/0001-95. This branch does not
                // trim, so digits beyond 14 stay in the text.
                if (determinado.Length > 2)
                    determinado = determinado.Insert(2, ".");
                if (determinado.Length > 6)
                    determinado = determinado.Insert(6, ".");
                if (determinado.Length > 10)
                    determinado = determinado.Insert(10, "/");
                if (determinado.Length > 15)
                    determinado = determinado.Insert(15, "-");
            }
            
            textBox.Text = determinado;
            // Writing Text resets the caret, so it is placed after the last character to let
            // typing continue at the end.
            textBox.SelectionStart = determinado.Length;
        }
        finally
        {
            _isUpdatingCpfCnpj = false;
        }
    }

    // CEP - Endereço Principal
    private void CEP_PreviewTextInput(object sender, System.Windows.Input.TextCompositionEventArgs e)
    {
        e.Handled = !IsNumeric(e.Text);
    }

    private void CEP_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (_isUpdatingCEP) return;
        
        var textBox = sender as TextBox;
        if (textBox == null) return;

        _isUpdatingCEP = true;
        try
        {
            // Example: 12345678 gets a dash at index 5, giving 12345-678. The cut to 9 characters
            // keeps at most 8 digits.
            string determinado = new string(textBox.Text.Where(char.IsDigit).ToArray());
            if (determinado.Length > 5)
                determinado = determinado.Insert(5, "-");
            
            if (determinado.Length > 9)
                determinado = determinado.Substring(0, 9);
            
            textBox.Text = determinado;
            textBox.SelectionStart = determinado.Length;
        }
        finally
        {
            _isUpdatingCEP = false;
        }
    }

    /// <summary>
    /// Starts a lookup only when exactly 8 digits are present. A shorter or partial CEP is left as
    /// typed, with no lookup and no message.
    /// </summary>
    private async void CEP_LostFocus(object sender, RoutedEventArgs e)
    {
        var textBox = sender as TextBox;
        if (textBox == null) return;

        var cep = new string(textBox.Text.Where(char.IsDigit).ToArray());
        if (cep.Length == 8 && !_isBuscandoCep)
        {
            await BuscarEnderecoPorCEP(cep, "principal");
        }
    }

    // CEP - Endereço de Cobrança
    private void CEPCob_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (_isUpdatingCEPCob) return;
        
        var textBox = sender as TextBox;
        if (textBox == null) return;

        _isUpdatingCEPCob = true;
        try
        {
            string determinado = new string(textBox.Text.Where(char.IsDigit).ToArray());
            if (determinado.Length > 5)
                determinado = determinado.Insert(5, "-");
            
            if (determinado.Length > 9)
                determinado = determinado.Substring(0, 9);
            
            textBox.Text = determinado;
            textBox.SelectionStart = determinado.Length;
        }
        finally
        {
            _isUpdatingCEPCob = false;
        }
    }

    /// <summary>
    /// Same trigger rule as CEP_LostFocus, but it fills the billing fields.
    /// </summary>
    private async void CEPCob_LostFocus(object sender, RoutedEventArgs e)
    {
        var textBox = sender as TextBox;
        if (textBox == null) return;

        var cep = new string(textBox.Text.Where(char.IsDigit).ToArray());
        if (cep.Length == 8 && !_isBuscandoCep)
        {
            await BuscarEnderecoPorCEP(cep, "cobranca");
        }
    }

    // CEP - Endereço de Entrega
    private void CEPEnt_TextChanged(object sender, TextChangedEventArgs e)
    {
        // Same mask as CEP_TextChanged, but with its own guard flag for the delivery box.
        if (_isUpdatingCEPEnt) return;
        
        var textBox = sender as TextBox;
        if (textBox == null) return;

        _isUpdatingCEPEnt = true;
        try
        {
            string determinado = new string(textBox.Text.Where(char.IsDigit).ToArray());
            if (determinado.Length > 5)
                determinado = determinado.Insert(5, "-");
            
            if (determinado.Length > 9)
                determinado = determinado.Substring(0, 9);
            
            textBox.Text = determinado;
            textBox.SelectionStart = determinado.Length;
        }
        finally
        {
            _isUpdatingCEPEnt = false;
        }
    }

    /// <summary>
    /// Same trigger rule as CEP_LostFocus, but it fills the delivery fields.
    /// </summary>
    private async void CEPEnt_LostFocus(object sender, RoutedEventArgs e)
    {
        var textBox = sender as TextBox;
        if (textBox == null) return;

        var cep = new string(textBox.Text.Where(char.IsDigit).ToArray());
        if (cep.Length == 8 && !_isBuscandoCep)
        {
            await BuscarEnderecoPorCEP(cep, "entrega");
        }
    }

    /// <summary>
    /// Fetches the address for an 8-digit CEP and copies it into the fields chosen by tipo:
    /// "principal", "cobranca" or "entrega". Any other value changes nothing. The flag is reset in
    /// finally, so every outcome, error or not, frees the way for the next lookup.
    /// </summary>
    private async Task BuscarEnderecoPorCEP(string cep, string tipo)
    {
        // The LostFocus handlers check this flag too, but the method checks it again so that no
        // direct caller can run a second lookup in parallel.
        if (_isBuscandoCep) return;
        _isBuscandoCep = true;

        try
        {
            using var client = new HttpClient();
            // A request that passes ten seconds ends in TaskCanceledException, which the first
            // catch reports as a timeout.
            client.Timeout = TimeSpan.FromSeconds(10);
            var url = $"https://viacep.com.br/ws/{cep}/json/";
            var response = await client.GetAsync(url);
            
            // A non-success HTTP status leaves all fields unchanged and shows no message.
            if (response.IsSuccessStatusCode)
            {
                var json = await response.Content.ReadAsStringAsync();
                var endereco = JsonConvert.DeserializeObject<ViaCEPResponse>(json);
                
                // A null result, or a body whose erro flag is true, is reported as an unknown CEP.
                // When erro is absent, Erro stays false.
                if (endereco != null && !endereco.Erro)
                {
                    // The field writes run through the application dispatcher. The view model or
                    // the form is only touched when one is bound and a supplier is being edited.
                    await Application.Current.Dispatcher.InvokeAsync(() =>
                    {
                        if (DataContext is FornecedorViewModel vm && vm.FornecedorAtual != null)
                        {
                            switch (tipo)
                            {
                                case "principal":
                                    vm.FornecedorAtual.Logradouro = endereco.Logradouro ?? "";
                                    vm.FornecedorAtual.Bairro = endereco.Bairro ?? "";
                                    vm.FornecedorAtual.Cidade = endereco.Localidade ?? "";
                                    vm.FornecedorAtual.Uf = endereco.Uf ?? "";
                                    
                                    // Complemento is overwritten only when the lookup returns one,
                                    // so a value typed earlier survives an empty answer.
                                    // Logradouro, Bairro, Cidade and Uf are always replaced, with
                                    // empty text in place of null.
                                    if (!string.IsNullOrWhiteSpace(endereco.Complemento))
                                        vm.FornecedorAtual.Complemento = endereco.Complemento;
                                    
                                    if (!string.IsNullOrWhiteSpace(endereco.Ibge))
                                        vm.FornecedorAtual.CodigoIbge = endereco.Ibge;
                                    
                                    // Only the main address updates the IBGE code, selects the UF
                                    // in the combo box and moves focus to the number box. The
                                    // billing and delivery branches set only the text fields.
                                    AtualizarUFComboBox(endereco.Uf);
                                    (FindName("TxtNumero") as TextBox)?.Focus();
                                    break;
                                    
                                case "cobranca":
                                    vm.FornecedorAtual.LogradouroCob = endereco.Logradouro ?? "";
                                    vm.FornecedorAtual.BairroCob = endereco.Bairro ?? "";
                                    vm.FornecedorAtual.CidadeCob = endereco.Localidade ?? "";
                                    vm.FornecedorAtual.UfCob = endereco.Uf ?? "";
                                    
                                    if (!string.IsNullOrWhiteSpace(endereco.Complemento))
                                        vm.FornecedorAtual.ComplementoCob = endereco.Complemento;
                                    break;
                                    
                                case "entrega":
                                    vm.FornecedorAtual.LogradouroEnt = endereco.Logradouro ?? "";
                                    vm.FornecedorAtual.BairroEnt = endereco.Bairro ?? "";
                                    vm.FornecedorAtual.CidadeEnt = endereco.Localidade ?? "";
                                    vm.FornecedorAtual.UfEnt = endereco.Uf ?? "";
                                    
                                    if (!string.IsNullOrWhiteSpace(endereco.Complemento))
                                        vm.FornecedorAtual.ComplementoEnt = endereco.Complemento;
                                    break;
                            }
                        }
                    });
                }
                else
                {
                    MessageBox.Show("CEP não encontrado.", "Aviso", 
                        MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }
        }
        catch (TaskCanceledException)
        {
            MessageBox.Show("Tempo de consulta excedido.", "Erro", 
                MessageBoxButton.OK, MessageBoxImage.Error);
        }
        catch (HttpRequestException ex)
        {
            MessageBox.Show($"Erro de conexão: {ex.Message}", "Erro", 
                MessageBoxButton.OK, MessageBoxImage.Error);
        }
        catch (Exception ex)
        {
            MessageBox.Show($"Erro ao buscar CEP: {ex.Message}", "Erro", 
                MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            _isBuscandoCep = false;
        }
    }

    // Telefone
    private void Telefone_PreviewTextInput(object sender, System.Windows.Input.TextCompositionEventArgs e)
    {
        e.Handled = !IsNumeric(e.Text);
    }

    /// <summary>
    /// Landline mask. Example: 1133334444 becomes (1133334444, then (11) 33334444 once ") " is
    /// added at index 3, then (11) 3333-4444 with the dash at index 9. Extra characters are cut at
    /// 14, which keeps 10 digits.
    /// </summary>
    private void Telefone_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (_isUpdatingTelefone) return;
        
        var textBox = sender as TextBox;
        if (textBox == null) return;

        _isUpdatingTelefone = true;
        try
        {
            string determinado = new string(textBox.Text.Where(char.IsDigit).ToArray());
            
            // The parenthesis is added first, so every later index counts it.
            if (determinado.Length > 0)
                determinado = "(" + determinado;
            
            if (determinado.Length > 3)
                determinado = determinado.Insert(3, ") ");
            
            if (determinado.Length > 9)
                determinado = determinado.Insert(9, "-");
            
            if (determinado.Length > 14)
                determinado = determinado.Substring(0, 14);
            
            textBox.Text = determinado;
            textBox.SelectionStart = determinado.Length;
        }
        finally
        {
            _isUpdatingTelefone = false;
        }
    }

    // Celular
    private void Celular_PreviewTextInput(object sender, System.Windows.Input.TextCompositionEventArgs e)
    {
        e.Handled = !IsNumeric(e.Text);
    }

    /// <summary>
    /// Mobile mask. It works like the landline mask but puts the dash at index 10 and cuts at 16
    /// characters. Example: 11999998888 becomes (11) 99999-8888, which is 15 characters.
    /// </summary>
    private void Celular_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (_isUpdatingCelular) return;
        
        var textBox = sender as TextBox;
        if (textBox == null) return;

        _isUpdatingCelular = true;
        try
        {
            string determinado = new string(textBox.Text.Where(char.IsDigit).ToArray());
            
            if (determinado.Length > 0)
                determinado = "(" + determinado;
            
            if (determinado.Length > 3)
                determinado = determinado.Insert(3, ") ");
            
            if (determinado.Length > 10)
                determinado = determinado.Insert(10, "-");
            
            if (determinado.Length > 16)
                determinado = determinado.Substring(0, 16);
            
            textBox.Text = determinado;
            textBox.SelectionStart = determinado.Length;
        }
        finally
        {
            _isUpdatingCelular = false;
        }
    }

    // CPF/CNPJ - Busca de dados
    private async void CpfCnpj_LostFocus(object sender, RoutedEventArgs e)
    {
        // Returns before hiding the status text, so the message of a lookup that is still running
        // stays visible.
        if (_isBuscandoCnpj) return;
        
        var textBox = sender as TextBox;
        if (textBox == null) return;

        // Any earlier result message is hidden before the digits are checked, so leaving the box
        // with a CPF or an incomplete number clears it.
        OcultarMensagemCnpjStatus();
        
        var cpfCnpj = new string(textBox.Text.Where(char.IsDigit).ToArray());
        // Only a 14-digit CNPJ starts a lookup. An 11-digit CPF never does.
        if (cpfCnpj.Length == 14)
        {
            await BuscarDadosCnpjAsync(cpfCnpj);
        }
    }

    /// <summary>
    /// Asks CnpjService for company data and, on success, overwrites the supplier's identity and
    /// main address. With no FornecedorViewModel or no current supplier bound, it does nothing but
    /// set and clear the flag.
    /// </summary>
    private async Task BuscarDadosCnpjAsync(string cnpj)
    {
        if (_isBuscandoCnpj) return;
        _isBuscandoCnpj = true;

        try
        {
            if (DataContext is FornecedorViewModel vm && vm.FornecedorAtual != null)
            {
                vm.IsLoading = true;
                vm.LoadingMessage = "Consultando CNPJ...";
                
                var resultado = await Services.CnpjService.ConsultarAsync(cnpj);
                
                if (resultado.Sucesso)
                {
                    await Application.Current.Dispatcher.InvokeAsync(() =>
                    {
                        vm.FornecedorAtual.RazaoSocial = resultado.RazaoSocial;
                        vm.FornecedorAtual.NomeFantasia = resultado.NomeFantasia;
                        // A successful CNPJ lookup always marks the supplier as a legal entity,
                        // "J".
                        vm.FornecedorAtual.TipoPessoa = "J";
                        vm.FornecedorAtual.Cep = resultado.Cep;
                        vm.FornecedorAtual.Logradouro = resultado.LogradouroCompleto;
                        vm.FornecedorAtual.Numero = resultado.Numero;
                        vm.FornecedorAtual.Complemento = resultado.Complemento;
                        vm.FornecedorAtual.Bairro = resultado.Bairro;
                        vm.FornecedorAtual.Cidade = resultado.Cidade;
                        vm.FornecedorAtual.Uf = resultado.Uf;
                        vm.FornecedorAtual.CodigoIbge = resultado.CodigoIbge;
                        
                        // Telefone is kept when the lookup returns none. Email, Natureza and the
                        // address fields are always replaced with whatever the service returns.
                        if (!string.IsNullOrWhiteSpace(resultado.Telefone))
                            vm.FornecedorAtual.Telefone = resultado.Telefone;
                        
                        vm.FornecedorAtual.Email = resultado.Email;
                        vm.FornecedorAtual.Natureza = resultado.NaturezaJuridica;

                        AtualizarUFComboBox(resultado.Uf);
                        // Sets the status text in green, showing which source answered and the
                        // registration status it reported.
                        MostrarMensagemCnpjStatus($"✓ Dados carregados via {resultado.FonteApi} - {resultado.SituacaoCadastral}", false);
                    });
                }
                else
                {
                    // A failed result shows the red status text but keeps every field as it was.
                    MostrarMensagemCnpjStatus("Erro - Verifique o CNPJ", true);
                }
                
                // This line is skipped when the lookup throws, so the catch block also resets
                // IsLoading.
                vm.IsLoading = false;
            }
        }
        catch (Exception ex)
        {
            // The exception's own message is appended to the status text.
            if (DataContext is FornecedorViewModel vmErro)
                vmErro.IsLoading = false;
            MostrarMensagemCnpjStatus("Erro - Verifique o CNPJ " + ex.Message, true);
        }
        finally
        {
            _isBuscandoCnpj = false;
        }
    }

    /// <summary>
    /// Shows the text in the TxtCnpjStatus block, red when isError is true and green otherwise.
    /// Nothing happens if the form has no such TextBlock.
    /// </summary>
    private void MostrarMensagemCnpjStatus(string mensagem, bool isError = false)
    {
        if (FindName("TxtCnpjStatus") is TextBlock textStatus)
        {
            textStatus.Text = mensagem;
            textStatus.Foreground = isError 
                ? new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(239, 68, 68))  // Red
                : new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(34, 197, 94));  // Green
            textStatus.Visibility = Visibility.Visible;
        }
    }

    private void OcultarMensagemCnpjStatus()
    {
        if (FindName("TxtCnpjStatus") is TextBlock textStatus)
        {
            textStatus.Visibility = Visibility.Collapsed;
        }
    }

    /// <summary>
    /// Matches one or more ASCII digits only, so an empty string, signs, spaces and non-ASCII
    /// digits all return false.
    /// </summary>
    private bool IsNumeric(string text)
    {
        return Regex.IsMatch(text, "^[0-9]+$");
    }

    /// <summary>
    /// Selects the UF combo item whose content equals the state code, ignoring case. A null or
    /// blank code, a missing combo or no match leaves the selection as it was.
    /// </summary>
    private void AtualizarUFComboBox(string? siglaUf)
    {
        if (string.IsNullOrWhiteSpace(siglaUf)) return;
        
        try
        {
            if (FindName("CmbUF") is ComboBox combo)
            {
                // Only ComboBoxItem entries are compared. Any other item type is skipped, and the
                // first match wins.
                foreach (var item in combo.Items)
                {
                    if (item is ComboBoxItem comboItem)
                    {
                        var texto = comboItem.Content?.ToString();
                        if (texto?.Equals(siglaUf, StringComparison.OrdinalIgnoreCase) == true)
                        {
                            combo.SelectedItem = item;
                            return;
                        }
                    }
                }
            }
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Maps the JSON fields of a ViaCEP answer onto properties. Every text field may be null, and
    /// Localidade holds the city name.
    /// </summary>
    private class ViaCEPResponse
    {
        [JsonProperty("cep")]
        public string? Cep { get; set; }
        
        [JsonProperty("logradouro")]
        public string? Logradouro { get; set; }
        
        [JsonProperty("complemento")]
        public string? Complemento { get; set; }
        
        [JsonProperty("bairro")]
        public string? Bairro { get; set; }
        
        [JsonProperty("localidade")]
        public string? Localidade { get; set; }
        
        [JsonProperty("uf")]
        public string? Uf { get; set; }
        
        [JsonProperty("ibge")]
        public string? Ibge { get; set; }
        
        /// <summary>
        /// A bool, so it defaults to false when the answer has no erro field.
        /// </summary>
        [JsonProperty("erro")]
        public bool Erro { get; set; }
    }
}
