/*
 * Persists price tables and their item rows in tabelas_preco and tabelas_preco_itens, mapping
 * snake_case columns to model properties through SQL aliases. Each public method opens its own
 * connection from the injected factory and disposes it when the call ends. Header inserts and
 * updates run inside one transaction together with their item rows. Items pass through
 * InserirItemInterno, so the transactional and standalone paths write them with the same SQL.
 * Lookups that need a table currently in force (ListarVigentes, ObterPrecoProduto) share one
 * filter: status 'ativo' and today between data_inicio and an optional data_fim, both inclusive.
 */
using System.Collections.ObjectModel;
using System.Data;
using Dapper;
using ERP.Virtual.Data;
using ERP.Virtual.Models.Comercial;

namespace ERP.Virtual.Repositories.Comercial;

public class TabelaPrecoRepository : ITabelaPrecoRepository
{
    private readonly IDbConnectionFactory _dbFactory;

    public TabelaPrecoRepository(IDbConnectionFactory dbFactory)
    {
        _dbFactory = dbFactory;
    }

    /// <summary>
    /// Returns every table of the company regardless of status or validity; items are not loaded,
    /// so Itens stays as the model leaves it.
    /// </summary>
    public async Task<IEnumerable<TabelaPreco>> ListarPorEmpresa(Guid empresaId)
    {
        using var conn = _dbFactory.CreateConnection();

        const string sql = @"SELECT id, empresa_id AS EmpresaId, codigo, descricao,
                               data_inicio AS DataInicio, data_fim AS DataFim,
                               tipo, percentual_markup AS PercentualMarkup,
                               status, observacao,
                               created_at AS CreatedAt, updated_at AS UpdatedAt,
                               criado_por AS CriadoPor, alterado_por AS AlteradoPor
                        FROM tabelas_preco
                        WHERE empresa_id = @EmpresaId
                        ORDER BY codigo";

        return await conn.QueryAsync<TabelaPreco>(sql, new { EmpresaId = empresaId });
    }

    /// <summary>
    /// CURRENT_DATE is the database server's date. A null data_fim means the table has no end. A
    /// table with data_inicio today and no data_fim is listed, and so is one whose data_fim is
    /// today. One whose data_fim was yesterday is not listed, and neither is one whose status is
    /// anything other than exactly 'ativo'.
    /// </summary>
    public async Task<IEnumerable<TabelaPreco>> ListarVigentes(Guid empresaId)
    {
        using var conn = _dbFactory.CreateConnection();

        const string sql = @"SELECT id, empresa_id AS EmpresaId, codigo, descricao,
                               data_inicio AS DataInicio, data_fim AS DataFim,
                               tipo, percentual_markup AS PercentualMarkup,
                               status, observacao,
                               created_at AS CreatedAt, updated_at AS UpdatedAt,
                               criado_por AS CriadoPor, alterado_por AS AlteradoPor
                        FROM tabelas_preco
                        WHERE empresa_id = @EmpresaId
                          AND status = 'ativo'
                          AND data_inicio <= CURRENT_DATE
                          AND (data_fim IS NULL OR data_fim >= CURRENT_DATE)
                        ORDER BY codigo";

        return await conn.QueryAsync<TabelaPreco>(sql, new { EmpresaId = empresaId });
    }

    /// <summary>
    /// Only this lookup fills Itens. When the header is found, its items are fetched through
    /// ListarItensPorTabela, which opens a second connection while this one is still held, and are
    /// wrapped in an ObservableCollection. An unknown id returns null without querying items.
    /// </summary>
    public async Task<TabelaPreco?> BuscarPorId(Guid id)
    {
        using var conn = _dbFactory.CreateConnection();

        const string sqlTab = @"SELECT id, empresa_id AS EmpresaId, codigo, descricao,
                               data_inicio AS DataInicio, data_fim AS DataFim,
                               tipo, percentual_markup AS PercentualMarkup,
                               status, observacao,
                               created_at AS CreatedAt, updated_at AS UpdatedAt,
                               criado_por AS CriadoPor, alterado_por AS AlteradoPor
                        FROM tabelas_preco
                        WHERE id = @Id";

        var tabela = await conn.QueryFirstOrDefaultAsync<TabelaPreco>(sqlTab, new { Id = id });

        if (tabela != null)
        {
            var itens = await ListarItensPorTabela(tabela.Id);
            tabela.Itens = new ObservableCollection<TabelaPrecoItem>(itens);
        }

        return tabela;
    }

