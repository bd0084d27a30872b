/*
 * Declares asynchronous partnership-contract access: listings by company, client, status or
 * upcoming due date, lookups by Guid or per-company number, status changes with optional reason
 * and user, and item and amendment writes.
 */
using ERP.Virtual.Models.Comercial;

namespace ERP.Virtual.Repositories.Comercial;

public interface IContratoRepository
{
    Task<IEnumerable<ContratoParceria>> ListarPorEmpresa(Guid empresaId);
    Task<IEnumerable<ContratoParceria>> ListarPorCliente(Guid clienteId);
    Task<IEnumerable<ContratoParceria>> ListarPorStatus(string status);
    /// <summary>
    /// diasAntecedencia defaults to 30 when not given.
    /// </summary>
    Task<IEnumerable<ContratoParceria>> ListarVigentesComVencimentoProximo(Guid empresaId, int diasAntecedencia = 30);

    Task<ContratoParceria?> BuscarPorId(Guid id);
    Task<ContratoParceria?> BuscarPorNumero(int numero, Guid empresaId);
    Task<int> ObterProximoNumero(Guid empresaId);

    Task<bool> Inserir(ContratoParceria contrato);
    Task<bool> Atualizar(ContratoParceria contrato);
    Task<bool> AlterarStatus(Guid id, string novoStatus, string? motivo = null, string? usuario = null);
    Task<bool> Excluir(Guid id);

    Task<bool> InserirItem(ContratoItem item);
    /// <summary>
    /// Items are only inserted one at a time or removed all at once for a contract.
    /// </summary>
    Task<bool> RemoverTodosItens(Guid contratoId);

    Task<bool> InserirAditivo(ContratoAditivo aditivo);
    Task<bool> RemoverAditivo(Guid aditivoId);
}
