/*
 * Shows the license status and runs the self-update for the running ERP. The constructor fills
 * static fields: hardware hash, local serial, license server address and app version.
 * CarregarAsync asks ILicencaService to validate, then paints the status badge through
 * AtualizarStatusVisual. It runs on Loaded and again from the verify button. The update button
 * looks for a newer version using the company CNPJ. On a station it waits until the server's
 * recorded version has caught up. After the user confirms, it downloads with progress, starts the
 * external updater with arguments, sets App.AtualizacaoEmAndamento and shuts the application down.
 */
using System;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using ERP.Virtual.Helpers;
using ERP.Virtual.Repositories.Cadastros;
using ERP.Virtual.Services;
using ERP.Virtual.Services.Atualizacao;
using ERP.Virtual.ViewModels;
using MaterialDesignThemes.Wpf;
using Microsoft.Extensions.DependencyInjection;
using Npgsql;

namespace ERP.Virtual.Views.Configuracoes
{
    public partial class ConfiguracaoLicencaView : UserControl
    {
        public ConfiguracaoLicencaView()
        {
            InitializeComponent();
            TxtHwId.Text = LicencaService.ObterHardwareHash();
            // A missing local serial is shown as "Não configurado" instead of a blank field.
            TxtSerial.Text = LicencaService.LerSerialLocal() ?? "Não configurado";
            // The server address comes from the LicencaServerUrl app setting and falls back to a
            // built-in address only when the key is absent.
            TxtServidor.Text = ConfigurationManager.AppSettings["LicencaServerUrl"]
                ?? "https://licencas.example/licmensal";
            TxtVersao.Text = $"v{MainViewModel.VersaoApp}";
            TxtVersaoAtual.Text = $"v{MainViewModel.VersaoApp}";
            // Validation is async, so it is started from Loaded rather than awaited in the
            // constructor; Loaded can fire again if the control re-enters the visual tree, which
            // re-runs it.
            Loaded += async (_, _) => await CarregarAsync();
        }

