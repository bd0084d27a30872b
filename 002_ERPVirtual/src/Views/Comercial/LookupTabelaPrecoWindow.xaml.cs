/*
 * Shows a price-table picker dialog. The list passed in stays intact, and each keystroke in the
 * search box rebuilds a filtered copy that feeds the grid and the record counter. The user
 * confirms by double-click, Enter on the grid, the select button, or Enter in the search box when
 * exactly one table matches. Each confirm path stores the choice in TabelaSelecionada and sets
 * DialogResult to true, which closes a window opened with ShowDialog.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ERP.Virtual.Models.Comercial;

namespace ERP.Virtual.Views.Comercial
{
    public partial class LookupTabelaPrecoWindow : Window
    {
        private readonly List<TabelaPreco> _tabelas;
        private List<TabelaPreco> _tabelasFiltradas;

        public TabelaPreco? TabelaSelecionada { get; private set; }

        public LookupTabelaPrecoWindow(List<TabelaPreco> tabelas, string? codigoAtual = null)
        {
            InitializeComponent();
            // A null list is replaced by an empty one, so filtering and counting never dereference
            // null.
            _tabelas = tabelas ?? new List<TabelaPreco>();
            _tabelasFiltradas = _tabelas.ToList();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            AtualizarGrid();
            TxtBusca.Focus();
        }

        private void AtualizarGrid(string? filtro = null)
        {
            if (string.IsNullOrWhiteSpace(filtro))
            {
                _tabelasFiltradas = _tabelas.ToList();
            }
            else
            {
                // Matching is a case-insensitive substring search on code or description, and an
                // entry with a null field just doesn't match on that field; for example, the
                // filter " vare " becomes "VARE" and matches the description "Varejo".
                var upper = filtro.Trim().ToUpperInvariant();
                _tabelasFiltradas = _tabelas
                    .Where(t => (t.Codigo?.ToUpperInvariant().Contains(upper) == true) ||
                                (t.Descricao?.ToUpperInvariant().Contains(upper) == true))
                    .ToList();
            }

            GridTabelas.ItemsSource = _tabelasFiltradas;
            TxtContador.Text = $"{_tabelasFiltradas.Count} registro(s)";
        }

        private void TxtBusca_TextChanged(object sender, TextChangedEventArgs e)
        {
            AtualizarGrid(TxtBusca.Text);
        }

        private void TxtBusca_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Down && _tabelasFiltradas.Count > 0)
            {
                GridTabelas.SelectedIndex = 0;
                GridTabelas.Focus();
                e.Handled = true;
            }
            else if (e.Key == Key.Enter && _tabelasFiltradas.Count == 1)
            {
                // Enter selects without going through the grid only when a single row remains;
                // with zero or several matches the key is left unhandled and nothing is chosen.
                TabelaSelecionada = _tabelasFiltradas[0];
                DialogResult = true;
            }
        }

        private void GridTabelas_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            Confirmar();
        }

        private void GridTabelas_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                Confirmar();
                e.Handled = true;
            }
        }

        private void BtnSelecionar_Click(object sender, RoutedEventArgs e)
        {
            Confirmar();
        }

        private void BtnCancelar_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }

        private void Confirmar()
        {
            // With no row selected, this sets TabelaSelecionada to null and leaves the dialog
            // open.
            TabelaSelecionada = GridTabelas.SelectedItem as TabelaPreco;
            if (TabelaSelecionada != null)
            {
                DialogResult = true;
            }
        }
    }
}
