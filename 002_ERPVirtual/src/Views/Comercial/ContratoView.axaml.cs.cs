using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;

namespace ERP.Virtual.Views.Comercial
{
    /// <summary>
    /// ContratoView - code-behind leve (apenas UI)
    ///
    /// Contém apenas comportamentos de UI (foco/seleção nas células).
    /// Regra de negócio fica em ContratoViewModel.
    /// </summary>
    public partial class ContratoView : System.Windows.Controls.UserControl
    {
        // Marca as células clicadas para selecionar todo o texto ao soltar o botão do mouse
        private readonly System.Runtime.CompilerServices.ConditionalWeakTable<TextBox, object> _pendingSelectAll = new();

        public ContratoView()
        {
            InitializeComponent();
        }

        // ── Aba Analítico: seleção de texto ao entrar no campo ──

        /// <summary>
        /// Seleciona todo o texto ao receber foco (Tab/header fields).
        /// </summary>
        private void ValorField_GotFocus(object sender, RoutedEventArgs e)
        {
            // Only TextBoxes are handled; any other sender leaves the event untouched.
            if (sender is TextBox tb)
            {
                // Selection is queued at Input priority so it runs after the focus change and the
                // caret placement it causes, which would otherwise clear an immediate SelectAll.
                tb.Dispatcher.BeginInvoke(new Action(() => tb.SelectAll()), DispatcherPriority.Input);
            }
        }

        /// <summary>
        /// Capta PreviewMouseDown para selecionar tudo antes do foco.
        /// </summary>
        private void ValorField_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            if (sender is TextBox tb && !tb.IsFocused)
            {
                tb.Focus();
                // Marking the click handled stops the TextBox from placing the caret at the click
                // point, so the selection made in GotFocus survives; once focused, clicks pass
                // through normally.
                e.Handled = true;
            }
        }

        /// <summary>
        /// Formata o valor quando o campo perde o foco.
        /// Exemplo: "10,5" → "10,50"
        /// </summary>
        private void ValorField_LostFocus(object sender, RoutedEventArgs e)
        {
            if (sender is TextBox tb && !string.IsNullOrWhiteSpace(tb.Text))
            {
                // Unparseable text is left as typed. With pt-BR culture, "10,5" parses to 10.5.
                if (decimal.TryParse(tb.Text.Trim(), NumberStyles.Any, CultureInfo.CurrentCulture, out decimal valor))
                {
                    // N2 also adds group separators: 1234,5 becomes "1.234,50".
                    tb.Text = valor.ToString("N2", CultureInfo.CurrentCulture);
                }
            }
        }

        // ── Aba Grid de Itens: seleção de texto ao entrar/clicar na célula ──

        private void GridCellValor_GotFocus(object sender, RoutedEventArgs e)
        {
            if (sender is not TextBox tb) return;

            // Remove before Add because ConditionalWeakTable.Add throws when the key already
            // exists.
            _pendingSelectAll.Remove(tb);
            _pendingSelectAll.Add(tb, new object());
            tb.Dispatcher.BeginInvoke(new Action(() => tb.SelectAll()), DispatcherPriority.Input);
        }

        private void GridCellValor_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            if (sender is not TextBox tb) return;
            if (!tb.IsFocused)
                tb.Focus();

            _pendingSelectAll.Remove(tb);
            _pendingSelectAll.Add(tb, new object());
            // Handled keeps the caret from moving on mouse down; the pending mark lets mouse up
            // redo the selection.
            e.Handled = true;
        }

        private void GridCellValor_PreviewMouseUp(object sender, MouseButtonEventArgs e)
        {
            if (sender is not TextBox tb) return;

            // Selects only on the first mouse up after focus, then clears the mark, so later
            // clicks position the caret normally.
            if (_pendingSelectAll.TryGetValue(tb, out _))
            {
                _pendingSelectAll.Remove(tb);
                tb.SelectAll();
                e.Handled = true;
            }
        }

        private void GridCellValor_LostFocus(object sender, RoutedEventArgs e)
        {
            if (sender is not TextBox tb || string.IsNullOrWhiteSpace(tb.Text)) return;

            if (!decimal.TryParse(tb.Text.Trim(), NumberStyles.Any, CultureInfo.CurrentCulture, out decimal valor)) return;

            // The source is updated before the text is reformatted, so the bound property receives
            // the value as parsed rather than the rounded display text.
            var bindingExpr = tb.GetBindingExpression(TextBox.TextProperty);
            bindingExpr?.UpdateSource();

            // The format is picked by binding path: any path containing "PrecoEspecial" gets four
            // decimals (2,5 becomes "2,5000"); with no binding, two.
            var col = bindingExpr?.ParentBinding?.Path?.Path ?? "";
            tb.Text = col.Contains("PrecoEspecial")
                ? valor.ToString("N4", CultureInfo.CurrentCulture)
                : valor.ToString("N2", CultureInfo.CurrentCulture);
        }
    }
}
