/*
 * Stock storage in three groups: balances per product and warehouse, stock movement records, and
 * company-wide dashboard figures. Balance reads and writes and movement inserts take an optional
 * connection and transaction. A caller can pass both to run the call inside its own transaction,
 * so the call commits or rolls back together with the caller's other work.
 */
using System.Data;
using ERP.Virtual.Models.Estoque;

namespace ERP.Virtual.Repositories.Estoque;

public interface IEstoqueRepository
{
    // ── Saldo ────────────────────────────────────────────────────

    Task<IEnumerable<EstoqueSaldo>> ListarSaldos(
        Guid empresaId,
        Guid? armazemId = null,
        string? filtro  = null);

    /// <summary>
    /// Unlike ListarSaldos, this takes a required product and no warehouse or text filter, so it
    /// returns that product's balances across the company.
    /// </summary>
    Task<IEnumerable<EstoqueSaldo>> ListarSaldosPorProduto(Guid empresaId, Guid produtoId);

    /// <summary>
    /// The lot is optional. Pass conn and tx together to read inside the caller's transaction. The
    /// nullable result covers a combination that has no balance.
    /// </summary>
    Task<EstoqueSaldo?> ObterSaldo(Guid produtoId, Guid armazemId,
        string? lote = null, IDbConnection? conn = null, IDbTransaction? tx = null);

    /// <summary>
    /// Besides product and warehouse, this takes the company Guid, a quantity and an average cost.
    /// The lot and the connection and transaction pair are optional, as in ObterSaldo.
    /// </summary>
    Task AtualizarSaldo(Guid produtoId, Guid armazemId, Guid empresaId,
        decimal quantidade, decimal custoMedio,
        string? lote = null, IDbConnection? conn = null, IDbTransaction? tx = null);

    // ── Movimentos ───────────────────────────────────────────────

    Task<IEnumerable<EstoqueMovimento>> ListarMovimentos(
        Guid empresaId,
        Guid?      produtoId   = null,
        Guid?      armazemId   = null,
        DateTime?  dataInicio  = null,
        DateTime?  dataFim     = null,
        string?    tipo        = null,
        int        limite      = 500);

    /// <summary>
    /// Takes only the movement's own Guid and no company argument. The result is nullable for an
    /// unknown id.
    /// </summary>
    Task<EstoqueMovimento?> ObterMovimentoPorId(Guid id);

    Task InserirMovimento(EstoqueMovimento mov,
        IDbConnection? conn = null, IDbTransaction? tx = null);

    /// <summary>
    /// Cria o movimento E atualiza o saldo em uma única transação.
    /// Preenche CustoUnitario/CustoTotal automaticamente com o custo médio atual.
    /// </summary>
    Task ProcessarMovimento(EstoqueMovimento mov,
        IDbConnection? conn = null, IDbTransaction? tx = null);

    // ── Dashboard ────────────────────────────────────────────────

    Task<int>     ContarProdutosAbaixoMinimo(Guid empresaId);
    Task<int>     ContarProdutosEstoqueZerado(Guid empresaId);
    /// <summary>
    /// The dashboard figures take only the company, with no warehouse or date filter.
    /// </summary>
    Task<decimal> ObterValorTotalEstoque(Guid empresaId);
}
