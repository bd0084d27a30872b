/*
 * Code-behind for SpedView that only loads its XAML layout.
 */
using System.Windows.Controls;

namespace ERP.Virtual.Views.Fiscal
{
    public partial class SpedView : UserControl
    {
        public SpedView()
        {
            InitializeComponent();
        }
    }
}
