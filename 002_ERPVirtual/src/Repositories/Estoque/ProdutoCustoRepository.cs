/*
 * Keeps per-company product costs in produto_custos: standard, average and last cost. Each read
 * opens its own connection and joins produtos for display. Each update is an upsert keyed on the
 * company and product pair. The first write for a product creates the row with only that one cost
 * column set, and later writes change only that column plus its timestamps.
 */
using Dapper;
using ERP.Virtual.Data;
using ERP.Virtual.Models.Estoque;

namespace ERP.Virtual.Repositories.Estoque;

// ============================================================
//  ProdutoCustoRepository
//  Consulta combinada com produto: código, nome e unidade de medida.
// ============================================================
public class ProdutoCustoRepository : IProdutoCustoRepository
{
    private readonly IDbConnectionFactory _dbFactory;

    public ProdutoCustoRepository(IDbConnectionFactory dbFactory)
    {
        _dbFactory = dbFactory;
    }

    public async Task<IEnumerable<ProdutoCusto>> ListarPorEmpresa(Guid empresaId, string? filtro = null)
    {
        var conn = _dbFactory.CreateConnection();
        try
        {
            // The listing shows only rows with ativo = TRUE, while ObterPorProduto returns a
            // matching row whatever its ativo flag.
            string sql = @"SELECT
                            pc.id, pc.empresa_id AS EmpresaId, pc.produto_id AS ProdutoId,
                            pc.custo_padrao AS CustoPadrao,
                            pc.custo_medio  AS CustoMedio,
                            pc.ultimo_custo AS UltimoCusto,
                            pc.data_ultimo_custo AS DataUltimoCusto,
                            pc.atualizado_em     AS AtualizadoEm,
                            p.codigo    AS ProdutoCodigo,
                            p.nome      AS ProdutoNome,
                            p.unidade_medida AS ProdutoUnidade
                        FROM produto_custos pc
                        INNER JOIN produtos p ON p.id = pc.produto_id
                        WHERE pc.empresa_id = @EmpresaId
                          AND pc.ativo = TRUE";

            // The filter is lowercased and wrapped in wildcards, e.g. "Parafuso" becomes
            // "%parafuso%". It matches anywhere in the lowercased name or in the code rendered as
            // text, and % or _ typed in the filter act as LIKE wildcards too.
            if (!string.IsNullOrWhiteSpace(filtro))
                sql += @" AND (LOWER(p.nome) LIKE @Filtro
                           OR CAST(p.codigo AS TEXT) LIKE @Filtro)";

            sql += " ORDER BY p.codigo";
            // Without a filter the parameter is still sent, as "%%", but no clause in the query
            // uses it.
            return await conn.QueryAsync<ProdutoCusto>(sql,
                new { EmpresaId = empresaId, Filtro = "%" + filtro?.ToLower() + "%" });
        }
        finally { conn?.Dispose(); }
    }

    public async Task<ProdutoCusto?> ObterPorProduto(Guid empresaId, Guid produtoId)
    {
        var conn = _dbFactory.CreateConnection();
        try
        {
            // Null when the pair has no cost row or the product row is missing, since the INNER
            // JOIN needs both.
            return await conn.QueryFirstOrDefaultAsync<ProdutoCusto>(
                @"SELECT pc.id, pc.empresa_id AS EmpresaId, pc.produto_id AS ProdutoId,
                         pc.custo_padrao AS CustoPadrao,
                         pc.custo_medio  AS CustoMedio,
                         pc.ultimo_custo AS UltimoCusto,
                         pc.data_ultimo_custo AS DataUltimoCusto,
                         pc.atualizado_em     AS AtualizadoEm,
                         p.codigo    AS ProdutoCodigo,
                         p.nome      AS ProdutoNome,
                         p.unidade_medida AS ProdutoUnidade
                  FROM produto_custos pc
                  INNER JOIN produtos p ON p.id = pc.produto_id
                  WHERE pc.empresa_id = @EmpresaId AND pc.produto_id = @ProdutoId",
                new { EmpresaId = empresaId, ProdutoId = produtoId });
        }
        finally { conn?.Dispose(); }
    }

    public async Task AtualizarCustoMedio(Guid empresaId, Guid produtoId, decimal custoMedio)
    {
        var conn = _dbFactory.CreateConnection();
        try
        {
            // The value is stored as given; no averaging happens in this SQL. On insert
            // atualizado_em is not written, so it takes whatever the table supplies.
            await conn.ExecuteAsync(@"INSERT INTO produto_custos (empresa_id, produto_id, custo_medio)
                  VALUES (@EmpresaId, @ProdutoId, @CustoMedio)
                  ON CONFLICT (empresa_id, produto_id) DO UPDATE SET
                      custo_medio   = @CustoMedio,
                      atualizado_em = NOW()",
                new { EmpresaId = empresaId, ProdutoId = produtoId, CustoMedio = custoMedio });
        }
        finally { conn?.Dispose(); }
    }

    public async Task AtualizarUltimoCusto(Guid empresaId, Guid produtoId, decimal ultimoCusto)
    {
        var conn = _dbFactory.CreateConnection();
        try
        {
            // data_ultimo_custo is set on both the insert and the conflict path, so it always
            // holds the database time of the latest write of ultimo_custo.
            await conn.ExecuteAsync(@"INSERT INTO produto_custos (empresa_id, produto_id, ultimo_custo, data_ultimo_custo)
                  VALUES (@EmpresaId, @ProdutoId, @UltimoCusto, NOW())
                  ON CONFLICT (empresa_id, produto_id) DO UPDATE SET
                      ultimo_custo      = @UltimoCusto,
                      data_ultimo_custo = NOW(),
                      atualizado_em     = NOW()",
                new { EmpresaId = empresaId, ProdutoId = produtoId, UltimoCusto = ultimoCusto });
        }
        finally { conn?.Dispose(); }
    }

    public async Task AtualizarCustoPadrao(Guid empresaId, Guid produtoId, decimal custoPadrao)
    {
        var conn = _dbFactory.CreateConnection();
        try
        {
            // ativo is never written by these upserts, so updating an existing inactive row leaves
            // it out of ListarPorEmpresa.
            await conn.ExecuteAsync(@"INSERT INTO produto_custos (empresa_id, produto_id, custo_padrao)
                  VALUES (@EmpresaId, @ProdutoId, @CustoPadrao)
                  ON CONFLICT (empresa_id, produto_id) DO UPDATE SET
                      custo_padrao  = @CustoPadrao,
                      atualizado_em = NOW()",
                new { EmpresaId = empresaId, ProdutoId = produtoId, CustoPadrao = custoPadrao });
        }
        finally { conn?.Dispose(); }
    }
}
