/*
 * Storage for delivery routes and their items, plus a query of sales orders still awaiting
 * delivery. Route and item writes return a bool for success. An item's delivery status can carry
 * who received it and when, and both may be null.
 */
using ERP.Virtual.Models.Logistica;

namespace ERP.Virtual.Repositories.Logistica;

public interface IEntregaRotaRepository
{
    Task<IEnumerable<RotaEntrega>> ListarPorEmpresa(Guid empresaId,
        DateTime? dataInicio = null, DateTime? dataFim = null, string? status = null);
    Task<RotaEntrega?> BuscarPorId(Guid id);
    Task<IEnumerable<EntregaItem>> ListarItensPorRota(Guid rotaId);
    Task<int> ObterProximoNumero(Guid empresaId);
    Task<bool> Inserir(RotaEntrega rota);
    Task<bool> Atualizar(RotaEntrega rota);
    Task<bool> AlterarStatus(Guid id, string novoStatus, string? motivo, string usuario);
    Task<bool> Excluir(Guid id);

    Task<bool> InserirItem(EntregaItem item);
    Task<bool> AtualizarItem(EntregaItem item);
    Task<bool> RemoverItem(Guid itemId);
    Task<bool> AtualizarStatusEntrega(Guid itemId, string status, string? recebidoPor, DateTime? horaEntrega);

    Task<IEnumerable<PedidoPendenteEntrega>> ListarPedidosPendentesEntrega(Guid empresaId);
}
