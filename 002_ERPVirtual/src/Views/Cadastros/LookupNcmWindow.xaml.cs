/*
 * Modal NCM lookup backed by the public BrasilAPI NCM search. Enter, the search button, the adjust
 * button or an initial term given at construction all lead to ExecutarBuscaAsync. That method
 * queries the API, keeps only full 8-digit codes, formats them as 0000.00.00 and binds them to the
 * grid. The _buscando flag blocks overlapping requests while one is in flight, and coloured status
 * text reports each outcome. Confirming copies the selected code and description into
 * NcmSelecionado and DescricaoSelecionada with DialogResult true.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ERP.Virtual.Views.Cadastros
{
    public partial class LookupNcmWindow : Window
    {
        /// <summary>
        /// One static client is reused by every window instance, with a fixed User-Agent header
        /// sent on each request.
        /// </summary>
        private static readonly HttpClient _http = new HttpClient
        {
            Timeout = TimeSpan.FromSeconds(15),
            DefaultRequestHeaders = { { "User-Agent", "ERP.Virtual/2.0" } }
        };

        /// <summary>
        /// Set for the whole of a request and cleared in finally, so repeated Enter presses or
        /// clicks during a search are ignored.
        /// </summary>
        private bool _buscando = false;

        /// <summary>NCM selecionado no formato formatado, ex: "8473.30.90"</summary>
        public string? NcmSelecionado { get; private set; }
        public string? DescricaoSelecionada { get; private set; }

        public LookupNcmWindow()
        {
            InitializeComponent();
            Loaded += (_, _) => TxtBusca.Focus();
        }
        public LookupNcmWindow(string termoInicial) : this()
        {
            if (!string.IsNullOrWhiteSpace(termoInicial))
            {
                TxtBusca.Text = termoInicial.Trim();
                // Runs on Loaded, alongside the focus handler added by the base constructor, so
                // the initial term is searched as soon as the window is shown.
                Loaded += async (_, _) => await ExecutarBuscaAsync();
            }
        }

        // ── busca via BrasilAPI ────────────────────────────────────────────
        private async void TxtBusca_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                // Marked handled so the Enter key press stops routing to parent elements.
                e.Handled = true;
                await ExecutarBuscaAsync();
            }
        }

        private async void BtnBuscar_Click(object sender, RoutedEventArgs e)
            => await ExecutarBuscaAsync();

        private async void BtnAjustaNcm_Click(object sender, RoutedEventArgs e)
        {
            // Strips dots and spaces, so "8473.30 90" becomes "84733090", and searches only if at
            // least 2 characters remain.
            string termo = TxtBusca.Text?.Replace(".", "").Replace(" ", "").Trim() ?? "";
            if (termo.Length >= 2)
            {
                TxtBusca.Text = termo;
                await ExecutarBuscaAsync();
            }
        }

        private async Task ExecutarBuscaAsync()
        {
            if (_buscando) return;
            string termo = TxtBusca.Text?.Trim() ?? "";
            // Fewer than 2 characters after trimming is rejected before any request is sent.
            if (termo.Length < 2)
            {
                AtualizarStatus("Digite ao menos 2 caracteres para buscar.", "#EF4444");
                return;
            }

            _buscando = true;
            BarLoading.Visibility = Visibility.Visible;
            AtualizarStatus("Consultando BrasilAPI...", "#4A90E2");
            // Clears previous results so a failed search leaves no stale rows to confirm; a count
            // of zero blanks the counter text instead of showing "0 registro(s)".
            GridNcm.ItemsSource = null;
            AtualizarContador(0);

            try
            {
                // Busca pelo termo: aceita código parcial (ex: "8473") ou texto livre
                // A BrasilAPI usa o parâmetro search unificado
                string termoEscaped = Uri.EscapeDataString(termo.Replace(".", ""));
                // Dots are removed before escaping, so "8473.30" is sent as search=847330.
                string url = $"https://brasilapi.com.br/api/ncm/v1?search={termoEscaped}";

                var resp = await _http.GetAsync(url);
                // A non-success status shows the numeric code; finally still clears the busy flag
                // and hides the progress bar.
                if (!resp.IsSuccessStatusCode)
                {
                    AtualizarStatus($"Erro {(int)resp.StatusCode} — verifique o termo e tente novamente.", "#EF4444");
                    return;
                }

                string json = await resp.Content.ReadAsStringAsync();
                var lista = JsonConvert.DeserializeObject<List<NcmApiItem>>(json);

                if (lista == null || lista.Count == 0)
                {
                    AtualizarStatus("Nenhum NCM encontrado para o termo informado.", "#D97706");
                    return;
                }

                // Prepara itens e filtra apenas NCMs completos (8 dígitos)
                List<NcmApiItem> listaCompleta = lista
                    .Where(n => (n.Codigo ?? "").Where(char.IsDigit).ToArray().Length == 8)
                    .ToList();

                // Counting only digits accepts both "84733090" and "8473.30.90" as complete codes;
                // shorter chapter or heading codes are dropped before formatting.
                foreach (var n in listaCompleta)
                    n.Codigo = FormatarNcm(n.Codigo ?? "");

                if (listaCompleta.Count == 0)
                {
                    AtualizarStatus("Nenhum NCM completo (8 dígitos) encontrado. Refine o termo para obter o código exato.", "#D97706");
                    return;
                }

                // Auto-selection compares digits only, so typing "84733090" or "8473.30.90"
                // selects the row formatted as "8473.30.90".
                await Dispatcher.InvokeAsync(() =>
                {
                    GridNcm.ItemsSource = listaCompleta;
                    AtualizarContador(listaCompleta.Count);
                    AtualizarStatus($"{listaCompleta.Count} NCM(s) encontrado(s) — duplo clique ou selecione e confirme.", "#059669");

                    // Se o termo bate exatamente com um código completo, selecionar automaticamente
                    string termoLimpo = termo.Replace(".", "").Replace(" ", "");
                    var auto = listaCompleta.FirstOrDefault(n =>
                        (n.Codigo?.Replace(".", "") ?? "") == termoLimpo);
                    if (auto != null)
                        GridNcm.SelectedItem = auto;
                });
            }
            catch (HttpRequestException)
            {
                // HttpClient raises HttpRequestException when the request cannot be sent, and this
                // handler reports it as a connection problem.
                AtualizarStatus("Sem conexão com a internet. Verifique sua rede.", "#EF4444");
            }
            catch (TaskCanceledException)
            {
                // The client's 15-second timeout arrives here as TaskCanceledException.
                AtualizarStatus("Timeout — a BrasilAPI não respondeu a tempo. Tente novamente.", "#EF4444");
            }
            catch (Exception ex)
            {
                // Any other failure, such as malformed JSON in DeserializeObject, shows its
                // message instead of escaping the async void handlers.
                AtualizarStatus("Erro: " + ex.Message, "#EF4444");
            }
            finally
            {
                _buscando = false;
                BarLoading.Visibility = Visibility.Collapsed;
            }
        }

        // ── confirmação ───────────────────────────────────────────────────
        private void GridNcm_MouseDoubleClick(object sender, MouseButtonEventArgs e)
            => Confirmar();

        private void BtnConfirmar_Click(object sender, RoutedEventArgs e)
            => Confirmar();

        private void BtnCancelar_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        private void Confirmar()
        {
            // Codigo is already formatted at this point, so NcmSelecionado receives a value like
            // "8473.30.90" rather than raw digits.
            if (GridNcm.SelectedItem is NcmApiItem item)
            {
                NcmSelecionado = item.Codigo;
                DescricaoSelecionada = item.Descricao;
                DialogResult = true;
                Close();
            }
            else
            {
                MessageBox.Show("Selecione um NCM na lista.", "Atenção",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        // ── helpers ───────────────────────────────────────────────────────
        private void AtualizarContador(int total)
            => TxtContador.Text = total > 0 ? $"{total} registro(s)" : "";

        /// <summary>
        /// Marshals to the UI thread through Dispatcher.Invoke and parses a hex colour string such
        /// as "#EF4444" into a brush.
        /// </summary>
        private void AtualizarStatus(string mensagem, string cor)
        {
            Dispatcher.Invoke(() =>
            {
                TxtStatus.Text = mensagem;
                TxtStatus.Foreground = new System.Windows.Media.SolidColorBrush(
                    (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(cor));
            });
        }
        /// <summary>
        /// Rebuilds the code from its digits in 4.2.2 groups, so "84733090" becomes "8473.30.90";
        /// anything that is not exactly 8 digits is returned unchanged.
        /// </summary>
        private static string FormatarNcm(string codigo)
        {
            string apenasDigitos = new string(codigo.Where(char.IsDigit).ToArray());
            if (apenasDigitos.Length != 8) return codigo;
            return $"{apenasDigitos[..4]}.{apenasDigitos.Substring(4, 2)}.{apenasDigitos.Substring(6, 2)}";
        }
    }

    /// <summary>
    /// Modelo mapeado do endpoint BrasilAPI: /api/ncm/v1?search=...
    /// Resposta: [{ "codigo": "8473.30.90", "descricao": "...", "data_inicio": "2017-01-01", "data_fim": null }]
    /// </summary>
    public class NcmApiItem
    {
        /// <summary>
        /// These attributes map the JSON fields onto the properties. Every property is a string, so
        /// dates and act numbers stay as text.
        /// </summary>
        [JsonProperty("codigo")]
        public string? Codigo { get; set; }

        [JsonProperty("descricao")]
        public string? Descricao { get; set; }

        [JsonProperty("data_inicio")]
        public string? DataInicio { get; set; }

        [JsonProperty("data_fim")]
        public string? DataFim { get; set; }

        [JsonProperty("tipo_ato")]
        public string? TipoAto { get; set; }

        [JsonProperty("numero_ato")]
        public string? NumeroAto { get; set; }

        [JsonProperty("ano_ato")]
        public string? AnoAto { get; set; }

        /// <summary>
        /// Yields the "code — description" text shown wherever the item is rendered as plain text.
        /// </summary>
        public override string ToString()
            => $"{Codigo} — {Descricao}";
    }
}
