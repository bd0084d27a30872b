/*
 * Code-behind for a user control that masks CPF, telephone and mobile inputs. The preview handlers
 * reject typed text that contains a non-digit; the CPF box is reformatted on every text change,
 * while the telephone boxes go through Formatters when focus leaves. Each handler raises its own
 * flag while it writes tb.Text, so the change event caused by that write returns at once instead
 * of formatting again.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ERP.Virtual.Data;
using ERP.Virtual.Helpers;
using ERP.Virtual.Services;
using ERP.Virtual.ViewModels.Cadastros;
using Microsoft.Extensions.DependencyInjection;

namespace ERP.Virtual.Views.Cadastros;

/// <summary>
/// Interação lógica para VendedorView.xaml
/// </summary>
public partial class VendedorView : UserControl
{
    private bool _isUpdatingCpf;
    private bool _isUpdatingTelefone;
    private bool _isUpdatingCelular;

    public VendedorView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Chains to the parameterless constructor, so the XAML is loaded before the view model becomes
    /// the DataContext.
    /// </summary>
    public VendedorView(VendedorViewModel viewModel) : this()
    {
        DataContext = viewModel;
    }

    private void Cpf_PreviewTextInput(object sender, TextCompositionEventArgs e)
    {
        e.Handled = !e.Text.All(char.IsDigit);
    }

    private void Cpf_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (_isUpdatingCpf || sender is not TextBox tb)
            return;

        _isUpdatingCpf = true;
        try
        {
            var digits = Formatters.ApenasNumeros(tb.Text);
            // Keeps at most 11 digits; extra ones are dropped.
            if (digits.Length > 11)
                digits = digits[..11];

            var formatted = digits;
            // The cut points 7 and 11 index the already-dotted text: "12345678901" becomes
            // "123.45678901", then "123.456.78901", then "123.456.789-01".
            if (digits.Length > 3)
                formatted = digits[..3] + "." + digits[3..];
            if (digits.Length > 6)
                formatted = formatted[..7] + "." + formatted[7..];
            if (digits.Length > 9)
                formatted = formatted[..11] + "-" + formatted[11..];

            tb.Text = formatted;
            // Writing Text moves the caret, so it is put back at the end to let typing continue.
            tb.SelectionStart = formatted.Length;
        }
        finally
        {
            _isUpdatingCpf = false;
        }
    }

    private void Telefone_PreviewTextInput(object sender, TextCompositionEventArgs e)
    {
        e.Handled = !e.Text.All(char.IsDigit);
    }

    private void Telefone_LostFocus(object sender, RoutedEventArgs e)
    {
        if (_isUpdatingTelefone || sender is not TextBox tb)
            return;

        _isUpdatingTelefone = true;
        try
        {
            var formatted = Formatters.FormatarTelefone(tb.Text);
            // A blank result from the formatter leaves the text as the user typed it.
            if (!string.IsNullOrWhiteSpace(formatted))
                tb.Text = formatted;
        }
        finally
        {
            _isUpdatingTelefone = false;
        }
    }

    private void Celular_PreviewTextInput(object sender, TextCompositionEventArgs e)
    {
        e.Handled = !e.Text.All(char.IsDigit);
    }

    private void Celular_LostFocus(object sender, RoutedEventArgs e)
    {
        if (_isUpdatingCelular || sender is not TextBox tb)
            return;

        _isUpdatingCelular = true;
        try
        {
            var formatted = Formatters.FormatarCelular(tb.Text);
            if (!string.IsNullOrWhiteSpace(formatted))
                tb.Text = formatted;
        }
        finally
        {
            _isUpdatingCelular = false;
        }
    }
}
