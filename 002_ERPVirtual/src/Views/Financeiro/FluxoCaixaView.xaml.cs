/*
 * Switches between a chart panel and a table panel as either tab toggle is checked, showing one
 * panel and collapsing the other.
 */
using System.Windows;
using System.Windows.Controls;

namespace ERP.Virtual.Views.Financeiro
{
    public partial class FluxoCaixaView : UserControl
    {
        public FluxoCaixaView()
        {
            InitializeComponent();
        }

        private void TabGrafico_Checked(object sender, RoutedEventArgs e)
        {
            // The null checks let Checked fire during InitializeComponent, before both panels have
            // been assigned, without throwing.
            if (PanelGrafico != null) PanelGrafico.Visibility = Visibility.Visible;
            if (PanelTabela  != null) PanelTabela.Visibility  = Visibility.Collapsed;
        }

        private void TabTabela_Checked(object sender, RoutedEventArgs e)
        {
            if (PanelGrafico != null) PanelGrafico.Visibility = Visibility.Collapsed;
            if (PanelTabela  != null) PanelTabela.Visibility  = Visibility.Visible;
        }
    }
}
