/*
 * Lets the user pick one client from a list that is sorted by code and narrowed as they type in
 * the search box. The grid shows either the full sorted list or a filtered copy of it, and the
 * counter is refreshed on every change. Enter, a double-click and the confirm button all go
 * through Confirmar, which stores the chosen client in ClienteSelecionado and closes with a true
 * dialog result. Escape or cancel close with false.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ERP.Virtual.Models.Cadastros;

namespace ERP.Virtual.Views.Comercial
{
    public partial class LookupClienteWindow : Window
    {
        /// <summary>
        /// Stays null until Confirmar succeeds, so callers should read it only after the dialog has
        /// returned true.
        /// </summary>
        public Cliente? ClienteSelecionado { get; private set; }

        private readonly List<Cliente> _todosClientes;

        public LookupClienteWindow(IEnumerable<Cliente> clientes)
        {
            InitializeComponent();
            // Sorted once here. Filtering keeps this order, and an empty search restores this same
            // list.
            _todosClientes = clientes.OrderBy(c => c.Codigo).ToList();
            GridClientes.ItemsSource = _todosClientes;
            AtualizarContador(_todosClientes.Count);
            Loaded += (_, _) => TxtBusca.Focus();
        }

        public LookupClienteWindow(IEnumerable<Cliente> clientes, Guid? clienteIdAtual) : this(clientes)
        {
            // An empty Guid is treated like having no current client, so nothing is preselected;
            // an id not found in the list is also ignored.
            if (clienteIdAtual.HasValue && clienteIdAtual.Value != Guid.Empty)
            {
                var clientePrevious = _todosClientes.FirstOrDefault(c => c.Id == clienteIdAtual.Value);
                if (clientePrevious != null)
                {
                    GridClientes.SelectedItem = clientePrevious;
                }
            }
        }

        private void TxtBusca_TextChanged(object sender, TextChangedEventArgs e)
        {
            string filtro = TxtBusca.Text.Trim().ToUpperInvariant();

            if (string.IsNullOrEmpty(filtro))
            {
                GridClientes.ItemsSource = _todosClientes;
                AtualizarContador(_todosClientes.Count);
                return;
            }

            // A row matches when any of these fields contains the filter, and null text fields
            // never match. Document numbers are stripped of '.', '/' and '-' first. For
            // "12.345.678/0001-90", typing "5678" matches, while typing "345.678" does not,
            // because the filter keeps its dot.
            var filtrados = _todosClientes
                .Where(c =>
                    c.Codigo.ToString().Contains(filtro) ||
                    (c.RazaoSocial?.ToUpperInvariant().Contains(filtro) ?? false) ||
                    (c.NomeFantasia?.ToUpperInvariant().Contains(filtro) ?? false) ||
                    (c.CpfCnpj?.Replace(".", "").Replace("/", "").Replace("-", "").Contains(filtro) ?? false) ||
                    (c.Cidade?.ToUpperInvariant().Contains(filtro) ?? false))
                .ToList();

            GridClientes.ItemsSource = filtrados;
            AtualizarContador(filtrados.Count);
        }

        private void TxtBusca_PreviewKeyDown(object? sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter || e.Key == Key.Down)
            {
                GridClientes.Focus();
                // Selects the first row only when the current filter left any rows. With none,
                // focus still moves to the empty grid.
                if (GridClientes.Items.Count > 0)
                    GridClientes.SelectedIndex = 0;
                e.Handled = true;
            }
            else if (e.Key == Key.Escape)
            {
                DialogResult = false;
                Close();
                e.Handled = true;
            }
        }

        private void GridClientes_PreviewKeyDown(object? sender, KeyEventArgs e)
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

        private void GridClientes_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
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
            // With no row selected, a warning is shown and the window stays open.
            if (GridClientes.SelectedItem is Cliente cliente)
            {
                ClienteSelecionado = cliente;
                DialogResult = true;
                Close();
            }
            else
            {
                MessageBox.Show("Selecione um cliente.", "Atenção", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }
    }
}
