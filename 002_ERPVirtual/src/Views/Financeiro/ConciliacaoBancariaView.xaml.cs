/*
 * Code-behind for ConciliacaoBancariaView that only loads its XAML layout and adds no behaviour.
 */
using System.Windows;
using System.Windows.Controls;

namespace ERP.Virtual.Views.Financeiro
{
    public partial class ConciliacaoBancariaView : UserControl
    {
        public ConciliacaoBancariaView()
        {
            InitializeComponent();
        }
    }
}
