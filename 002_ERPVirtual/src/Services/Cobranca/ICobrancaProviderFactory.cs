/*
 * Maps a provider key string to an ICobrancaProvider implementation.
 */
namespace ERP.Virtual.Services.Cobranca;

public interface ICobrancaProviderFactory
{
    ICobrancaProvider Resolver(string providerKey);
}
