using System.Windows;
using ERP.Virtual.Services;

namespace ERP.Virtual.Views.Licenca
{
    /// <summary>
    /// Primeira execução sem empresa cadastrada: pede os dados da empresa e solicita o trial ao
    /// servidor de licenças. "Já tenho serial" leva à ativação manual.
    /// </summary>
    public partial class BoasVindasWindow : Window
    {
        /// <summary>
        /// True when the licence server granted the trial, or accepted a serial through "Já tenho
        /// serial"; either way the start may continue.
        /// </summary>
        public bool TrialAtivado { get; private set; }

        public BoasVindasWindow()
        {
            InitializeComponent();
            Loaded += (_, _) => TxtCnpj.Focus();
        }

        private async void BtnIniciarTrial_Click(object sender, RoutedEventArgs e)
        {
            var dados = new DadosTrialRequest(
                TxtCnpj.Text.Trim(), TxtRazaoSocial.Text.Trim(), TxtNomeFantasia.Text.Trim(),
                TxtEmail.Text.Trim(), TxtTelefone.Text.Trim(), TxtContatoNome.Text.Trim(),
                TxtCnae.Text.Trim(), TxtEndereco.Text.Trim(), TxtNumero.Text.Trim(),
                TxtComplemento.Text.Trim(), TxtBairro.Text.Trim(), TxtCidade.Text.Trim(),
                TxtUf.Text.Trim(), TxtCep.Text.Trim(), TxtQtdFuncionarios.Text.Trim(),
                TxtSistemaAtual.Text.Trim(), TxtComoConheceu.Text.Trim());

            BtnIniciarTrial.IsEnabled = false;
            TxtStatus.Text = "Solicitando período de avaliação...";
            try
            {
                var resultado = await App.GetService<ILicencaService>().IniciarTrialAsync(dados);
                if (!resultado.Sucesso)
                {
                    TxtStatus.Text = resultado.Mensagem;
                    return;
                }

                MessageBox.Show(resultado.Mensagem, "Período de avaliação", MessageBoxButton.OK, MessageBoxImage.Information);
                TrialAtivado = true;
                Close();
            }
            finally
            {
                BtnIniciarTrial.IsEnabled = true;
            }
        }

        private void BtnJaTenhoSerial_Click(object sender, RoutedEventArgs e)
        {
            var ativar = new AtivarLicencaWindow { Owner = this };
            ativar.ShowDialog();
            if (!ativar.Ativado) return;

            TrialAtivado = true;
            Close();
        }

        private void BtnSair_Click(object sender, RoutedEventArgs e) => Close();
    }
}
