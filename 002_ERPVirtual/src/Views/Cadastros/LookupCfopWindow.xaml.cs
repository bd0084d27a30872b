/*
 * Modal lookup for picking an active CFOP record. The constructor keeps the active entries sorted
 * by code. The search box narrows the grid by case-insensitive substring over four text fields.
 * Double-click or the confirm button returns the selected row in CfopSelecionado with DialogResult
 * true. Cancel closes with DialogResult false and leaves CfopSelecionado null.
 */
using ERP.Virtual.Models.Fiscal;
using ERP.Virtual.Services;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace ERP.Virtual.Views.Cadastros
{
    public partial class LookupCfopWindow : Window
    {
        /// <summary>
        /// Full active list, built once; every filter runs over it and an empty filter restores it.
        /// </summary>
        private readonly List<CfopTributo> _todos;

        public CfopTributo CfopSelecionado { get; private set; }

        public LookupCfopWindow(IEnumerable<CfopTributo> cfops, string eloAtual = null)
        {
            InitializeComponent();

            // Inactive entries are dropped here, so they can never be found or selected in this
            // window.
            _todos = cfops.Where(c => c.IsAtivo).OrderBy(c => c.Codigo).ToList();
            GridCfop.ItemsSource = _todos;
            TxtContador.Text = $"{_todos.Count} registro(s)";

            // Se veio um ELO atual, pré-seleciona na grid
            Loaded += (_, _) =>
            {
                // Runs on Loaded; the ELO match ignores case, and when nothing matches the grid is
                // left unselected.
                if (!string.IsNullOrEmpty(eloAtual))
                {
                    var item = _todos.FirstOrDefault(c =>
                        string.Equals(c.Elo, eloAtual, System.StringComparison.OrdinalIgnoreCase));
                    if (item != null)
                    {
                        GridCfop.SelectedItem = item;
                        GridCfop.ScrollIntoView(item);
                    }
                }
                TxtBusca.Focus();
            };
        }

        // ── busca dinâmica ────────────────────────────────────────────────
        private void TxtBusca_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Upper-casing both the filter and each field makes matching case-insensitive, so
            // typing "5102" matches any code or CFOP containing 5102. A null Text yields an empty
            // filter.
            string filtro = TxtBusca.Text?.Trim().ToUpperInvariant() ?? "";

            if (string.IsNullOrEmpty(filtro))
            {
                GridCfop.ItemsSource = _todos;
                TxtContador.Text = $"{_todos.Count} registro(s)";
                return;
            }

            var filtrados = _todos.Where(c =>
                (c.Codigo?.ToUpperInvariant().Contains(filtro) ?? false) ||
                (c.Cfop?.ToUpperInvariant().Contains(filtro) ?? false) ||
                (c.Descricao?.ToUpperInvariant().Contains(filtro) ?? false) ||
                (c.Elo?.ToUpperInvariant().Contains(filtro) ?? false)
            ).ToList();

            GridCfop.ItemsSource = filtrados;
            TxtContador.Text = $"{filtrados.Count} registro(s)";
        }

        // ── confirmação ───────────────────────────────────────────────────
        private void GridCfop_MouseDoubleClick(object sender, MouseButtonEventArgs e)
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
            // With nothing selected the user is warned and the window stays open, so DialogResult
            // true always comes with a non-null CfopSelecionado.
            if (GridCfop.SelectedItem is CfopTributo cfop)
            {
                CfopSelecionado = cfop;
                DialogResult = true;
                Close();
            }
            else
            {
                MessageBox.Show("Selecione um CFOP na lista.", "Atenção",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }
    }
}
