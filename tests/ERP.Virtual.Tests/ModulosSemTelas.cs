using ERP.Virtual.Repositories.Cobranca;
using ERP.Virtual.Repositories.Configuracoes;
using ERP.Virtual.Repositories.Contabil;
using ERP.Virtual.Repositories.Dashboard;
using ERP.Virtual.Services.Cobranca;
using ERP.Virtual.Services.Contabil;
using ERP.Virtual.Services.Email;
using ERP.Virtual.Services.Fiscal;
using Microsoft.Extensions.DependencyInjection;

namespace ERP.Virtual.Tests;

/// <summary>
/// AddModuloCobranca, AddModuloConfiguracoes and AddModuloContabil also register WPF views. Compiling those methods
/// loads the views' WPF base types, and PresentationCore's module initializer needs Windows-only native code, so on
/// this machine they cannot run at all. These are their registrations without the views and view models, line for
/// line: the services the tests resolve.
/// </summary>
internal static class ModulosSemTelas
{
    public static IServiceCollection AddModuloCobrancaSemTelas(this IServiceCollection services)
    {
        services.AddTransient<ICobrancaRepository, CobrancaRepository>();
        services.AddTransient<ICobrancaConfigRepository, CobrancaConfigRepository>();
        services.AddTransient<ICobrancaHistoricoRepository, CobrancaHistoricoRepository>();
        services.AddTransient<AsaasProvider>();
        services.AddTransient<CnabBancoBrasilProvider>();
        services.AddTransient<ICobrancaProviderFactory, CobrancaProviderFactory>();
        services.AddHttpClient();
        services.AddTransient<ICobrancaService, CobrancaService>();
        services.AddTransient<ICobrancaEmailService, CobrancaEmailService>();
        services.AddHostedService<CobrancaStatusSync>();
        return services;
    }

    public static IServiceCollection AddModuloConfiguracoesSemTelas(this IServiceCollection services)
    {
        services.AddTransient<IConfiguracaoSistemaRepository, ConfiguracaoSistemaRepository>();
        services.AddTransient<IEmailEnvioLogRepository, EmailEnvioLogRepository>();
        services.AddTransient<IDashboardConfigRepository, DashboardConfigRepository>();
        services.AddTransient<IEmailService, EmailService>();
        services.AddTransient<INfeEmailService, NfeEmailService>();
        return services;
    }

    public static IServiceCollection AddModuloContabilSemTelas(this IServiceCollection services)
    {
        services.AddTransient<IPlanoContaRepository, PlanoContaRepository>();
        services.AddTransient<ILancamentoContabilRepository, LancamentoContabilRepository>();
        services.AddTransient<ICentroCustoRepository, CentroCustoRepository>();
        services.AddTransient<IRegraContabilizacaoRepository, RegraContabilizacaoRepository>();
        services.AddTransient<IContabilService, ContabilService>();
        services.AddTransient<IContabilizacaoService, ContabilizacaoService>();
        return services;
    }
}
