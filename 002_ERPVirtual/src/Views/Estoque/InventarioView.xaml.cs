/*
 * Loads the layout and, each time Loaded fires, awaits InicializarAsync when the DataContext is an
 * InventarioViewModel, so the view model starts its data work once the control is shown.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using ERP.Virtual.ViewModels.Estoque;

namespace ERP.Virtual.Views.Estoque
{
    public partial class InventarioView : UserControl
    {
        public InventarioView()
        {
            InitializeComponent();
            Loaded += async (_, _) =>
            {
                if (DataContext is InventarioViewModel vm)
                    await vm.InicializarAsync();
            };
        }
    }
}
