/*
 * Code-behind for the main window. It takes MainViewModel from the container as its DataContext
 * and switches the side menu between expanded and collapsed layouts whenever the view model
 * reports a change to MenuExpandido. Closing asks for confirmation and then shuts the application
 * down, except during an update or after a logout. Registry helpers read and write the menu state
 * under the current user's key, and the window can be dragged with the left mouse button.
 */
using ERP.Virtual.ViewModels;
using System.ComponentModel;
using System.Windows;
using System.Windows.Input;
using Microsoft.Win32;

namespace ERP.Virtual.Views
{
    public partial class MainView : Window
    {
        // Constantes para colunas do menu
        private const double MENU_EXPANDED_WIDTH = 260;
        /// <summary>
        /// Both widths are in device-independent pixels and are applied to MenuColumn.
        /// </summary>
        private const double MENU_COLLAPSED_WIDTH = 60;

        // Registry key para salvar estado
        private const string REGISTRY_KEY = @"SOFTWARE\VirtualERP";
        /// <summary>
        /// This name serves both as the registry value name and as the property name matched in
        /// ViewModel_PropertyChanged, so the view model property must keep this exact name.
        /// </summary>
        private const string REGISTRY_VALUE = "MenuExpandido";

        public MainView()
        {
            InitializeComponent();
            var vm = App.GetService<MainViewModel>();
            DataContext = vm;

            // Inicia com menu expandido
            vm.MenuExpandido = true;
            // The handler is subscribed only below, so the layout for the initial state is applied
            // by a direct call.
            AtualizarEstadoMenu(vm.MenuExpandido);

            vm.PropertyChanged += ViewModel_PropertyChanged;
            Closing += MainView_Closing;
        }

        private void MainView_Closing(object? sender, System.ComponentModel.CancelEventArgs e)
        {
            // Força fechamento completo da aplicação
            // An update, or a logout (user already cleared, LoginView already open), closes
            // without asking and without ending the app here.
            if (App.AtualizacaoEmAndamento || App.UsuarioLogado == null) return;
            // No is the default button, so pressing Enter keeps the window open.
            if (MessageBox.Show("Deseja realmente sair do sistema?", "Confirmar Saída",
                MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) == MessageBoxResult.No)
            {
                // Cancelling the event keeps the window and the session alive.
                e.Cancel = true;
                return;
            }
            Application.Current.Shutdown();
        }

        private void ViewModel_PropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == REGISTRY_VALUE)
            {
                // Events from any other sender type are ignored.
                var vm = sender as MainViewModel;
                if (vm is not null) AtualizarEstadoMenu(vm.MenuExpandido);
            }
        }

        /// <summary>
        /// The layout is driven by column width and visibility: expanded shows the scrollable menu
        /// and header, while collapsed shows only the icon panel in the narrow column.
        /// </summary>
        private void AtualizarEstadoMenu(bool expandido)
        {
            var width = expandido ? MENU_EXPANDED_WIDTH : MENU_COLLAPSED_WIDTH;
            MenuColumn.Width = new GridLength(width);
            if (expandido)
            {
                if (MenuScrollViewer is not null) MenuScrollViewer.Visibility = Visibility.Visible;
                if (MenuIconsPanel is not null) MenuIconsPanel.Visibility = Visibility.Collapsed;
                if (MenuHeaderText is not null) MenuHeaderText.Visibility = Visibility.Visible;
            }
            else
            {
                if (MenuScrollViewer is not null) MenuScrollViewer.Visibility = Visibility.Collapsed;
                if (MenuIconsPanel is not null) MenuIconsPanel.Visibility = Visibility.Visible;
                if (MenuHeaderText is not null) MenuHeaderText.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Returns true unless the registry holds an integer other than 1. For example, a stored 0
        /// gives false, while a missing or non-numeric value is overwritten with 1 and gives true.
        /// </summary>
        private bool CarregarEstadoMenu()
        {
            try
            {
                using var key = Registry.CurrentUser.OpenSubKey(REGISTRY_KEY);
                if (key is not null)
                {
                    var value = key.GetValue(REGISTRY_VALUE);
                    if (value is not null && int.TryParse(value.ToString(), out int res))
                        return res == 1;
                }
                SalvarEstadoMenu(true); // padrão — expandido
            }
            catch { /* Registro inacessível */ }
            // Also reached when the registry throws, so the menu defaults to expanded.
            return true; // padrão inicial — expandido
        }

        private void SalvarEstadoMenu(bool expandido)
        {
            try
            {
                // CreateSubKey opens the key if it exists and creates it otherwise.
                using var key = Registry.CurrentUser.CreateSubKey(REGISTRY_KEY);
                // The state is stored as the integer 1 or 0, which is what CarregarEstadoMenu
                // parses.
                key?.SetValue(REGISTRY_VALUE, expandido ? 1 : 0);
            }
            catch { /* Registro inacessível */ }
        }

        private void btnClose_Click(object sender, RoutedEventArgs e) => Close();
        private void Window_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove throws unless the left button is down, hence the check.
            if (e.LeftButton == MouseButtonState.Pressed)
                DragMove();
        }
    }
}
