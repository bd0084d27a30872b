/*
 * Shows a searchable list of suppliers, sorted by code, and returns the one the user picks. The
 * search box filters the grid on every keystroke. The key handlers move focus from the box to the
 * grid and then to confirmation, so the user can choose without the mouse. Enter in the grid,
 * double-click and the confirm button all end in Confirmar, which stores the choice in
 * FornecedorSelecionado and closes with DialogResult true; Esc and the cancel button close with
 * false.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ERP.Virtual.Models.Cadastros;

namespace ERP.Virtual.Views.Comercial;

/// <summary>
/// Janela de busca de fornecedores.
/// Busca em tempo real por código, razão social, CPF/CNPJ ou cidade.
/// Navegacao teclado: Esc fecha, Enter confirma, Tab/Setas navegam na grade.
/// </summary>
public partial class LookupFornecedorWindow : Window
{
    /// <summary>
    /// Sorted copy of the input that every search starts from; an empty search puts it back as the
    /// grid source.
    /// </summary>
    private readonly List<Fornecedor> _todosFornecedores;

    public Fornecedor? FornecedorSelecionado { get; private set; }

    public LookupFornecedorWindow(IEnumerable<Fornecedor> fornecedores)
    {
        InitializeComponent();
        _todosFornecedores = fornecedores.OrderBy(f => f.Codigo).ToList();
        GridFornecedores.ItemsSource = _todosFornecedores;
        AtualizarContador(_todosFornecedores.Count);

        Loaded += (_, _) => TxtBusca.Focus();
    }

    private void TxtBusca_TextChanged(object sender, TextChangedEventArgs e)
    {
        // Uppercased once so the checks on name, trade name and city ignore case; typing "sao"
        // becomes "SAO" and matches a city stored as "Sao Paulo".
        var filtro = TxtBusca.Text.Trim().ToUpperInvariant();

        if (string.IsNullOrEmpty(filtro))
        {
            GridFornecedores.ItemsSource = _todosFornecedores;
            AtualizarContador(_todosFornecedores.Count);
            return;
        }

        // A supplier matches if any field contains the text, and a null field counts as no match.
        // Dots, slashes and hyphens are stripped from the CPF/CNPJ first, so "12.345.678/0001-90"
        // is compared as "12345678000190" and a search typed as digits only finds it.
        var filtrados = _todosFornecedores.Where(f =>
            f.Codigo.ToString().Contains(filtro) ||
            (f.RazaoSocial?.ToUpperInvariant().Contains(filtro) ?? false) ||
            (f.NomeFantasia?.ToUpperInvariant().Contains(filtro) ?? false) ||
            (f.CpfCnpj?.Replace(".", "").Replace("/", "").Replace("-", "").Contains(filtro) ?? false) ||
            (f.Cidade?.ToUpperInvariant().Contains(filtro) ?? false)
        ).ToList();

        GridFornecedores.ItemsSource = filtrados;
        AtualizarContador(filtrados.Count);
    }

    /// <summary>
    /// Interceta Enter/Seta Down no TextBox para passar foco ao grid; Esc fecha a janela.
    /// </summary>
    private void TxtBusca_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Handled keeps the key from reaching the text box; selecting row 0 lets a following Enter
        // in the grid confirm at once.
        if (e.Key == Key.Enter || e.Key == Key.Down)
        {
            GridFornecedores.Focus();
            if (GridFornecedores.Items.Count > 0)
                GridFornecedores.SelectedIndex = 0;
            e.Handled = true;
        }
        else if (e.Key == Key.Escape)
        {
            DialogResult = false;
            Close();
            e.Handled = true;
        }
    }

    /// <summary>
    /// Esc fecha a janela; Enter confirma a selecao.
    /// </summary>
    private void Grid_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            Confirmar();
            e.Handled = true;
        }
        else if (e.Key == Key.Escape)
        {
            DialogResult = false;
            Close();
            e.Handled = true;
        }
    }

    private void AtualizarContador(int total)
    {
        TxtContador.Text = $"{total} registro(s)";
    }

    private void Grid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        Confirmar();
    }

    private void BtnConfirmar_Click(object sender, RoutedEventArgs e)
    {
        Confirmar();
    }

    private void BtnCancelar_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    private void Confirmar()
    {
        // With no row selected the warning is shown and the window stays open, so
        // FornecedorSelecionado remains null.
        if (GridFornecedores.SelectedItem is Fornecedor selecionado)
        {
            FornecedorSelecionado = selecionado;
            DialogResult = true;
            Close();
        }
        else
        {
            MessageBox.Show("Selecione um fornecedor.", "Atenção",
                MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }
}
