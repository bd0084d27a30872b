/*
 * Adds the accounting module to the container: repositories, the services built over them, view
 * models and views, all transient. The container supplies constructor arguments at resolution
 * time, so the order of these calls does not matter. What matters is that every dependency is
 * registered before a type is first resolved.
 */
using ERP.Virtual.Repositories.Contabil;
using ERP.Virtual.Services.Contabil;
using ERP.Virtual.ViewModels.Contabil;
using ERP.Virtual.Views.Contabil;
using Microsoft.Extensions.DependencyInjection;

namespace ERP.Virtual.Helpers.DependencyInjection;

public static class ContabilServiceCollectionExtensions
{
    public static IServiceCollection AddModuloContabil(this IServiceCollection services)
    {
        // ── Repositories ──
        services.AddTransient<IPlanoContaRepository,        PlanoContaRepository>();
        services.AddTransient<ILancamentoContabilRepository, LancamentoContabilRepository>();
        services.AddTransient<ICentroCustoRepository,       CentroCustoRepository>();
        services.AddTransient<IRegraContabilizacaoRepository, RegraContabilizacaoRepository>();

        // ── Services ──
        services.AddTransient<IContabilService,        ContabilService>();
        services.AddTransient<IContabilizacaoService,  ContabilizacaoService>();

        // ── ViewModels ──
        services.AddTransient<PlanoContasViewModel>();
        services.AddTransient<LancamentosContabeisViewModel>();
        services.AddTransient<CentroCustoViewModel>();
        services.AddTransient<RazaoViewModel>();
        services.AddTransient<BalanceteViewModel>();
        services.AddTransient<DreViewModel>();
        services.AddTransient<RegrasContabilizacaoViewModel>();
        services.AddTransient<BalancoPatrimonialViewModel>();

        // ── Views ──
        services.AddTransient<RazaoView>();
        services.AddTransient<BalanceteView>();
        services.AddTransient<DreView>();
        services.AddTransient<RegrasContabilizacaoView>();
        services.AddTransient<BalancoPatrimonialView>();

        return services;
    }
}
