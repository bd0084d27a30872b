/*
 * Declares asynchronous seller access with listings, lookups by Guid, numeric code or CPF, and
 * writes; Inserir returns an int, while the other writes return bool.
 */
using ERP.Virtual.Models.Cadastros;

namespace ERP.Virtual.Repositories.Cadastros;

public interface IVendedorRepository
{
    Task<IEnumerable<Vendedor>> ListarTodos();
    Task<IEnumerable<Vendedor>> ListarPorEmpresa(Guid empresaId);
    Task<IEnumerable<Vendedor>> ListarAtivos(Guid empresaId);
    Task<Vendedor?> BuscarPorId(Guid id);
    Task<Vendedor?> BuscarPorCodigo(int codigo);
    Task<Vendedor?> BuscarPorCpf(string cpf);
    Task<int> Inserir(Vendedor vendedor);
    Task<bool> Atualizar(Vendedor vendedor);
    Task<bool> AlterarStatus(Guid id, bool ativo);
    Task<bool> Excluir(Guid id);
    Task<bool> ExcluirFisico(Guid id);
    Task<bool> PossuiVinculos(Guid id);
}
