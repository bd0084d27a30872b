/*
 * Lets the user search products by text, narrow them by group and subgroup, and return one or
 * several of them. The constructor clears each product's IsSelected flag and then builds the
 * combos. AplicarFiltros combines the search text and both combo choices into a new grid source
 * whenever any of them changes. _suprimindoFiltro is raised while the combos are rebuilt or reset
 * in code, so their SelectionChanged handlers do not filter against a half-filled list.
 * Checkboxes, Space and the header box mark products by setting IsSelected on the caller's own
 * objects, and Confirmar gathers the marked ones into ProdutosSelecionados.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ERP.Virtual.Models.Cadastros;

namespace ERP.Virtual.Views.Comercial;

/// <summary>
/// Janela de busca de produtos.
/// Busca em tempo real por codigo, nome, referencia, barras ou NCM.
/// Filtros combobox para Grupo e Subgrupo.
/// Navegacao teclado: Esc fecha, Enter confirma, Space marca/desmarca.
/// </summary>
public partial class LookupProdutoWindow : Window
{
    /// <summary>
    /// Sorted by CodigoProduto. It feeds the combos, the filters, the selected count and the
    /// confirmed list, so marks on rows hidden by a filter still count.
    /// </summary>
    private readonly List<Produto> _todosProdutos;
    private List<string?> _grupos = new();
    private List<string?> _subgrupos = new();
    private bool _suprimindoFiltro;

    public Produto? ProdutoSelecionado { get; private set; }
    public List<Produto> ProdutosSelecionados { get; private set; } = new();

    public LookupProdutoWindow(IEnumerable<Produto> produtos)
    {
        InitializeComponent();
        _todosProdutos = produtos.OrderBy(p => p.CodigoProduto).ToList();

        // Inicializa sem selecao
        foreach (var p in _todosProdutos)
            p.IsSelected = false;

        CarregarGrupos();
        GridProdutos.ItemsSource = _todosProdutos;
        AtualizarContador(_todosProdutos.Count);
        AtualizarSelecionados();

        Loaded += (_, _) => TxtBusca.Focus();
    }

    // ========================================
    // CARREGAR COMBOS DE GRUPO E SUBGRUPO
    // ========================================

    private void CarregarGrupos()
    {
        _grupos = _todosProdutos
            .Select(p => p.GrupoDescricao ?? "")
            .Where(g => !string.IsNullOrWhiteSpace(g))
            .Distinct()
            .OrderBy(g => g)
            .ToList<string?>();

        _suprimindoFiltro = true;
        CmbGrupo.Items.Clear();
        CmbGrupo.Items.Add("(Todos os grupos)");
        foreach (var g in _grupos)
            CmbGrupo.Items.Add(g);
        CmbGrupo.SelectedIndex = 0;
        _suprimindoFiltro = false;

        // Starts the subgroup combo with the subgroups of every group.
        CarregarSubgrupos(null);
    }

    private void CarregarSubgrupos(string? grupoFiltro)
    {
        // With a group given, only that group's subgroups are listed; with null, all of them are.
        var produtosFiltrados = grupoFiltro == null
            ? _todosProdutos
            : _todosProdutos.Where(p => p.GrupoDescricao == grupoFiltro).ToList();

        _subgrupos = produtosFiltrados
            .Select(p => p.SubgrupoDescricao ?? "")
            .Where(s => !string.IsNullOrWhiteSpace(s))
            .Distinct()
            .OrderBy(s => s)
            .ToList<string?>();

        _suprimindoFiltro = true;
        CmbSubgrupo.Items.Clear();
        CmbSubgrupo.Items.Add("(Todos os subgrupos)");
        foreach (var s in _subgrupos)
            CmbSubgrupo.Items.Add(s);
        CmbSubgrupo.SelectedIndex = 0;
        _suprimindoFiltro = false;
    }

    // ========================================
    // EVENTOS DE FILTRO
    // ========================================

    private void CmbGrupo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_suprimindoFiltro) return;
        // Index 0 is the "all" entry and -1 means nothing is chosen, so both mean no group filter.
        // Rebuilding the subgroup combo resets it to index 0, so choosing a new group always
        // clears the subgroup choice.
        var grupoSel = CmbGrupo.SelectedIndex <= 0 ? null : CmbGrupo.SelectedItem as string;
        CarregarSubgrupos(grupoSel);
        AplicarFiltros();
    }

    private void CmbSubgrupo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_suprimindoFiltro) return;
        AplicarFiltros();
    }

    private void BtnLimparFiltros_Click(object sender, RoutedEventArgs e)
    {
        // Both indexes are reset under the flag, then the subgroup list is rebuilt for all groups
        // and filtering runs once.
        _suprimindoFiltro = true;
        CmbGrupo.SelectedIndex = 0;
        CmbSubgrupo.SelectedIndex = 0;
        _suprimindoFiltro = false;
        CarregarSubgrupos(null);
        AplicarFiltros();
    }

    // ========================================
    // BUSCA + FILTROS
    // ========================================

    private void AplicarFiltros()
    {
        var texto = TxtBusca.Text.Trim().ToUpperInvariant();
        var grupoSel = CmbGrupo.SelectedIndex <= 0 ? null : CmbGrupo.SelectedItem as string;
        var subSel = CmbSubgrupo.SelectedIndex <= 0 ? null : CmbSubgrupo.SelectedItem as string;

        // The filters are chained on a lazy query and run once by ToList. The grid gets a fresh
        // list, and the text, group and subgroup conditions must all hold.
        IEnumerable<Produto> query = _todosProdutos;

        // Filtro por texto
        if (!string.IsNullOrEmpty(texto))
        {
            // Code, name and reference are compared in uppercase; barcode and NCM are compared as
            // stored.
            query = query.Where(p =>
                (p.CodigoProduto?.ToUpperInvariant().Contains(texto) ?? false) ||
                (p.Nome?.ToUpperInvariant().Contains(texto) ?? false) ||
                (p.Referencia?.ToUpperInvariant().Contains(texto) ?? false) ||
                (p.CodigoBarras?.Contains(texto) ?? false) ||
                (p.Ncm?.Contains(texto) ?? false)
            );
        }

        // Filtro por grupo
        if (grupoSel != null)
            query = query.Where(p => p.GrupoDescricao == grupoSel);

        // Filtro por subgrupo
        if (subSel != null)
            query = query.Where(p => p.SubgrupoDescricao == subSel);

        var filtrados = query.ToList();
        GridProdutos.ItemsSource = filtrados;
        AtualizarContador(filtrados.Count);
    }

    private void TxtBusca_TextChanged(object sender, TextChangedEventArgs e)
    {
        AplicarFiltros();
    }

    /// <summary>
    /// Interceta Enter/Seta Down no TextBox para passar foco ao grid; Esc fecha a janela.
    /// </summary>
    private void TxtBusca_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter || e.Key == Key.Down)
        {
            GridProdutos.Focus();
            if (GridProdutos.Items.Count > 0)
                GridProdutos.SelectedIndex = 0;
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
        TxtContador.Text = $"{total} produto(s)";
    }

    private void AtualizarSelecionados()
    {
        // Counts marks across all products, not only the rows visible in the grid.
        var count = _todosProdutos.Count(p => p.IsSelected);
        TxtSelecionados.Text = $"{count} selecionado(s)";
    }

    // ========================================
    // SELECAO EM MASSA (CHECKBOXES)
    // ========================================

    /// <summary>
    /// Chamado quando o checkbox de um produto e clicado.
    /// Atualiza o texto "N selecionado(s)".
    /// </summary>
    private void CheckBox_Click(object sender, RoutedEventArgs e)
    {
        AtualizarSelecionados();
    }

    /// <summary>
    /// Chamado quando o checkbox do cabecalho e clicado.
    /// Marca/desmarca todos os produtos visiveis no grid.
    /// </summary>
    private void ChkTodos_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not CheckBox chk) return;
        var marcar = chk.IsChecked == true;
        // ItemsSource is always one of the List<Produto> values set in this class, so the header
        // box marks or clears only the rows shown by the current filter.
        if (GridProdutos.ItemsSource is IEnumerable<Produto> produtosVisiveis)
        {
            foreach (var p in produtosVisiveis)
                p.IsSelected = marcar;
        }
        // Items.Refresh redraws the rows so their checkboxes show the flags changed in code.
        GridProdutos.Items.Refresh();
        AtualizarSelecionados();
    }

    // ========================================
    // EVENTOS DO GRID
    // ========================================

    private void GridProdutos_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (GridProdutos.SelectedItem is Produto selecionado)
        {
            // Duplo-clique: desmarcar tudo e usar apenas o selecionado como resultado
            foreach (var p in _todosProdutos)
                p.IsSelected = false;
            selecionado.IsSelected = true;
            // Confirmar then finds exactly one marked product and returns it.
            Confirmar();
        }
    }

    /// <summary>
    /// Enter confirma, Esc fecha, Space marca/desmarca o produto selecionado no grid.
    /// </summary>
    private void GridProdutos_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            // Handled stops the DataGrid's own Enter handling, which would move the selection down
            // a row, so the row confirmed is the one the user sees.
            Confirmar();
            e.Handled = true;
        }
        else if (e.Key == Key.Escape)
        {
            DialogResult = false;
            Close();
            e.Handled = true;
        }
        else if (e.Key == Key.Space)
        {
            // Space: marcar/desmarcar o produto selecionado no grid
            if (GridProdutos.SelectedItem is Produto selecionado)
            {
                // The refresh and the count update show the toggle at once; Handled stops the grid
                // from also processing Space.
                selecionado.IsSelected = !selecionado.IsSelected;
                GridProdutos.Items.Refresh();
                AtualizarSelecionados();
                e.Handled = true;
            }
        }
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
        // Verifica se ha produtos marcados; se nao, usa o produto focado
        ProdutosSelecionados = _todosProdutos.Where(p => p.IsSelected).ToList();

        // With none marked and row P2 selected, the list becomes [P2]. With none marked and no
        // selected row, it stays empty and the warning below is shown.
        if (ProdutosSelecionados.Count == 0)
        {
            if (GridProdutos.SelectedItem is Produto selecionado)
                ProdutosSelecionados.Add(selecionado);
        }

        if (ProdutosSelecionados.Count > 0)
        {
            // Retrocompatibilidade: ProdutoSelecionado = primeiro da lista
            ProdutoSelecionado = ProdutosSelecionados.First();
            DialogResult = true;
            Close();
        }
        else
        {
            // The window stays open so the user can mark or select a product and confirm again.
            MessageBox.Show("Selecione pelo menos um produto.", "Atenção",
                MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }
}
