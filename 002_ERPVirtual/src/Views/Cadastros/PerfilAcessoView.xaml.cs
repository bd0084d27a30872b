/*
 * Hosts the access-profile screen with its view model as DataContext; a row double-click invokes
 * the view model's AlterarCommand when the DataContext is of that type.
 */
using System.Windows.Controls;
using System.Windows.Input;
using ERP.Virtual.ViewModels.Cadastros;

namespace ERP.Virtual.Views.Cadastros
{
    public partial class PerfilAcessoView : UserControl
    {
        public PerfilAcessoView()
        {
            InitializeComponent();
        }

        public PerfilAcessoView(PerfilAcessoViewModel viewModel) : this()
        {
            DataContext = viewModel;
        }

        private void Row_DoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (DataContext is PerfilAcessoViewModel vm)
                vm.AlterarCommand.Execute(null);
        }
    }
}
