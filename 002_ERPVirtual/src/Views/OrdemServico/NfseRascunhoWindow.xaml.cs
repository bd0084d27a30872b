/*
 * Shows a service-invoice draft for confirmation and checks two required fields before the caller
 * may proceed. The window saves and sends nothing itself. The draft is both exposed as Rascunho
 * and set as DataContext, so the checks read the same object the form binds to.
 */
using System.Windows;
using ERP.Virtual.Models.Fiscal;

namespace ERP.Virtual.Views.OrdemServico;

/// <summary>
/// Janela modal de confirmação da NFS-e de Serviço: nada é gravado/enviado aqui; quem abre
/// a janela só prossegue no <c>Confirmado</c> (ShowDialog() == true).
/// </summary>
public partial class NfseRascunhoWindow : Window
{
    public NotaFiscalServico Rascunho { get; }
    public bool Confirmado { get; private set; }

    public NfseRascunhoWindow(NotaFiscalServico rascunho)
    {
        InitializeComponent();
        Rascunho = rascunho;
        DataContext = rascunho;
    }

    private void BtnConfirmar_Click(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrWhiteSpace(Rascunho.CodigoTributacaoNacional))
        {
            MessageBox.Show("Informe o Código de Tributação Nacional (LC 116).", "Atenção",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        // Zero counts as missing, so only a positive ISS rate passes; a blank tax code was already
        // rejected above.
        if (Rascunho.AliquotaIss <= 0)
        {
            MessageBox.Show("Informe a Alíquota de ISS.", "Atenção",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // Confirmado mirrors DialogResult for callers that read the property after ShowDialog
        // returns.
        Confirmado = true;
        DialogResult = true;
        Close();
    }

    private void BtnCancelar_Click(object sender, RoutedEventArgs e)
    {
        Confirmado = false;
        DialogResult = false;
        Close();
    }
}
