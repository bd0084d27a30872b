/*
 * Declares asynchronous carrier access: listings, lookups by Guid, numeric code or CNPJ, and
 * writes that report a bool, with both a plain and a physical delete.
 */
using ERP.Virtual.Models.Cadastros;

namespace ERP.Virtual.Repositories.Cadastros;

public interface ITransportadoraRepository
{
    Task<IEnumerable<Transportadora>> ListarTodos();
    Task<IEnumerable<Transportadora>> ListarPorEmpresa(Guid empresaId);
    Task<IEnumerable<Transportadora>> ListarAtivas(Guid empresaId);
    Task<Transportadora?> BuscarPorId(Guid id);
    Task<Transportadora?> BuscarPorCodigo(int codigo);
    Task<Transportadora?> BuscarPorCnpj(string cnpj);
    /// <summary>
    /// Insert returns an int, while lookups and the other writes use Guid ids.
    /// </summary>
    Task<int> Inserir(Transportadora transportadora);
    Task<bool> Atualizar(Transportadora transportadora);
    Task<bool> AlterarStatus(Guid id, bool ativo);
    Task<bool> Excluir(Guid id);
    Task<bool> ExcluirFisico(Guid id);
    Task<bool> PossuiVinculos(Guid id);
}
