/*
 * A data-access contract for Cliente records: lookups by id, code or CPF/CNPJ, text search,
 * insert, update, status change, two delete operations, a link check and the next free code.
 * CpfCnpjExiste takes an optional id to exclude, so an edited record can be checked without
 * matching itself.
 */
using ERP.Virtual.Models.Cadastros;

namespace ERP.Virtual.Repositories.Cadastros;

public interface IClienteRepository
{
    Task<IEnumerable<Cliente>> ListarTodos();
    Task<IEnumerable<Cliente>> ListarPorEmpresa(Guid empresaId);
    Task<Cliente?> BuscarPorId(Guid id);
    Task<Cliente?> BuscarPorCodigo(int codigo);
    Task<Cliente?> BuscarPorCpfCnpj(string cpfCnpj);
    Task<IEnumerable<Cliente>> Pesquisar(string termo);
    Task<bool> CpfCnpjExiste(string cpfCnpj, Guid? excluirId = null);
    Task<bool> Inserir(Cliente cliente);
    Task<bool> Atualizar(Cliente cliente);
    Task<bool> AlterarStatus(Guid id, string status);
    Task<bool> Excluir(Guid id);
    Task<bool> ExcluirFisico(Guid id);
    Task<bool> PossuiVinculos(Guid id);
    Task<int> ObterProximoCodigo();
}
