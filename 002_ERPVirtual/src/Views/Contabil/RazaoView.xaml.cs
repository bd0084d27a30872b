/*
 * Code-behind for RazaoView that only loads its XAML layout and adds no behaviour.
 */
using System.Windows.Controls;
using ERP.Virtual.ViewModels.Contabil;

namespace ERP.Virtual.Views.Contabil
{
    public partial class RazaoView : UserControl
    {
        public RazaoView()
        {
            InitializeComponent();
        }
    }
}