        /// <summary>
        /// Refreshes every license field from one ValidarAsync call and turns any failure into a
        /// red status instead of an exception. The validity, modules and warning fields are set
        /// only on success, so the two error paths leave them as they were.
        /// </summary>
        private async Task CarregarAsync()
        {
            var service = App.ServiceProvider?.GetService<ILicencaService>();
            // The service is null when App.ServiceProvider is null or ILicencaService is not
            // registered; the badge then shows a blocked "Indisponível" state.
            if (service == null)
            {
                AtualizarStatusVisual(blockado: true, status: "Indisponível", badgeTexto: "Erro",
                    icone: "AlertCircleOutline", Color.FromRgb(220, 38, 38), Color.FromRgb(254, 226, 226));
                return;
            }

            try
            {
                var result = await service.ValidarAsync();

                AtualizarStatusVisual(
                    blockado: result.Bloqueado,
                    status: result.Bloqueado ? "Bloqueada" : "Ativa",
                    badgeTexto: result.Bloqueado ? "BLOQUEADA" : "ATIVA",
                    icone: result.Bloqueado ? "AlertCircleOutline" : "CheckCircleOutline",
                    cor: result.Bloqueado ? Color.FromRgb(220, 38, 38) : Color.FromRgb(21, 128, 61),
                    cor2: result.Bloqueado ? Color.FromRgb(254, 226, 226) : Color.FromRgb(220, 252, 231));

                TxtValidade.Text = result.DataVencimento.HasValue
                    ? result.DataVencimento.Value.ToString("dd/MM/yyyy") : "—";

                // A null Modulos makes the lifted comparison null > 0 false, so null and empty
                // lists both show a dash.
                TxtModulos.Text = result.Modulos?.Count > 0
                    ? string.Join(", ", result.Modulos) : "—";

                // The warning panel is shown only when there is a warning and collapsed otherwise,
                // so a stale warning from an earlier check is hidden.
                if (!string.IsNullOrEmpty(result.Aviso))
                {
                    TxtAviso.Text = result.Aviso;
                    PanelAviso.Visibility = Visibility.Visible;
                }
                else
                {
                    PanelAviso.Visibility = Visibility.Collapsed;
                }
            }
            catch (Exception ex)
            {
                // Any exception from validation is shown as blocked, and its message reuses the
                // warning panel.
                AtualizarStatusVisual(blockado: true, status: "Erro ao verificar", badgeTexto: "ERRO",
                    icone: "AlertCircleOutline", Color.FromRgb(220, 38, 38), Color.FromRgb(254, 226, 226));
                TxtAviso.Text = ex.Message;
                PanelAviso.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// Applies one colour scheme: cor is the foreground of the status text, badge text and
        /// icon, and cor2 is the badge background.
        /// </summary>
        private void AtualizarStatusVisual(bool blockado, string status, string badgeTexto, string icone, Color cor, Color cor2)
        {
            TxtStatus.Text = status;
            TxtStatus.Foreground = new SolidColorBrush(cor);
            TxtStatusBadge.Text = badgeTexto;
            TxtStatusBadge.Foreground = new SolidColorBrush(cor);
            StatusBadge.Background = new SolidColorBrush(cor2);
            StatusIcon.Foreground = new SolidColorBrush(cor);
            // An icon name that does not parse as a PackIconKind leaves the previous icon in
            // place.
            if (Enum.TryParse(icone, out PackIconKind kind))
                StatusIcon.Kind = kind;
        }

        /// <summary>
        /// The button is disabled and relabelled while checking; finally restores the original
        /// content even if CarregarAsync throws.
        /// </summary>
        private async void BtnVerificar_Click(object sender, RoutedEventArgs e)
        {
            BtnVerificar.IsEnabled = false;
            var conteudoOriginal = BtnVerificar.Content;
            BtnVerificar.Content = "Verificando...";
            try
            {
                await CarregarAsync();
            }
            finally
            {
                BtnVerificar.IsEnabled = true;
                BtnVerificar.Content = conteudoOriginal;
            }
        }

        private async void BtnVerificarUpdate_Click(object sender, RoutedEventArgs e)
        {
            var svc = App.GetService<IAtualizacaoService>();
            var msg = App.GetService<IMessageService>();

            BtnVerificarUpdate.IsEnabled = false;
            TxtStatusUpdate.Visibility = Visibility.Visible;
            TxtStatusUpdate.Text = "Verificando no servidor...";

            try
            {
                var versaoAtual = MainViewModel.VersaoApp;
                // The CNPJ may be null, because lookup failures are swallowed, and is passed on as
                // is.
                var cnpj = await ObterCnpjClienteAsync();

                // A null result means the server offers nothing newer than the running version.
                var versao = await svc.VerificarAsync(versaoAtual, cnpj);
                if (versao == null)
                {
                    TxtStatusUpdate.Text = "Você já está com a versão mais recente.";
                    return;
                }

                // Estações só puxam downloads quando o servidor já está na versão alvo.
                // Evita cliente aplicar versão inválida (ex.: fora de ordem semântica vs. servidor).
                if (ConfiguracaoModo.EhEstacao())
                {
                    // An unknown server version is compared as "0.0.0". A negative result, for
                    // example server 1.4.0 against target 1.5.0, means the server is behind and
                    // the station stops here.
                    var versaoServidorBanco = await svc.LerVersaoServidorNoBancoAsync();
                    var cmpSrv = AtualizacaoService.CompararVersoes(
                        versaoServidorBanco ?? "0.0.0",
                        versao.Versao);
                    if (cmpSrv < 0)
                    {
                        TxtStatusUpdate.Text = "Aguardando atualização do servidor.";
                        msg.ShowWarning(
                            $"Atualização {versao.Versao} disponível, mas o servidor ainda está " +
                            $"na versão {versaoServidorBanco ?? "desconhecida"}.\n\n" +
                            "Aguardando o servidor ser atualizado primeiro. Contate o administrador.",
                            "Atualização disponível");
                        return;
                    }
                }

                // Bytes become megabytes with one decimal, e.g. 15,938,355 / 1,048,576 ≈ 15.2 MB.
                var tamanhoMb = Math.Round(versao.TamanhoBytes / 1024.0 / 1024.0, 1);
                var confirmacao =
                    $"Nova versão disponível: {versao.Versao}\n" +
                    $"Tamanho: {tamanhoMb} MB\n\n" +
                    (string.IsNullOrWhiteSpace(versao.Notas) ? "" : versao.Notas + "\n\n") +
                    "Deseja baixar e instalar agora?\n\n" +
                    "O ERP será fechado durante a atualização e reaberto automaticamente.";

                if (!msg.Confirm(confirmacao, "Atualização disponível"))
                {
                    TxtStatusUpdate.Text = "Atualização adiada.";
                    return;
                }

                ProgressUpdate.Visibility = Visibility.Visible;
                ProgressUpdate.Value = 0;
                TxtStatusUpdate.Text = "Baixando atualização...";

                // Progress<int> created on the UI thread posts each callback back to that thread,
                // so the download can report from any thread while the bar and text are updated
                // safely.
                var progress = new Progress<int>(pct =>
                {
                    ProgressUpdate.Value = pct;
                    TxtStatusUpdate.Text = $"Baixando atualização... {pct}%";
                });

                string zipPath;
                using (var cts = new CancellationTokenSource())
                {
                    zipPath = await svc.BaixarAsync(versao, cnpj, progress, cts.Token);
                }

                TxtStatusUpdate.Text = "Download concluído. Iniciando atualização...";
                // The updater is started before shutdown. If its executable is missing,
                // DispararUpdater throws, the catch below runs, and the ERP stays open.
                DispararUpdater(zipPath, versao.Versao);

                // Sinaliza que um auto-update foi disparado.
                App.AtualizacaoEmAndamento = true;

                // Encerra ERP para o Updater conseguir substituir os DLLs sem lock.
                Application.Current.Shutdown();
            }
            catch (Exception ex)
            {
                // Failures in the check, download or updater launch all end here; the progress bar
                // is hidden and finally re-enables the button.
                msg.ShowError("Erro ao verificar/aplicar atualização:\n" + ex.Message, "Erro");
                TxtStatusUpdate.Text = "Falha. Tente novamente.";
                ProgressUpdate.Visibility = Visibility.Collapsed;
            }
            finally
            {
                BtnVerificarUpdate.IsEnabled = true;
            }
        }

        /// <summary>
        /// Any failure reading the head-office company, including a null repository result, yields
        /// null, so the update check still proceeds. ConfigureAwait(false) is harmless because this
        /// method touches no controls, and the caller's own await resumes on the UI thread.
        /// </summary>
        private async Task<string?> ObterCnpjClienteAsync()
        {
            try
            {
                var emp = await App.GetService<IEmpresaRepository>()
                                   .BuscarMatriz()
                                   .ConfigureAwait(false);
                return emp?.Cnpj;
            }
            catch { return null; }
        }

        /// <summary>
        /// Builds the updater command line as flag/value pairs: zip path, app directory, new
        /// version and this process id. The PC Principal also passes the connection string.
        /// </summary>
        private static void DispararUpdater(string zipPath, string versaoNova)
        {
            var appDir = AppContext.BaseDirectory;
            var updaterPath = Path.Combine(appDir, "ERP.Virtual.Updater.exe");
            if (!File.Exists(updaterPath))
                throw new FileNotFoundException(
                    "ERP.Virtual.Updater.exe não encontrado. Reinstale o ERP ou contate o suporte.",
                    updaterPath);

            var psi = new ProcessStartInfo
            {
                FileName = updaterPath,
                UseShellExecute = true,
                WorkingDirectory = appDir
            };
            psi.ArgumentList.Add("--zip"); psi.ArgumentList.Add(zipPath);
            // The base directory is passed without its trailing slash or backslash.
            psi.ArgumentList.Add("--app"); psi.ArgumentList.Add(appDir.TrimEnd('\\', '/'));
            psi.ArgumentList.Add("--versao"); psi.ArgumentList.Add(versaoNova);
            psi.ArgumentList.Add("--pid"); psi.ArgumentList.Add(Environment.ProcessId.ToString());

            // Apenas PC Principal grava ConnStr.
            if (!ConfiguracaoModo.EhEstacao())
            {
                // A null connection string becomes empty, so the --connStr flag is always followed
                // by a value.
                var connStr = ConfiguracaoConexao.CarregarConnString() ?? "";
                psi.ArgumentList.Add("--connStr"); psi.ArgumentList.Add(connStr);
            }

            // Launch errors from Process.Start propagate to the click handler's catch.
            Process.Start(psi);
        }
    }
}
