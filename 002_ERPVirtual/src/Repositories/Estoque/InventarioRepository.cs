/*
 * Persists stock inventories as a header row in inventario, joined to its warehouse for display,
 * plus one inventario_item row per product and lot. Write methods take an optional IUnitOfWork;
 * Resolve then lends its connection and transaction so header, item and total changes can commit
 * together, and without one each call opens and disposes its own connection. Every read opens its
 * own connection, so it sees only committed data. The header's numero is assigned by the database
 * and read back after insert, and totals are rebuilt from the items by one aggregate UPDATE.
 */
using Dapper;
using ERP.Virtual.Data;
using ERP.Virtual.Models.Estoque;
using System.Data;

namespace ERP.Virtual.Repositories.Estoque;

// ============================================================
//  InventarioRepository
// ============================================================
public class InventarioRepository : IInventarioRepository
{
    /// <summary>
    /// Supplies the connection for every read and for each write made without a unit of work.
    /// </summary>
    private readonly IDbConnectionFactory _dbFactory;

    public InventarioRepository(IDbConnectionFactory dbFactory)
    {
        _dbFactory = dbFactory;
    }

    // ========== HELPER ==========
    private (IDbConnection conn, IDbTransaction? tx, bool dispose) Resolve(IUnitOfWork? uow)
    {
        // The third tuple value tells the caller whether it owns the connection: true for a new
        // factory connection, which it must dispose, false for the unit of work's connection,
        // which must stay open for the rest of the transaction; the transaction is null in the
        // first case.
        if (uow == null)
            return (_dbFactory.CreateConnection(), null, true);
        return (uow.Connection, uow.Transaction, false);
    }

    /// <summary>
    /// The INNER JOIN returns an inventory only when its warehouse row exists, and ArmazemDescricao
    /// comes from that warehouse.
    /// </summary>
    private const string SelectCabecalho = @"
            SELECT i.id, i.numero, i.empresa_id AS EmpresaId, i.armazem_id AS ArmazemId,
                   i.descricao, i.data_inventario AS DataInventario, i.responsavel,
                   i.status, i.motivo_cancelamento AS MotivoCancelamento,
                   i.snapshot_em AS SnapshotEm, i.ajustado_em AS AjustadoEm, i.ajustado_por AS AjustadoPor,
                   i.qtd_total_itens AS QtdTotalItens, i.qtd_itens_divergentes AS QtdItensDivergentes,
                   i.valor_diferenca_total AS ValorDiferencaTotal, i.observacoes,
                   i.created_at AS CreatedAt, i.updated_at AS UpdatedAt,
                   i.criado_por AS CriadoPor, i.alterado_por AS AlteradoPor,
                   a.descricao AS ArmazemDescricao
            FROM inventario i
            INNER JOIN armazens a ON a.id = i.armazem_id";

    // ========== CABEÇALHO ==========
    public async Task<IEnumerable<Inventario>> ListarPorEmpresa(
        Guid empresaId, string? statusFiltro = null)
    {
        var conn = _dbFactory.CreateConnection();
        try
        {
            string sql = @"
            SELECT i.id, i.numero, i.empresa_id AS EmpresaId, i.armazem_id AS ArmazemId,
                   i.descricao, i.data_inventario AS DataInventario, i.responsavel,
                   i.status, i.motivo_cancelamento AS MotivoCancelamento,
                   i.snapshot_em AS SnapshotEm, i.ajustado_em AS AjustadoEm, i.ajustado_por AS AjustadoPor,
                   i.qtd_total_itens AS QtdTotalItens, i.qtd_itens_divergentes AS QtdItensDivergentes,
                   i.valor_diferenca_total AS ValorDiferencaTotal, i.observacoes,
                   i.created_at AS CreatedAt, i.updated_at AS UpdatedAt,
                   i.criado_por AS CriadoPor, i.alterado_por AS AlteradoPor,
                   a.descricao AS ArmazemDescricao
            FROM inventario i
            INNER JOIN armazens a ON a.id = i.armazem_id WHERE i.empresa_id = @EmpresaId";

            if (!string.IsNullOrWhiteSpace(statusFiltro) && statusFiltro != "todos")
                sql += " AND i.status = @Status";

            // Newest dates first; numero orders inventories that share a date.
            sql += " ORDER BY i.data_inventario DESC, i.numero DESC";
            return await conn.QueryAsync<Inventario>(sql, new { EmpresaId = empresaId, Status = statusFiltro });
        }
        finally { conn?.Dispose(); }
    }

