/*
 * Declares chart-of-accounts access per company: full and analytic listings, lookups by Guid or
 * code, insert, update, inactivation, and a code check.
 */
using ERP.Virtual.Models.Contabil;

namespace ERP.Virtual.Repositories.Contabil;

public interface IPlanoContaRepository
{
    Task<List<PlanoConta>> ListarTodas(Guid empresaId);
    Task<PlanoConta?> BuscarPorId(Guid id);
    Task<PlanoConta?> BuscarPorCodigo(Guid empresaId, string codigo);
    Task<List<PlanoConta>> ListarAnaliticas(Guid empresaId);

    Task<Guid> Inserir(PlanoConta c);
    Task<bool> Atualizar(PlanoConta c);
    Task<bool> Inativar(Guid id);
    /// <summary>
    /// The optional excluirId defaults to null.
    /// </summary>
    Task<bool> CodigoExiste(Guid empresaId, string codigo, Guid? excluirId = null);
}
