/*
 * Code-behind for a WPF user control whose constructor only loads its XAML-defined layout.
 */
using System.Windows;
using System.Windows.Controls;
using ERP.Virtual.ViewModels.Cadastros;

namespace ERP.Virtual.Telas.Cadastros;

public partial class GrupoProdutoView : System.Windows.Controls.UserControl
{
    public GrupoProdutoView()
    {
        InitializeComponent();
    }
}
