/*
 * Reads and writes per-warehouse stock balances and stock movements for a company with Dapper,
 * using PostgreSQL SQL (gen_random_uuid, ON CONFLICT), and computes summary figures for a stock
 * dashboard. ProcessarMovimento is the write path. It inserts the movement and reads back its
 * generated number. It then applies signed quantity deltas to balance rows through an upsert that
 * recomputes weighted average cost. Finally it recomputes the product's total stock and, for
 * entries and transfers, its average cost. The write helpers take an optional connection and
 * transaction, so one movement's writes can share the caller's transaction; read methods open and
 * dispose their own connections.
 */
using ERP.Virtual.Data;
using ERP.Virtual.Models.Estoque;
using Dapper;
using System.Data;

namespace ERP.Virtual.Repositories.Estoque;

public class EstoqueRepository : IEstoqueRepository
{
    /// <summary>
    /// Creates a fresh connection on each call; the repository keeps no other state, so instances
    /// can be shared between calls.
    /// </summary>
    private readonly IDbConnectionFactory _dbFactory;
    public EstoqueRepository(IDbConnectionFactory dbFactory) => _dbFactory = dbFactory;

    // ===== SALDOS =====
    public async Task<IEnumerable<EstoqueSaldo>> ListarSaldos(Guid empresaId, Guid? armazemId = null, string? filtro = null)
    {
        // Disposed when the method returns, through the using declaration.
        using var conn = _dbFactory.CreateConnection();

        // Every query is scoped to one company. The INNER JOINs drop any balance whose product or
        // warehouse row is missing.
        var sql = @"SELECT
                            es.id, es.produto_id AS produtoid, es.armazem_id AS armazemid,
                            es.empresa_id AS empresaid,
                            es.quantidade, es.reservado, es.disponivel,
                            es.custo_medio AS customedio, es.custo_total AS custototal,
                            es.lote, es.data_validade AS datavalidade, es.localizacao,
                            es.updated_at AS updatedat,
                            p.codigo AS produtocodigo, p.nome AS produtodescricao,
                            p.unidade_medida AS produtounidade, p.ncm AS produtoncm,
                            a.descricao AS armazemdescricao, a.sigla AS armazemsigla
                        FROM estoque_saldos es
                        INNER JOIN produtos p ON p.id = es.produto_id
                        INNER JOIN armazens a ON a.id = es.armazem_id
                        WHERE es.empresa_id = @EmpresaId";

        // ArmazemId is always sent as a parameter but only takes effect when this clause is
        // appended.
        if (armazemId.HasValue) sql += " AND es.armazem_id = @ArmazemId";
        // The filter is lowercased and wrapped as %filter%, so "abc" becomes "%abc%". It matches a
        // substring of the lowercased name or NCM, or of the code cast to text.
        if (!string.IsNullOrWhiteSpace(filtro))
            sql += " AND (LOWER(p.nome) LIKE @Filtro\n                           OR CAST(p.codigo AS TEXT) LIKE @Filtro\n                           OR LOWER(p.ncm) LIKE @Filtro)";

        // Rows of the same product stay together and are sorted by warehouse name within it.
        sql += " ORDER BY p.codigo, a.descricao";

        return await conn.QueryAsync<EstoqueSaldo>(sql,
            new { EmpresaId = empresaId, ArmazemId = armazemId, Filtro = $"%{filtro?.ToLower()}%" });
    }

    /// <summary>
    /// Returns every balance row of one product across all warehouses and lots, with the same
    /// columns and joins as ListarSaldos.
    /// </summary>
    public async Task<IEnumerable<EstoqueSaldo>> ListarSaldosPorProduto(Guid empresaId, Guid produtoId)
    {
        using var conn = _dbFactory.CreateConnection();

        var sql = @"SELECT
                            es.id, es.produto_id AS produtoid, es.armazem_id AS armazemid,
                            es.empresa_id AS empresaid,
                            es.quantidade, es.reservado, es.disponivel,
                            es.custo_medio AS customedio, es.custo_total AS custototal,
                            es.lote, es.data_validade AS datavalidade, es.localizacao,
                            es.updated_at AS updatedat,
                            p.codigo AS produtocodigo, p.nome AS produtodescricao,
                            p.unidade_medida AS produtounidade, p.ncm AS produtoncm,
                            a.descricao AS armazemdescricao, a.sigla AS armazemsigla
                        FROM estoque_saldos es
                        INNER JOIN produtos p ON p.id = es.produto_id
                        INNER JOIN armazens a ON a.id = es.armazem_id
                        WHERE es.empresa_id = @EmpresaId
                          AND es.produto_id = @ProdutoId
                        ORDER BY a.descricao";

        return await conn.QueryAsync<EstoqueSaldo>(sql,
            new { EmpresaId = empresaId, ProdutoId = produtoId });
    }

