using System.Windows;
using System.Windows.Controls;
using ERP.Virtual.ViewModels.Cadastros;

namespace ERP.Virtual.Views.Cadastros
{
    public partial class EmpresaView : UserControl
    {
        public EmpresaView()
        {
            InitializeComponent();
        }

        /// <summary>
        /// With the password typed, the A1 certificate's validity is read again.
        /// </summary>
        private void SenhaCertificado_LostFocus(object sender, RoutedEventArgs e)
        {
            if (DataContext is EmpresaViewModel vm && sender is TextBox txt && !string.IsNullOrEmpty(txt.Text))
                vm.TentarLerValidadeCertificadoComSenha(txt.Text);
        }
    }
}
