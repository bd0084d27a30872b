/*
 * Code-behind for ContasPagarView that only loads its XAML layout. Any behaviour comes from the
 * markup and its bindings.
 */
using System.Windows;
using System.Windows.Controls;
using ERP.Virtual.Models.Financeiro;
using ERP.Virtual.ViewModels.Financeiro;

namespace ERP.Virtual.Views.Financeiro
{
    public partial class ContasPagarView : UserControl
    {
        public ContasPagarView()
        {
            InitializeComponent();
        }
    }
}
