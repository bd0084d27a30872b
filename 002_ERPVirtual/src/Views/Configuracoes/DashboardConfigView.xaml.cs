/*
 * Code-behind for the dashboard configuration view; it only loads its XAML.
 */
using System.Windows.Controls;
using ERP.Virtual.ViewModels.Configuracoes;

namespace ERP.Virtual.Views.Configuracoes;

public partial class DashboardConfigView : UserControl
{
    public DashboardConfigView() => InitializeComponent();
}