    /// <summary>
    /// Unlike BuscarPorId, the result carries no items; null when no table of that company has the
    /// code.
    /// </summary>
    public async Task<TabelaPreco?> BuscarPorCodigo(string codigo, Guid empresaId)
    {
        using var conn = _dbFactory.CreateConnection();

        const string sql = @"SELECT id, empresa_id AS EmpresaId, codigo, descricao,
                               data_inicio AS DataInicio, data_fim AS DataFim,
                               tipo, percentual_markup AS PercentualMarkup,
                               status, observacao,
                               created_at AS CreatedAt, updated_at AS UpdatedAt,
                               criado_por AS CriadoPor, alterado_por AS AlteradoPor
                        FROM tabelas_preco
                        WHERE codigo = @Codigo AND empresa_id = @EmpresaId";

        return await conn.QueryFirstOrDefaultAsync<TabelaPreco>(sql,
            new { Codigo = codigo, EmpresaId = empresaId });
    }

    public async Task<bool> CodigoExiste(string codigo, Guid empresaId, Guid? excluirId = null)
    {
        using var conn = _dbFactory.CreateConnection();

        // Counts rows with the same code in the company. When excluirId is given, that row is left
        // out so that an edited table does not collide with its own code. If table A has code
        // '005', checking '005' with excluirId = A gives false, and without it gives true.
        // ExcluirId is always sent but only referenced when the clause is appended.
        var sql = @"SELECT COUNT(*) FROM tabelas_preco
                        WHERE codigo = @Codigo AND empresa_id = @EmpresaId";

        if (excluirId.HasValue)
            sql += " AND id != @ExcluirId";

        var count = await conn.ExecuteScalarAsync<int>(sql,
            new { Codigo = codigo, EmpresaId = empresaId, ExcluirId = excluirId });

        return count > 0;
    }

    // =============================================
    // ITENS
    // =============================================

    public async Task<IEnumerable<TabelaPrecoItem>> ListarItensPorTabela(Guid tabelaId)
    {
        // Items come ordered by produto_codigo; an unknown table id gives an empty sequence.
        using var conn = _dbFactory.CreateConnection();

        const string sql = @"SELECT id, tabela_preco_id AS TabelaPrecoId,
                               produto_id AS ProdutoId, produto_codigo AS ProdutoCodigo,
                               produto_nome AS ProdutoNome, unidade,
                               preco_venda AS PrecoVenda, preco_minimo AS PrecoMinimo,
                               percentual_desc_max AS PercentualDescMax,
                               created_at AS CreatedAt
                        FROM tabelas_preco_itens
                        WHERE tabela_preco_id = @TabelaId
                        ORDER BY produto_codigo";

        return await conn.QueryAsync<TabelaPrecoItem>(sql, new { TabelaId = tabelaId });
    }

    /// <summary>
    /// Looks up one product's row in a given table without checking that table's status or dates;
    /// null when the product is not in it.
    /// </summary>
    public async Task<TabelaPrecoItem?> BuscarPrecoItem(Guid tabelaId, Guid produtoId)
    {
        using var conn = _dbFactory.CreateConnection();

        const string sql = @"SELECT id, tabela_preco_id AS TabelaPrecoId,
                               produto_id AS ProdutoId, produto_codigo AS ProdutoCodigo,
                               produto_nome AS ProdutoNome, unidade,
                               preco_venda AS PrecoVenda, preco_minimo AS PrecoMinimo,
                               percentual_desc_max AS PercentualDescMax,
                               created_at AS CreatedAt
                        FROM tabelas_preco_itens
                        WHERE tabela_preco_id = @TabelaId AND produto_id = @ProdutoId";

        return await conn.QueryFirstOrDefaultAsync<TabelaPrecoItem>(sql,
            new { TabelaId = tabelaId, ProdutoId = produtoId });
    }

