using ERP.Virtual.Services;
using ERP.Virtual.ViewModels.Configuracoes;
using Microsoft.Extensions.DependencyInjection;

namespace ERP.Virtual.Helpers.DependencyInjection;

public static class LicencaServiceCollectionExtensions
{
    /// <summary>
    /// Registers the licence check, the licensed-module lookup, the user limit and the licence
    /// screen.
    /// </summary>
    public static IServiceCollection AddLicencaModule(this IServiceCollection services)
    {
        // Singletons: LicencaService keeps the validated state in memory and ModuloLicencaService
        // reads the modules from that same instance; LicencaGuard owns the periodic re-check
        // timer, which must live as long as the app.
        services.AddSingleton<ILicencaService, LicencaService>();
        services.AddSingleton<IModuloLicencaService, ModuloLicencaService>();
        services.AddSingleton<LicencaGuard>();

        services.AddTransient<ILimiteUsuariosService, LimiteUsuariosService>();
        services.AddTransient<ConfiguracaoLicencaViewModel>();

        return services;
    }
}