    public async Task<Inventario?> ObterPorId(Guid id, bool incluirItens = true)
    {
        var conn = _dbFactory.CreateConnection();
        try
        {
            var inv = await conn.QueryFirstOrDefaultAsync<Inventario>(
                @"
            SELECT i.id, i.numero, i.empresa_id AS EmpresaId, i.armazem_id AS ArmazemId,
                   i.descricao, i.data_inventario AS DataInventario, i.responsavel,
                   i.status, i.motivo_cancelamento AS MotivoCancelamento,
                   i.snapshot_em AS SnapshotEm, i.ajustado_em AS AjustadoEm, i.ajustado_por AS AjustadoPor,
                   i.qtd_total_itens AS QtdTotalItens, i.qtd_itens_divergentes AS QtdItensDivergentes,
                   i.valor_diferenca_total AS ValorDiferencaTotal, i.observacoes,
                   i.created_at AS CreatedAt, i.updated_at AS UpdatedAt,
                   i.criado_por AS CriadoPor, i.alterado_por AS AlteradoPor,
                   a.descricao AS ArmazemDescricao
            FROM inventario i
            INNER JOIN armazens a ON a.id = i.armazem_id WHERE i.id = @Id",
                new { Id = id });

            // An unknown id returns null before any item query runs.
            if (inv == null) return null;
            // ListarItens opens a second connection while this one is still open; with
            // incluirItens false Itens is left untouched.
            if (incluirItens) inv.Itens = new List<InventarioItem>(await ListarItens(id));
            return inv;
        }
        finally { conn?.Dispose(); }
    }

    public async Task Inserir(Inventario inv, IUnitOfWork? uow = null)
    {
        var (conn, tx, dispose) = Resolve(uow);
        try
        {
            // A caller-supplied Id is kept; only Guid.Empty is replaced, and inv is updated in
            // place.
            if (inv.Id == Guid.Empty) inv.Id = Guid.NewGuid();
            await conn.ExecuteAsync(@"
                    INSERT INTO inventario
                        (id, empresa_id, armazem_id, descricao, data_inventario, responsavel,
                         status, observacoes, criado_por)
                    VALUES
                        (@Id, @EmpresaId, @ArmazemId, @Descricao, @DataInventario, @Responsavel,
                         @Status, @Observacoes, @CriadoPor)",
                new { inv.Id, inv.EmpresaId, inv.ArmazemId, inv.Descricao,
                      inv.DataInventario, inv.Responsavel, inv.Status,
                      inv.Observacoes, inv.CriadoPor }, transaction: tx);
            // numero is not in the INSERT, so the database fills it; reading it back on the same
            // connection and transaction sees the uncommitted row and copies the value onto inv.
            inv.Numero = await conn.ExecuteScalarAsync<int>(
                "SELECT numero FROM inventario WHERE id = @Id",
                new { Id = inv.Id }, transaction: tx);
        }
        finally { if (dispose) conn.Dispose(); }
    }

    public async Task AtualizarCabecalho(Inventario inv, IUnitOfWork? uow = null)
    {
        var (conn, tx, dispose) = Resolve(uow);
        try
        {
            // Status, warehouse, company and count fields are left alone here; after insert,
            // status changes go through AlterarStatus.
            await conn.ExecuteAsync(@"
                    UPDATE inventario SET
                        descricao        = @Descricao,
                        data_inventario  = @DataInventario,
                        responsavel      = @Responsavel,
                        observacoes      = @Observacoes,
                        alterado_por     = @AlteradoPor,
                        updated_at       = NOW()
                    WHERE id = @Id",
                new { inv.Id, inv.Descricao, inv.DataInventario, inv.Responsavel,
                      inv.Observacoes, inv.AlteradoPor }, transaction: tx);
        }
        finally { if (dispose) conn.Dispose(); }
    }

