/*
 * Code-behind for ContadorEnvioView that only loads its XAML layout and adds no behaviour.
 */
using System.Windows.Controls;
using ERP.Virtual.ViewModels.Contador;

namespace ERP.Virtual.Views.Contador
{
    public partial class ContadorEnvioView : UserControl
    {
        public ContadorEnvioView()
        {
            InitializeComponent();
        }
    }
}
