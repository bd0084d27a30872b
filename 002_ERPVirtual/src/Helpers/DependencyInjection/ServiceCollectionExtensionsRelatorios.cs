using ERP.Virtual.Services.Relatorios;
using ERP.Virtual.ViewModels.Relatorios;
using Microsoft.Extensions.DependencyInjection;

namespace ERP.Virtual.Helpers.DependencyInjection;

public static class ServiceCollectionExtensionsRelatorios
{
    /// <summary>
    /// Registers every report under IRelatorio, the hub that lists and runs them, and its screen.
    /// </summary>
    public static IServiceCollection AddModuloRelatorios(this IServiceCollection services)
    {
        // ── Relatórios ───────────────────────────────────────────
        // The hub receives IEnumerable<IRelatorio>; a report left out here is silently missing
        // from the hub.
        services.AddTransient<IRelatorio, ContasReceberRelatorio>();
        services.AddTransient<IRelatorio, ContasPagarRelatorio>();
        services.AddTransient<IRelatorio, InadimplenciaRelatorio>();
        services.AddTransient<IRelatorio, BaixasTitulosRelatorio>();
        services.AddTransient<IRelatorio, FluxoCaixaRelatorio>();
        services.AddTransient<IRelatorio, VendasPorClienteRelatorio>();
        services.AddTransient<IRelatorio, VendasPorProdutoRelatorio>();
        services.AddTransient<IRelatorio, VendasPorPeriodoRelatorio>();
        services.AddTransient<IRelatorio, PosicaoEstoqueRelatorio>();
        services.AddTransient<IRelatorio, MovimentacoesEstoqueRelatorio>();
        services.AddTransient<IRelatorio, CurvaAbcRelatorio>();
        services.AddTransient<IRelatorio, NotasFiscaisEmitidasRelatorio>();
        services.AddTransient<IRelatorio, PedidosCompraRelatorio>();

        // ── Services ─────────────────────────────────────────────
        services.AddTransient<IRelatorioHubService, RelatorioHubService>();

        // ── ViewModels ───────────────────────────────────────────
        services.AddTransient<RelatoriosHubViewModel>();

        return services;
    }
}
