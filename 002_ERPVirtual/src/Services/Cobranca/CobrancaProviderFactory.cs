using System;
using Microsoft.Extensions.DependencyInjection;

namespace ERP.Virtual.Services.Cobranca;

/// <summary>
/// Factory que resolve o provedor concreto baseado na chave da config ("asaas", "cnab_bb", etc).
/// </summary>
public class CobrancaProviderFactory : ICobrancaProviderFactory
{
    private readonly IServiceProvider _sp;

    public CobrancaProviderFactory(IServiceProvider sp)
    {
        _sp = sp;
    }

    /// <summary>
    /// Any unknown or empty key falls back to Asaas; both providers must be registered in DI or
    /// GetRequiredService throws.
    /// </summary>
    public ICobrancaProvider Resolver(string providerKey) => providerKey switch
    {
        "cnab_bb" => _sp.GetRequiredService<CnabBancoBrasilProvider>(),
        _ => _sp.GetRequiredService<AsaasProvider>(),
    };
}
