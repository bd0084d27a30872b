/*
 * Code-behind for a view with an editable item grid and decimal text fields. It tracks the current
 * view model through DataContextChanged, so it can react to the view model's item-added event by
 * selecting that item's row and opening its column-4 cell for editing. Decimal text boxes select
 * all their text on focus or click and are reformatted when they lose focus. After an edit
 * commits, the grid moves to the next cell in a fixed column order. The Down and Delete keys run
 * the view model's add and remove commands. The guard flag _navegandoCelula and the
 * _pendingSelectAll table are shared across handlers to keep deferred work and mouse-down/mouse-up
 * pairs in step.
 */
using ERP.Virtual.Models.Comercial;
using ERP.Virtual.ViewModels.Comercial;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace ERP.Virtual.Views.Comercial
{
    public partial class OrcamentoView : UserControl
    {
        /// <summary>
        /// Null whenever the DataContext is not an OrcamentoViewModel; it is kept so the event
        /// subscription can be undone when the context changes.
        /// </summary>
        private OrcamentoViewModel? _vm;
        // flag anti-reentrância para navegação de célula (Enter/Tab)
        private bool _navegandoCelula = false;

        public OrcamentoView()
        {
            InitializeComponent();
            DataContextChanged += OnDataContextChanged;
        }

        private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Detaching from the previous view model first stops it from still calling
            // OnItemAdicionado on this view after the context has moved on.
            if (_vm != null) _vm.ItemAdicionado -= OnItemAdicionado;
            _vm = e.NewValue as OrcamentoViewModel;
            if (_vm != null) _vm.ItemAdicionado += OnItemAdicionado;
        }

        // Ao adicionar item: foca célula Nome (col 4) e abre edição
        // Usa referência direta ao item (não índice por Count-1) para evitar disparo prematuro
        private void OnItemAdicionado(OrcamentoItem primeiroItem)
        {
            // Deferred at Background priority so the grid has produced rows for the new item
            // before selection and editing are attempted.
            Dispatcher.BeginInvoke(() =>
            {
                if (GridItens == null || GridItens.Items.Count == 0) return;
                int row = -1;
                // Searches by reference; if the item is not found, the last row is used (with 3
                // items, row becomes 2).
                for (int i = 0; i < GridItens.Items.Count; i++)
                    if (GridItens.Items[i] == primeiroItem) { row = i; break; }
                if (row < 0) row = GridItens.Items.Count - 1;
                GridItens.SelectedIndex = row;
                GridItens.ScrollIntoView(GridItens.Items[row]); // ficha abre no primeiro item, não no último
                // Forces layout so the scrolled-to row has its cell containers before CurrentCell
                // and BeginEdit use them.
                GridItens.UpdateLayout();
                // Skipped when the grid has fewer than five columns, since Columns[4] would not
                // exist.
                if (GridItens.Columns.Count > 4)
                {
                    GridItens.CurrentCell = new DataGridCellInfo(GridItens.Items[row], GridItens.Columns[4]);
                    GridItens.BeginEdit();
                }
            }, System.Windows.Threading.DispatcherPriority.Background);
        }

        // Enter em DescontoPct → move foco para Frete e seleciona
        private void TxtDescontoPct_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter && TxtFrete != null)
            {
                TxtFrete.Focus();
                e.Handled = true;
            }
        }

        // ── Campos decimais controlados pela view: Desconto X% e Frete X.XX ──
        private void ValorField_GotFocus(object sender, RoutedEventArgs e)
        {
            // Deferred to Input priority so it runs after the click's own caret placement, which
            // would otherwise clear the selection.
            if (sender is TextBox tb)
                tb.Dispatcher.BeginInvoke(() => tb.SelectAll(), System.Windows.Threading.DispatcherPriority.Input);
        }
        private void ValorField_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            // Only the first click on an unfocused box is swallowed, so GotFocus selects
            // everything; later clicks place the caret normally.
            if (sender is TextBox tb && !tb.IsFocused) { tb.Focus(); e.Handled = true; }
        }
        private void ValorField_LostFocus(object sender, RoutedEventArgs e)
        {
            // Blank or unparseable text is left as typed; otherwise the value is rewritten with
            // two decimals in the current culture, e.g. "12,5" becomes "12,50" under a
            // comma-decimal culture.
            if (sender is TextBox tb && !string.IsNullOrWhiteSpace(tb.Text)
                && decimal.TryParse(tb.Text.Trim(), System.Globalization.NumberStyles.Any,
                    System.Globalization.CultureInfo.CurrentCulture, out decimal v))
                tb.Text = v.ToString("N2", System.Globalization.CultureInfo.CurrentCulture);
        }

        // ── Campos editáveis da grade de itens: select-all ao focar / select-all ao clicar ──
        private void GridCellValor_GotFocus(object sender, RoutedEventArgs e)
        {
            if (sender is not TextBox tb) return;
            // ConditionalWeakTable.Add throws if the key already exists, hence the Remove first;
            // weak keys let TextBoxes from discarded rows be collected without cleanup.
            _pendingSelectAll.Remove(tb);
            _pendingSelectAll.Add(tb, new object());
            tb.Dispatcher.BeginInvoke(() => tb.SelectAll(), System.Windows.Threading.DispatcherPriority.Input);
        }
        // flag anti-seleção-parcial
        private readonly System.Runtime.CompilerServices.ConditionalWeakTable<TextBox, object> _pendingSelectAll = new();

        // captura mousedown → seleciona tudo no mouseup.
        private void GridCellValor_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            if (sender is not TextBox tb) return;
            // Unlike the plain fields, mouse down is handled even when the box is already focused,
            // so every click ends in a full selection on mouse up.
            if (!tb.IsFocused) tb.Focus();
            _pendingSelectAll.Remove(tb);
            _pendingSelectAll.Add(tb, new object());
            e.Handled = true; // anti-seleção-parcial: impede o TextBox de posicionar o cursor
        }
        private void GridCellValor_PreviewMouseUp(object sender, MouseButtonEventArgs e)
        {
            if (sender is not TextBox tb) return;
            // The pending entry is consumed here, so only the first mouse up after a focus or
            // mouse down selects all.
            if (_pendingSelectAll.TryGetValue(tb, out _))
            {
                _pendingSelectAll.Remove(tb);
                tb.SelectAll();
                e.Handled = true;
            }
        }
        private void GridCellValor_LostFocus(object sender, RoutedEventArgs e)
        {
            // Empty or unparseable text returns before the source is updated or totals are
            // recalculated.
            if (sender is not TextBox tb || string.IsNullOrWhiteSpace(tb.Text)) return;
            if (!decimal.TryParse(tb.Text.Trim(), System.Globalization.NumberStyles.Any,
                                  System.Globalization.CultureInfo.CurrentCulture, out decimal v)) return;
            // Commit explícito antes de recalcular (evita race com commit do DataGrid)
            var binding = tb.GetBindingExpression(TextBox.TextProperty);
            // Pushes the typed text to the bound property now, so the recalculation below reads
            // the new value rather than waiting for the DataGrid's own commit.
            binding?.UpdateSource();
            // Exibe na precisão correta conforme coluna (Qnt = 3 casas, F$ = 2 casas)
            var path = (binding?.ParentBinding?.Path?.Path) ?? "";
            tb.Text = path.Contains("Quantidade")
                ? v.ToString("N3", System.Globalization.CultureInfo.CurrentCulture)
                : v.ToString("N2", System.Globalization.CultureInfo.CurrentCulture);
            // DataBind priority lets pending binding work finish before totals are recomputed;
            // nothing runs if there is no view model or no current record.
            Dispatcher.BeginInvoke(() =>
            {
                _vm?.OrcamentoAtual?.RecalcularTotais();
            }, System.Windows.Threading.DispatcherPriority.DataBind);
        }

        // Enter/Tab nas colunas editáveis → avança para a próxima célula
        private void GridItens_CellEditEnding(object sender, DataGridCellEditEndingEventArgs e)
        {
            // Cancelled edits (for example Escape) neither write the discount nor move to another
            // cell.
            if (e.EditAction == DataGridEditAction.Cancel) return;
            if (sender is not DataGrid grid) return;
            // anti-reentrância.
            if (_navegandoCelula) return;

            int col = e.Column.DisplayIndex;
            // With no selection (-1), row 0 is assumed.
            int rowIndex = grid.SelectedIndex >= 0 ? grid.SelectedIndex : 0;

            // ao sair da celula DescontoPct (col 7), grava o valor e atualiza a coluna 6.
            if (col == 7 && e.EditingElement is TextBox descBox)
            {
                // Writes the discount to the source before the deferred refresh reads
                // PercentualDesconto back.
                descBox.GetBindingExpression(TextBox.TextProperty)?.UpdateSource();
                // Rewrites the column-6 TextBlock from the item's PercentualDesconto; if that row
                // is not realized, GetDataGridCell returns null and nothing changes, and any
                // exception is swallowed.
                Dispatcher.BeginInvoke(() =>
                {
                    try
                    {
                        if (rowIndex < 0 || rowIndex >= grid.Items.Count) return;
                        if (grid.Columns.Count <= 6) return;
                        var cell = GetDataGridCell(grid, rowIndex, 6);
                        if (cell?.Content is TextBlock tb && grid.Items[rowIndex] is OrcamentoItem it)
                            tb.Text = it.PercentualDesconto.ToString("N2",
                                System.Globalization.CultureInfo.CurrentCulture);
                    }
                    catch { }
                }, System.Windows.Threading.DispatcherPriority.Render);
            }

            // Navegacao de celula: computa destino antes de agendar.
            int nextCol;
            int nextRow;
            // Example: committing column 5 on row 2 targets column 4 on row 3, and committing
            // column 6 on row 2 targets column 7 on row 2; other columns do not move.
            switch (col)
            {
                case 4: // Nome -> Qnt
                    nextCol = 5; nextRow = rowIndex; break;
                case 5: // Qnt -> Nome da proxima linha
                    nextCol = 4; nextRow = rowIndex + 1; break;
                case 6: // F$ -> C% desconto
                    nextCol = 7; nextRow = rowIndex; break;
                case 7: // C% desconto -> Nome da proxima
                    nextCol = 4; nextRow = rowIndex + 1; break;
                default:
                    return;
            }

            // A commit made by a mouse click keeps the cell the user clicked; only keyboard commits
            // move the edit.
            if (Mouse.LeftButton == MouseButtonState.Pressed) return;

            // Stays true until the deferred move runs, so any CellEditEnding raised while the move
            // changes CurrentCell or calls BeginEdit returns early instead of scheduling a second
            // move; finally clears it even on exception.
            _navegandoCelula = true;
            Dispatcher.BeginInvoke(() =>
            {
                try
                {
                    if (grid.Items.Count == 0) return;
                    int row = nextRow;
                    // Past the last row no item is added and the edit simply ends; new rows come
                    // only from the Down key.
                    if (row >= grid.Items.Count) return;
                    grid.SelectedIndex = row;
                    grid.ScrollIntoView(grid.Items[row]);
                    grid.CurrentCell = new DataGridCellInfo(grid.Items[row], grid.Columns[nextCol]);
                    grid.BeginEdit();
                }
                finally
                {
                    _navegandoCelula = false;
                }
            }, System.Windows.Threading.DispatcherPriority.Background);
        }

        private static DataGridCell? GetDataGridCell(DataGrid grid, int rowIndex, int colIndex)
        {
            try
            {
                // Virtualized rows have no container, so off-screen rows yield null.
                if (grid.ItemContainerGenerator.ContainerFromIndex(rowIndex) is not DataGridRow row) return null;
                var presenter = FindVisualChild<System.Windows.Controls.Primitives.DataGridCellsPresenter>(row);
                return presenter?.ItemContainerGenerator.ContainerFromIndex(colIndex) as DataGridCell;
            }
            catch { return null; }
        }

        /// <summary>
        /// Depth-first search that returns the first descendant of type T in child order, or null
        /// if there is none.
        /// </summary>
        private static T? FindVisualChild<T>(DependencyObject parent) where T : DependencyObject
        {
            for (int i = 0; i < System.Windows.Media.VisualTreeHelper.GetChildrenCount(parent); i++)
            {
                var child = System.Windows.Media.VisualTreeHelper.GetChild(parent, i);
                if (child is T t) return t;
                var found = FindVisualChild<T>(child);
                if (found != null) return found;
            }
            return null;
        }

        // Seta para baixo na última linha / Del na grade de itens
        private void GridItens_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // With no view model or while IsVisualizando is true, keys pass through to the grid
            // untouched.
            if (_vm == null || _vm.IsVisualizando) return;
            if (sender is not DataGrid grid) return;

            switch (e.Key)
            {
                case Key.Down:
                    // An empty grid, or a selection on the last row, turns Down into an add when
                    // the command allows it; elsewhere Down moves the selection as usual.
                    if ((grid.Items.Count == 0 || (grid.SelectedIndex >= 0
                            && grid.SelectedIndex == grid.Items.Count - 1))
                        && _vm.AdicionarItemCommand.CanExecute(null))
                    {
                        _vm.AdicionarItemCommand.Execute(null);
                        e.Handled = true;
                    }
                    break;

                case Key.Delete:
                    // Não intercepta Delete dentro do campo de texto em edição
                    if (e.OriginalSource is TextBox) return;
                    // Reads the grid's non-public IsEditing property by reflection; if it is true,
                    // Delete goes to the editor. If the property is absent, the result is null and
                    // removal proceeds.
                    if (grid.GetType().GetProperty("IsEditing",
                            System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)
                        ?.GetValue(grid) as bool? == true) return;

                    // Marking the key handled keeps the DataGrid from also running its own row
                    // deletion.
                    if (_vm.ItemSelecionado != null && _vm.RemoverItemCommand.CanExecute(null))
                    {
                        _vm.RemoverItemCommand.Execute(null);
                        e.Handled = true;
                    }
                    break;
            }
        }
    }
}
