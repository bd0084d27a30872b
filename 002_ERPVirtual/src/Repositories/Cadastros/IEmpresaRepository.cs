/*
 * A data-access contract for Empresa records, with lookups by id, code or CNPJ, the head office
 * and its branches, and status and delete operations. Ordinary codes come back as int, but the
 * next branch code comes back as a string. The NF-e method receives the new next number itself,
 * not an amount to add.
 */
using ERP.Virtual.Models.Cadastros;

namespace ERP.Virtual.Repositories.Cadastros;

public interface IEmpresaRepository
{
    Task<IEnumerable<Empresa>> ListarTodos();
    Task<IEnumerable<Empresa>> ListarFiliais(Guid matrizId);
    Task<Empresa?> BuscarPorId(Guid id);
    Task<Empresa?> BuscarPorCodigo(int codigo);
    Task<Empresa?> BuscarPorCnpj(string cnpj);
    Task<Empresa?> BuscarMatriz();
    Task<int> ObterProximoCodigo();
    Task<string> ObterProximoCodigoFilial();
    Task<bool> CnpjExiste(string cnpj, Guid? excluirId = null);
    Task<bool> Inserir(Empresa empresa);
    Task<bool> Atualizar(Empresa empresa);
    Task<bool> AlterarStatus(Guid id, string status);
    Task<bool> Excluir(Guid id);
    Task<bool> ExcluirFisico(Guid id);
    Task<bool> PossuiVinculos(Guid id);
    Task IncrementarProximoNumeroNfe(Guid empresaId, int novoProximo);
}
