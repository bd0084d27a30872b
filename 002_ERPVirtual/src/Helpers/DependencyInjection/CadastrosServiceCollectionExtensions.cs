/*
 * Registers the master-data repositories and screens in the container, all as transients, so every
 * resolution builds a new instance and no instance is shared between consumers. The method returns
 * the same collection so it can be chained with the other module registrations.
 */
using ERP.Virtual.Repositories.Cadastros;
using ERP.Virtual.ViewModels.Cadastros;
using Microsoft.Extensions.DependencyInjection;

namespace ERP.Virtual.Helpers.DependencyInjection;

public static class CadastrosServiceCollectionExtensions
{
    /// <summary>
    /// Registers the master-data repositories, which most other modules also depend on, and the
    /// master-data screens.
    /// </summary>
    public static IServiceCollection AddCadastrosModule(this IServiceCollection services)
    {
        // ── Repositórios ─────────────────────────────────────────
        services.AddTransient<IClienteRepository, ClienteRepository>();
        // Each repository interface maps to one implementation; registering the same interface
        // again elsewhere would make the later mapping the one the container resolves.
        services.AddTransient<IEmpresaRepository, EmpresaRepository>();
        services.AddTransient<IFornecedorRepository, FornecedorRepository>();
        services.AddTransient<IGrupoProdutoRepository, GrupoProdutoRepository>();
        services.AddTransient<IPerfilAcessoRepository, PerfilAcessoRepository>();
        services.AddTransient<IProdutoRepository, ProdutoRepository>();
        services.AddTransient<IServicoRepository, ServicoRepository>();
        services.AddTransient<ITransportadoraRepository, TransportadoraRepository>();
        services.AddTransient<IUsuarioRepository, UsuarioRepository>();
        services.AddTransient<IVendedorRepository, VendedorRepository>();

        // ── ViewModels ───────────────────────────────────────────
        services.AddTransient<UsuarioViewModel>();
        // View models are transients as well, so each resolution yields a new view model with its
        // own fresh repository instances.
        services.AddTransient<ClienteViewModel>();
        services.AddTransient<FornecedorViewModel>();
        services.AddTransient<ProdutoViewModel>();
        services.AddTransient<GrupoProdutoViewModel>();
        services.AddTransient<VendedorViewModel>();
        services.AddTransient<TransportadoraViewModel>();
        services.AddTransient<EmpresaViewModel>();
        services.AddTransient<ServicoViewModel>();
        services.AddTransient<PerfilAcessoViewModel>();

        return services;
    }
}
