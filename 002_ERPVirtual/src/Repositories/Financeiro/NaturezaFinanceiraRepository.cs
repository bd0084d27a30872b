using Dapper;
using ERP.Virtual.Data;
using ERP.Virtual.Models.Financeiro;

namespace ERP.Virtual.Repositories.Financeiro;

/// <summary>
/// Repository for financial category codes (naturezas) per company.
/// </summary>
public class NaturezaFinanceiraRepository : INaturezaFinanceiraRepository
{
    private readonly IDbConnectionFactory _dbFactory;

    public NaturezaFinanceiraRepository(IDbConnectionFactory dbFactory)
    {
        _dbFactory = dbFactory;
    }

    private const string SelectBase = @"SELECT id, codigo, empresa_id AS empresaid, descricao, tipo, grupo,
            conta_contabil AS contacontabil, status::text AS status, created_at AS createdat, updated_at AS updatedat,
            criado_por AS criadopor, alterado_por AS alteradopor FROM naturezas_financeiras";

    public async Task<IEnumerable<NaturezaFinanceira>> ListarPorEmpresa(Guid empresaId)
    {
        using var conn = _dbFactory.CreateConnection();
        return await conn.QueryAsync<NaturezaFinanceira>(
            SelectBase + " WHERE empresa_id = @EmpresaId ORDER BY codigo", new { EmpresaId = empresaId });
    }

    public async Task<NaturezaFinanceira?> ObterPorId(Guid id)
    {
        using var conn = _dbFactory.CreateConnection();
        return await conn.QueryFirstOrDefaultAsync<NaturezaFinanceira>(
            SelectBase + " WHERE id = @Id", new { Id = id });
    }

    public async Task Inserir(NaturezaFinanceira n)
    {
        using var conn = _dbFactory.CreateConnection();
        await conn.ExecuteAsync(@"INSERT INTO naturezas_financeiras
                (id, codigo, empresa_id, descricao, tipo, grupo, conta_contabil, status, criado_por)
                VALUES (@Id, @Codigo, @EmpresaId, @Descricao, @Tipo, @Grupo, @ContaContabil, @Status::status_registro, @CriadoPor)",
            new { n.Id, n.Codigo, n.EmpresaId, n.Descricao, n.Tipo, n.Grupo, n.ContaContabil, n.Status, n.CriadoPor });
    }

    public async Task Atualizar(NaturezaFinanceira n)
    {
        using var conn = _dbFactory.CreateConnection();
        // codigo and empresa_id are not updated, so a category keeps its code and company once
        // created.
        await conn.ExecuteAsync(@"UPDATE naturezas_financeiras SET
                descricao = @Descricao, tipo = @Tipo, grupo = @Grupo, conta_contabil = @ContaContabil,
                status = @Status::status_registro, alterado_por = @AlteradoPor, updated_at = NOW()
                WHERE id = @Id",
            new { n.Id, n.Descricao, n.Tipo, n.Grupo, n.ContaContabil, n.Status, n.AlteradoPor });
    }

    /// <summary>
    /// Deletes the row outright; nothing here checks whether transactions still reference this
    /// category.
    /// </summary>
    public async Task Excluir(Guid id)
    {
        using var conn = _dbFactory.CreateConnection();
        await conn.ExecuteAsync("DELETE FROM naturezas_financeiras WHERE id = @Id", new { Id = id });
    }
}