    /// <summary>
    /// Resolves a sale price by table code instead of id, applying the same in-force filter as
    /// ListarVigentes. An inactive or expired table therefore yields null, just as a missing
    /// product does. LIMIT 1 keeps the result to one value if several rows match; with no ORDER BY,
    /// which row that is, is not fixed.
    /// </summary>
    public async Task<decimal?> ObterPrecoProduto(string codigoTabela, Guid produtoId, Guid empresaId)
    {
        using var conn = _dbFactory.CreateConnection();

        const string sql = @"SELECT i.preco_venda
                        FROM tabelas_preco_itens i
                        INNER JOIN tabelas_preco t ON t.id = i.tabela_preco_id
                        WHERE t.codigo = @CodigoTabela
                          AND t.empresa_id = @EmpresaId
                          AND t.status = 'ativo'
                          AND t.data_inicio <= CURRENT_DATE
                          AND (t.data_fim IS NULL OR t.data_fim >= CURRENT_DATE)
                          AND i.produto_id = @ProdutoId
                        LIMIT 1";

        return await conn.QueryFirstOrDefaultAsync<decimal?>(sql,
            new { CodigoTabela = codigoTabela, ProdutoId = produtoId, EmpresaId = empresaId });
    }

    public async Task<string> ObterProximoCodigo(Guid empresaId)
    {
        using var conn = _dbFactory.CreateConnection();
        conn.Open();

        // Only codes made purely of digits (PostgreSQL regex match ~ '^\d+$') take part, keeping
        // codes like 'PROMO' out of the integer cast. Codes '001', '007' and 'PROMO' give MAX 7
        // plus 1 = 8, formatted by D3 as '008'. With no numeric code, COALESCE gives 0 + 1, so
        // '001'. Past 999, D3 prints all digits, so the result is '1000'.
        const string sql = @"SELECT COALESCE(MAX(CAST(codigo AS INTEGER)), 0) + 1
                        FROM tabelas_preco
                        WHERE empresa_id = @EmpresaId
                          AND codigo ~ '^\d+$'";

        var proximo = await conn.ExecuteScalarAsync<int>(sql, new { EmpresaId = empresaId });
        return proximo.ToString("D3");
    }

    // =============================================
    // INSERIR
    // =============================================

    public async Task<bool> Inserir(TabelaPreco tabela)
    {
        // tabela.Id must already be set by the caller, because the header insert writes @Id as
        // given. The header and every item share one transaction: any failure rolls all of it back
        // and rethrows, so the method either returns true or throws.
        using var conn = _dbFactory.CreateConnection();
        // The connection is opened explicitly because BeginTransaction needs an open connection.
        conn.Open();
        using var tran = conn.BeginTransaction();

        try
        {
            const string sqlTab = @"INSERT INTO tabelas_preco
                            (id, empresa_id, codigo, descricao, data_inicio, data_fim,
                             tipo, percentual_markup, status, observacao,
                             created_at, criado_por)
                            VALUES
                            (@Id, @EmpresaId, @Codigo, @Descricao, @DataInicio, @DataFim,
                             @Tipo, @PercentualMarkup, @Status, @Observacao,
                             @CreatedAt, @CriadoPor)";

            // created_at comes from tabela.CreatedAt here, while item rows take NOW() from the
            // database.
            await conn.ExecuteAsync(sqlTab, tabela, transaction: tran);

            if (tabela.Itens != null)
            {
                foreach (var item in tabela.Itens)
                {
                    // Each item is tied to the header's Id and given a fresh Guid when it has
                    // none, which changes the caller's objects; items that already carry an Id
                    // keep it.
                    item.TabelaPrecoId = tabela.Id;
                    if (item.Id == Guid.Empty) item.Id = Guid.NewGuid();
                    await InserirItemInterno(conn, tran, item);
                }
            }

            tran.Commit();
            return true;
        }
        catch
        {
            tran.Rollback();
            throw;
        }
    }

    // =============================================
    // ATUALIZAR
    // =============================================

