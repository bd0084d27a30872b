/*
 * Lists the certificates in the current user's personal Windows store so one can be chosen. On
 * confirmation it exposes the chosen certificate's thumbprint, holder and expiry through read-only
 * properties for the caller of the dialog. CarregarCertificados fills the grid; when the list is
 * empty or the store cannot be read, it shows the empty panel and disables the select button
 * instead. The refresh button runs it again. Each certificate becomes a CertInfo row that carries
 * display strings for the grid plus the full thumbprint and expiry date returned on selection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Windows;

namespace ERP.Virtual.Views.Cadastros
{
    /// <summary>
    /// Janela que lista os certificados digitais instalados no repositório do Windows
    /// (incluindo todos os certificados A3 USB/Token conectados) e permite ao usuário
    /// escolher qual será usado pela empresa.
    /// </summary>
    public partial class SelecionarCertificadoA3Window : Window
    {
        /// <summary>Thumbprint do certificado selecionado pelo usuário.</summary>
        public string? ThumbprintSelecionado { get; private set; }

        /// <summary>Titular do certificado selecionado.</summary>
        public string? TitularSelecionado { get; private set; }

        /// <summary>Data de validade do certificado selecionado.</summary>
        public DateTime? ValidadeSelecionada { get; private set; }

        public SelecionarCertificadoA3Window()
        {
            InitializeComponent();
            CarregarCertificados();
        }

        private void CarregarCertificados()
        {
            try
            {
                var certificados = ListarCertificadosDoRepositorio();

                if (certificados.Count == 0)
                {
                    pnlSemCerts.Visibility = Visibility.Visible;
                    gridCertificados.Visibility = Visibility.Collapsed;
                    btnSelecionar.IsEnabled = false;
                }
                else
                {
                    pnlSemCerts.Visibility = Visibility.Collapsed;
                    gridCertificados.Visibility = Visibility.Visible;
                    gridCertificados.ItemsSource = certificados;
                    btnSelecionar.IsEnabled = true;
                }
            }
            catch (Exception ex)
            {
                // Store errors are reported in the empty panel's text instead of being thrown, so
                // the window still opens.
                pnlSemCerts.Visibility = Visibility.Visible;
                gridCertificados.Visibility = Visibility.Collapsed;
                btnSelecionar.IsEnabled = false;
                txtSemCerts.Text = $"Erro ao acessar o repositório de certificados: {ex.Message}";
            }
        }

        /// <summary>
        /// Lê os certificados do repositório Windows (CurrentUser\My), ignorando
        /// os que expiraram há mais de um ano.
        /// </summary>
        private static List<CertInfo> ListarCertificadosDoRepositorio()
        {
            var lista = new List<CertInfo>();

            // The using block disposes the store even when reading fails, and opening it read-only
            // leaves its contents unchanged.
            using (var store = new X509Store(StoreName.My, StoreLocation.CurrentUser))
            {
                store.Open(OpenFlags.ReadOnly);

                foreach (var cert in store.Certificates)
                {
                    // An exception for one certificate drops only that entry, and the rest of the
                    // store is still listed.
                    try
                    {
                        // A certificate is skipped only when it expired more than 365 days ago;
                        // one that expired 200 days ago is still listed.
                        if (cert.NotAfter < DateTime.Now.AddDays(-365)) continue; // ignorar expirados há mais de 1 ano

                        var titular = ExtrairCN(cert.Subject);
                        var emissor = ExtrairCN(cert.Issuer);
                        var thumbprint = cert.Thumbprint ?? "";
                        // For display, a long thumbprint is cut to its first and last eight
                        // characters around an ellipsis, so 40 characters become 8 + 1 + 8 = 17;
                        // thumbprints of 16 or fewer characters stay as they are.
                        var thumbprintCurto = thumbprint.Length > 16
                            ? $"{thumbprint[..8]}…{thumbprint[^8..]}"
                            : thumbprint;

                        lista.Add(new CertInfo
                        {
                            Titular = titular,
                            Emissor = emissor,
                            Validade = cert.NotAfter.ToString("dd/MM/yyyy"),
                            ValidadeDateTime = cert.NotAfter,
                            Thumbprint = thumbprint,
                            ThumbprintCurto = thumbprintCurto
                        });
                    }
                    catch { /* ignora certificados corrompidos */ }
                }

                // Rows are ordered by holder name, so the grid lists them alphabetically.
                return lista.OrderBy(c => c.Titular).ToList();
            }
        }

        /// <summary>Extrai o CN= do subject/issuer de um certificado X.509.</summary>
        private static string ExtrairCN(string subject)
        {
            if (string.IsNullOrWhiteSpace(subject)) return subject;

            // Splits on commas and returns the first CN= value, matched case-insensitively and
            // trimmed: "CN=Name, O=Org" gives "Name". A subject without any CN is returned whole.
            var partes = subject.Split(',', StringSplitOptions.RemoveEmptyEntries);
            foreach (var parte in partes)
            {
                var trimmed = parte.Trim();
                if (trimmed.StartsWith("CN=", StringComparison.OrdinalIgnoreCase))
                    return trimmed[3..].Trim();
            }
            return subject;
        }

        private void BtnSelecionar_Click(object sender, RoutedEventArgs e)
        {
            if (gridCertificados.SelectedItem is not CertInfo selecionado)
            {
                MessageBox.Show("Selecione um certificado na lista antes de confirmar.",
                    "Seleção necessária", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            ThumbprintSelecionado = selecionado.Thumbprint;
            TitularSelecionado = selecionado.Titular;
            ValidadeSelecionada = selecionado.ValidadeDateTime;

            // Setting DialogResult on a window shown with ShowDialog also closes it, so no Close
            // call is needed.
            DialogResult = true;
        }

        private void BtnCancelar_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }

        private void BtnAtualizar_Click(object sender, RoutedEventArgs e)
        {
            CarregarCertificados();
        }

        private void Grid_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // A double-click without a selected certificate does nothing, which avoids the warning
            // the select button would show.
            if (gridCertificados.SelectedItem is CertInfo)
                BtnSelecionar_Click(sender, e);
        }
    }

    /// <summary>Modelo de dados de um certificado para a grid.</summary>
    internal class CertInfo
    {
        public string Titular { get; set; } = "";
        public string Emissor { get; set; } = "";
        /// <summary>
        /// Validade is the dd/MM/yyyy display text, while ValidadeDateTime keeps the real date that
        /// is handed back as ValidadeSelecionada.
        /// </summary>
        public string Validade { get; set; } = "";
        public DateTime ValidadeDateTime { get; set; }
        public string Thumbprint { get; set; } = "";
        public string ThumbprintCurto { get; set; } = "";
    }
}