    public async Task AlterarStatus(Guid id, string novoStatus, string usuario,
                                    string? motivoCancelamento = null, IUnitOfWork? uow = null)
    {
        var (conn, tx, dispose) = Resolve(uow);
        try
        {
            // snapshot_em é gravado no momento em que o inventário entra em contagem
            string sql = @"UPDATE inventario SET
                    status              = @Status,
                    alterado_por        = @Usuario,
                    motivo_cancelamento = @Motivo,
                    snapshot_em         = CASE WHEN @Status = 'em_contagem'   AND snapshot_em IS NULL
                                               THEN NOW() ELSE snapshot_em END,
                    ajustado_em         = CASE WHEN @Status = 'ajustado'      THEN NOW() ELSE ajustado_em END,
                    ajustado_por        = CASE WHEN @Status = 'ajustado'      THEN @Usuario ELSE ajustado_por END,
                    updated_at          = NOW()
                    WHERE id = @Id";

            // motivo_cancelamento is overwritten on every call, so a change without a reason
            // stores null there. snapshot_em is set only the first time status becomes
            // em_contagem, so a later return to em_contagem keeps the first time. ajustado_em and
            // ajustado_por are rewritten on each call that sets ajustado.
            await conn.ExecuteAsync(sql, new
            {
                Id = id,
                Status = novoStatus,
                Usuario = usuario,
                Motivo = motivoCancelamento
            }, transaction: tx);
        }
        finally { if (dispose) conn.Dispose(); }
    }

    public async Task<bool> ExisteInventarioAtivoNoArmazem(Guid armazemId, Guid? excluirId = null)
    {
        var conn = _dbFactory.CreateConnection();
        try
        {
            // Any status other than ajustado or cancelado counts as active. excluirId lets an
            // existing inventory leave itself out of the check, and a null excluirId checks every
            // row of the warehouse.
            var qtd = await conn.ExecuteScalarAsync<int>(@"SELECT COUNT(1) FROM inventario
                  WHERE armazem_id = @ArmazemId
                    AND status NOT IN ('ajustado','cancelado')
                    AND (@ExcluirId IS NULL OR id <> @ExcluirId)",
                new { ArmazemId = armazemId, ExcluirId = excluirId });
            return qtd > 0;
        }
        finally { conn?.Dispose(); }
    }

