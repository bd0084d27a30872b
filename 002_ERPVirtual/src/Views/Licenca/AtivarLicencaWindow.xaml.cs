/*
 * Window that sends a typed serial to ILicencaService.AtivarAsync. On success it shows the
 * server's message, sets Ativado and closes; on failure it shows the message in TxtStatus and
 * stays open.
 */
using System.Windows;
using ERP.Virtual.Services;

namespace ERP.Virtual.Views.Licenca
{
    /// <summary>
    /// Ativação manual por serial (instalação com empresa cadastrada e sem licença local).
    /// </summary>
    public partial class AtivarLicencaWindow : Window
    {
        /// <summary>True somente quando o servidor de licenças aceitou o serial.</summary>
        public bool Ativado { get; private set; }

        public AtivarLicencaWindow()
        {
            InitializeComponent();
            Loaded += (_, _) => TxtSerial.Focus();
        }

        private async void BtnAtivar_Click(object sender, RoutedEventArgs e)
        {
            var serial = TxtSerial.Text.Trim();
            if (string.IsNullOrEmpty(serial))
            {
                TxtStatus.Text = "Informe o serial.";
                return;
            }

            // The button stays disabled while the request is pending, so a second click cannot
            // send another activation.
            BtnAtivar.IsEnabled = false;
            TxtStatus.Text = "Ativando...";
            try
            {
                var (sucesso, mensagem) = await App.GetService<ILicencaService>().AtivarAsync(serial);
                if (!sucesso)
                {
                    TxtStatus.Text = mensagem;
                    return;
                }

                MessageBox.Show(mensagem, "Licença", MessageBoxButton.OK, MessageBoxImage.Information);
                Ativado = true;
                Close();
            }
            finally
            {
                // This runs on every exit path, including the early return after a refused serial,
                // so the user can retry.
                BtnAtivar.IsEnabled = true;
            }
        }

        private void BtnCancelar_Click(object sender, RoutedEventArgs e) => Close();
    }
}
