/*
 * Shows the correction letters already registered for one NotaFiscal, lets the user type a new
 * correction and sends it through ICartaCorrecaoService with the next sequence number. On load,
 * InicializarAsync fills the history grid and derives _proximoNSeq from it.
 * TxtCorrecao_TextChanged then enables the send button based on the text length and on that number
 * staying at or below 20. BtnEnviar_Click asks for confirmation, sends, reloads the history and
 * advances the number on success. Input is disabled while a send is in flight and once the limit
 * of 20 is passed.
 */
using System.Windows;
using ERP.Virtual.Models.Cadastros;
using ERP.Virtual.Models.Fiscal;
using ERP.Virtual.Services.Fiscal;

namespace ERP.Virtual.Views.Fiscal
{
    public partial class CartaCorrecaoWindow : Window
    {
        private readonly NotaFiscal        _nota;
        private readonly Empresa           _empresa;
        private readonly ICartaCorrecaoService _service;
        /// <summary>
        /// Sequence number the next send will use. It is derived from the history on load and
        /// incremented after each successful send; any value above 20 locks the input.
        /// </summary>
        private int _proximoNSeq;

        public CartaCorrecaoWindow(
            NotaFiscal nota,
            Empresa empresa,
            ICartaCorrecaoService service)
        {
            InitializeComponent();
            _nota    = nota;
            _empresa = empresa;
            _service = service;

            // Loading runs asynchronously from the Loaded event. Any failure disables the text box
            // and send button, so nothing can be sent without a sequence number computed from the
            // history.
            Loaded += async (_, _) =>
            {
                try
                {
                    await InicializarAsync();
                }
                catch (Exception ex)
                {
                    TxtStatus.Text        = $"❌ Erro ao carregar histórico: {ex.Message}";
                    TxtCorrecao.IsEnabled = false;
                    BtnEnviar.IsEnabled   = false;
                }
            };
        }

        // ══════════════════════════════════════════════════════════════════
        private async Task InicializarAsync()
        {
            // Exibir identificação da NF-e
            TxtChaveResumida.Text = _nota.ChaveAcesso?.Length == 44
                ? $"NF-e {_nota.NumeroFormatado} | Chave: ...{_nota.ChaveAcesso![^8..]}"
                : $"NF-e {_nota.NumeroFormatado}";

            // Carregar histórico de CC-e
            var historico = (await _service.ListarCCeAsync(_nota.Id)).ToList();
            GridHistorico.ItemsSource = historico;

            // Calcular próximo numSeq
            _proximoNSeq = historico.Any()
                ? historico.Max(h => h.NSeqEvento) + 1
                : 1;

            // The next number is the highest NSeqEvento in the history plus one, or 1 when the
            // history is empty. For example, a history holding 1, 2 and 4 gives 5, not 4.
            RunNSeq.Text = _proximoNSeq.ToString();

            // A value of 21 means 20 letters already exist, so the window becomes read-only and
            // returns before focusing the text box.
            if (_proximoNSeq > 20)
            {
                TxtStatus.Text = "⛔ Este documento já atingiu o limite de 20 Cartas de Correção.";
                TxtCorrecao.IsEnabled = false;
                BtnEnviar.IsEnabled   = false;
                return;
            }

            TxtCorrecao.Focus();
        }

        // ── Contador de caracteres e validação ─────────────────────────────
        private void TxtCorrecao_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            // Validation uses the trimmed text, while the counter shows the raw length including
            // surrounding spaces.
            var texto = TxtCorrecao.Text.Trim();
            TxtContador.Text = $"{TxtCorrecao.Text.Length} / 1000 caracteres";

            if (texto.Length < 15)
            {
                TxtValidacao.Text = $"Mínimo 15 caracteres (faltam {15 - texto.Length})";
                BtnEnviar.IsEnabled = false;
            }
            else if (texto.Length > 1000)
            {
                TxtValidacao.Text = "Máximo 1000 caracteres excedido";
                BtnEnviar.IsEnabled = false;
            }
            else
            {
                TxtValidacao.Text = string.Empty;
                // Even valid text cannot enable sending once the sequence limit is passed.
                BtnEnviar.IsEnabled = _proximoNSeq <= 20;
            }
        }

        // ── Enviar CC-e ────────────────────────────────────────────────────
        private async void BtnEnviar_Click(object sender, RoutedEventArgs e)
        {
            var texto = TxtCorrecao.Text.Trim();
            // Repeats the minimum-length check before any dialog is shown.
            if (texto.Length < 15) return;

            var confirmar = MessageBox.Show(
                $"Enviar a Carta de Correção nº {_proximoNSeq} para a SEFAZ?\n\n" +
                $"Texto: {(texto.Length > 80 ? texto[..80] + "..." : texto)}\n\n" +
                "Esta operação é irreversível.",
                "Confirmar CC-e",
                MessageBoxButton.YesNo, MessageBoxImage.Question);

            // Any answer other than Yes, including closing the dialog, returns with nothing
            // changed.
            if (confirmar != MessageBoxResult.Yes) return;

            // Closing and editing are blocked for the duration of the call; the finally block
            // re-enables Close whatever the outcome.
            BtnEnviar.IsEnabled   = false;
            BtnFechar.IsEnabled   = false;
            TxtCorrecao.IsEnabled = false;
            TxtStatus.Text        = "⏳ Enviando para a SEFAZ...";

            try
            {
                var result = await _service.EnviarCCeAsync(
                    _nota, texto, _proximoNSeq, _empresa);

                if (result.Sucesso)
                {
                    TxtStatus.Text = $"✅ CC-e nº {_proximoNSeq} registrada!\n" +
                                     $"Protocolo: {result.Protocolo}\n" +
                                     $"SEFAZ: {result.MensagemSefaz}";

                    // Recarregar histórico
                    var historico = (await _service.ListarCCeAsync(_nota.Id)).ToList();
                    GridHistorico.ItemsSource = historico;

                    // Calcular próximo numSeq para nova CC-e
                    _proximoNSeq++;
                    // The counter is advanced locally after the reload rather than recomputed from
                    // the new history.
                    RunNSeq.Text = _proximoNSeq.ToString();
                    // Clearing raises TextChanged, which disables the send button because empty
                    // text is below 15 characters.
                    TxtCorrecao.Clear();

                    if (_proximoNSeq > 20)
                    {
                        TxtStatus.Text += "\n⚠ Limite de 20 CC-e atingido.";
                        TxtCorrecao.IsEnabled = false;
                        BtnEnviar.IsEnabled   = false;
                    }
                    else
                    {
                        TxtCorrecao.IsEnabled = true;
                        TxtCorrecao.Focus();
                    }
                }
                else
                {
                    // On rejection the sequence number is not advanced and the text box is
                    // re-enabled; the send button stays disabled until the text changes again.
                    TxtStatus.Text = $"⚠ Erro ({result.CodigoStatus}): {result.MensagemSefaz}";
                    if (!string.IsNullOrWhiteSpace(result.Erro))
                        TxtStatus.Text += $"\nDetalhe: {result.Erro}";
                    TxtCorrecao.IsEnabled = true;
                }
            }
            catch (Exception ex)
            {
                // An exception leaves the sequence number unchanged and allows the text to be
                // edited and resent.
                TxtStatus.Text        = $"❌ Erro inesperado: {ex.Message}";
                TxtCorrecao.IsEnabled = true;
            }
            finally
            {
                BtnFechar.IsEnabled = true;
            }
        }

        private void BtnFechar_Click(object sender, RoutedEventArgs e) => Close();
    }
}