    public async Task<bool> Atualizar(TabelaPreco tabela)
    {
        // codigo and empresa_id are not in the SET list, so a table's code and company cannot
        // change through this method.
        using var conn = _dbFactory.CreateConnection();
        conn.Open();
        using var tran = conn.BeginTransaction();

        try
        {
            const string sqlUpdate = @"UPDATE tabelas_preco SET
                                descricao = @Descricao,
                                data_inicio = @DataInicio,
                                data_fim = @DataFim,
                                tipo = @Tipo,
                                percentual_markup = @PercentualMarkup,
                                status = @Status,
                                observacao = @Observacao,
                                updated_at = @UpdatedAt,
                                alterado_por = @AlteradoPor
                            WHERE id = @Id";

            await conn.ExecuteAsync(sqlUpdate, tabela, transaction: tran);

            // Atualizar itens (remove e reinsere)
            await conn.ExecuteAsync(
                "DELETE FROM tabelas_preco_itens WHERE tabela_preco_id = @Id",
                new { Id = tabela.Id }, transaction: tran);

            // The delete above always runs, so a null Itens leaves the table with no items at all.
            // Items that carry an earlier Id are reinserted under that same Id, which only works
            // because their old rows were removed first in this transaction.
            if (tabela.Itens != null)
            {
                foreach (var item in tabela.Itens)
                {
                    item.TabelaPrecoId = tabela.Id;
                    if (item.Id == Guid.Empty) item.Id = Guid.NewGuid();
                    await InserirItemInterno(conn, tran, item);
                }
            }

            tran.Commit();
            return true;
        }
        catch
        {
            tran.Rollback();
            throw;
        }
    }

    // =============================================
    // EXCLUIR
    // =============================================

    public async Task<bool> Excluir(Guid id)
    {
        using var conn = _dbFactory.CreateConnection();
        conn.Open();

        // The statement touches only tabelas_preco; false means no table had that id.
        var deletados = await conn.ExecuteAsync(
            "DELETE FROM tabelas_preco WHERE id = @Id", new { Id = id });

        return deletados > 0;
    }

    // =============================================
    // ITENS - CRUD Individual
    // =============================================

    public async Task<bool> InserirItem(TabelaPrecoItem item)
    {
        // Standalone insert without a transaction. The caller must set TabelaPrecoId and Id,
        // because unlike Inserir and Atualizar nothing here fills them.
        using var conn = _dbFactory.CreateConnection();
        conn.Open();
        return await InserirItemInterno(conn, null, item);
    }

    /// <summary>
    /// Shared by the transactional paths and InserirItem; tran is null for the standalone call, and
    /// the statement then runs outside any transaction. created_at always comes from NOW().
    /// </summary>
    private async Task<bool> InserirItemInterno(IDbConnection conn, IDbTransaction? tran, TabelaPrecoItem item)
    {
        const string sql = @"INSERT INTO tabelas_preco_itens
                        (id, tabela_preco_id, produto_id, produto_codigo, produto_nome,
                         unidade, preco_venda, preco_minimo, percentual_desc_max, created_at)
                        VALUES
                        (@Id, @TabelaPrecoId, @ProdutoId, @ProdutoCodigo, @ProdutoNome,
                         @Unidade, @PrecoVenda, @PrecoMinimo, @PercentualDescMax, NOW())";

        var inseridos = await conn.ExecuteAsync(sql, item, transaction: tran);
        return inseridos > 0;
    }

    public async Task<bool> AtualizarItem(TabelaPrecoItem item)
    {
        using var conn = _dbFactory.CreateConnection();
        conn.Open();

        // Only the three price fields change; product, unit and table link stay as stored, and
        // false means no item had that Id.
        const string sql = @"UPDATE tabelas_preco_itens SET
                            preco_venda = @PrecoVenda,
                            preco_minimo = @PrecoMinimo,
                            percentual_desc_max = @PercentualDescMax
                        WHERE id = @Id";

        var atualizados = await conn.ExecuteAsync(sql, item);
        return atualizados > 0;
    }

    public async Task<bool> RemoverItem(Guid itemId)
    {
        using var conn = _dbFactory.CreateConnection();
        conn.Open();

        var deletados = await conn.ExecuteAsync(
            "DELETE FROM tabelas_preco_itens WHERE id = @Id", new { Id = itemId });

        return deletados > 0;
    }

    public async Task<bool> RemoverTodosItens(Guid tabelaId)
    {
        using var conn = _dbFactory.CreateConnection();
        conn.Open();

        var deletados = await conn.ExecuteAsync(
            "DELETE FROM tabelas_preco_itens WHERE tabela_preco_id = @TabelaId",
            new { TabelaId = tabelaId });

        // Zero deleted rows still count as success, so the result is true whenever the statement
        // completes, and a failure surfaces as an exception instead.
        return deletados >= 0;
    }
}
