/*
 * Code-behind for BancoView that only loads its XAML layout and adds no behaviour of its own.
 */
using System.Windows;
using System.Windows.Controls;
using ERP.Virtual.Models.Financeiro;

namespace ERP.Virtual.Views.Financeiro
{
    public partial class BancoView : UserControl
    {
        public BancoView()
        {
            InitializeComponent();
        }
    }
}
