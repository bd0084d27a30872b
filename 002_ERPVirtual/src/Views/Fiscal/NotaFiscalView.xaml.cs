/*
 * Handles two UI gestures and leaves data work to NotaFiscalViewModel. It opens a button's context
 * menu on a normal click and sends the header checkbox click to ToggleSelecaoTodos.
 */
using System.Windows;
using System.Windows.Controls;
using ERP.Virtual.Models.Fiscal;
using ERP.Virtual.ViewModels.Fiscal;

namespace ERP.Virtual.Views.Fiscal
{
    public partial class NotaFiscalView : UserControl
    {
        public NotaFiscalView()
        {
            InitializeComponent();
        }

        private void MaisAcoes_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn && btn.ContextMenu != null)
            {
                // The menu is opened in code rather than by a right-click, so the button is set as
                // its placement target before it is shown.
                btn.ContextMenu.PlacementTarget = btn;
                btn.ContextMenu.IsOpen = true;
            }
        }

        private void ChkTodosHeader_Click(object sender, RoutedEventArgs e)
        {
            // Nothing happens when the DataContext is not a NotaFiscalViewModel.
            if (DataContext is NotaFiscalViewModel vm)
                vm.ToggleSelecaoTodos();
        }
    }
}
