using System;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using System.Text.RegularExpressions;
using ERP.Virtual.ViewModels.Comercial;
using ERP.Virtual.Models.Comercial;

namespace ERP.Virtual.Views.Comercial;

public partial class PedidoVendaView : System.Windows.Controls.UserControl
{
    /// <summary>
    /// Holds the view model whose ItemAdicionado event is subscribed, so the handler can be removed
    /// when the DataContext changes.
    /// </summary>
    private PedidoVendaViewModel? _vm;
    /// <summary>
    /// True while a programmatic cell move is queued; CellEditEnding ignores edits that end during
    /// it, so the BeginEdit it triggers does not start another move.
    /// </summary>
    private bool _navegandoCelula;

    public PedidoVendaView()
    {
        InitializeComponent();

        // Ouve quando um item e adicionado para focar na celula correta
        DataContextChanged += OnDataContextChanged;
    }

    private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        // Unsubscribe from the previous view model first, or a replaced view model keeps this view
        // alive and still moves focus in it.
        if (_vm is not null)
            _vm.ItemAdicionado -= OnItemAdicionado;

        _vm = e.NewValue as PedidoVendaViewModel;

        if (_vm is not null)
            _vm.ItemAdicionado += OnItemAdicionado;
    }

    /// <summary>
    /// Selects the row of the added item and opens column 4 for editing once the grid has laid out
    /// the new row.
    /// </summary>
    private void OnItemAdicionado(PedidoVendaItem primeiroItem)
    {
        // O DataGrid precisa de layout pass antes de poder focar uma celula (virtualizacao).
        // DispatcherPriority.Background aguarda a fila de renderizacao terminar.
        Dispatcher.BeginInvoke(() =>
        {
            // The grid may be emptied before the queued callback runs.
            if (GridItens is null || GridItens.Items.Count == 0)
                return;

            // Localiza o indice do item adicionado sem assumir que esta no final
            int targetIndex = -1;
            for (int i = 0; i < GridItens.Items.Count; i++)
            {
                if (ReferenceEquals(GridItens.Items[i], primeiroItem))
                {
                    targetIndex = i;
                    break;
                }
            }

            // Fallback: usa o ultimo item se nao encontrar (nao deve acontecer)
            if (targetIndex < 0)
                targetIndex = GridItens.Items.Count - 1;

            // Select before ScrollIntoView and UpdateLayout so the row container exists when
            // CurrentCell is set.
            GridItens.SelectedIndex = targetIndex;
            GridItens.ScrollIntoView(GridItens.Items[targetIndex]);

            // Forca layout para garantir que as celulas existam antes de focar
            GridItens.UpdateLayout();

            // Foca a coluna Produto (indice 4) imediatamente, sem atravessar nenhuma coluna inicial
            if (GridItens.Columns.Count > 4)
            {
                // Column 4 is addressed by position, so reordering the grid columns moves where a
                // new item starts editing.
                GridItens.CurrentCell = new DataGridCellInfo(GridItens.Items[targetIndex], GridItens.Columns[4]);
                GridItens.BeginEdit();
            }

        }, DispatcherPriority.Background);
    }

    // --- Desconto %: Enter pula direto pro campo Frete ---

    private void TxtDescontoPct_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        // Enter: move foco pro campo Frete
        if (e.Key != System.Windows.Input.Key.Enter && e.Key != System.Windows.Input.Key.Return)
            return;

        e.Handled = true;

        // Atualiza binding antes de mudar o foco
        if (sender is System.Windows.Controls.TextBox tb)
            tb.GetBindingExpression(System.Windows.Controls.TextBox.TextProperty)?.UpdateSource();

        TxtFrete?.Focus();
    }

    // --- CEP: aceita apenas digitos, mascara automatica, busca ao completar 8 digitos ---

    private void TxtCep_PreviewTextInput(object sender, System.Windows.Input.TextCompositionEventArgs e)
    {
        // Passa apenas digitos
        e.Handled = !e.Text.All(char.IsDigit);
    }

    private void TxtCep_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        // Bloqueia Space caso o PreviewTextInput nao cubra (ex: IME)
        if (e.Key == System.Windows.Input.Key.Space)
            e.Handled = true;
    }

    private async void TxtCep_LostFocus(object sender, System.Windows.RoutedEventArgs e)
    {
        // In view-only mode the text is left as it was and no lookup runs.
        if (_vm is null || _vm.IsVisualizando) return;
        if (sender is not System.Windows.Controls.TextBox tb) return;

        // Strips any mask or pasted separators, so "12345-678" and "12345678" both give eight
        // digits.
        string digits = Regex.Replace(tb.Text ?? "", @"\D", "");
        if (digits.Length == 0) return;

        // Aplica mascara visual NNNNN-NNN
        tb.Text = digits.Length >= 5
            ? $"{digits[..5]}-{digits[5..Math.Min(digits.Length, 8)]}"
            : digits;

        // Forca propagacao do valor pro ViewModel
        tb.GetBindingExpression(System.Windows.Controls.TextBox.TextProperty)?.UpdateSource();

        // The lookup runs only for exactly eight digits; a longer paste keeps its masked first
        // eight digits, but no lookup is made.
        if (digits.Length == 8)
            await _vm.BuscarCepAsync(digits);
    }

    // Seleciona todo o conteudo ao focar em campos de valor (Desconto $, Frete)
    private void ValorField_GotFocus(object sender, RoutedEventArgs e)
    {
        // Deferred so the selection is applied after the mouse or keyboard focus handling, which
        // would otherwise clear it.
        if (sender is TextBox tb)
            tb.Dispatcher.BeginInvoke(() => tb.SelectAll(), DispatcherPriority.Input);
    }

    // Clique unico no campo de valor: da foco e seleciona, sem precisar de duplo-clique
    private void ValorField_PreviewMouseDown(object sender, MouseButtonEventArgs e)
    {
        // Only the first click is swallowed, so later clicks inside a focused field can still
        // place the cursor.
        if (sender is TextBox tb && !tb.IsFocused)
        {
            tb.Focus();
            e.Handled = true;
        }
    }

    // Formata o valor com "N2" quando o campo perde o foco
    private void ValorField_LostFocus(object sender, RoutedEventArgs e)
    {
        if (sender is not TextBox tb || string.IsNullOrWhiteSpace(tb.Text)) return;

        // NumberStyles.Any with the current culture accepts group separators and currency symbols;
        // text that fails to parse is left as typed.
        if (decimal.TryParse(tb.Text.Trim(), NumberStyles.Any, CultureInfo.CurrentCulture, out decimal val))
            tb.Text = val.ToString("N2", CultureInfo.CurrentCulture);
    }

    // ---- Celulas do grid de itens: seleciona tudo ao focar, toggle ao clicar ----

    // Rastreia se cada TextBox precisa de SelectAll no proximo Click
    // ConditionalWeakTable evita leak de referencias fortes
    private readonly System.Runtime.CompilerServices.ConditionalWeakTable<TextBox, object> _pendingSelectAll = new();

    // Recebe foco por teclado (Tab): seleciona tudo imediatamente
    private void GridCellValor_GotFocus(object sender, RoutedEventArgs e)
    {
        // Remove before Add because ConditionalWeakTable.Add throws when the key already exists.
        if (sender is not TextBox tb) return;
        _pendingSelectAll.Remove(tb);
        _pendingSelectAll.Add(tb, new object());
        tb.Dispatcher.BeginInvoke(() => tb.SelectAll(), DispatcherPriority.Input);
    }

    // Clique no TextBox:
    //   - Campo nao focado: da o foco (GotFocus vai fazer SelectAll)
    //   - Campo ja focado: Handled=true impede o TextBox de reposicionar o cursor,
    //     preservando a selecao. PreviewMouseUp fara o SelectAll efetivo.
    private void GridCellValor_PreviewMouseDown(object sender, MouseButtonEventArgs e)
    {
        if (sender is not TextBox tb) return;
        if (!tb.IsFocused)
        {
            tb.Focus();
            _pendingSelectAll.Remove(tb);
            _pendingSelectAll.Add(tb, new object());
            e.Handled = true;
            return;
        }

        // Ja focado: intercepta o posicionamento do cursor e agenda SelectAll no MouseUp
        _pendingSelectAll.Remove(tb);
        _pendingSelectAll.Add(tb, new object());
        e.Handled = true;
    }

    // PreviewMouseUp: apos o ciclo de click terminar, faz o SelectAll efetivo
    private void GridCellValor_PreviewMouseUp(object sender, MouseButtonEventArgs e)
    {
        if (sender is not TextBox tb) return;
        // Only a click recorded by PreviewMouseDown triggers SelectAll here; the entry is
        // consumed, so the next mouse up does not select again.
        if (_pendingSelectAll.TryGetValue(tb, out _))
        {
            _pendingSelectAll.Remove(tb);
            tb.SelectAll();
            e.Handled = true;
        }
    }

    // Formata o valor ao sair da celula: N3 para Quantidade, N2 para os demais
    private void GridCellValor_LostFocus(object sender, RoutedEventArgs e)
    {
        if (sender is not TextBox tb || string.IsNullOrWhiteSpace(tb.Text)) return;
        if (!decimal.TryParse(tb.Text.Trim(), NumberStyles.Any, CultureInfo.CurrentCulture, out decimal v)) return;

        // Força o BindingExpression a atualizar a source ANTES do RecalcularTotais.
        // Necessário quando o usuário pressiona Tab direto (sem pressionar Enter) — o WPF
        // não garante que o binding foi flusheado para o model antes do LostFocus atual
        // concluir. Sem isso, o calcularTotais lê o valor antigo da quantidade.
        var bindingExpr = tb.GetBindingExpression(System.Windows.Controls.TextBox.TextProperty);
        bindingExpr?.UpdateSource();

        // Formata o display baseado na propriedade do binding, não no header localizado
        string etq = bindingExpr?.ParentBinding?.Path?.Path ?? "";
        // Matches on the binding path, so any property whose path contains "Quantidade" gets three
        // decimals.
        tb.Text = etq.Contains("Quantidade")
            ? v.ToString("N3", CultureInfo.CurrentCulture)
            : v.ToString("N2", CultureInfo.CurrentCulture);

        // Despacha o RecalcularTotais pelo dispatcher, garantindo que o binding
        // do valor/desconto/preço unit. flusheado acima já propagou para o Model antes do cálculo
        // rodar.
        Dispatcher.BeginInvoke(() =>
        {
            // Runs at Background priority, after the value pushed to the source above has reached
            // the model.
            _vm?.PedidoAtual?.RecalcularTotais();
        }, DispatcherPriority.Background);
    }

    // Ao encerrar a edicao de uma celula: sincroniza o Desconto % exibido e navega para a proxima celula
    private void GridItens_CellEditEnding(object sender, DataGridCellEditEndingEventArgs e)
    {
        // Ignora quando a edicao foi cancelada
        if (e.EditAction == DataGridEditAction.Cancel) return;

        // Shows the refreshed Desconto % in the display cell of the same row and then moves the
        // edit to the next cell.
        var grid = sender as DataGrid;
        if (grid is null) return;

        // Nao reage enquanto a navegacao programatica (BeginEdit) estiver em andamento
        if (_navegandoCelula) return;

        int colIndex = e.Column.DisplayIndex;
        // With no selected row, row 0 is assumed.
        int rowIndex = grid.SelectedIndex >= 0 ? grid.SelectedIndex : 0;

        // Coluna 7: sincroniza o text box visual do Desconto % (coluna 6) para mostrar o valor formatado (ex: "10,00")
        if (colIndex == 7)
        {
            // Column 7 changes the discount percentage shown in column 6, so the read-only
            // TextBlock of column 6 is rewritten from the model.
            if (e.EditingElement is TextBox editBox)
            {
                // Forca o binding a atualizar o model antes de ler do grid
                editBox.GetBindingExpression(TextBox.TextProperty)?.UpdateSource();

                // Atualiza o text box da celula visivel apos o binding propagar
                Dispatcher.BeginInvoke(() =>
                {
                    try
                    {
                        // The row may have been removed before this deferred callback runs.
                        if (rowIndex < 0 || rowIndex >= grid.Items.Count) return;
                        if (grid.Columns.Count <= 6) return;

                        var cell = GetDataGridCell(grid, rowIndex, 6);
                        if (cell?.Content is TextBlock tb)
                        {
                            if (grid.Items[rowIndex] is PedidoVendaItem item)
                                tb.Text = item.PercentualDesconto.ToString("N2", CultureInfo.CurrentCulture);
                        }
                    }
                    catch
                    {
                        // Nao derruba a aplicacao se o mapeamento de coluna/celula falhar em runtime
                    }
                }, DispatcherPriority.Render);
            }
        }

        // Calcula a proxima celula sem modificar flags ainda
        var next = colIndex switch
        {
            4 => (5, rowIndex),       // Produto -> coluna 5
            5 => (4, rowIndex + 1),   // coluna 5 -> linha abaixo, coluna 4
            6 => (7, rowIndex),       // Desconto % -> coluna 7
            7 => (4, rowIndex + 1),   // coluna 7 -> linha abaixo, coluna 4
            _ => (-1, -1),
        };
        // Columns other than 4 to 7 end their edit without moving the cursor.
        if (next.Item1 < 0) return;

        // A commit made by a mouse click keeps the cell the user clicked; only keyboard commits
        // move the edit.
        if (Mouse.LeftButton == MouseButtonState.Pressed) return;

        // Marca flag ANTES do Dispatcher para impedir recursao em qualquer condicao de saida
        _navegandoCelula = true;

        Dispatcher.BeginInvoke(() =>
        {
            // try/finally garante que a flag sempre e limpa, independente de early-return ou excecao
            try
            {
                // Items can be removed between scheduling and running, so bounds are checked again
                // here.
                if (grid.Items.Count == 0) return;
                int targetRow = next.Item2;
                // On the last row, moving down stops here instead of adding a line; a new line
                // comes from Enter, Down, F4 or Insert.
                if (targetRow >= grid.Items.Count) return;

                grid.SelectedIndex = targetRow;
                grid.ScrollIntoView(grid.Items[targetRow]);
                // The column is taken by index into Columns, while colIndex came from
                // DisplayIndex; both agree only while the columns stay in their declared order.
                grid.CurrentCell = new DataGridCellInfo(grid.Items[targetRow], grid.Columns[next.Item1]);
                grid.BeginEdit();
            }
            finally
            {
                _navegandoCelula = false;
            }
        }, DispatcherPriority.Background);
    }

    /// <summary>
    /// Obtém o DataGridCell visual para o item/coluna especificados.
    /// Nota: depende dos templates gerados pelo WPF (DataGridRow -> DataGridCellsPresenter).
    /// Pode quebrar se o template do DataGridRow for sobrescrito globalmente ou se a virtualização
    /// retornar null de imediato.
    /// </summary>
    private static DataGridCell? GetDataGridCell(DataGrid grid, int rowIndex, int colIndex)
    {
        try
        {
            // Returns null for rows not realized by virtualization, and callers then skip the
            // update.
            var row = grid.ItemContainerGenerator.ContainerFromIndex(rowIndex) as DataGridRow;
            if (row is null) return null;
            var presenter = FindVisualChild<System.Windows.Controls.Primitives.DataGridCellsPresenter>(row);
            if (presenter is null) return null;
            return presenter.ItemContainerGenerator.ContainerFromIndex(colIndex) as DataGridCell;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Depth-first search that returns the first visual descendant of type T, or null.
    /// </summary>
    private static T? FindVisualChild<T>(DependencyObject parent) where T : DependencyObject
    {
        for (int i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
        {
            var child = VisualTreeHelper.GetChild(parent, i);
            if (child is T found) return found;
            var result = FindVisualChild<T>(child);
            if (result is not null) return result;
        }
        return null;
    }

    // F4/Insert = Incluir, Delete = Excluir no grid de itens do pedido de venda
    private void GridItens_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Visualizar: bloqueamos adicao/remocao de itens
        if (_vm is null || _vm.IsVisualizando)
            return;

        if (sender is not System.Windows.Controls.DataGrid grid) return;

        switch (e.Key)
        {
            // Enter fora de edicao: adiciona item se o grid estiver vazio ou a coluna atual for Produto/Descricao/Item
            case System.Windows.Input.Key.Enter:
            {
                // IsEditing is not public on DataGrid, so it is read by reflection; if the
                // property cannot be found, the grid counts as not editing.
                var isEditing = (bool?)grid.GetType()
                    .GetProperty("IsEditing", BindingFlags.NonPublic | BindingFlags.Instance)
                    ?.GetValue(grid) ?? false;
                if (isEditing) break;

                // Compares against the visible header text, so renaming or translating a header
                // turns off Enter-to-add in that column.
                string header = grid.CurrentColumn?.Header?.ToString() ?? "";
                bool colunaItem = header == "Produto" || header == "Descricao" || header == "Item";

                if ((colunaItem || grid.Items.Count == 0)
                    && _vm.AdicionarItemCommand.CanExecute(null))
                {
                    _vm.AdicionarItemCommand.Execute(null);
                    e.Handled = true;
                }
                break;
            }

            // Seta para baixo: grid vazio OU ultima linha ja focada -> adiciona novo item e foca Produto
            case System.Windows.Input.Key.Down:
            {
                // Down adds a line only from the last row; on other rows the grid handles the key
                // and moves normally.
                if ((grid.Items.Count == 0 || grid.SelectedIndex == grid.Items.Count - 1)
                    && _vm.AdicionarItemCommand.CanExecute(null))
                {
                    _vm.AdicionarItemCommand.Execute(null);
                    e.Handled = true;
                }
                break;
            }

            // F4 e Insert: adiciona item - funciona em qualquer coluna
            case System.Windows.Input.Key.F4:
            case System.Windows.Input.Key.Insert:
                if (_vm.AdicionarItemCommand.CanExecute(null))
                {
                    _vm.AdicionarItemCommand.Execute(null);
                    e.Handled = true;
                }
                break;

            // Delete: remove item selecionado (apenas quando NAO esta em modo de edicao)
            case System.Windows.Input.Key.Delete:
                // CRITICO: nao interceptar durante edicao de celula - Delete precisa apagar caracteres
                var isEdit = (bool?)grid.GetType().GetProperty("IsEditing", BindingFlags.NonPublic | BindingFlags.Instance)?.GetValue(grid) ?? false;
                // During cell editing Delete is left to the TextBox, so it erases characters
                // instead of the row.
                if (isEdit || e.OriginalSource is TextBox) break;
                // Remove o item selecionado
                if (_vm.ItemSelecionado is not null && _vm.RemoverItemCommand.CanExecute(null))
                {
                    _vm.RemoverItemCommand.Execute(null);
                    e.Handled = true;
                }
                break;
        }
    }
}
