/*
 * Registers the services used to send data to the accountant, plus the view model that uses them.
 * All are transient, so each resolved view model gets its own new service instances.
 */
using ERP.Virtual.Services.Contador;
using ERP.Virtual.ViewModels.Contador;
using Microsoft.Extensions.DependencyInjection;

namespace ERP.Virtual.Helpers.DependencyInjection
{
    public static class ContadorServiceCollectionExtensions
    {
        public static IServiceCollection AddModuloContadorEnvio(this IServiceCollection services)
        {
            // Services
            services.AddTransient<IXmlCompiladorContadorService, XmlCompiladorContadorService>();
            services.AddTransient<IRelatorioVendasContadorService, RelatorioVendasContadorService>();
            services.AddTransient<IContadorEnvioService, ContadorEnvioService>();

            // ViewModel
            services.AddTransient<ContadorEnvioViewModel>();

            // Returns the collection for chaining.
            return services;
        }
    }
}
