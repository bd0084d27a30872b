/*
 * Code-behind for the purchase-order view; it only loads its XAML.
 */
using System.Windows.Controls;
using ERP.Virtual.ViewModels.Compras;

namespace ERP.Virtual.Views.Compras;

public partial class PedidoCompraView : UserControl
{
    public PedidoCompraView() => InitializeComponent();
}
