/*
 * Dialog that collects PostgreSQL connection fields, builds an Npgsql connection string, checks it
 * with SELECT 1 and saves it through ConfiguracaoConexao. A successful save sets DialogResult to
 * true, which App reads as a completed setup. _testeOk records whether a test has succeeded; Save
 * runs its own check when it has not, and lets the user save anyway after a failed check.
 */
using System.Data.Common;
using System.Text;
using System.Windows;
using System.Windows.Media;
using ERP.Virtual.Helpers;
using Npgsql;

namespace ERP.Virtual.Views.Setup
{
    public partial class ConexaoSetupWindow : Window
    {
        /// <summary>
        /// Set true only after SELECT 1 succeeds; while it is true, Save skips its own connection
        /// check.
        /// </summary>
        private bool _testeOk;

        public ConexaoSetupWindow()
        {
            InitializeComponent();

            // Pré-preenche com valores padrão de instalação
            TxtHost.Text    = "localhost";
            TxtPorta.Text   = "5433";
            TxtBanco.Text   = "virtual_erp";
            TxtUsuario.Text = "erp_user";
        }

        /// <summary>
        /// Each value is quoted as needed, so semicolons or quotes in a value stay part of that value.
        /// </summary>
        private string MontarConnString() =>
            Par("Host", TxtHost.Text.Trim()) + ";" +
            Par("Port", TxtPorta.Text.Trim()) + ";" +
            Par("Database", TxtBanco.Text.Trim()) + ";" +
            Par("Username", TxtUsuario.Text.Trim()) + ";" +
            Par("Password", TxtSenha.Password);

        /// <summary>
        /// AppendKeyValuePair quotes the value when needed, so a password such as a;b stays one
        /// value instead of starting a new key. The password field is the only one not trimmed, so
        /// its spaces are kept.
        /// </summary>
        private static string Par(string chave, string valor)
        {
            var sb = new StringBuilder();
            DbConnectionStringBuilder.AppendKeyValuePair(sb, chave, valor);
            return sb.ToString();
        }

        private bool ValidarCampos()
        {
            // The password is not checked, so an empty password is accepted.
            if (string.IsNullOrWhiteSpace(TxtHost.Text) ||
                string.IsNullOrWhiteSpace(TxtPorta.Text) ||
                string.IsNullOrWhiteSpace(TxtBanco.Text) ||
                string.IsNullOrWhiteSpace(TxtUsuario.Text))
            {
                ExibirStatus("Preencha todos os campos obrigatórios.", false);
                return false;
            }
            return true;
        }

        private void ExibirStatus(string mensagem, bool sucesso)
        {
            TxtStatus.Text = mensagem;
            // Success and failure use two different brushes.
            TxtStatus.Foreground = sucesso
                ? new SolidColorBrush(Color.FromRgb(0x1B, 0x82, 0x3E))
                : new SolidColorBrush(Color.FromRgb(0xB0, 0x00, 0x20));
            TxtStatus.Visibility = Visibility.Visible;
        }

        // ── Testar conexão ────────────────────────────────────────────────────
        private void BtnTestar_Click(object sender, RoutedEventArgs e)
        {
            if (!ValidarCampos()) return;

            BtnTestar.IsEnabled = false;
            BtnSalvar.IsEnabled = false;
            // Cleared before each test, so a failed retest blocks Save's shortcut.
            _testeOk = false;

            try
            {
                // The using declarations dispose the command and connection when the try block
                // ends, on success and on failure.
                using var conn = new NpgsqlConnection(MontarConnString());
                conn.Open();
                using var cmd = conn.CreateCommand();
                cmd.CommandText = "SELECT 1";
                cmd.ExecuteScalar();
                _testeOk = true;
                ExibirStatus("Conexão testada com sucesso!", true);
            }
            catch (Exception ex)
            {
                // Only the exception message is shown, and both buttons come back in finally.
                ExibirStatus($"Falha na conexão: {ex.Message}", false);
            }
            finally
            {
                BtnTestar.IsEnabled = true;
                BtnSalvar.IsEnabled = true;
            }
        }

        // ── Salvar e fechar ───────────────────────────────────────────────────
        private void BtnSalvar_Click(object sender, RoutedEventArgs e)
        {
            if (!ValidarCampos()) return;

            var connString = MontarConnString();

            // An untested string is checked quietly here; if the check fails, the user decides
            // whether to save it unverified.
            if (!_testeOk)
            {
                // Tenta conectar silenciosamente antes de confiar nos valores
                try
                {
                    using var conn = new NpgsqlConnection(connString);
                    conn.Open();
                    using var cmd = conn.CreateCommand();
                    cmd.CommandText = "SELECT 1";
                    cmd.ExecuteScalar();
                    _testeOk = true;
                }
                catch (Exception ex)
                {
                    var resp = MessageBox.Show(
                        $"A conexão não pôde ser verificada:\n{ex.Message}\n\nDeseja salvar mesmo assim?",
                        "Aviso", MessageBoxButton.YesNo, MessageBoxImage.Warning);
                    // Any answer other than Yes leaves the dialog open with nothing saved.
                    if (resp != MessageBoxResult.Yes) return;
                }
            }

            try
            {
                ConfiguracaoConexao.SalvarConnString(connString);
                // DialogResult is set only after the save succeeds, so App sees true only when a
                // connection string was stored.
                DialogResult = true;
                Close();
            }
            catch (Exception ex)
            {
                // On failure the dialog stays open and DialogResult stays unset.
                ExibirStatus($"Erro ao salvar configuração: {ex.Message}", false);
            }
        }
    }
}
