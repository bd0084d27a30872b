/*
 * Declares asynchronous quote access: listings, lookups by Guid, number or generated order, item
 * reads and writes, status changes, and conversion to a sales order, which DesvincularPedidoGerado
 * reverses.
 */
using ERP.Virtual.Models.Comercial;

namespace ERP.Virtual.Repositories.Comercial;

public interface IOrcamentoRepository
{
    Task<IEnumerable<Orcamento>> ListarPorEmpresa(Guid empresaId);
    Task<IEnumerable<Orcamento>> ListarPorCliente(Guid clienteId);
    Task<IEnumerable<Orcamento>> ListarPorStatus(string status);
    Task<Orcamento?> BuscarPorId(Guid id);
    Task<Orcamento?> BuscarPorNumero(int numero, Guid empresaId);
    /// <summary>Localiza o orçamento que originou um determinado pedido (via pedido_venda_gerado_id).</summary>
    Task<Orcamento?> BuscarPorPedidoGeradoId(Guid pedidoVendaId);
    Task<IEnumerable<OrcamentoItem>> ListarItensPorOrcamento(Guid orcamentoId);
    Task<int> ObterProximoNumero(Guid empresaId);

    Task<bool> Inserir(Orcamento orcamento);
    Task<bool> Atualizar(Orcamento orcamento);
    /// <summary>
    /// The reason and user are optional and default to null, matching the same method on the
    /// sales-order and contract repositories.
    /// </summary>
    Task<bool> AlterarStatus(Guid id, string novoStatus, string? motivo = null, string? usuario = null);
    Task<bool> Excluir(Guid id);
    /// <summary>Desfaz a conversão em pedido: zera pedido_venda_gerado_id e volta status pra Enviado.</summary>
    Task<bool> DesvincularPedidoGerado(Guid orcamentoId, string? usuario = null);

    Task<bool> InserirItem(OrcamentoItem item);
    Task<bool> AtualizarItem(OrcamentoItem item);
    Task<bool> RemoverItem(Guid itemId);
    Task<bool> RemoverTodosItens(Guid orcamentoId);

    /// <summary>
    /// Takes a required usuario string and returns a nullable PedidoVenda, so callers must handle a
    /// null result.
    /// </summary>
    Task<PedidoVenda?> ConverterEmPedido(Guid orcamentoId, string usuario);
}
