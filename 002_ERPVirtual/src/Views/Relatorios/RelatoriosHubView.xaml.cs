/*
 * Only loads the control's XAML layout in its constructor and adds no logic.
 */
using System.Windows.Controls;

namespace ERP.Virtual.Views.Relatorios;

public partial class RelatoriosHubView : UserControl
{
    public RelatoriosHubView()
    {
        InitializeComponent();
    }
}
