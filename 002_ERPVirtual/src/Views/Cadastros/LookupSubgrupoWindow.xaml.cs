/*
 * Lets the user pick one active product subgroup from a searchable grid and exposes it through
 * SubgrupoSelecionado once the dialog closes with a true result. The constructors chain. The base
 * one keeps only active subgroups, sorted by group code and then subgroup code. The group overload
 * narrows that list to one group, and the last overload preselects a current row. _todosSubgrupos
 * is the working list shared by the search filter and the counter, so a search never reaches
 * subgroups outside the chosen group.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using ERP.Virtual.Models.Cadastros;

namespace ERP.Virtual.Views.Cadastros
{
    public partial class LookupSubgrupoWindow : Window
    {
        /// <summary>
        /// Baseline list for the search box; after the group constructor runs with a non-empty
        /// group it holds only that group's subgroups.
        /// </summary>
        private readonly List<SubgrupoProduto> _todosSubgrupos;
        public SubgrupoProduto? SubgrupoSelecionado { get; private set; }

        public LookupSubgrupoWindow(IEnumerable<SubgrupoProduto> subgrupos)
        {
            InitializeComponent();
            
            // Example: active subgroups with (group, code) of (02, 01), (01, 05) and (01, 02) are
            // shown as 01/02, 01/05, 02/01, and inactive ones never appear.
            _todosSubgrupos = subgrupos.Where(s => s.IsAtivo).OrderBy(s => s.GrupoCodigo).ThenBy(s => s.Codigo).ToList();
            GridSubgrupos.ItemsSource = _todosSubgrupos;
            AtualizarContador(_todosSubgrupos.Count);
            
            // Once the window has loaded, the cursor is placed in the search box so typing filters
            // the grid right away.
            Loaded += (_, _) => TxtBusca.Focus();
        }

        /// <summary>Construtor que filtra subgrupos por grupo – mostra apenas os do grupo informado.</summary>
        public LookupSubgrupoWindow(IEnumerable<SubgrupoProduto> subgrupos, Guid grupoId, string? grupoDescricao = null)
            : this(subgrupos)
        {
            // An empty Guid means no group filter, which leaves the full active list and no group
            // caption.
            if (grupoId != Guid.Empty)
            {
                _todosSubgrupos = _todosSubgrupos.Where(s => s.GrupoId == grupoId).ToList();
                GridSubgrupos.ItemsSource = _todosSubgrupos;
                AtualizarContador(_todosSubgrupos.Count);

                if (!string.IsNullOrWhiteSpace(grupoDescricao))
                {
                    TxtGrupoFiltro.Text = $"(Grupo: {grupoDescricao})";
                }
            }
        }

        /// <summary>Seleciona um subgrupo específico na grid (usado na edição para destacar o atual).</summary>
        public LookupSubgrupoWindow(IEnumerable<SubgrupoProduto> subgrupos, Guid grupoId, string? grupoDescricao, Guid? subgrupoIdAtual)
            : this(subgrupos, grupoId, grupoDescricao)
        {
            if (subgrupoIdAtual.HasValue && subgrupoIdAtual.Value != Guid.Empty)
            {
                // The lookup runs on the already group-filtered list, so a subgroup from another
                // group is not preselected.
                var subgrupoAtual = _todosSubgrupos.FirstOrDefault(s => s.Id == subgrupoIdAtual.Value);
                if (subgrupoAtual != null)
                {
                    GridSubgrupos.SelectedItem = subgrupoAtual;
                }
            }
        }

        private void TxtBusca_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            // Matching is case-insensitive because the term and each field are upper-cased with
            // the invariant culture; a null field simply does not match.
            var filtro = TxtBusca.Text.Trim().ToUpperInvariant();
            // A blank or whitespace-only term restores the baseline list and its count.
            if (string.IsNullOrEmpty(filtro))
            {
                GridSubgrupos.ItemsSource = _todosSubgrupos;
                AtualizarContador(_todosSubgrupos.Count);
                return;
            }

            var filtrado = _todosSubgrupos.Where(s =>
                (s.Codigo?.ToUpperInvariant().Contains(filtro) ?? false) ||
                (s.Descricao?.ToUpperInvariant().Contains(filtro) ?? false) ||
                (s.DescricaoReduzida?.ToUpperInvariant().Contains(filtro) ?? false) ||
                (s.GrupoCodigo?.ToUpperInvariant().Contains(filtro) ?? false) ||
                (s.GrupoDescricao?.ToUpperInvariant().Contains(filtro) ?? false)
            ).ToList();
            GridSubgrupos.ItemsSource = filtrado;
            AtualizarContador(filtrado.Count);
        }

        private void AtualizarContador(int total)
        {
            TxtContador.Text = $"{total} registro(s)";
        }

        private void GridSubgrupos_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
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
            // Without a selection a warning is shown and the window stays open, so a double-click
            // on empty grid space does not close it.
            if (GridSubgrupos.SelectedItem is SubgrupoProduto s)
            {
                SubgrupoSelecionado = s;
                DialogResult = true;
                Close();
            }
            else
            {
                MessageBox.Show("Selecione um subgrupo.", "Atenção", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }
    }
}
