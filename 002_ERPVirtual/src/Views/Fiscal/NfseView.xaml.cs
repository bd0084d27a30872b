/*
 * Hosts the screen bound to NfseViewModel, resolved from the application's service container; a
 * double-click on the grid runs VisualizarCommand only when it can execute.
 */
using ERP.Virtual.Services;
using System.Windows.Controls;
using ERP.Virtual.ViewModels;
using ERP.Virtual.ViewModels.Fiscal;
using System.Windows.Input;

namespace ERP.Virtual.Views.Fiscal;

public partial class NfseView : UserControl
{
    public NfseView()
    {
        InitializeComponent();
        DataContext = App.GetService<NfseViewModel>();
    }

    private void Grid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (DataContext is NfseViewModel vm && vm.VisualizarCommand.CanExecute(null))
        {
            vm.VisualizarCommand.Execute(null);
        }
    }
}
