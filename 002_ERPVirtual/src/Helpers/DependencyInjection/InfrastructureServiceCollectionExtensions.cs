/*
 * Registers database connection and unit-of-work factories as singletons and replaces the logging
 * setup with a single file provider.
 */
using ERP.Virtual.Data;
using ERP.Virtual.Helpers.Logging;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace ERP.Virtual.Helpers.DependencyInjection;

public static class InfrastructureServiceCollectionExtensions
{
    public static IServiceCollection AddInfrastructure(
        this IServiceCollection services,
        LogLevel minLogLevel = LogLevel.Information)
    {
        services.AddSingleton<IDbConnectionFactory, DbConnectionFactory>();
        services.AddSingleton<IUnitOfWorkFactory, UnitOfWorkFactory>();

        services.AddLogging(builder =>
        {
            // Removes any previously added providers so log output goes only to the file provider.
            // The same minimum level, Information by default, filters both the builder and the
            // provider.
            builder.ClearProviders();
            builder.SetMinimumLevel(minLogLevel);
            builder.AddProvider(new FileLoggerProvider(minLogLevel));
        });

        return services;
    }
}
