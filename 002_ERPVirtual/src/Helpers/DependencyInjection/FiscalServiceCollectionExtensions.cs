/*
 * Registers the fiscal module, including document repositories, the services built over them, SPED
 * export and DF-e distribution. Some services are singletons, with one instance per container,
 * while repositories and view models are transient. Two view models are built by explicit
 * factories that pull dependencies registered by other modules, so those modules must be added to
 * the same container before these view models are resolved.
 */
using ERP.Virtual.Repositories.Cadastros;
using ERP.Virtual.Repositories.Comercial;
using ERP.Virtual.Repositories.Financeiro;
using ERP.Virtual.Repositories.Fiscal;
using ERP.Virtual.Services.Fiscal;
using ERP.Virtual.ViewModels.Fiscal;
using Microsoft.Extensions.DependencyInjection;

namespace ERP.Virtual.Helpers.DependencyInjection;

public static class FiscalServiceCollectionExtensions
{
    public static IServiceCollection AddFiscalModule(this IServiceCollection services)
    {
        // Repositories
        services.AddTransient<INotaFiscalRepository, NotaFiscalRepository>();
        services.AddTransient<ICartaCorrecaoRepository, CartaCorrecaoRepository>();
        services.AddTransient<ICfopTributoRepository, CfopTributoRepository>();
        services.AddTransient<INfseRepository, NfseRepository>();
        services.AddTransient<ICteRepository, CteRepository>();

        // Services
        services.AddSingleton<INfeValidacaoService, NfeValidacaoService>();
        services.AddSingleton<ISefazService, SefazService>();
        services.AddTransient<ICartaCorrecaoService, CartaCorrecaoService>();
        services.AddTransient<INfseNacionalService, NfseNacionalService>();
        services.AddSingleton<ICteService, CteService>();

        // ViewModels
        services.AddTransient<NotaFiscalViewModel>(sp =>
            new NotaFiscalViewModel(
                sp.GetRequiredService<INotaFiscalRepository>(),
                sp.GetRequiredService<IClienteRepository>(),
                sp.GetRequiredService<IProdutoRepository>(),
                sp.GetRequiredService<IEmpresaRepository>(),
                sp.GetRequiredService<IPedidoVendaRepository>(),
                sp.GetRequiredService<IContaReceberRepository>(),
                sp.GetRequiredService<ISefazService>(),
                sp.GetRequiredService<ICartaCorrecaoService>(),
                sp.GetRequiredService<INfeEmailService>(),
                sp.GetRequiredService<INfeValidacaoService>(),
                sp.GetRequiredService<ICfopTributoRepository>()));
        services.AddTransient<NfseViewModel>();
        // Uses the same explicit factory approach; it also needs the supplier repository, which
        // this method does not register.
        services.AddTransient<CteViewModel>(sp =>
            new CteViewModel(
                sp.GetRequiredService<ICteRepository>(),
                sp.GetRequiredService<IEmpresaRepository>(),
                sp.GetRequiredService<IClienteRepository>(),
                sp.GetRequiredService<IFornecedorRepository>(),
                sp.GetRequiredService<ICteService>()));

        // SPED Fiscal Digital
        services.AddTransient<ISpedPeriodoApuracaoRepository, SpedPeriodoApuracaoRepository>();
        services.AddSingleton<ISpedObrigatoriedadeService, SpedObrigatoriedadeService>();
        services.AddTransient<ISpedFiscalExportService, SpedFiscalExportService>();
        services.AddTransient<SpedViewModel>();

        // CFOP × Tributo — Matriz dedicada
        services.AddTransient<CfopTributoViewModel>();

        // DF-e — Distribuição automática de NFes
        services.AddTransient<IDfeDocumentoRepository, DfeDocumentoRepository>();
        services.AddTransient<IDistribuicaoDFeService, DistribuicaoDFeService>();
        services.AddTransient<IImportacaoXmlNFeService, ImportacaoXmlNFeService>();
        services.AddTransient<DistribuicaoDFeViewModel>();

        return services;
    }
}
