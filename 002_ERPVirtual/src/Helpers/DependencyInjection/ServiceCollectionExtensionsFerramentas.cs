/*
 * Registers backup configuration storage, a single shared backup service, a hosted background
 * service and the backup view model.
 */
using ERP.Virtual.Repositories.Ferramentas;
using ERP.Virtual.Services.Backup;
using ERP.Virtual.ViewModels.Ferramentas;
using Microsoft.Extensions.DependencyInjection;

namespace ERP.Virtual.Helpers.DependencyInjection;

public static class ServiceCollectionExtensionsFerramentas
{
    public static IServiceCollection AddModuloFerramentas(this IServiceCollection services)
    {
        // Repositories
        services.AddTransient<IBackupConfigRepository, BackupConfigRepository>();

        // Services
        services.AddSingleton<IBackupService, BackupService>();
        services.AddHostedService<BackupAgendadoService>();

        // ViewModels
        services.AddTransient<BackupViewModel>();

        return services;
    }
}
