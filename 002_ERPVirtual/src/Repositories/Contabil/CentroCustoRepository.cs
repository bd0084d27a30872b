/*
 * Reads and writes cost centre rows in centro_custo through Dapper, with a new connection from the
 * injected factory for each call, disposed in a finally block. Listing is scoped to one company
 * and sorted by code, and deactivation only clears the ativo flag, so the row stays in place.
 */
using Dapper;
using ERP.Virtual.Data;
using ERP.Virtual.Models.Contabil;

namespace ERP.Virtual.Repositories.Contabil;

public class CentroCustoRepository : ICentroCustoRepository
{
    private readonly IDbConnectionFactory _dbFactory;

    public CentroCustoRepository(IDbConnectionFactory dbFactory)
    {
        _dbFactory = dbFactory;
    }

    /// <summary>
    /// The aliases match the model's property names so Dapper can map the snake_case columns; each
    /// caller appends its own WHERE and ORDER BY.
    /// </summary>
    private const string SelectBase = @"
            SELECT id, empresa_id AS EmpresaId, codigo, descricao, ativo,
                   criado_em AS CriadoEm, criado_por AS CriadoPor
            FROM centro_custo";

    public async Task<List<CentroCusto>> Listar(Guid empresaId, bool apenasAtivos = false)
    {
        var conn = _dbFactory.CreateConnection();
        try
        {
            // With apenasAtivos true only rows with ativo = TRUE come back; both branches sort by
            // codigo.
            var sql = apenasAtivos
                ? SelectBase + @" WHERE empresa_id = @EmpresaId AND ativo = TRUE ORDER BY codigo"
                : SelectBase + @" WHERE empresa_id = @EmpresaId ORDER BY codigo";
            var resultado = await conn.QueryAsync<CentroCusto>(
                sql, new { EmpresaId = empresaId }
            ).ConfigureAwait(false);
            return resultado.AsList();
        }
        finally { conn?.Dispose(); }
    }

    public async Task<Guid> Inserir(CentroCusto cc)
    {
        // Only Guid.Empty is replaced, and the new id is written back onto cc, so the caller's
        // object holds the returned value; criado_em comes from the database clock, not from cc.
        if (cc.Id == Guid.Empty) cc.Id = Guid.NewGuid();
        var conn = _dbFactory.CreateConnection();
        try
        {
            await conn.ExecuteAsync(@"
                INSERT INTO centro_custo (id, empresa_id, codigo, descricao, ativo, criado_em, criado_por)
                VALUES (@Id, @EmpresaId, @Codigo, @Descricao, @Ativo, NOW(), @CriadoPor)",
                cc
            ).ConfigureAwait(false);
            return cc.Id;
        }
        finally { conn?.Dispose(); }
    }

    public async Task Atualizar(CentroCusto cc)
    {
        var conn = _dbFactory.CreateConnection();
        try
        {
            // Only codigo, descricao and ativo change; empresa_id and the creation columns keep
            // their stored values, and an id with no row updates nothing without raising an error.
            await conn.ExecuteAsync(@"
                UPDATE centro_custo
                   SET codigo = @Codigo, descricao = @Descricao, ativo = @Ativo
                 WHERE id = @Id",
                cc
            ).ConfigureAwait(false);
        }
        finally { conn?.Dispose(); }
    }

    public async Task Inativar(Guid id)
    {
        var conn = _dbFactory.CreateConnection();
        try
        {
            // A soft delete: Listar with apenasAtivos true stops returning the row, but the
            // default listing still includes it.
            await conn.ExecuteAsync(
                @"UPDATE centro_custo SET ativo = FALSE WHERE id = @Id",
                new { Id = id }
            ).ConfigureAwait(false);
        }
        finally { conn?.Dispose(); }
    }
}
