/*
 * Code-behind for the payment-terms view; it only loads its XAML.
 */
using System.Windows.Controls;
using ERP.Virtual.ViewModels.Comercial;

namespace ERP.Virtual.Views.Comercial;

public partial class CondicaoPagamentoView : UserControl
{
    public CondicaoPagamentoView() => InitializeComponent();
}
