/*
 * Runs a salesperson picker dialog: the given salespeople are sorted by code into a master list,
 * each keystroke builds a new filtered list from it, and the counter tracks the visible rows.
 * Enter or Down in the search box hands focus to the grid. Enter or double-click there, or the
 * confirm button, stores the selected row in VendedorSelecionado with DialogResult true. Escape or
 * cancel returns false.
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
    public partial class LookupVendedorWindow : Window
    {
        private readonly List<Vendedor> _todosVendedores;

        /// <summary>Vendedor selecionado quando o usuário confirma. Null se cancelado.</summary>
        public Vendedor? VendedorSelecionado { get; private set; }

        public LookupVendedorWindow(IEnumerable<Vendedor> vendedores)
        {
            InitializeComponent();

            // Sorting once here keeps every filtered list in code order, since Where preserves the
            // source order.
            _todosVendedores = vendedores.OrderBy(v => v.Codigo).ToList();
            GridVendedores.ItemsSource = _todosVendedores;
            AtualizarContador(_todosVendedores.Count);

            // Foca no campo de busca ao abrir
            Loaded += (_, _) => TxtBusca.Focus();
        }

        /// <summary>Pré-seleciona o vendedor atual na grade.</summary>
        public LookupVendedorWindow(IEnumerable<Vendedor> vendedores, Guid? vendedorIdAtual)
            : this(vendedores)
        {
            // This runs after the chained constructor has filled the grid; a null, empty or
            // unmatched id leaves no row selected.
            if (vendedorIdAtual.HasValue && vendedorIdAtual.Value != Guid.Empty)
            {
                var sel = _todosVendedores.FirstOrDefault(v => v.Id == vendedorIdAtual.Value);
                if (sel != null)
                    GridVendedores.SelectedItem = sel;
            }
        }

        // ── Filtro de busca ──
        private void TxtBusca_TextChanged(object sender, TextChangedEventArgs e)
        {
            var filtro = TxtBusca.Text.Trim().ToUpperInvariant();

            // Whitespace-only input trims to empty and restores the full master list instead of
            // filtering.
            if (string.IsNullOrEmpty(filtro))
            {
                GridVendedores.ItemsSource = _todosVendedores;
                AtualizarContador(_todosVendedores.Count);
                return;
            }

            // The code is matched as its plain string, and the name and e-mail case-insensitively.
            // CPF and mobile are compared with their formatting stripped, so the mobile "(11)
            // 98765-4321" becomes "11987654321" and typing "98765" matches it.
            var lista = _todosVendedores.Where(v =>
                v.Codigo.ToString().Contains(filtro) ||
                (v.Nome?.ToUpperInvariant().Contains(filtro) == true) ||
                (v.Cpf?.Replace(".", "").Replace("-", "").Contains(filtro) == true) ||
                (v.Email?.ToUpperInvariant().Contains(filtro) == true) ||
                (v.Celular?.Replace("(", "").Replace(")", "").Replace("-", "").Replace(" ", "").Contains(filtro) == true)
            ).ToList();

            GridVendedores.ItemsSource = lista;
            AtualizarContador(lista.Count);
        }

        private void TxtBusca_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter || e.Key == Key.Down)
            {
                GridVendedores.Focus();
                // Index 0 is set only when rows exist, so an empty grid gets no selection, but
                // focus still moves in either case.
                if (GridVendedores.Items.Count > 0)
                    GridVendedores.SelectedIndex = 0;
                e.Handled = true;
            }
            else if (e.Key == Key.Escape)
            {
                DialogResult = false;
                Close();
                e.Handled = true;
            }
        }

        private void GridVendedores_PreviewKeyDown(object sender, KeyEventArgs e)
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

        private void GridVendedores_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            Confirmar();
        }

        private void BtnConfirmar_Click(object sender, RoutedEventArgs e) => Confirmar();

        private void BtnCancelar_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        private void Confirmar()
        {
            // Enter on a grid with no selected row ends up here and shows the warning instead of
            // closing.
            if (GridVendedores.SelectedItem is Vendedor v)
            {
                VendedorSelecionado = v;
                DialogResult = true;
                Close();
            }
            else
            {
                MessageBox.Show("Selecione um vendedor.", "Atenção",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }
    }
}
