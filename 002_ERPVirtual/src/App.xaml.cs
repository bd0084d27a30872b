/*
 * Boots the WPF application. It first sets the pt-BR culture for every thread and for WPF element
 * formatting. It then makes sure a database connection is configured: a station install goes to
 * the setup dialog, and any other install provisions the database locally and falls back to that
 * dialog if provisioning fails. Next it builds the dependency-injection container, checks the
 * license, records the app version in the database on non-station installs, starts two hosted
 * background services by hand and shows the login window. Static properties hold session state
 * that other windows read, and on exit the container is disposed.
 */
using ERP.Virtual.Data;
using ERP.Virtual.Helpers;
using ERP.Virtual.Helpers.DependencyInjection;
using ERP.Virtual.Services;
using ERP.Virtual.Services.Cobranca;
using ERP.Virtual.Services.Backup;
using ERP.Virtual.Views.Login;
using ERP.Virtual.Views.Setup;
using Dapper;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Hosting;
using MaterialDesignThemes.Wpf;
using System.Windows;
using ERP.Virtual.ViewModels;
using System.Globalization;
using System.Threading;

namespace ERP.Virtual
{
    public partial class App : Application
    {
        /// <summary>
        /// Stays null until startup reaches the container build, so GetService and TryGetService
        /// work only after that point; an early Shutdown during connection setup leaves it null.
        /// </summary>
        public static IServiceProvider ServiceProvider { get; private set; } = null!;
        /// <summary>
        /// MainView reads this when closing, so that an update can close the window without the
        /// exit prompt.
        /// </summary>
        public static bool AtualizacaoEmAndamento { get; set; } = false;
        /// <summary>
        /// MainView treats null here as a logout and then closes without asking or shutting down.
        /// </summary>
        public static Models.Cadastros.Usuario? UsuarioLogado { get; set; }
        public static Models.Cadastros.Empresa? EmpresaAtual { get; set; }
        public static IPermissaoService? Permissoes { get; set; }
        public static IModuloLicencaService? ModuloLicenca { get; set; }
        public static Models.Configuracoes.ConfiguracaoSistema? ConfiguracaoSistema { get; set; }

        /// <summary>
        /// Being an async void event handler, it hands control back to WPF at the first await, and
        /// the rest resumes on the UI thread because no ConfigureAwait(false) is used here.
        /// </summary>
        private async void Application_Startup(object sender, StartupEventArgs e)
        {
            var culturaBrasil = new CultureInfo("pt-BR");
            Thread.CurrentThread.CurrentCulture = culturaBrasil;
            Thread.CurrentThread.CurrentUICulture = culturaBrasil;
            CultureInfo.DefaultThreadCurrentCulture = culturaBrasil;
            CultureInfo.DefaultThreadCurrentUICulture = culturaBrasil;
            // Thread cultures do not reach XAML binding formats; this metadata override makes WPF
            // elements format dates and numbers as pt-BR, and it runs before any window is
            // created.
            FrameworkElement.LanguageProperty.OverrideMetadata(typeof(FrameworkElement),
            new FrameworkPropertyMetadata(System.Windows.Markup.XmlLanguage.GetLanguage(culturaBrasil.IetfLanguageTag)));

            AppFolders.Inicializar();

            // ── Passo 0: conexão operacional configurada? ──────────────────────
            if (!ConfiguracaoConexao.ConexaoConfigurada())
            {
                // A station install cannot provision a database locally, so only the manual setup
                // dialog is offered, and cancelling it ends the app.
                if (ConfiguracaoModo.Carregar() == ModoInstalacao.Estacao)
                {
                    if (!AbrirSetupConexao()) { Shutdown(); return; }
                }
                else
                {
                    // Provisiona o banco localmente.
                    var provisionadoComSucesso = false;
                    try
                    {
                        // OnProgresso gets a no-op handler, so progress reports are discarded.
                        var provisioner = new DatabaseProvisioner
                        {
                            OnProgresso = _ => { },
                        };
                        await provisioner.ProvisionarAsync();
                        // Success is judged by checking again that a connection is now configured,
                        // not just by ProvisionarAsync returning without an exception.
                        provisionadoComSucesso = ConfiguracaoConexao.ConexaoConfigurada();
                    }
                    catch (Exception)
                    {
                        // Falha no provisionamento: cai no setup manual da conexão.
                    }

                    // The setup dialog opens only when provisioning did not produce a
                    // configuration, and closing it without saving ends the app.
                    if (!provisionadoComSucesso && !AbrirSetupConexao())
                    {
                        Shutdown();
                        return;
                    }
                }
            }

            // ── Passo 1: conexão configurada — boot normal ──────────────────────

            // Configura Injeção de Dependência
            var services = new ServiceCollection();
            ConfigureServices(services);
            // The container is built only once a connection configuration exists, so services that
            // need the database can be resolved from here on.
            ServiceProvider = services.BuildServiceProvider();

            // Inicializa o serviço de permissões após DI estar pronto
            Permissoes      = ServiceProvider.GetRequiredService<IPermissaoService>();
            // Stored as static properties so code elsewhere can reach them through App.
            ModuloLicenca   = ServiceProvider.GetRequiredService<IModuloLicencaService>();

            ServiceProvider.GetRequiredService<ILogger<App>>()
                .LogInformation("ERP.Virtual iniciado. PID={Pid}", Environment.ProcessId);

            // ── Licença — verifica a cada inicialização ───────────────────────────
            var licencaGuard2 = ServiceProvider.GetRequiredService<LicencaGuard>();
            // A failed license check shuts the app down before any version write, background
            // service or window.
            var licencaOk = await licencaGuard2.VerificarAoIniciarAsync();
            if (!licencaOk)
            {
                Shutdown();
                return;
            }

            // ── Recordar versão no banco (informativo para admin) ────────────────
            // Falha aqui é não-fatal — não bloqueia o login.
            if (!ConfiguracaoModo.EhEstacao())
            {
                // Any error is logged inside the method and does not stop the boot.
                await GravarVersaoServidorAsync();
            }

            // ── Sync de cobrancas ─────────────────────────────
            try { (ServiceProvider.GetServices<IHostedService>().OfType<CobrancaStatusSync>().FirstOrDefault())?.StartAsync(CancellationToken.None); }
            catch (Exception ex) { ServiceProvider.GetService<ILogger<App>>()?.LogWarning(ex, "Falha ao iniciar sync de cobrancas (nao critico)."); }

            // ── Backup agendado ─────────────────────────────
            try { (ServiceProvider.GetServices<IHostedService>().OfType<BackupAgendadoService>().FirstOrDefault())?.StartAsync(CancellationToken.None); }
            catch (Exception ex) { ServiceProvider.GetService<ILogger<App>>()?.LogWarning(ex, "Falha ao iniciar backup agendado (nao critico)."); }

            // ── LoginView ────────────────────────────────────────────────
            var login = new LoginView();
            // The login window is the first window shown; every earlier failure path exits before
            // reaching it.
            login.Show();
        }

