using ERP.Virtual.Helpers;
using ERP.Virtual.Services;
using System.Windows.Controls;

namespace ERP.Virtual.Views.Fiscal;

/// <summary>
/// Tela de consulta de NF-e emitidas contra o CNPJ da empresa na SEFAZ.
/// </summary>
public partial class DistribuicaoDFeView : UserControl
{
    /// <summary>
    /// Code-behind only builds the view; no data context is assigned here.
    /// </summary>
    public DistribuicaoDFeView()
    {
        InitializeComponent();
    }
}
