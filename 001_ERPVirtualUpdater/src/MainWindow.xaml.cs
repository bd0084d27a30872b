/*
 * Drives a WPF progress window from the process command line. On load it reads named arguments,
 * chooses phase 1 (--zip, --app, optional --pid) or phase 2 (--fase2 with --app, --extraido,
 * --backup, optional --bootpid) and builds an UpdaterEngine with the matching constructor. The
 * engine runs on a pool thread and reports through Logar and AtualizarStatus, which marshal onto
 * the UI thread. Its ResultadoUpdate decides whether the window shows a final state or closes, and
 * the outcome stored in the button's Tag decides whether closing relaunches ERP.Virtual.exe.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using System.Windows;

namespace ERP.Virtual.Updater;

/// <summary>
/// Janela de progresso do Updater.
/// Roda em duas fases: se a Fase 1 relança o Updater para a Fase 2, esta
/// janela é fechada e a nova instância continua a atualização.
/// </summary>
public partial class MainWindow : Window
{
    public MainWindow()
    {
        InitializeComponent();
        Loaded += MainWindow_Loaded;
    }

    private async void MainWindow_Loaded(object sender, RoutedEventArgs e)
    {
        string[] args = Environment.GetCommandLineArgs();

        // ── Detectar Fase 2 ─────────────────────────────────────
        bool ehFase2    = Array.Exists(args, a => a.Equals("--fase2", StringComparison.OrdinalIgnoreCase));
        string? pasta   = ObterArg(args, "--app");
        string? versao  = ObterArg(args, "--versao");
        string? connStr = ObterArg(args, "--connStr");
        string? zipPath = ObterArg(args, "--zip");

        UpdaterEngine engine;
        if (ehFase2)
        {
            string? extraido = ObterArg(args, "--extraido");
            string? backup   = ObterArg(args, "--backup");
            // A missing, non-numeric or non-positive --bootpid yields null rather than an unusable
            // process id; --pid follows the same rule further down.
            int? bootPid = int.TryParse(ObterArg(args, "--bootpid"), out int bp) && bp > 0 ? bp : null;

            // Missing arguments end the run before any engine is created, leaving the window in
            // its failure state through Concluir(false).
            if (string.IsNullOrEmpty(pasta) || string.IsNullOrEmpty(extraido) || string.IsNullOrEmpty(backup))
            {
                Logar("ERRO: argumentos da fase 2 faltando (--app / --extraido / --backup).");
                Concluir(false);
                return;
            }

            TxtVersao.Text = "Concluindo a atualização para a versão " + (versao ?? "?");
            // Missing --versao, --connStr or --zip become "?" or empty strings, so the engine
            // never receives null for them.
            engine = new UpdaterEngine(extraido, pasta, backup, versao ?? "?", connStr ?? "",
                                       bootPid, zipPath ?? "",
                                       Logar, AtualizarStatus);
        }
        else
        {
            string? erpPid = ObterArg(args, "--pid");
            if (string.IsNullOrEmpty(zipPath) || string.IsNullOrEmpty(pasta))
            {
                Logar("ERRO: argumentos faltando. Uso: ERP.Virtual.Updater.exe --zip <caminho> --app <pasta_erp> --versao <ver> --pid <pid_erp> --connStr <postgres>");
                Concluir(false);
                return;
            }

            int? erpPidInt = int.TryParse(erpPid, out int p) && p > 0 ? p : null;
            TxtVersao.Text = "Aplicando versão " + (versao ?? "?");
            engine = new UpdaterEngine(zipPath, pasta, versao ?? "?", connStr ?? "", erpPidInt,
                                       Logar, AtualizarStatus);
        }

        // Executar blocks, so Task.Run keeps the window responsive while it works; its callbacks
        // reach the controls through Dispatcher.Invoke.
        var resultado = await Task.Run(() => engine.Executar());

        // Sucesso total → Concluir na janela. Falha → Concluir(false).
        // Relançado para fase 2 → fechar a janela (a nova instância continua).
        switch (resultado)
        {
            case ResultadoUpdate.Sucesso:                Concluir(true);  break;
            // Closing here skips Concluir, so this instance never enables the button or relaunches
            // the ERP.
            case ResultadoUpdate.RelancadoParaFase2:     Close();         break;
            default:                                     Concluir(false); break;
        }
    }

    private static string? ObterArg(string[] args, string nome)
    {
        // Stops one short of the end so args[i + 1] is always in range; a name given as the last
        // argument with no value after it returns null, and the first case-insensitive match wins.
        for (int i = 0; i < args.Length - 1; i++)
            if (args[i].Equals(nome, StringComparison.OrdinalIgnoreCase))
                return args[i + 1];
        return null;
    }

    private void Logar(string msg)
    {
        // Invoke is synchronous, so the worker waits until each line is appended and messages
        // appear in call order.
        Dispatcher.Invoke(() =>
        {
            TxtLog.AppendText($"[{DateTime.Now:HH:mm:ss}] {msg}{Environment.NewLine}");
            TxtLog.ScrollToEnd();
        });
    }

    private void AtualizarStatus(string status)
        => Dispatcher.Invoke(() => TxtStatus.Text = status);

    private void Concluir(bool sucesso)
    {
        Dispatcher.Invoke(() =>
        {
            ProgressoBar.IsIndeterminate = false;
            ProgressoBar.Value = 100;
            TxtStatus.Text = sucesso
                ? "Atualização concluída com sucesso. O ERP será reaberto."
                : "Atualização falhou. O ERP foi restaurado para a versão anterior.";
            BtnFechar.IsEnabled = true;
            BtnFechar.Content = sucesso ? "Reabrir ERP" : "Fechar";
            // Tag carries the outcome to BtnFechar_Click, where only a boxed true triggers the
            // relaunch.
            BtnFechar.Tag = sucesso;
        });
    }

    private void BtnFechar_Click(object sender, RoutedEventArgs e)
    {
        if (BtnFechar.Tag is true)
        {
            // Reabrir o ERP usando a pasta do app como pasta de trabalho.
            try
            {
                // The folder is read again from the command line rather than stored; if it is
                // absent or the exe is missing, the window simply closes.
                string? pastaApp = ObterArg(Environment.GetCommandLineArgs(), "--app");
                if (!string.IsNullOrEmpty(pastaApp))
                {
                    string erpPath = Path.Combine(pastaApp, "ERP.Virtual.exe");
                    if (File.Exists(erpPath))
                    {
                        // WorkingDirectory is set to the app folder so relative paths inside the
                        // ERP resolve against its own folder.
                        Process.Start(new ProcessStartInfo
                        {
                            FileName         = erpPath,
                            UseShellExecute  = true,
                            WorkingDirectory = pastaApp,
                        });
                    }
                }
            }
            catch { /* fallback silencioso — o usuário pode reabrir manualmente */ }
        }
        Close();
    }
}
