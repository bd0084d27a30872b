using System.Windows;
using System.Windows.Controls;
using ERP.Virtual.ViewModels.Ferramentas;
using Microsoft.Win32;

namespace ERP.Virtual.Views.Ferramentas
{
    /// <summary>
    /// View de backup. ViewModels nao abrem dialogs (MVVM puro) – esse code-behind
    /// faz a ponte sem regra de negocio, apenas I/O de UI.
    /// </summary>
    public partial class BackupView : UserControl
    {
        public BackupView()
        {
            InitializeComponent();

            // Callbacks are rebound whenever DataContext changes, so a replaced view model still
            // gets working folder pickers.
            DataContextChanged += (_, _) => BindDialogCallbacks();
        }

        private void BindDialogCallbacks()
        {
            // With no BackupViewModel present, nothing is bound and the view model's dialog
            // actions stay unset.
            if (DataContext is not BackupViewModel vm) return;

            vm.AbrirSeletorPasta = () =>
            {
                var dlg = new OpenFolderDialog { Title = "Selecionar pasta de destino para backup" };
                // On cancel, ShowDialog returns false or null and the previous destination is
                // kept.
                if (dlg.ShowDialog() == true) vm.Destino = dlg.FolderName;
            };

            vm.AbrirSeletorPastaAgendado = () =>
            {
                var dlg = new OpenFolderDialog { Title = "Selecionar pasta de destino para backup agendado" };
                if (dlg.ShowDialog() == true) vm.DestinoAgendado = dlg.FolderName;
            };
        }
    }
}