    /// <summary>
    /// Finds the single balance for a product, warehouse and lot, or null. COALESCE makes a null
    /// lot and an empty lot the same key, matching the conflict key used by AtualizarSaldo. There
    /// is no company filter.
    /// </summary>
    public async Task<EstoqueSaldo?> ObterSaldo(
        Guid produtoId, Guid armazemId, string? lote = null,
        IDbConnection? conn = null, IDbTransaction? tx = null)
    {
        // Records whether this method opened the connection, so finally disposes only its own and
        // leaves a caller's connection open.
        var conexaoPropria = conn is null;
        var c = conn ?? _dbFactory.CreateConnection();
        try
        {
            var sql = @"SELECT id, produto_id AS produtoid, armazem_id AS armazemid,
                             empresa_id AS empresaid,
                             quantidade, reservado, disponivel,
                             custo_medio AS customedio, custo_total AS custototal,
                             lote, data_validade AS datavalidade, localizacao
                      FROM estoque_saldos
                      WHERE produto_id = @ProdutoId
                        AND armazem_id = @ArmazemId
                        AND COALESCE(lote, '') = COALESCE(@Lote, '')";
            // Passing tx lets the read see rows written earlier in the caller's uncommitted
            // transaction.
            return await c.QueryFirstOrDefaultAsync<EstoqueSaldo>(sql,
                new { ProdutoId = produtoId, ArmazemId = armazemId, Lote = lote }, tx);
        }
        finally { if (conexaoPropria) c.Dispose(); }
    }

    /// <summary>
    /// Quantidade is a signed delta: positive adds stock, negative removes it. The ON CONFLICT
    /// target needs a unique index on (produto_id, armazem_id, COALESCE(lote, '')). An entry blends
    /// cost by weight: 10 units at 5.00 plus 30 at 7.00 gives (50 + 210) / 40 = 6.50. A negative
    /// delta keeps the current cost, and a result of exactly zero resets cost to 0. With no
    /// existing row, the delta is inserted as the quantity.
    /// </summary>
    public async Task AtualizarSaldo(
        Guid produtoId, Guid armazemId, Guid empresaId,
        decimal quantidade, decimal custoMedio, string? lote = null,
        IDbConnection? conn = null, IDbTransaction? tx = null)
    {
        var conexaoPropria = conn is null;
        var c = conn ?? _dbFactory.CreateConnection();
        try
        {
            // Upsert do saldo
            await c.ExecuteAsync(@"INSERT INTO estoque_saldos (id, produto_id, armazem_id, empresa_id, quantidade, custo_medio, lote)
                      VALUES (gen_random_uuid(), @ProdutoId, @ArmazemId, @EmpresaId, @Quantidade, @CustoMedio, @Lote)
                      ON CONFLICT (produto_id, armazem_id, COALESCE(lote, ''))
                      DO UPDATE SET
                        quantidade = estoque_saldos.quantidade + @Quantidade,
                        custo_medio = CASE
                            WHEN (estoque_saldos.quantidade + @Quantidade) = 0 THEN 0
                            WHEN @Quantidade > 0 THEN
                                ((estoque_saldos.quantidade * estoque_saldos.custo_medio) + (@Quantidade * @CustoMedio))
                                / (estoque_saldos.quantidade + @Quantidade)
                            ELSE estoque_saldos.custo_medio
                        END",
                new { ProdutoId = produtoId, ArmazemId = armazemId, EmpresaId = empresaId,
                      Quantidade = quantidade, CustoMedio = custoMedio, Lote = lote }, tx);
        }
        finally { if (conexaoPropria) c.Dispose(); }
    }

