/*
 * Only loads the control's XAML layout in its constructor and adds no logic.
 */
using System.Windows.Controls;

namespace ERP.Virtual.Views.Logistica;

public partial class EntregaRotaView : UserControl
{
    public EntregaRotaView()
    {
        InitializeComponent();
    }
}
