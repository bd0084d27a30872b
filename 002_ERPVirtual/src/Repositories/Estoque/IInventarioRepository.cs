using ERP.Virtual.Data;
using ERP.Virtual.Models.Estoque;

namespace ERP.Virtual.Repositories.Estoque;

/// <summary>
/// An inventory count has a header plus one item per product counted; status moves through
/// rascunho, contagem and ajuste before closing or cancelling.
/// </summary>
public interface IInventarioRepository
{
    // Cabeçalho
    Task<IEnumerable<Inventario>> ListarPorEmpresa(Guid empresaId, string? statusFiltro = null);
    /// <summary>
    /// Pass incluirItens false to load only the header when the item list is large and not needed.
    /// </summary>
    Task<Inventario?> ObterPorId(Guid id, bool incluirItens = true);
    /// <summary>
    /// The optional unit of work lets the header be inserted in the same transaction as its items.
    /// </summary>
    Task Inserir(Inventario inv, IUnitOfWork? uow = null);
    Task AtualizarCabecalho(Inventario inv, IUnitOfWork? uow = null);
    /// <summary>
    /// motivoCancelamento is only meaningful when novoStatus is a cancellation.
    /// </summary>
    Task AlterarStatus(Guid id, string novoStatus, string usuario, string? motivoCancelamento = null, IUnitOfWork? uow = null);

    // Itens
    Task<IEnumerable<InventarioItem>> ListarItens(Guid inventarioId);

    /// <summary>
    /// Insere itens em lote dentro de uma transação (para montar a contagem).
    /// </summary>
    Task InserirItensLote(IEnumerable<InventarioItem> itens, IUnitOfWork uow);

    /// <summary>
    /// Atualiza apenas a quantidade contada de um item (durante a etapa de Contagem).
    /// Marca Contado=true e atualiza DataContagem.
    /// </summary>
    Task AtualizarContagemItem(Guid itemId, decimal qtdContada, string usuario,
        string? observacoes = null, IUnitOfWork? uow = null);

    /// <summary>
    /// Links a counted item to the stock movement that adjusted it, inside the same transaction as
    /// that movement, so each adjustment can be traced back.
    /// </summary>
    Task LigarMovimentoAjuste(Guid itemId, Guid estoqueMovimentoId, IUnitOfWork uow);

    /// <summary>Atualiza contadores de progresso (TotalItens, ItensContados, etc) com base nos itens atuais.</summary>
    Task RecalcularTotais(Guid inventarioId, IUnitOfWork? uow = null);

    /// <summary>Verifica se existe inventário ativo (rascunho/contagem/ajuste) em um armazém.</summary>
    Task<bool> ExisteInventarioAtivoNoArmazem(Guid armazemId, Guid? excluirId = null);
}
