/*
 * Modal picker that lists sales orders with status "aprovado" or "faturado_parcial", newest first,
 * and lets the user narrow them by text and status. The constructor filters and sorts into
 * _todosPedidos once, and every search or status change rebuilds _pedidosFiltrados from it through
 * AtualizarGrid, which also refreshes the summary. Enter on the grid, a double-click and the bill
 * button all go through Confirmar, which sets PedidoSelecionado and closes with DialogResult true.
 * Escape and Cancel close with false and leave PedidoSelecionado null.
 */
using System.Windows;
using System.Windows.Input;
using ERP.Virtual.Models.Comercial;
using ERP.Virtual.Services;

namespace ERP.Virtual.Views.Fiscal;

/// <summary>
/// Lookup para selecionar um PedidoVenda (com status Aprovado ou Faturado Parcial)
/// a ser usado na geração de NF-e.
/// </summary>
public partial class LookupPedidoVendaFaturarWindow : Window
{
    /// <summary>
    /// Set only by Confirmar; the caller reads it after the dialog returns true.
    /// </summary>
    public PedidoVenda? PedidoSelecionado { get; private set; }

    private readonly List<PedidoVenda> _todosPedidos;
    private List<PedidoVenda> _pedidosFiltrados;

    public LookupPedidoVendaFaturarWindow(IEnumerable<PedidoVenda> pedidos)
    {
        InitializeComponent();

        // Pré-filtrar apenas aprovados e faturados parcial
        _todosPedidos = pedidos
            .Where(p => p.Status is "aprovado" or "faturado_parcial")
            .OrderByDescending(p => p.DataEmissao)
            .ThenBy(p => p.Numero)
            .ToList();

        // Starts as the full pre-filtered list. AtualizarGrid replaces it with a new list and
        // never modifies _todosPedidos.
        _pedidosFiltrados = _todosPedidos;
        AtualizarGrid();

        Loaded += (_, _) => TxtBusca.Focus();
    }

    private void TxtBusca_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        => AtualizarGrid();

    private void CmbStatus_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        => AtualizarGrid();

    private void AtualizarGrid()
    {
        var filtro = TxtBusca.Text.Trim().ToUpperInvariant();
        var statusFiltro = (CmbStatus.SelectedItem as System.Windows.Controls.ComboBoxItem)?.Tag?.ToString();

        var lista = _todosPedidos.AsEnumerable();

        // A null tag and "aprovado" both keep the whole pre-filtered list, so that option shows
        // approved and partly billed orders together. Any other tag narrows the list to exactly
        // that status.
        if (statusFiltro != null && statusFiltro != "aprovado")
        {
            // Se um status específico foi selecionado, usa apenas ele
            lista = _todosPedidos.Where(p => p.Status == statusFiltro);
        }

        // The upper-cased search text is matched against the formatted number, the upper-cased
        // client name, or the CPF/CNPJ with dots, slashes and hyphens removed. For example,
        // "12345678000190" matches "12.345.678/0001-90". A null name or document never matches.
        if (!string.IsNullOrEmpty(filtro))
        {
            lista = lista.Where(p =>
                p.NumeroFormatado.Contains(filtro) ||
                (p.ClienteNome?.ToUpperInvariant().Contains(filtro) ?? false) ||
                (p.ClienteCpfCnpj?.Replace(".", "").Replace("/", "").Replace("-", "").Contains(filtro) ?? false));
        }

        _pedidosFiltrados = lista.ToList();
        GridPedidos.ItemsSource = _pedidosFiltrados;
        TxtContador.Text = $"{_pedidosFiltrados.Count} registro(s)";

        // Refreshes the summary from whatever the grid has selected after its items are replaced.
        AtualizarDetalhe();
    }

    private void AtualizarDetalhe()
    {
        var selecionado = GridPedidos.SelectedItem as PedidoVenda;
        if (selecionado != null)
        {
            TxtDetalhe.Text = $"Pedido #{selecionado.NumeroFormatado} — {selecionado.ClienteNome} — " +
                              $"R$ {selecionado.ValorTotal:N2} — {selecionado.Itens.Count} item(ns) — Status: {selecionado.StatusTexto}";
            // The bill button is enabled only while a row is selected.
            BtnFaturar.IsEnabled = true;
        }
        else
        {
            TxtDetalhe.Text = "Selecione um pedido para ver o resumo.";
            BtnFaturar.IsEnabled = false;
        }
    }

    private void TxtBusca_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Enter or Down moves focus into the grid and selects the first row, so the user can go
        // from search to confirmation with the keyboard alone.
        if (e.Key == Key.Enter || e.Key == Key.Down)
        {
            GridPedidos.Focus();
            if (GridPedidos.Items.Count > 0)
                GridPedidos.SelectedIndex = 0;
            e.Handled = true;
        }
        else if (e.Key == Key.Escape)
        {
            DialogResult = false;
            Close();
            e.Handled = true;
        }
    }

    private void GridPedidos_PreviewKeyDown(object sender, KeyEventArgs e)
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

    private void GridPedidos_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        => AtualizarDetalhe();

    private void GridPedidos_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        Confirmar();
    }

    private void BtnFaturar_Click(object sender, RoutedEventArgs e)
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
        var selecionado = GridPedidos.SelectedItem as PedidoVenda;
        if (selecionado != null)
        {
            // Status is checked again at confirmation; a rejected order leaves the dialog open.
            if (selecionado.Status != "aprovado" && selecionado.Status != "faturado_parcial")
            {
                MessageBox.Show(
                    $"O pedido #{selecionado.NumeroFormatado} está com status '{selecionado.StatusTexto}'.\n" +
                    "Apenas pedidos Aprovados podem ser faturados.",
                    "Status inválido",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            PedidoSelecionado = selecionado;
            DialogResult = true;
            Close();
        }
        else
        {
            // With no row selected, the dialog stays open after the warning.
            MessageBox.Show("Selecione um pedido de venda.", "Atenção",
                MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }
}
