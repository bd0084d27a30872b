using System.Windows.Controls;

namespace ERP.Virtual.Views.Cadastros
{
    public partial class UsuarioView : UserControl
    {
        /// <summary>
        /// The user screen has no code-behind logic beyond loading its XAML.
        /// </summary>
        public UsuarioView()
        {
            InitializeComponent();
        }
    }
}