    // ===== MOVIMENTOS =====
    public async Task<IEnumerable<EstoqueMovimento>> ListarMovimentos(
        Guid empresaId, Guid? produtoId = null, Guid? armazemId = null,
        DateTime? dataInicio = null, DateTime? dataFim = null,
        string? tipo = null, int limite = 500)
    {
        // Opened here and disposed at method end; this method never joins a caller transaction.
        using var conn = _dbFactory.CreateConnection();
        // LEFT JOIN on the destination warehouse because only transfers carry armazem_destino_id.
        // For other types, armazemdestinodescricao comes back null.
        var sql = @"SELECT
                            m.id, m.numero, m.empresa_id AS empresaid,
                            m.produto_id AS produtoid, m.armazem_id AS armazemid,
                            m.armazem_destino_id AS armazemdestinoid,
                            m.tipo, m.quantidade, m.custo_unitario AS custounitario,
                            m.custo_total AS custototal,
                            m.documento_tipo AS documentotipo, m.documento_id AS documentoid,
                            m.documento_numero AS documentonumero,
                            m.lote, m.observacoes,
                            m.data_movimento AS datamovimento,
                            m.usuario_id AS usuarioid, m.usuario_nome AS usuarionome,
                            m.created_at AS createdat,
                            p.codigo AS produtocodigo, p.nome AS produtodescricao,
                            p.unidade_medida AS produtounidade,
                            a.descricao AS armazemdescricao,
                            ad.descricao AS armazemdestinodescricao
                        FROM estoque_movimentos m
                        INNER JOIN produtos p ON p.id = m.produto_id
                        INNER JOIN armazens a ON a.id = m.armazem_id
                        LEFT JOIN armazens ad ON ad.id = m.armazem_destino_id
                        WHERE m.empresa_id = @EmpresaId";

        if (produtoId.HasValue)     sql += " AND m.produto_id = @ProdutoId";
        // A transfer is listed for both its origin and its destination warehouse.
        if (armazemId.HasValue)     sql += " AND (m.armazem_id = @ArmazemId OR m.armazem_destino_id = @ArmazemId)";
        // Both date bounds are inclusive and each is optional on its own.
        if (dataInicio.HasValue)    sql += " AND m.data_movimento >= @DataInicio";
        if (dataFim.HasValue)       sql += " AND m.data_movimento <= @DataFim";
        if (!string.IsNullOrWhiteSpace(tipo)) sql += " AND m.tipo = @Tipo";

        // Newest first, with numero breaking ties on the same date. At most limite rows are
        // returned (500 by default).
        sql += " ORDER BY m.data_movimento DESC, m.numero DESC LIMIT @Limite";

        return await conn.QueryAsync<EstoqueMovimento>(sql, new
        {
            EmpresaId  = empresaId,
            ProdutoId  = produtoId,
            ArmazemId  = armazemId,
            DataInicio = dataInicio,
            DataFim    = dataFim,
            Tipo       = tipo,
            Limite     = limite
        });
    }

