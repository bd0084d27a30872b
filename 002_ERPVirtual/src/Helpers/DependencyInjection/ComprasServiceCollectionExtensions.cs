/*
 * Registers the purchase order repository and its view model as transient and returns the same
 * collection for chaining; each resolution of the view model gets its own new repository instance.
 */
using ERP.Virtual.Repositories.Compras;
using ERP.Virtual.ViewModels.Compras;
using Microsoft.Extensions.DependencyInjection;

namespace ERP.Virtual.Helpers.DependencyInjection;

public static class ComprasServiceCollectionExtensions
{
    public static IServiceCollection AddComprasModule(this IServiceCollection services)
    {
        services.AddTransient<IPedidoCompraRepository, PedidoCompraRepository>();
        services.AddTransient<PedidoCompraViewModel>();

        return services;
    }
}
