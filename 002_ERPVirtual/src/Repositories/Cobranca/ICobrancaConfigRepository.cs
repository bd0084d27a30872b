/*
 * Reads, inserts and updates a billing configuration looked up by company Guid.
 */
using ERP.Virtual.Models.Cobranca;

namespace ERP.Virtual.Repositories.Cobranca;

public interface ICobrancaConfigRepository
{
    Task<CobrancaConfig?> BuscarPorEmpresa(Guid empresaId);
    Task<Guid> Inserir(CobrancaConfig c);
    Task<bool> Atualizar(CobrancaConfig c);
}
