using System.Windows.Controls;
using ERP.Virtual.Helpers;
using ERP.Virtual.Services;
using ERP.Virtual.ViewModels;

namespace ERP.Virtual.Views.Fiscal;

/// <summary>
/// Tela de cadastro e gerenciamento das regras CFOP × Tributo.
/// </summary>
public partial class CfopTributoView : UserControl
{
    /// <summary>
    /// Code-behind only builds the view; no data context is assigned here.
    /// </summary>
    public CfopTributoView()
    {
        InitializeComponent();
    }
}
