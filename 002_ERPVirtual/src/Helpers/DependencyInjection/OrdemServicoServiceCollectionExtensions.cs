/*
 * Wires the service-order module into the container as transients, each resolution getting a new
 * instance. The method returns the collection so module registrations can be chained.
 */
using ERP.Virtual.Repositories.OrdemServico;
using ERP.Virtual.Repositories.OrdemServico.Segmentos;
using ERP.Virtual.Services.OrdemServico;
using ERP.Virtual.ViewModels.OrdemServico;
using Microsoft.Extensions.DependencyInjection;

namespace ERP.Virtual.Helpers.DependencyInjection;

public static class OrdemServicoServiceCollectionExtensions
{
    /// <summary>
    /// Registers service orders: the order and workshop-segment repositories, the stock and NFS-e
    /// integration, and the order screen.
    /// </summary>
    public static IServiceCollection AddOrdemServicoModule(this IServiceCollection services)
    {
        services.AddTransient<IOrdemServicoRepository, OrdemServicoRepository>();
        // The two workshop repositories come from the Segmentos namespace and sit beside the main
        // order repository; like the rest, they are transients.
        services.AddTransient<IOrdemServicoDetalheOficinaRepository, OrdemServicoDetalheOficinaRepository>();
        services.AddTransient<IChecklistItemOficinaRepository, ChecklistItemOficinaRepository>();
        services.AddTransient<IOrdemServicoIntegracaoService, OrdemServicoIntegracaoService>();
        services.AddTransient<OrdemServicoViewModel>();

        return services;
    }
}
