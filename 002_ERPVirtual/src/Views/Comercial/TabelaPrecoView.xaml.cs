/*
 * Code-behind for a user control that only loads its XAML-defined layout.
 */
using System.Windows;
using System.Windows.Controls;

namespace ERP.Virtual.Views.Comercial;

public partial class TabelaPrecoView : System.Windows.Controls.UserControl
{
    public TabelaPrecoView()
    {
        InitializeComponent();
    }
}
