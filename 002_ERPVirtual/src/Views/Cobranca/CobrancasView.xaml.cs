/*
 * Code-behind for a WPF user control that only loads its XAML-defined content.
 */
using System.Windows.Controls;

namespace ERP.Virtual.Views.Cobranca;

public partial class CobrancasView : UserControl
{
    public CobrancasView()
    {
        InitializeComponent();
    }
}
