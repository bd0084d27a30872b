using ERP.Virtual.Services;
using ERP.Virtual.Services.Atualizacao;
using ERP.Virtual.ViewModels;
using Microsoft.Extensions.DependencyInjection;

namespace ERP.Virtual.Helpers.DependencyInjection;

public static class ApplicationServiceCollectionExtensions
{
    /// <summary>
    /// Registers the shell: navigation, messages, login, profile rights, menu analytics, updates
    /// and the main and dashboard screens.
    /// </summary>
    public static IServiceCollection AddApplicationServices(this IServiceCollection services)
    {
        // Singletons: the shell listens to the one NavigationService every view model navigates
        // with, AuthService keeps the logged user, and App.Permissoes must be the same instance
        // AuthService loads the profile into.
        services.AddSingleton<INavigationService, NavigationService>();
        services.AddSingleton<IMessageService, MessageService>();
        services.AddSingleton<IPermissaoService, PermissaoService>();
        services.AddSingleton<IAuthService, AuthService>();

        services.AddTransient<IMenuAcessoService, MenuAcessoService>();
        services.AddTransient<IAtualizacaoService, AtualizacaoService>();
        services.AddTransient<IClienteUnidadeService, ClienteUnidadeService>();

        // Singleton: the shell is one (EmpresaViewModel reloads its company header through it).
        // Each login sends it back to the Dashboard, which reloads the user's menus (LoginView).
        services.AddSingleton<MainViewModel>();
        services.AddTransient<DashboardViewModel>();

        return services;
    }
}
