/*
 * Code-behind for BalancoPatrimonialView that only loads its XAML layout and adds no behaviour.
 */
using System.Windows.Controls;
using ERP.Virtual.ViewModels.Contabil;

namespace ERP.Virtual.Views.Contabil
{
    public partial class BalancoPatrimonialView : UserControl
    {
        public BalancoPatrimonialView()
        {
            InitializeComponent();
        }
    }
}
