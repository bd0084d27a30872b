using ERP.Virtual.Repositories.Administracao;
using ERP.Virtual.Services.Auditoria;
using ERP.Virtual.ViewModels.Administracao;
using Microsoft.Extensions.DependencyInjection;

namespace ERP.Virtual.Helpers.DependencyInjection;

public static class ServiceCollectionExtensionsAdministracao
{
    /// <summary>
    /// Registers the audit log: its repository, the service that records events and the log
    /// screen.
    /// </summary>
    public static IServiceCollection AddModuloAdministracao(this IServiceCollection services)
    {
        services.AddTransient<ILogSistemaRepository, LogSistemaRepository>();
        services.AddTransient<ILogSistemaService, LogSistemaService>();
        services.AddTransient<LogSistemaViewModel>();

        return services;
    }
}
