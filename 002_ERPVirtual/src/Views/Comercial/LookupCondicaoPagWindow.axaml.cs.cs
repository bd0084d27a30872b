/*
 * Lets the user pick a payment condition from a list that is filtered as they type. AtualizarGrid
 * rebuilds _condicoesFiltradas and rebinds the grid, so the keyboard handlers can check how many
 * rows are showing. A choice is stored in CondicaoSelecionada and ends the dialog with a true
 * result, while cancelling ends it with false.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ERP.Virtual.Models.Comercial;

namespace ERP.Virtual.Views.Comercial
{
    public partial class LookupCondicaoPagWindow : Window
    {
        public CondicaoPagamento? CondicaoSelecionada { get; private set; }

        private readonly List<CondicaoPagamento> _condicoes;
        /// <summary>
        /// Always mirrors what the grid shows. It starts as a copy of the full list, so the key
        /// handlers have a list before the first filter runs.
        /// </summary>
        private List<CondicaoPagamento> _condicoesFiltradas = null!;

        public LookupCondicaoPagWindow(List<CondicaoPagamento> condicoes, string? codigoAtual = null)
        {
            InitializeComponent();
            // A null list becomes an empty one, so the grid opens with zero rows instead of
            // failing.
            _condicoes = condicoes ?? new List<CondicaoPagamento>();
            _condicoesFiltradas = _condicoes.ToList();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // The grid is first filled here, once the window has loaded, not in the constructor.
            AtualizarGrid();
            TxtBusca.Focus();
        }

        private void AtualizarGrid(string? filtro = null)
        {
            if (string.IsNullOrWhiteSpace(filtro))
            {
                _condicoesFiltradas = _condicoes.ToList();
            }
            else
            {
                // The filter and all four fields are upper-cased, so the match ignores case. A
                // null field never matches.
                var upper = filtro.Trim().ToUpperInvariant();
                _condicoesFiltradas = _condicoes.Where(c =>
                    (c.Codigo?.ToUpperInvariant().Contains(upper) ?? false) ||
                    (c.Descricao?.ToUpperInvariant().Contains(upper) ?? false) ||
                    (c.FormaPagamentoTexto?.ToUpperInvariant().Contains(upper) ?? false) ||
                    (c.ResumoParcelamento?.ToUpperInvariant().Contains(upper) ?? false)
                ).ToList();
            }

            GridCondicoes.ItemsSource = _condicoesFiltradas;
            TxtContador.Text = $"{_condicoesFiltradas.Count} registro(s)";
        }

        private void TxtBusca_TextChanged(object sender, TextChangedEventArgs e)
        {
            AtualizarGrid(TxtBusca.Text);
        }

        private void TxtBusca_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Down && _condicoesFiltradas.Count > 0)
            {
                GridCondicoes.SelectedIndex = 0;
                GridCondicoes.Focus();
                e.Handled = true;
            }
            else if (e.Key == Key.Enter && _condicoesFiltradas.Count == 1)
            {
                // Enter picks the only remaining row directly. With zero or several rows, Enter is
                // left unhandled and nothing is chosen.
                CondicaoSelecionada = _condicoesFiltradas[0];
                DialogResult = true;
            }
        }

        private void GridCondicoes_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            Confirmar();
        }

        private void GridCondicoes_PreviewKeyDown(object sender, KeyEventArgs e)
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
            // With no selection, CondicaoSelecionada is left null and the window stays open.
            CondicaoSelecionada = GridCondicoes.SelectedItem as CondicaoPagamento;
            if (CondicaoSelecionada != null)
            {
                DialogResult = true;
            }
        }
    }
}
