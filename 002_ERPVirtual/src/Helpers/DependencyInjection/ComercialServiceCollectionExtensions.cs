/*
 * Registers the commercial module's repositories and view models in the dependency injection
 * container, all as transient, so each resolution builds a fresh instance and nothing is shared
 * between screens that resolve them separately.
 */
using ERP.Virtual.Repositories.Comercial;
using ERP.Virtual.ViewModels.Comercial;
using Microsoft.Extensions.DependencyInjection;

namespace ERP.Virtual.Helpers.DependencyInjection;

public static class ComercialServiceCollectionExtensions
{
    public static IServiceCollection AddComercialModule(this IServiceCollection services)
    {
        // Repositories
        services.AddTransient<IPedidoVendaRepository, PedidoVendaRepository>();
        services.AddTransient<ITabelaPrecoRepository, TabelaPrecoRepository>();
        services.AddTransient<ICondicaoPagamentoRepository, CondicaoPagamentoRepository>();
        services.AddTransient<IOrcamentoRepository, OrcamentoRepository>();
        services.AddTransient<IContratoRepository, ContratoRepository>();

        // ViewModels
        services.AddTransient<PedidoVendaViewModel>();
        services.AddTransient<TabelaPrecoViewModel>();
        services.AddTransient<CondicaoPagamentoViewModel>();
        services.AddTransient<OrcamentoViewModel>();
        services.AddTransient<ContratoViewModel>();

        // Returns the same collection so this call can be chained with the other module
        // registrations.
        return services;
    }
}