    /// <summary>
    /// Returns one movement by id, or null, with no company check. It does no joins, so product and
    /// warehouse description fields stay unset.
    /// </summary>
    public async Task<EstoqueMovimento?> ObterMovimentoPorId(Guid id)
    {
        using var conn = _dbFactory.CreateConnection();
        return await conn.QueryFirstOrDefaultAsync<EstoqueMovimento>(
            @"SELECT id, numero, empresa_id AS empresaid,
                         produto_id AS produtoid, armazem_id AS armazemid, armazem_destino_id AS armazemdestinoid,
                         tipo, quantidade, custo_unitario AS custounitario, custo_total AS custototal,
                         documento_tipo AS documentotipo, documento_id AS documentoid, documento_numero AS documentonumero,
                         lote, observacoes, data_movimento AS datamovimento,
                         usuario_id AS usuarioid, usuario_nome AS usuarionome, created_at AS createdat
                  FROM estoque_movimentos WHERE id = @Id", new { Id = id });
    }

    /// <summary>
    /// Writes one movement row and fills m.Id and m.Numero in place, so the caller's object holds
    /// the stored identifiers afterwards.
    /// </summary>
    public async Task InserirMovimento(EstoqueMovimento m, IDbConnection? conn = null, IDbTransaction? tx = null)
    {
        var conexaoPropria = conn is null;
        var c = conn ?? _dbFactory.CreateConnection();
        try
        {
            // Any Id already on m is overwritten. numero is not in the INSERT, so the database
            // generates it and the follow-up SELECT reads it back through the same connection and
            // transaction.
            m.Id = Guid.NewGuid();
            // CustoTotal is recomputed as Quantidade * CustoUnitario and m.CustoTotal is ignored.
            // For example, 4 units at 2.50 store 10.00.
            await c.ExecuteAsync(@"INSERT INTO estoque_movimentos
                        (id, empresa_id, produto_id, armazem_id, armazem_destino_id,
                         tipo, quantidade, custo_unitario, custo_total,
                         documento_tipo, documento_id, documento_numero,
                         lote, observacoes, data_movimento, usuario_id, usuario_nome)
                      VALUES
                        (@Id, @EmpresaId, @ProdutoId, @ArmazemId, @ArmazemDestinoId,
                         @Tipo, @Quantidade, @CustoUnitario, @CustoTotal,
                         @DocumentoTipo, @DocumentoId, @DocumentoNumero,
                         @Lote, @Observacoes, @DataMovimento, @UsuarioId, @UsuarioNome)",
                new {
                    m.Id, m.EmpresaId, m.ProdutoId, m.ArmazemId, m.ArmazemDestinoId,
                    m.Tipo, m.Quantidade, m.CustoUnitario, CustoTotal = m.Quantidade * m.CustoUnitario,
                    m.DocumentoTipo, m.DocumentoId, m.DocumentoNumero,
                    m.Lote, m.Observacoes, m.DataMovimento, m.UsuarioId, m.UsuarioNome
                }, tx);

            // Busca o número gerado
            m.Numero = await c.ExecuteScalarAsync<int>(
                "SELECT numero FROM estoque_movimentos WHERE id = @Id", new { m.Id }, tx);
        }
        finally { if (conexaoPropria) c.Dispose(); }
    }

    /// <summary>
    /// Order matters. The movement is inserted first, then the balances change, then the product
    /// totals are recomputed from those balances. If the sync ran earlier it would read stale
    /// balances. Give conn and tx to make all of it atomic.
    /// </summary>
    public async Task ProcessarMovimento(EstoqueMovimento mov, IDbConnection? conn = null, IDbTransaction? tx = null)
    {
        var conexaoPropria = conn is null;
        var c = conn ?? _dbFactory.CreateConnection();
        try
        {
            // Reuses c and tx, so InserirMovimento does not open or dispose a connection of its
            // own.
            await InserirMovimento(mov, c, tx);

            // Only "E", "S" and "T" touch balances. Any other type still inserts the movement and
            // runs the syncs below with the balances unchanged.
            switch (mov.Tipo)
            {
                case "E": // Entrada
                    await AtualizarSaldo(mov.ProdutoId, mov.ArmazemId, mov.EmpresaId,
                        mov.Quantidade, mov.CustoUnitario, mov.Lote, c, tx);
                    break;
                // An exit sends the quantity negated, so the upsert lowers stock and keeps the
                // balance's average cost.
                case "S": // Saída
                    await AtualizarSaldo(mov.ProdutoId, mov.ArmazemId, mov.EmpresaId,
                        -mov.Quantidade, mov.CustoUnitario, mov.Lote, c, tx);
                    break;
                // A transfer debits the origin and credits the destination at the same unit cost,
                // so the destination's average blends at that cost. Without a destination only the
                // debit is applied.
                case "T": // Transferência
                    await AtualizarSaldo(mov.ProdutoId, mov.ArmazemId, mov.EmpresaId,
                        -mov.Quantidade, mov.CustoUnitario, mov.Lote, c, tx);
                    if (mov.ArmazemDestinoId.HasValue)
                        await AtualizarSaldo(mov.ProdutoId, mov.ArmazemDestinoId.Value, mov.EmpresaId,
                            mov.Quantidade, mov.CustoUnitario, mov.Lote, c, tx);
                    break;
            }

            // Sincroniza estoque_atual em produtos
            await SincronizarEstoqueAtualProduto(mov.ProdutoId, mov.EmpresaId, c, tx);

            // Atualiza custo_medio em produto_custos (AVCO)
            if (mov.Tipo == "E" || mov.Tipo == "T")
                await SincronizarCustoMedioProduto(mov.ProdutoId, mov.EmpresaId, c, tx);
        }
        finally { if (conexaoPropria) c.Dispose(); }
    }

    /// <summary>Mantém produtos.estoque_atual = SUM(estoque_saldos.quantidade)</summary>
    private async Task SincronizarEstoqueAtualProduto(Guid produtoId, Guid empresaId, IDbConnection conn, IDbTransaction? tx)
    {
        // The bare rethrow passes any error on unchanged, so a failure here aborts
        // ProcessarMovimento and reaches its caller.
        try
        {
            // Sums signed quantities over all the product's balances for the company. A product
            // with no balance rows gets 0 through COALESCE.
            await conn.ExecuteAsync(@"UPDATE produtos SET estoque_atual = COALESCE(
                        (SELECT SUM(quantidade) FROM estoque_saldos
                         WHERE produto_id = @ProdutoId AND empresa_id = @EmpresaId), 0)
                      WHERE id = @ProdutoId",
                new { ProdutoId = produtoId, EmpresaId = empresaId }, tx);
        }
        catch { throw; }
    }

