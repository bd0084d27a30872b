/*
 * A data-access contract for Fornecedor records that mirrors the client contract: lookups by id,
 * code or CPF/CNPJ, search, writes, status, two delete operations, a link check and the next code.
 * The CPF/CNPJ duplicate check can exclude one id.
 */
using ERP.Virtual.Models.Cadastros;

namespace ERP.Virtual.Repositories.Cadastros;

public interface IFornecedorRepository
{
    Task<IEnumerable<Fornecedor>> ListarTodos();
    Task<IEnumerable<Fornecedor>> ListarPorEmpresa(Guid empresaId);
    Task<Fornecedor?> BuscarPorId(Guid id);
    Task<Fornecedor?> BuscarPorCodigo(int codigo);
    Task<Fornecedor?> BuscarPorCpfCnpj(string cpfCnpj);
    Task<IEnumerable<Fornecedor>> Pesquisar(string termo);
    Task<bool> CpfCnpjExiste(string cpfCnpj, Guid? excluirId = null);
    Task<bool> Inserir(Fornecedor fornecedor);
    Task<bool> Atualizar(Fornecedor fornecedor);
    Task<bool> AlterarStatus(Guid id, string status);
    Task<bool> Excluir(Guid id);
    Task<bool> ExcluirFisico(Guid id);
    Task<bool> PossuiVinculos(Guid id);
    Task<int> ObterProximoCodigo();
}
