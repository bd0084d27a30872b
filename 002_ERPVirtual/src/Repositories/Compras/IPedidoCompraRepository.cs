/*
 * Declares asynchronous purchase-order access per company: listing, lookup, items, next number,
 * writes, status change and a flag for generated financial records.
 */
using ERP.Virtual.Models.Compras;

namespace ERP.Virtual.Repositories.Compras;

public interface IPedidoCompraRepository
{
    Task<IEnumerable<PedidoCompra>> ListarPorEmpresa(Guid empresaId);
    Task<PedidoCompra?> BuscarPorId(Guid id);
    Task<IEnumerable<PedidoCompraItem>> ListarItensPorPedido(Guid pedidoId);
    Task<int> ObterProximoNumero(Guid empresaId);

    Task<bool> Inserir(PedidoCompra p);
    Task<bool> Atualizar(PedidoCompra p);
    /// <summary>
    /// Unlike the sales-order version, motivo and usuario have no defaults and must be passed, even
    /// as null.
    /// </summary>
    Task<bool> AlterarStatus(Guid id, string novoStatus, string? motivo, string? usuario);
    Task<bool> AtualizarFinanceiroGerado(Guid id, bool gerado, string? usuario = null);
    Task<bool> Excluir(Guid id);

    Task<bool> InserirItem(PedidoCompraItem item);
    Task<bool> AtualizarItem(PedidoCompraItem item);
    Task<bool> RemoverItem(Guid itemId);
}