    /// <summary>Atualiza produto_custos.custo_medio com o custo total / quantidade (AVCO)</summary>
    private async Task SincronizarCustoMedioProduto(Guid produtoId, Guid empresaId, IDbConnection conn, IDbTransaction? tx)
    {
        // Like the stock sync, errors are rethrown as they are.
        try
        {
            // Averages cost weighted by quantity over positive balances only. For example, 10 at
            // 6.00 and 30 at 8.00 give (60 + 240) / 40 = 7.50. NULLIF turns a zero total into NULL
            // instead of dividing by zero, and COALESCE then stores 0. On conflict the row is
            // overwritten and atualizado_em is stamped.
            await conn.ExecuteAsync(@"INSERT INTO produto_custos (empresa_id, produto_id, custo_medio)
                      VALUES (@EmpresaId, @ProdutoId,
                          COALESCE(
                              (SELECT SUM(quantidade * custo_medio) / NULLIF(SUM(quantidade), 0)
                               FROM estoque_saldos
                               WHERE produto_id = @ProdutoId AND empresa_id = @EmpresaId AND quantidade > 0),
                              0))
                      ON CONFLICT (empresa_id, produto_id) DO UPDATE SET
                          custo_medio   = EXCLUDED.custo_medio,
                          atualizado_em = NOW()",
                new { ProdutoId = produtoId, EmpresaId = empresaId }, tx);
        }
        catch { throw; }
    }

    // ===== RESUMOS =====
    public async Task<int> ContarProdutosAbaixoMinimo(Guid empresaId)
    {
        // Counts each product once if any single balance row is below the product's minimum. The
        // test is per row, not per total, so 100 in one warehouse and 2 in another against a
        // minimum of 5 still counts. Products with no balance rows are not counted.
        using var conn = _dbFactory.CreateConnection();
        // Any error returns 0, so a failed query looks the same as a true zero count.
        try
        {
            return await conn.ExecuteScalarAsync<int>(
                @"SELECT COUNT(DISTINCT es.produto_id)
                      FROM estoque_saldos es
                      INNER JOIN produtos p ON p.id = es.produto_id
                      WHERE es.empresa_id = @EmpresaId
                        AND p.estoque_minimo > 0
                        AND es.quantidade < p.estoque_minimo",
                new { EmpresaId = empresaId });
        }
        catch { return 0; }
    }

    public async Task<int> ContarProdutosEstoqueZerado(Guid empresaId)
    {
        // Counts active products with no positive balance in any warehouse, including products
        // that have no balance rows at all. Errors return 0.
        using var conn = _dbFactory.CreateConnection();
        try
        {
            return await conn.ExecuteScalarAsync<int>(
                @"SELECT COUNT(*)
                      FROM produtos p
                      WHERE p.empresa_id = @EmpresaId AND p.status = 'ativo'
                        AND NOT EXISTS (
                            SELECT 1 FROM estoque_saldos es
                            WHERE es.produto_id = p.id AND es.quantidade > 0
                        )",
                new { EmpresaId = empresaId });
        }
        catch { return 0; }
    }

    public async Task<decimal> ObterValorTotalEstoque(Guid empresaId)
    {
        // Adds up quantity * average cost over positive balances only, so negative rows do not
        // reduce the total. It returns 0 when nothing matches or on any error.
        using var conn = _dbFactory.CreateConnection();
        try
        {
            return await conn.ExecuteScalarAsync<decimal>(
                @"SELECT COALESCE(SUM(quantidade * custo_medio), 0)
                      FROM estoque_saldos
                      WHERE empresa_id = @EmpresaId AND quantidade > 0",
                new { EmpresaId = empresaId });
        }
        catch { return 0; }
    }
}
