/*
 * Code-behind for EstoqueView that only loads its XAML layout.
 */
using System.Windows.Controls;

namespace ERP.Virtual.Views.Estoque
{
    public partial class EstoqueView : UserControl
    {
        public EstoqueView()
        {
            InitializeComponent();
        }
    }
}
