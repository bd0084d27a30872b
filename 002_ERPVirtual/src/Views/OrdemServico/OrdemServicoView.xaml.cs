/*
 * Gives value text boxes select-all on entry and two-decimal formatting on exit. Plain value
 * fields select all when they get focus. Grid cell text boxes carry a pending mark, set on focus
 * or mouse down and used up on mouse up, so each click selects all as well.
 */
using System;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;

namespace ERP.Virtual.Views.OrdemServico;

/// <summary>
/// Code-behind do painel de Ordens de Serviço.
/// </summary>
public partial class OrdemServicoView : UserControl
{
    /// <summary>
    /// Holds the pending select-all marks. Weak keys let grid text boxes be collected even if a
    /// mark is never used up.
    /// </summary>
    private readonly ConditionalWeakTable<TextBox, object> _pendingSelectAll = new();

    public OrdemServicoView()
    {
        InitializeComponent();
    }

    private void ValorField_GotFocus(object sender, RoutedEventArgs e)
    {
        // SelectAll is queued at Input priority so it runs after this focus event has finished.
        if (sender is TextBox tb)
            tb.Dispatcher.BeginInvoke(new Action(() => tb.SelectAll()), DispatcherPriority.Input);
    }

    private void ValorField_PreviewMouseDown(object sender, MouseButtonEventArgs e)
    {
        if (sender is TextBox tb && !tb.IsFocused)
        {
            tb.Focus();
            e.Handled = true;
        }
    }

    private void ValorField_LostFocus(object sender, RoutedEventArgs e)
    {
        if (sender is TextBox tb && !string.IsNullOrWhiteSpace(tb.Text) &&
            decimal.TryParse(tb.Text.Trim(), NumberStyles.Any, CultureInfo.CurrentCulture, out var valor))
        {
            // In a culture with comma decimals, "1234,5" becomes "1.234,50"; text that does not
            // parse stays as typed.
            tb.Text = valor.ToString("N2", CultureInfo.CurrentCulture);
        }
    }

    private void GridCellValor_GotFocus(object sender, RoutedEventArgs e)
    {
        if (sender is not TextBox tb)
            return;

        _pendingSelectAll.AddOrUpdate(tb, new object());
        tb.Dispatcher.BeginInvoke(new Action(() => tb.SelectAll()), DispatcherPriority.Input);
    }

    private void GridCellValor_PreviewMouseDown(object sender, MouseButtonEventArgs e)
    {
        if (sender is not TextBox tb)
            return;

        if (!tb.IsFocused)
            tb.Focus();

        _pendingSelectAll.AddOrUpdate(tb, new object());
        // Handling the mouse down stops the click from placing the caret, so the mouse up that
        // follows selects all.
        e.Handled = true;
    }

    private void GridCellValor_PreviewMouseUp(object sender, MouseButtonEventArgs e)
    {
        if (sender is not TextBox tb)
            return;

        if (_pendingSelectAll.TryGetValue(tb, out _))
        {
            _pendingSelectAll.Remove(tb);
            tb.SelectAll();
            e.Handled = true;
        }
    }

    private void GridCellValor_LostFocus(object sender, RoutedEventArgs e)
    {
        if (sender is not TextBox tb || string.IsNullOrWhiteSpace(tb.Text))
            return;

        if (!decimal.TryParse(tb.Text.Trim(), NumberStyles.Any, CultureInfo.CurrentCulture, out var valor))
            return;

        // The parsed value is pushed to the source first; then the text is replaced with its N2
        // form.
        tb.GetBindingExpression(TextBox.TextProperty)?.UpdateSource();
        tb.Text = valor.ToString("N2", CultureInfo.CurrentCulture);
    }
}
