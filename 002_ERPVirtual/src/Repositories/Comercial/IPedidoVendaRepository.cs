/*
 * Declares asynchronous sales-order access: listings, lookups and free-text search, item reads and
 * writes, status changes, flags for generated invoice and financial records, and period totals and
 * per-status counts.
 */
using ERP.Virtual.Models.Comercial;

namespace ERP.Virtual.Repositories.Comercial;

public interface IPedidoVendaRepository
{
    Task<IEnumerable<PedidoVenda>> ListarTodos();
    Task<IEnumerable<PedidoVenda>> ListarPorEmpresa(Guid empresaId);
    Task<IEnumerable<PedidoVenda>> ListarPorCliente(Guid clienteId);
    Task<IEnumerable<PedidoVenda>> ListarPorStatus(string status);
    /// <summary>
    /// Unlike the other listings, the period listing takes no company id.
    /// </summary>
    Task<IEnumerable<PedidoVenda>> ListarPorPeriodo(DateTime inicio, DateTime fim);
    Task<PedidoVenda?> BuscarPorId(Guid id);
    Task<PedidoVenda?> BuscarPorNumero(int numero, Guid empresaId);
    Task<IEnumerable<PedidoVenda>> Pesquisar(string termo);
    Task<IEnumerable<PedidoVendaItem>> ListarItensPorPedido(Guid pedidoId);
    Task<int> ObterProximoNumero(Guid empresaId);

    Task<bool> Inserir(PedidoVenda pedido);
    Task<bool> Atualizar(PedidoVenda pedido);
    Task<bool> AlterarStatus(Guid id, string novoStatus, string? motivo = null, string? usuario = null);
    /// <summary>
    /// Records the invoice number as a string, with the acting user optional.
    /// </summary>
    Task<bool> AtualizarNfGerada(Guid id, string numeroNf, string? usuario = null);
    Task<bool> AtualizarFinanceiroGerado(Guid id, bool gerado, string? usuario = null);
    Task<bool> Excluir(Guid id);

    Task<bool> InserirItem(PedidoVendaItem item);
    Task<bool> AtualizarItem(PedidoVendaItem item);
    Task<bool> RemoverItem(Guid itemId);
    Task<bool> RemoverTodosItens(Guid pedidoId);

    /// <summary>
    /// empresaId defaults to null in both aggregate queries, so it can be omitted.
    /// </summary>
    Task<decimal> TotalVendasPeriodo(DateTime inicio, DateTime fim, Guid? empresaId = null);
    Task<int> ContarPedidosPorStatus(string status, Guid? empresaId = null);
}
