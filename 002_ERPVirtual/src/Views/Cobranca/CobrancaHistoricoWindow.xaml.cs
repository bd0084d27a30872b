using ERP.Virtual.ViewModels.Cobranca;
using System.Windows;
using System.Windows.Controls;

namespace ERP.Virtual.Views.Cobranca;

public partial class CobrancaHistoricoWindow : Window
{
    /// <summary>
    /// Construtor — recebe o ViewModel e o define como DataContext da janela.
    /// </summary>
    public CobrancaHistoricoWindow(CobrancaHistoricoViewModel vm)
    {
        InitializeComponent();
        // The view model is passed by the caller; the window does not create it.
        DataContext = vm;
    }
}
