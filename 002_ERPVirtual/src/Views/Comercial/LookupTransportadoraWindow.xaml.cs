/*
 * Runs a carrier picker dialog that lists the given carriers ordered by code, narrows them as the
 * user types, and reports the outcome through two properties. A confirmed pick sets
 * TransportadoraSelecionada and DialogResult to true. The clear button also returns true, but with
 * a null selection and Limpar set, so callers must read Limpar to tell clearing from choosing.
 * Escape or the cancel button returns false. Keyboard flow goes from the search box into the grid
 * and leaves through Enter or Escape.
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
    public partial class LookupTransportadoraWindow : Window
    {
        private readonly List<Transportadora> _todas;

        /// <summary>Transportadora selecionada (null se cancelado).</summary>
        public Transportadora? TransportadoraSelecionada { get; private set; }

        /// <summary>True se o usuário clicou em "Limpar" (removeu a associação).</summary>
        public bool Limpar { get; private set; }

        public LookupTransportadoraWindow(IEnumerable<Transportadora> transportadoras)
        {
            InitializeComponent();

            // The sorted copy is the master list: every filter pass builds from it, and the
            // caller's sequence is enumerated only once, here.
            _todas = transportadoras.OrderBy(t => t.Codigo).ToList();
            GridTransportadoras.ItemsSource = _todas;
            AtualizarContador(_todas.Count);

            // Foca no campo de busca ao abrir
            Loaded += (_, _) => TxtBusca.Focus();
        }

        /// <summary>
        /// The chained constructor runs first, so the grid already holds the list when the current
        /// carrier is looked up; a null, empty or unknown id leaves no row selected.
        /// </summary>
        public LookupTransportadoraWindow(IEnumerable<Transportadora> transportadoras, Guid? idAtual)
            : this(transportadoras)
        {
            if (idAtual.HasValue && idAtual.Value != Guid.Empty)
            {
                var sel = _todas.FirstOrDefault(t => t.Id == idAtual.Value);
                if (sel != null)
                    GridTransportadoras.SelectedItem = sel;
            }
        }

        // ── Filtro de busca ──
        private void TxtBusca_TextChanged(object sender, TextChangedEventArgs e)
        {
            // The search text is trimmed and upper-cased once, and each text field is upper-cased
            // before comparing, which makes the match case-insensitive; whitespace-only input
            // becomes empty and restores the full list.
            var filtro = TxtBusca.Text.Trim().ToUpperInvariant();

            if (string.IsNullOrEmpty(filtro))
            {
                GridTransportadoras.ItemsSource = _todas;
                AtualizarContador(_todas.Count);
                return;
            }

            // A row matches if any field contains the text, and the code is compared as its plain
            // string. The CNPJ is compared with dots, slashes and dashes removed, so
            // "12.345.678/0001-90" is searched as "12345678000190" and typing "5678" finds it.
            var lista = _todas.Where(t =>
                t.Codigo.ToString().Contains(filtro) ||
                (t.RazaoSocial?.ToUpperInvariant().Contains(filtro) == true) ||
                (t.NomeFantasia?.ToUpperInvariant().Contains(filtro) == true) ||
                (t.Cnpj?.Replace(".", "").Replace("/", "").Replace("-", "").Contains(filtro) == true) ||
                (t.Municipio?.ToUpperInvariant().Contains(filtro) == true)
            ).ToList();

            GridTransportadoras.ItemsSource = lista;
            AtualizarContador(lista.Count);
        }

        private void TxtBusca_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Enter and Down both move focus to the grid and highlight the first row when any row
            // is visible, so a second Enter then confirms that row through the grid's own handler.
            if (e.Key == Key.Enter || e.Key == Key.Down)
            {
                GridTransportadoras.Focus();
                if (GridTransportadoras.Items.Count > 0)
                    GridTransportadoras.SelectedIndex = 0;
                e.Handled = true;
            }
            else if (e.Key == Key.Escape)
            {
                DialogResult = false;
                Close();
                e.Handled = true;
            }
        }

        private void GridTransportadoras_PreviewKeyDown(object sender, KeyEventArgs e)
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

        private void GridTransportadoras_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            Confirmar();
        }

        private void BtnConfirmar_Click(object sender, RoutedEventArgs e) => Confirmar();

        private void BtnCancelar_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        private void BtnLimpar_Click(object sender, RoutedEventArgs e)
        {
            Limpar = true;
            TransportadoraSelecionada = null;
            DialogResult = true;
            Close();
        }

        private void Confirmar()
        {
            if (GridTransportadoras.SelectedItem is Transportadora tr)
            {
                TransportadoraSelecionada = tr;
                // Limpar is reset here so that a confirmed pick is never reported as a clear.
                Limpar = false;
                DialogResult = true;
                Close();
            }
            else
            {
                // Without a selected row, the dialog stays open and only shows a warning.
                MessageBox.Show("Selecione uma transportadora.", "Atenção",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }
    }
}
