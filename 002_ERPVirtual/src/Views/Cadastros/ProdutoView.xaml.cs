/*
 * Code-behind for the product screen. It opens the NCM and CEST lookup dialogs and writes the
 * chosen codes back into the view model's current product. It also turns a double-click on a grid
 * row into the view model's AlterarCommand. Both lookups are skipped when no product is loaded or
 * the screen is in view-only mode, and each dialog is owned by the active window, falling back to
 * the main window. The constructor also sets pt-BR as the culture of the current thread.
 */
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace ERP.Virtual.Views.Cadastros
{
    public partial class ProdutoView : UserControl
    {
        public ProdutoView()
        {
            InitializeComponent();
            // Garante cultura pt-BR
            var culture = new CultureInfo("pt-BR");
            // This affects every later formatting and parsing call on this thread that uses the
            // current culture, not only this control.
            Thread.CurrentThread.CurrentCulture = culture;
            Thread.CurrentThread.CurrentUICulture = culture;
        }

        private void TxtNcm_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.F8)
            {
                // Marking the key as handled keeps F8 from reaching other handlers once the lookup
                // is opened.
                e.Handled = true;
                AbrirLookupNcm();
            }
        }

        private void BtnBuscarNcm_Click(object sender, RoutedEventArgs e)
        {
            AbrirLookupNcm();
        }

        private void AbrirLookupNcm()
        {
            var vm = DataContext as ViewModels.Cadastros.ProdutoViewModel;
            if (vm == null) return;
            if (vm.ProdutoAtual == null || vm.IsVisualizando) return;

            var mainWindow = Application.Current.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive)
                             ?? Application.Current.MainWindow;

            var lookup = new LookupNcmWindow(txtNcm.Text?.Trim()) { Owner = mainWindow };
            if (lookup.ShowDialog() == true && !string.IsNullOrEmpty(lookup.NcmSelecionado))
            {
                vm.ProdutoAtual.Ncm = lookup.NcmSelecionado;
                txtNcm.Text = lookup.NcmSelecionado;
                // GeneroNcm takes the first two digits and ignores punctuation: "1234.56.78" gives
                // "12", while fewer than two digits leave GeneroNcm unchanged.
                var digits = new string(lookup.NcmSelecionado.Where(char.IsDigit).ToArray());
                if (digits.Length >= 2) vm.ProdutoAtual.GeneroNcm = digits.Substring(0, 2);
            }
        }

        private void BtnBuscarCest_Click(object sender, RoutedEventArgs e)
        {
            AbrirLookupCest();
        }

        private void AbrirLookupCest()
        {
            var vm = DataContext as ViewModels.Cadastros.ProdutoViewModel;
            if (vm == null) return;
            if (vm.ProdutoAtual == null || vm.IsVisualizando) return;

            var mainWindow = Application.Current.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive)
                             ?? Application.Current.MainWindow;

            // Dots are removed so the CEST lookup receives bare digits; for example, "1234.56.78"
            // becomes "12345678".
            var ncmAtual = vm.ProdutoAtual.Ncm?.Replace(".", "");
            var lookup = new LookupCestWindow(ncmAtual) { Owner = mainWindow };
            if (lookup.ShowDialog() == true && !string.IsNullOrEmpty(lookup.CestSelecionado))
            {
                vm.ProdutoAtual.Cest = lookup.CestSelecionado;
            }
        }

        private void GridProdutos_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // Verifica se o duplo clique foi em uma linha do DataGrid
            var element = e.OriginalSource as FrameworkElement;
            if (element == null) return;
            // Only double-clicks inside a row open editing, so clicks on headers or empty grid
            // space are ignored.
            if (FindParent<DataGridRow>(element) == null) return;

            // Executa o comando de alterar diretamente no ViewModel
            if (DataContext is ViewModels.Cadastros.ProdutoViewModel vm && 
                vm.AlterarCommand.CanExecute(null))
            {
                vm.AlterarCommand.Execute(null);
            }
        }

        /// <summary>
        /// Climbs upward from the element's parent, preferring the logical parent and falling back
        /// to the visual parent. It returns the first ancestor of type T, or null when the tree
        /// runs out. The starting element itself is never tested.
        /// </summary>
        private static T? FindParent<T>(FrameworkElement element) where T : FrameworkElement
        {
            var parent = element.Parent as FrameworkElement
                      ?? VisualTreeHelper.GetParent(element) as FrameworkElement;
            
            while (parent != null)
            {
                if (parent is T typedParent)
                    return typedParent;
                
                parent = parent.Parent as FrameworkElement
                      ?? VisualTreeHelper.GetParent(parent) as FrameworkElement;
            }
            
            return null;
        }
    }
}
