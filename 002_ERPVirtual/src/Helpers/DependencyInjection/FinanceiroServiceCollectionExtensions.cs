/*
 * Registers the finance module's repositories and view models as transient, so each screen
 * resolved from the container gets new instances of whatever it depends on.
 */
using ERP.Virtual.Repositories.Financeiro;
using ERP.Virtual.Services.Financeiro;
using ERP.Virtual.ViewModels.Financeiro;
using Microsoft.Extensions.DependencyInjection;

namespace ERP.Virtual.Helpers.DependencyInjection;

public static class FinanceiroServiceCollectionExtensions
{
    public static IServiceCollection AddFinanceiroModule(this IServiceCollection services)
    {
        // Repositories
        services.AddTransient<IBancoRepository, BancoRepository>();
        services.AddTransient<INaturezaFinanceiraRepository, NaturezaFinanceiraRepository>();
        services.AddTransient<IContaReceberRepository, ContaReceberRepository>();
        services.AddTransient<IContaPagarRepository, ContaPagarRepository>();
        services.AddTransient<IMovimentacaoBancariaRepository, MovimentacaoBancariaRepository>();
        services.AddTransient<IBaixaFinanceiraRepository, BaixaFinanceiraRepository>();
        // A service sits among the repositories here. It is still transient and registered under
        // its interface, so it resolves the same way wherever it appears in this list.
        services.AddTransient<ICobrancaAnexoService, CobrancaAnexoService>();

        // ViewModels
        services.AddTransient<ContasReceberViewModel>();
        services.AddTransient<ContasPagarViewModel>();
        services.AddTransient<BancoViewModel>();
        services.AddTransient<FluxoCaixaViewModel>();
        services.AddTransient<ConciliacaoBancariaViewModel>();

        return services;
    }
}
