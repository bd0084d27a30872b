/*
 * Warehouse storage per company: lookups by Guid or by a per-company integer code, allocation of
 * the next code, insert, update and delete, and a check for recorded movements.
 */
using ERP.Virtual.Models.Estoque;

namespace ERP.Virtual.Repositories.Estoque;

public interface IArmazemRepository
{
    Task<IEnumerable<Armazem>> ListarPorEmpresa(Guid empresaId);
    Task<Armazem?> ObterPorId(Guid id);
    Task<Armazem?> ObterPorCodigo(Guid empresaId, int codigo);
    Task<int> ObterProximoCodigo(Guid empresaId);
    Task Inserir(Armazem armazem);
    Task Atualizar(Armazem armazem);
    Task Excluir(Guid id);
    Task<bool> PossuiMovimentacao(Guid armazemId);
}
