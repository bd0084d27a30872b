/*
 * Hosts the service screen; it only loads its XAML and has no code-behind logic.
 */
using System.Windows.Controls;

namespace ERP.Virtual.Views.Cadastros
{
    public partial class ServicoView : UserControl
    {
        public ServicoView()
        {
            InitializeComponent();
        }
    }
}