    // ========== ITENS ==========
    public async Task<IEnumerable<InventarioItem>> ListarItens(Guid inventarioId)
    {
        var conn = _dbFactory.CreateConnection();
        try
        {
            // Sorted by product code, with a product's row that has no lot ahead of its lotted
            // rows; the INNER JOIN to produtos adds code, description and unit for display.
            return await conn.QueryAsync<InventarioItem>(@"SELECT ii.id, ii.inventario_id AS InventarioId, ii.produto_id AS ProdutoId,
                         ii.qtd_sistema AS QtdSistema, ii.custo_medio_sistema AS CustoMedioSistema,
                         ii.lote, ii.localizacao,
                         ii.qtd_contada AS QtdContada, ii.contado_em AS ContadoEm, ii.contado_por AS ContadoPor,
                         ii.estoque_movimento_id AS EstoqueMovimentoId,
                         ii.observacoes, ii.created_at AS CreatedAt, ii.updated_at AS UpdatedAt,
                         p.codigo    AS ProdutoCodigo,
                         p.descricao AS ProdutoDescricao,
                         p.unidade_medida AS ProdutoUnidade
                    FROM inventario_item ii
                    INNER JOIN produtos p ON p.id = ii.produto_id
                  WHERE ii.inventario_id = @InventarioId
                  ORDER BY p.codigo, ii.lote NULLS FIRST", new { InventarioId = inventarioId });
        }
        finally { conn?.Dispose(); }
    }

    public async Task InserirItensLote(IEnumerable<InventarioItem> itens, IUnitOfWork uow)
    {
        // ON CONFLICT DO NOTHING ignora itens já gravados para o mesmo produto e lote
        if (uow == null) throw new ArgumentNullException(nameof(uow),
            "InserirItensLote exige UoW para garantir atomicidade do snapshot.");

        // Each item is its own INSERT inside the caller's transaction, so a failure part way
        // leaves the earlier rows to be rolled back with that transaction. The conflict key treats
        // a null lot and an empty lot as equal, e.g. Lote null then Lote "" for the same product
        // keeps only the first row.
        foreach (var item in itens)
        {
            // The generated Id stays on the item object even when the conflict clause skips its
            // row.
            if (item.Id == Guid.Empty) item.Id = Guid.NewGuid();
            await uow.Connection.ExecuteAsync(@"
                INSERT INTO inventario_item
                    (id, inventario_id, produto_id, qtd_sistema, custo_medio_sistema,
                     lote, localizacao)
                VALUES
                    (@Id, @InventarioId, @ProdutoId, @QtdSistema, @CustoMedioSistema,
                     @Lote, @Localizacao)
                ON CONFLICT (inventario_id, produto_id, COALESCE(lote, ''))
                DO NOTHING",
                new
                {
                    item.Id,
                    item.InventarioId,
                    item.ProdutoId,
                    item.QtdSistema,
                    item.CustoMedioSistema,
                    item.Lote,
                    item.Localizacao
                }, transaction: uow.Transaction);
        }
    }

    public async Task AtualizarContagemItem(Guid itemId, decimal qtdContada,
                                            string usuario, string? observacoes = null,
                                            IUnitOfWork? uow = null)
    {
        var (conn, tx, dispose) = Resolve(uow);
        try
        {
            // A null observacoes keeps the stored note, so this call cannot clear it; each recount
            // overwrites qtd_contada and moves contado_em and contado_por to the latest count.
            await conn.ExecuteAsync(@"UPDATE inventario_item SET
                        qtd_contada = @Qtd, contado_em = NOW(), contado_por = @Usuario,
                        observacoes = COALESCE(@Observacoes, observacoes),
                        updated_at = NOW()
                      WHERE id = @Id",
                new { Id = itemId, Qtd = qtdContada, Usuario = usuario, Observacoes = observacoes },
                transaction: tx);
        }
        finally { if (dispose) conn.Dispose(); }
    }

    public async Task LigarMovimentoAjuste(Guid itemId, Guid estoqueMovimentoId, IUnitOfWork uow)
    {
        // The unit of work is required, so the link commits or rolls back with the rest of that
        // transaction.
        if (uow == null) throw new ArgumentNullException(nameof(uow));
        await uow.Connection.ExecuteAsync(
            @"UPDATE inventario_item SET estoque_movimento_id = @MovId, updated_at = NOW()
                  WHERE id = @Id",
            new { Id = itemId, MovId = estoqueMovimentoId },
            transaction: uow.Transaction);
    }

    public async Task RecalcularTotais(Guid inventarioId, IUnitOfWork? uow = null)
    {
        var (conn, tx, dispose) = Resolve(uow);
        try
        {
            // Uncounted items count toward the total but never toward divergentes, e.g. one item
            // counted with diferenca 2, one counted with diferenca 0 and one uncounted give total
            // 3 and divergentes 1. With no items the subquery yields no row, so the header keeps
            // its previous totals. valor_diferenca_total becomes 0 when every valor_diferenca is
            // null.
            await conn.ExecuteAsync(@"
                    UPDATE inventario SET
                        qtd_total_itens         = sub.total,
                        qtd_itens_divergentes   = sub.divergentes,
                        valor_diferenca_total   = sub.vlr_diff
                    FROM (
                        SELECT inventario_id,
                               COUNT(*)                                              AS total,
                               COUNT(*) FILTER (WHERE diferenca <> 0 AND qtd_contada IS NOT NULL) AS divergentes,
                               COALESCE(SUM(valor_diferenca), 0)                     AS vlr_diff
                        FROM inventario_item WHERE inventario_id = @Id
                        GROUP BY inventario_id
                    ) sub
                    WHERE inventario.id = @Id AND sub.inventario_id = inventario.id",
                new { Id = inventarioId }, transaction: tx);
        }
        finally { if (dispose) conn.Dispose(); }
    }
}
