/*
 * Registers system configuration, e-mail log and dashboard configuration repositories, the general
 * and invoice e-mail services, and three view and view model pairs, all transient.
 */
using ERP.Virtual.Repositories.Configuracoes;
using ERP.Virtual.Repositories.Dashboard;
using ERP.Virtual.Services.Email;
using ERP.Virtual.Services.Fiscal;
using ERP.Virtual.ViewModels.Configuracoes;
using ERP.Virtual.Views.Configuracoes;
using Microsoft.Extensions.DependencyInjection;

namespace ERP.Virtual.Helpers.DependencyInjection;

public static class ServiceCollectionExtensionsConfiguracoes
{
    public static IServiceCollection AddModuloConfiguracoes(this IServiceCollection services)
    {
        // ── Repositórios ─────────────────────────────────────────
        services.AddTransient<IConfiguracaoSistemaRepository, ConfiguracaoSistemaRepository>();
        services.AddTransient<IEmailEnvioLogRepository, EmailEnvioLogRepository>();
        services.AddTransient<IDashboardConfigRepository, DashboardConfigRepository>();

        // ── Services ─────────────────────────────────────────────
        services.AddTransient<IEmailService, EmailService>();
        // The fiscal module's invoice view model factory requires this registration, so this
        // module must be added to the same container.
        services.AddTransient<INfeEmailService, NfeEmailService>();

        // ── ViewModels ───────────────────────────────────────────
        services.AddTransient<ConfiguracaoSistemaViewModel>();
        // Despite the heading, views are listed beside their view models; each resolution yields a
        // new view.
        services.AddTransient<ConfiguracaoSistemaView>();
        services.AddTransient<DadosEstacaoViewModel>();
        services.AddTransient<DadosEstacaoView>();
        services.AddTransient<DashboardConfigViewModel>();
        services.AddTransient<DashboardConfigView>();

        return services;
    }
}