        /// <summary>
        /// Grava/atualiza a versão corrente em <c>app_versao</c> (linha única, id=1).
        /// Falhas são silenciosas — versionar é informativo, nunca bloqueante.
        /// </summary>
        private async Task GravarVersaoServidorAsync()
        {
            try
            {
                // The connection comes from the container's factory, so it uses the connection
                // string configured during startup.
                var factory = ServiceProvider.GetRequiredService<IDbConnectionFactory>();
                using var conn = factory.CreateConnection();
                // IF NOT EXISTS lets the first run create the table and makes every later run a
                // no-op; the CHECK keeps id fixed at 1.
                await conn.ExecuteAsync("""
                    CREATE TABLE IF NOT EXISTS public.app_versao (
                        id            INTEGER     PRIMARY KEY CHECK (id = 1),
                        versao        TEXT        NOT NULL,
                        atualizado_em TIMESTAMPTZ NOT NULL DEFAULT NOW()
                    )
                    """).ConfigureAwait(false);
                // From the second start on, the insert hits the id conflict and overwrites version
                // and timestamp instead of failing, so the table keeps one row with the latest
                // version.
                await conn.ExecuteAsync("""
                    INSERT INTO app_versao (id, versao, atualizado_em)
                    VALUES (1, @versao, NOW())
                    ON CONFLICT (id) DO UPDATE SET
                        versao        = EXCLUDED.versao,
                        atualizado_em = EXCLUDED.atualizado_em
                    """, new { versao = MainViewModel.VersaoApp }).ConfigureAwait(false);
                ServiceProvider.GetService<ILogger<App>>()?.LogInformation(
                    "Versao {V} gravada em app_versao.", MainViewModel.VersaoApp);
            }
            catch (Exception ex)
            {
                ServiceProvider.GetService<ILogger<App>>()?.LogWarning(ex,
                    "Falha ao gravar versao em app_versao — nao impede o boot.");
            }
        }

        /// <summary>
        /// Exibe o wizard de configuração do banco de dados.
        /// Retorna true se o usuário concluiu o setup com sucesso.
        /// </summary>
        private static bool AbrirSetupConexao()
        {
            var win = new ConexaoSetupWindow();
            // ShowDialog returns a nullable bool; only an explicit true counts, and the window
            // sets that only after saving the connection string.
            return win.ShowDialog() == true;
        }

        private static void ConfigureServices(IServiceCollection services)
        {
            // Each extension returns the same collection, so the chain registers every module into
            // the one container built in startup.
            services
                .AddInfrastructure(LogLevel.Information)
                .AddApplicationServices()
                .AddCadastrosModule()
                .AddComercialModule()
                .AddComprasModule()
                .AddEstoqueModule()
                .AddFinanceiroModule()
                .AddLogisticaModule()
                .AddFiscalModule()
                .AddLicencaModule()
                .AddModuloCobranca()
                .AddModuloRelatorios()
                .AddModuloConfiguracoes()
                .AddModuloContabil()
                .AddModuloAdministracao()
                .AddModuloFerramentas()
                .AddOrdemServicoModule()
                .AddModuloContadorEnvio();
        }

        private void Application_Exit(object sender, ExitEventArgs e)
        {
            try
            {
                var sp = ServiceProvider;
                // The null-conditional calls handle an exit that happens before the container was
                // built.
                var logger = sp?.GetService<ILogger<App>>();
                logger?.LogInformation("ERP.Virtual encerrado.");
            }
            catch { /* app está fechando, ignorar */ }
            // A null provider fails the type test, so disposal is skipped when startup never got
            // that far.
            if (ServiceProvider is IDisposable d) d.Dispose();
        }



        /// <summary>
        /// Throws if T is not registered.
        /// </summary>
        public static T GetService<T>() where T : class => ServiceProvider.GetRequiredService<T>();
        /// <summary>
        /// Returns null instead of throwing when T is not registered.
        /// </summary>
        public static T? TryGetService<T>() where T : class => ServiceProvider.GetService<T>();
    }
}
