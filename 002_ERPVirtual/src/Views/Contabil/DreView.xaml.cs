/*
 * Code-behind for DreView that only loads its XAML layout and adds no behaviour.
 */
using System.Windows;
using System.Windows.Controls;
using ERP.Virtual.ViewModels.Contabil;

namespace ERP.Virtual.Views.Contabil
{
    public partial class DreView : UserControl
    {
        public DreView()
        {
            InitializeComponent();
        }
    }
}
