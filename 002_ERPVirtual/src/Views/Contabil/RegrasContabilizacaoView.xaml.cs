/*
 * Code-behind for the accounting rules view; it only loads its XAML.
 */
using System.Windows.Controls;
using ERP.Virtual.ViewModels.Contabil;

namespace ERP.Virtual.Views.Contabil;

public partial class RegrasContabilizacaoView : UserControl
{
    public RegrasContabilizacaoView() => InitializeComponent();
}
