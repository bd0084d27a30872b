/*
 * Registers the billing module: repositories, two payment providers and a provider factory, the
 * billing and e-mail services, a background status synchronizer, and the view models and views.
 * Everything is transient except the hosted service, which the host starts once and keeps for its
 * lifetime.
 */
using ERP.Virtual.Repositories.Cobranca;
using ERP.Virtual.Services.Cobranca;
using ERP.Virtual.ViewModels.Cobranca;
using ERP.Virtual.Views.Cobranca;
using Microsoft.Extensions.DependencyInjection;

namespace ERP.Virtual.Helpers.DependencyInjection;

public static class ServiceCollectionExtensionsCobranca
{
    public static IServiceCollection AddModuloCobranca(this IServiceCollection services)
    {
        // ── Repositories ──────────────────────────────────────────────────────
        services.AddTransient<ICobrancaRepository, CobrancaRepository>();
        services.AddTransient<ICobrancaConfigRepository, CobrancaConfigRepository>();
        services.AddTransient<ICobrancaHistoricoRepository, CobrancaHistoricoRepository>();

        // ── Providers ─────────────────────────────────────────────────────────
        services.AddTransient<AsaasProvider>();
        services.AddTransient<CnabBancoBrasilProvider>();
        services.AddTransient<ICobrancaProviderFactory, CobrancaProviderFactory>();

        // ── HttpClient (para chamadas à API Asaas) ────────────────────────────
        services.AddHttpClient();

        // ── Services ──────────────────────────────────────────────────────────
        services.AddTransient<ICobrancaService, CobrancaService>();
        services.AddTransient<ICobrancaEmailService, CobrancaEmailService>();
        // Hosted services start when the generic host starts; if no host is run, this synchronizer
        // is registered but never started.
        services.AddHostedService<CobrancaStatusSync>();

        // ── ViewModels ────────────────────────────────────────────────────────
        services.AddTransient<CobrancasListaViewModel>();
        services.AddTransient<DetalheCobrancaViewModel>();
        services.AddTransient<ConfiguracaoCobrancaViewModel>();
        services.AddTransient<CobrancaHistoricoViewModel>();

        // ── Views ─────────────────────────────────────────────────────────────
        services.AddTransient<CobrancasView>();
        services.AddTransient<DetalheCobrancaView>();
        services.AddTransient<ConfiguracaoCobrancaView>();

        return services;
    }
}
