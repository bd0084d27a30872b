/*
 * Code-behind for ContasReceberView that only loads its XAML layout. Any behaviour comes from the
 * markup and its bindings.
 */
using System.Windows;
using System.Windows.Controls;
using ERP.Virtual.Models.Financeiro;
using ERP.Virtual.ViewModels.Financeiro;
using Microsoft.Win32;

namespace ERP.Virtual.Views.Financeiro
{
    public partial class ContasReceberView : UserControl
    {
        public ContasReceberView()
        {
            InitializeComponent();
        }
    }
}
