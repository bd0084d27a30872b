/*
 * Registers the delivery-route and shipping-manifest repositories, the route optimisation service
 * and the two logistics screens, all as transients created anew on each resolution.
 */
using ERP.Virtual.Repositories.Logistica;
using ERP.Virtual.Services;
using ERP.Virtual.ViewModels.Logistica;
using Microsoft.Extensions.DependencyInjection;

namespace ERP.Virtual.Helpers.DependencyInjection;

public static class LogisticaServiceCollectionExtensions
{
    /// <summary>
    /// Registers delivery routes, shipping manifests, route optimisation and their screens.
    /// </summary>
    public static IServiceCollection AddLogisticaModule(this IServiceCollection services)
    {
        services.AddTransient<IEntregaRotaRepository, EntregaRotaRepository>();
        services.AddTransient<IRomaneioRepository, RomaneioRepository>();
        // The optimisation service is a transient like the repositories, so each consumer receives
        // its own instance.
        services.AddTransient<IRotaOtimizacaoService, RotaOtimizacaoService>();

        services.AddTransient<EntregaRotaViewModel>();
        services.AddTransient<RomaneioViewModel>();

        return services;
    }
}
