/*
 * Code-behind that takes a view model from the app's service container, binds it, and hands it an
 * id to load.
 */
using System;
using System.Windows.Controls;
using ERP.Virtual.ViewModels.Cobranca;

namespace ERP.Virtual.Views.Cobranca;

public partial class DetalheCobrancaView : UserControl
{
    private readonly DetalheCobrancaViewModel _vm;

    public DetalheCobrancaView()
    {
        InitializeComponent();
        _vm = App.GetService<DetalheCobrancaViewModel>();
        DataContext = _vm;
    }

    /// <summary>
    /// Callers cannot await this async void method and continue before loading completes.
    /// </summary>
    public async void Carregar(Guid cobrancaId)
    {
        await _vm.CarregarAsync(cobrancaId);
    }
}
