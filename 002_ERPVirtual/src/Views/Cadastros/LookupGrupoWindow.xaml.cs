/*
 * Modal lookup for choosing an active product group. Active groups sorted by code fill the grid.
 * Typed text filters them by code, description or short description. Confirming returns the row in
 * GrupoSelecionado with DialogResult true. The second constructor runs the first, then pre-selects
 * the group whose Id is passed in.
 */
using ERP.Virtual.Models.Cadastros;
using ERP.Virtual.Services;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace ERP.Virtual.Views.Cadastros
{
    public partial class LookupGrupoWindow : Window
    {
        /// <summary>
        /// Source list for every filter; it is not changed after the constructor.
        /// </summary>
        private readonly List<GrupoProduto> _todosGrupos;

        public GrupoProduto? GrupoSelecionado { get; private set; }

        public LookupGrupoWindow(IEnumerable<GrupoProduto> grupos)
        {
            InitializeComponent();

            // Only active groups are kept, so a current group that is inactive cannot be
            // pre-selected by the second constructor.
            _todosGrupos = grupos.Where(g => g.IsAtivo).OrderBy(g => g.Codigo).ToList();
            GridGrupos.ItemsSource = _todosGrupos;
            AtualizarContador(_todosGrupos.Count);

            // Foca na busca ao abrir
            Loaded += (_, _) => TxtBusca.Focus();
        }

        /// <summary>Pré-seleciona um grupo já atribuído ao produto</summary>
        public LookupGrupoWindow(IEnumerable<GrupoProduto> grupos, Guid? grupoIdAtual)
            : this(grupos)
        {
            // A null or empty Guid means there is no current group; an Id not found among the
            // active groups is ignored without error.
            if (grupoIdAtual.HasValue && grupoIdAtual.Value != Guid.Empty)
            {
                var atual = _todosGrupos.FirstOrDefault(g => g.Id == grupoIdAtual.Value);
                if (atual != null)
                    GridGrupos.SelectedItem = atual;
            }
        }

        // ── busca dinâmica ────────────────────────────────────────────────
        private void TxtBusca_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Trimmed and upper-cased, so " ab " and "AB" both match any description containing
            // "ab".
            string filtro = TxtBusca.Text.Trim().ToUpperInvariant();

            if (string.IsNullOrEmpty(filtro))
            {
                GridGrupos.ItemsSource = _todosGrupos;
                AtualizarContador(_todosGrupos.Count);
                return;
            }

            var filtrados = _todosGrupos.Where(g =>
                (g.Codigo?.ToUpperInvariant().Contains(filtro) ?? false) ||
                (g.Descricao?.ToUpperInvariant().Contains(filtro) ?? false) ||
                (g.DescricaoReduzida?.ToUpperInvariant().Contains(filtro) ?? false)
            ).ToList();

            GridGrupos.ItemsSource = filtrados;
            AtualizarContador(filtrados.Count);
        }

        /// <summary>
        /// Shared by the constructor and the filter so the counter text is built the same way in
        /// both places.
        /// </summary>
        private void AtualizarContador(int total)
        {
            TxtContador.Text = $"{total} registro(s)";
        }

        // ── confirmação ───────────────────────────────────────────────────
        private void GridGrupos_MouseDoubleClick(object sender, MouseButtonEventArgs e)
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
            // Without a selection the user is warned and the dialog stays open.
            if (GridGrupos.SelectedItem is GrupoProduto grupo)
            {
                GrupoSelecionado = grupo;
                DialogResult = true;
                Close();
            }
            else
            {
                MessageBox.Show("Selecione um grupo.", "Atenção",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }
    }
}
