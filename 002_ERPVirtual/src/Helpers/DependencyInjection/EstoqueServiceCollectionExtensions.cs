/*
 * Registers the stock module's repositories, the inventory service and the view models as
 * transient. The container supplies constructor arguments when each type is resolved, so the
 * registrations may appear in any order within the method.
 */
using ERP.Virtual.Repositories.Estoque;
using ERP.Virtual.Services.Estoque;
using ERP.Virtual.ViewModels.Estoque;
using Microsoft.Extensions.DependencyInjection;

namespace ERP.Virtual.Helpers.DependencyInjection;

public static class EstoqueServiceCollectionExtensions
{
    public static IServiceCollection AddEstoqueModule(this IServiceCollection services)
    {
        // Repositories
        services.AddTransient<IArmazemRepository, ArmazemRepository>();
        services.AddTransient<IEstoqueRepository, EstoqueRepository>();
        services.AddTransient<IProdutoCustoRepository, ProdutoCustoRepository>();
        services.AddTransient<IInventarioRepository, InventarioRepository>();

        // Services
        services.AddTransient<IInventarioService, InventarioService>();

        // ViewModels
        services.AddTransient<ArmazemViewModel>();
        services.AddTransient<EstoqueViewModel>();
        services.AddTransient<InventarioViewModel>();

        return services;
    }
}
