/*
 * Looks up a CEP with the public ViaCEP service and copies the returned street, district, city and
 * state into vm.ArmazemAtual of the bound ArmazemViewModel. The search button and leaving the CEP
 * box both lead to BuscarCepAsync. That method strips non-digits, needs exactly eight digits, and
 * uses _isBuscandoCep so only one request runs at a time. The JSON reply is read into
 * ViaCEPResponse. A null or error-flagged reply shows a warning, and any exception shows an error
 * box.
 */
using System;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using ERP.Virtual.ViewModels.Estoque;
using Newtonsoft.Json;

namespace ERP.Virtual.Views.Estoque
{
    public partial class ArmazemView : UserControl
    {
        /// <summary>
        /// True while a lookup is running, so a second click or focus loss in that time returns
        /// early instead of sending another request.
        /// </summary>
        private bool _isBuscandoCep;

        /// <summary>
        /// Maps the ViaCEP JSON fields by their lowercase names. If the reply has no "erro" field,
        /// Erro stays false.
        /// </summary>
        private class ViaCEPResponse {
            [JsonProperty("cep")] public string Cep { get; set; }
            [JsonProperty("logradouro")] public string Logradouro { get; set; }
            [JsonProperty("complemento")] public string Complemento { get; set; }
            [JsonProperty("bairro")] public string Bairro { get; set; }
            [JsonProperty("localidade")] public string Localidade { get; set; }
            [JsonProperty("uf")] public string Uf { get; set; }
            [JsonProperty("ibge")] public string Ibge { get; set; }
            [JsonProperty("erro")] public bool Erro { get; set; } // Essencial para CEPs inválidos
        }

        public ArmazemView()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Passes the raw text on, because BuscarCepAsync does the digit cleanup. Blank text skips
        /// the call.
        /// </summary>
        private async void BtnBuscarCep_Click(object sender, RoutedEventArgs e)
        {
            var cep = TxtCep?.Text;
            if (!string.IsNullOrWhiteSpace(cep)) await BuscarCepAsync(cep);
        }

        private async void TxtCep_LostFocus(object sender, RoutedEventArgs e)
        {
            if (sender is TextBox txt && !string.IsNullOrWhiteSpace(txt.Text))
            {
                // Strips everything but digits, so "12345-678" becomes "12345678" and qualifies
                // for a lookup.
                var cepLimpo = Regex.Replace(txt.Text, @"\D", "");
                if(cepLimpo.Length == 8) await BuscarCepAsync(cepLimpo);
            }
        }

        private async Task BuscarCepAsync(string cepBruto)
        {
            if (_isBuscandoCep) return;
            
            // Cleans the text again, because the button handler passes it unfiltered.
            var cepLimpo = Regex.Replace(cepBruto, @"\D", ""); 
            
            // A code with fewer or more than eight digits returns silently, with no message.
            if (cepLimpo.Length != 8) return;

            // Set only once the request is sure to start, right before the try whose finally
            // clears it, so an early return can't leave it stuck true.
            _isBuscandoCep = true;
            try
            {
                // A new client is created for each lookup and disposed when the try ends. A reply
                // slower than 10 seconds throws and lands in the catch below.
                using var client = new HttpClient();
                client.Timeout = TimeSpan.FromSeconds(10); 

                var url = $"https://viacep.com.br/ws/{cepLimpo}/json/";
                var response = await client.GetAsync(url);

                // A non-success HTTP status ends the method without any message.
                if (response.IsSuccessStatusCode)
                {
                    var json = await response.Content.ReadAsStringAsync();
                    var endereco = JsonConvert.DeserializeObject<ViaCEPResponse>(json);

                    // Null covers an empty body, and Erro covers the service's not-found reply.
                    if (endereco != null && !endereco.Erro)
                    {
                        // Runs the field updates on the UI dispatcher before the DataContext and
                        // controls are touched.
                        await Application.Current.Dispatcher.InvokeAsync(() =>
                        {
                            // Nothing is written when the DataContext is not this view model or
                            // has no current record.
                            if (DataContext is ArmazemViewModel vm && vm.ArmazemAtual != null)
                            {
                                // Null fields become empty strings and overwrite whatever was in
                                // them before.
                                vm.ArmazemAtual.Logradouro = endereco.Logradouro ?? "";
                                vm.ArmazemAtual.Bairro = endereco.Bairro ?? "";
                                vm.ArmazemAtual.Cidade = endereco.Localidade ?? "";
                                vm.ArmazemAtual.Uf = endereco.Uf ?? "";
                                // Complemento keeps its current value when the service returns
                                // none.
                                if (!string.IsNullOrWhiteSpace(endereco.Complemento)) 
                                    vm.ArmazemAtual.Complemento = endereco.Complemento;
                                
                                // Moves focus to the number box, which the lookup does not fill.
                                TxtNumero?.Focus();
                            }
                        });
                    }
                    else
                    {
                        // Reached for a null or error-flagged reply.
                        MessageBox.Show("CEP não encontrado.", "Atenção", MessageBoxButton.OK, MessageBoxImage.Warning);
                    }
                }
            }
            catch (Exception ex)
            {
                // Covers timeouts, connection failures and malformed JSON.
                MessageBox.Show($"Erro ao consultar CEP: {ex.Message}", "Erro", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                // Cleared on every exit from the try, including after exceptions.
                _isBuscandoCep = false;
            }
        }
    }
}
