/*
 * Code-behind for a user control that only loads its XAML; the constructor sets no DataContext
 * itself.
 */
using System.Windows.Controls;
using ERP.Virtual.Services;
using ERP.Virtual.ViewModels.Administracao;
using Microsoft.Extensions.DependencyInjection;

namespace ERP.Virtual.Views.Administracao
{
    /// <summary>
    /// Interação lógica para LogSistemaView.xaml
    /// </summary>
    public partial class LogSistemaView : UserControl
    {
        public LogSistemaView()
        {
            InitializeComponent();
        }
    }
}
