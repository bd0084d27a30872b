/*
 * Hosts the screen bound to CteViewModel, resolved from the application's service container; a
 * double-click on the grid runs VisualizarCommand only when it can execute.
 */
using ERP.Virtual.Services;
using System.Windows.Controls;
using ERP.Virtual.ViewModels;
using ERP.Virtual.ViewModels.Fiscal;
using System.Windows.Input;

namespace ERP.Virtual.Views.Fiscal;

public partial class CteView : UserControl
{
    public CteView()
    {
        InitializeComponent();
        DataContext = App.GetService<CteViewModel>();
    }

    private void DataGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (DataContext is CteViewModel vm && vm.VisualizarCommand.CanExecute(null))
        {
            vm.VisualizarCommand.Execute(null);
        }
    }
}
