/*
 * Code-behind for the dashboard control; it only loads the XAML.
 */
using System.Windows.Controls;

namespace ERP.Virtual.Views
{
    public partial class DashboardView : UserControl
    {
        public DashboardView()
        {
            InitializeComponent();
        }
    }
}
