/*
 * Reads and writes product groups and their subgroups in PostgreSQL through Npgsql. Every public
 * method opens its own connection from the stored connection string, runs one parameterized
 * command and disposes both when it returns, so no state is shared between calls. Every row is
 * turned into a model by MapearGrupo or MapearSubgrupo, and every insert or update gets its values
 * from AdicionarParametrosGrupo or AdicionarParametrosSubgrupo. The duplicate-code, next-code and
 * "possui" queries are separate calls. The insert, update and delete methods here do not run them
 * themselves.
 */
using System.Data;
using Npgsql;
using NpgsqlTypes;
using ERP.Virtual.Data;
using ERP.Virtual.Models.Cadastros;

namespace ERP.Virtual.Repositories.Cadastros;

public class GrupoProdutoRepository : IGrupoProdutoRepository
{
    /// <summary>
    /// Read once in the constructor. Each method builds a fresh NpgsqlConnection from it instead of
    /// holding a connection open.
    /// </summary>
    private readonly string _connectionString;

    public GrupoProdutoRepository(IDbConnectionFactory connectionFactory)
    {
        _connectionString = connectionFactory.GetConnectionString();
    }

    #region GRUPO

    /// <summary>
    /// The subgroups are LEFT JOINed, and the active-status filter sits in the ON clause, not in
    /// WHERE. A group with no active subgroups still appears, with COUNT(s.id) = 0, because COUNT
    /// skips the NULL ids the outer join produces. Ordering is by codigo as text, so "10" sorts
    /// before "2".
    /// </summary>
    public async Task<IEnumerable<GrupoProduto>> ListarGrupos()
    {
        var lista = new List<GrupoProduto>();
        using var conn = new NpgsqlConnection(_connectionString);
        await conn.OpenAsync();

        using var cmd = new NpgsqlCommand(@"
                SELECT g.id, g.empresa_id, g.codigo, g.descricao, g.descricao_reduzida,
                       g.observacoes, g.status, g.created_at, g.updated_at, g.criado_por, g.alterado_por,
                       COUNT(s.id) as total_subgrupos
                FROM grupos_produto g
                LEFT JOIN subgrupos_produto s ON s.grupo_id = g.id AND s.status = 'ativo'
                GROUP BY g.id, g.empresa_id, g.codigo, g.descricao, g.descricao_reduzida,
                         g.observacoes, g.status, g.created_at, g.updated_at, g.criado_por, g.alterado_por
                ORDER BY g.codigo", conn);

        using var reader = await cmd.ExecuteReaderAsync();
        while (await reader.ReadAsync())
            lista.Add(MapearGrupo(reader));

        return lista;
    }

    public async Task<GrupoProduto?> ObterGrupoPorId(Guid id)
    {
        using var conn = new NpgsqlConnection(_connectionString);
        await conn.OpenAsync();

        // The literal 0 as total_subgrupos exists only because MapearGrupo reads that column.
        // Single-group lookups therefore always report zero subgroups, whatever the real count is.
        using var cmd = new NpgsqlCommand(@"
                SELECT g.id, g.empresa_id, g.codigo, g.descricao, g.descricao_reduzida,
                       g.observacoes, g.status, g.created_at, g.updated_at, g.criado_por, g.alterado_por,
                       0 as total_subgrupos
                FROM grupos_produto g WHERE g.id = @id", conn);
        cmd.Parameters.AddWithValue("@id", id);

        using var reader = await cmd.ExecuteReaderAsync();
        return await reader.ReadAsync() ? MapearGrupo(reader) : null;
    }

    public async Task<GrupoProduto?> ObterGrupoPorCodigo(string codigo)
    {
        using var conn = new NpgsqlConnection(_connectionString);
        await conn.OpenAsync();

        // The match ignores case on both sides. If several rows differ only in case, only the
        // first row the server returns is mapped.
        using var cmd = new NpgsqlCommand(@"
                SELECT g.id, g.empresa_id, g.codigo, g.descricao, g.descricao_reduzida,
                       g.observacoes, g.status, g.created_at, g.updated_at, g.criado_por, g.alterado_por,
                       0 as total_subgrupos
                FROM grupos_produto g WHERE UPPER(g.codigo) = UPPER(@codigo)", conn);
        cmd.Parameters.AddWithValue("@codigo", codigo);

        using var reader = await cmd.ExecuteReaderAsync();
        return await reader.ReadAsync() ? MapearGrupo(reader) : null;
    }

    /// <summary>
    /// ignorarId lets an edit skip its own row. Example: group X already has code "A1". Checking
    /// "a1" with ignorarId = X finds no other row and returns false. Without it, the count is 1 and
    /// the result is true.
    /// </summary>
    public async Task<bool> CodigoGrupoExiste(string codigo, Guid? ignorarId = null)
    {
        using var conn = new NpgsqlConnection(_connectionString);
        await conn.OpenAsync();

        var sql = "SELECT COUNT(1) FROM grupos_produto WHERE UPPER(codigo) = UPPER(@codigo)";
        // The SQL fragment and the parameter below are added under the same condition. If they
        // drift apart, the command references an unbound parameter or binds an unused one.
        if (ignorarId.HasValue) sql += " AND id != @ignorarId";

        using var cmd = new NpgsqlCommand(sql, conn);
        cmd.Parameters.AddWithValue("@codigo", codigo);
        if (ignorarId.HasValue) cmd.Parameters.AddWithValue("@ignorarId", ignorarId.Value);

        return Convert.ToInt64(await cmd.ExecuteScalarAsync()) > 0;
    }

    public async Task<int> ObterProximoCodigoGrupo()
    {
        using var conn = new NpgsqlConnection(_connectionString);
        await conn.OpenAsync();

        // Only codes made entirely of digits take part. Example: codes "1", "7" and "A3" give MAX
        // = 7, so the result is 8. With no numeric codes, COALESCE turns the NULL into 0 and the
        // result is 1.
        using var cmd = new NpgsqlCommand(@"SELECT COALESCE(MAX(CAST(codigo AS INTEGER)), 0) + 1 
                  FROM grupos_produto 
                  WHERE codigo ~ '^[0-9]+$'", conn);
        return Convert.ToInt32(await cmd.ExecuteScalarAsync());
    }

    public async Task InserirGrupo(GrupoProduto g)
    {
        using var conn = new NpgsqlConnection(_connectionString);
        await conn.OpenAsync();

        // The status text is cast to the status_registro type in SQL. The helper also binds
        // @updatedAt and @alteradoPor, which this statement does not reference.
        using var cmd = new NpgsqlCommand(@"
                INSERT INTO grupos_produto (
                    id, empresa_id, codigo, descricao, descricao_reduzida,
                    observacoes, status, created_at, criado_por
                ) VALUES (
                    @id, @empresaId, @codigo, @descricao, @descricaoReduzida,
                    @observacoes, @status::status_registro, @createdAt, @criadoPor
                )", conn);

        AdicionarParametrosGrupo(cmd, g);
        await cmd.ExecuteNonQueryAsync();
    }

    public async Task AtualizarGrupo(GrupoProduto g)
    {
        using var conn = new NpgsqlConnection(_connectionString);
        await conn.OpenAsync();

        // created_at, criado_por and empresa_id are left unchanged. updated_at and alterado_por
        // come straight from the model, so a null UpdatedAt or AlteradoPor on the model writes
        // NULL to the row.
        using var cmd = new NpgsqlCommand(@"
                UPDATE grupos_produto SET
                    codigo              = @codigo,
                    descricao           = @descricao,
                    descricao_reduzida  = @descricaoReduzida,
                    observacoes         = @observacoes,
                    status              = @status::status_registro,
                    updated_at          = @updatedAt,
                    alterado_por        = @alteradoPor
                WHERE id = @id", conn);

        AdicionarParametrosGrupo(cmd, g);
        await cmd.ExecuteNonQueryAsync();
    }

    public async Task AlterarStatusGrupo(Guid id, string status)
    {
        using var conn = new NpgsqlConnection(_connectionString);
        await conn.OpenAsync();

        using var cmd = new NpgsqlCommand(@"UPDATE grupos_produto SET status = @status::status_registro, updated_at = @updatedAt WHERE id = @id", conn);
        // NpgsqlDbType.Unknown sends the string untyped, so the server's ::status_registro cast
        // decides whether the value is valid. updated_at is stamped with local time from
        // DateTime.Now.
        cmd.Parameters.Add(new NpgsqlParameter("@status", NpgsqlDbType.Unknown) { Value = status });
        cmd.Parameters.AddWithValue("@updatedAt", DateTime.Now);
        cmd.Parameters.AddWithValue("@id", id);
        await cmd.ExecuteNonQueryAsync();
    }

    public async Task<bool> GrupoPossuiProdutos(Guid grupoId)
    {
        using var conn = new NpgsqlConnection(_connectionString);
        await conn.OpenAsync();

        // UNION ALL returns two rows: products pointing at the group directly, and products
        // reached through one of its subgroups. Example: 0 direct and 2 via subgroups sum to 2, so
        // the result is true. A product matching both ways is counted twice, which does not change
        // the boolean.
        using var cmd = new NpgsqlCommand(@"SELECT COUNT(1) FROM produtos WHERE grupo_id = @grupoId
                  UNION ALL
                  SELECT COUNT(1) FROM produtos p
                  INNER JOIN subgrupos_produto s ON s.id = p.subgrupo_id
                  WHERE s.grupo_id = @grupoId", conn);
        cmd.Parameters.AddWithValue("@grupoId", grupoId);

        long total = 0;
        using var reader = await cmd.ExecuteReaderAsync();
        while (await reader.ReadAsync())
            total += reader.GetInt64(0);

        return total > 0;
    }

    /// <summary>
    /// Counts subgroups of every status, unlike the listing, which counts only active ones.
    /// </summary>
    public async Task<bool> GrupoPossuiSubgrupos(Guid grupoId)
    {
        using var conn = new NpgsqlConnection(_connectionString);
        await conn.OpenAsync();

        using var cmd = new NpgsqlCommand("SELECT COUNT(1) FROM subgrupos_produto WHERE grupo_id = @grupoId", conn);
        cmd.Parameters.AddWithValue("@grupoId", grupoId);
        return Convert.ToInt64(await cmd.ExecuteScalarAsync()) > 0;
    }

    public async Task ExcluirGrupo(Guid id)
    {
        using var conn = new NpgsqlConnection(_connectionString);
        await conn.OpenAsync();

        // Removes only the group row. Nothing here checks subgroups or products first.
        using var cmd = new NpgsqlCommand("DELETE FROM grupos_produto WHERE id = @id", conn);
        cmd.Parameters.AddWithValue("@id", id);
        await cmd.ExecuteNonQueryAsync();
    }

    #endregion

    #region SUBGRUPO

    public async Task<IEnumerable<SubgrupoProduto>> ListarSubgrupos()
    {
        var lista = new List<SubgrupoProduto>();
        using var conn = new NpgsqlConnection(_connectionString);
        await conn.OpenAsync();

        // An INNER JOIN means a subgroup whose grupo_id matches no group is left out. Rows are
        // sorted by group code, then subgroup code, both as text.
        using var cmd = new NpgsqlCommand(@"
                SELECT s.id, s.empresa_id, s.grupo_id, s.codigo, s.descricao, s.descricao_reduzida,
                       s.observacoes, s.status, s.created_at, s.updated_at, s.criado_por, s.alterado_por,
                       g.codigo as grupo_codigo, g.descricao as grupo_descricao
                FROM subgrupos_produto s
                INNER JOIN grupos_produto g ON g.id = s.grupo_id
                ORDER BY g.codigo, s.codigo", conn);

        using var reader = await cmd.ExecuteReaderAsync();
        while (await reader.ReadAsync())
            lista.Add(MapearSubgrupo(reader));

        return lista;
    }

    public async Task<IEnumerable<SubgrupoProduto>> ListarSubgruposPorGrupo(Guid grupoId)
    {
        var lista = new List<SubgrupoProduto>();
        using var conn = new NpgsqlConnection(_connectionString);
        await conn.OpenAsync();

        // Same projection as ListarSubgrupos, which MapearSubgrupo depends on, filtered to one
        // group and ordered by subgroup code only.
        using var cmd = new NpgsqlCommand(@"
                SELECT s.id, s.empresa_id, s.grupo_id, s.codigo, s.descricao, s.descricao_reduzida,
                       s.observacoes, s.status, s.created_at, s.updated_at, s.criado_por, s.alterado_por,
                       g.codigo as grupo_codigo, g.descricao as grupo_descricao
                FROM subgrupos_produto s
                INNER JOIN grupos_produto g ON g.id = s.grupo_id
                WHERE s.grupo_id = @grupoId
                ORDER BY s.codigo", conn);
        cmd.Parameters.AddWithValue("@grupoId", grupoId);

        using var reader = await cmd.ExecuteReaderAsync();
        while (await reader.ReadAsync())
            lista.Add(MapearSubgrupo(reader));

        return lista;
    }

    public async Task<SubgrupoProduto?> ObterSubgrupoPorId(Guid id)
    {
        using var conn = new NpgsqlConnection(_connectionString);
        await conn.OpenAsync();

        // Returns null when the id is missing, and also when the subgroup's group row is missing,
        // because of the INNER JOIN.
        using var cmd = new NpgsqlCommand(@"
                SELECT s.id, s.empresa_id, s.grupo_id, s.codigo, s.descricao, s.descricao_reduzida,
                       s.observacoes, s.status, s.created_at, s.updated_at, s.criado_por, s.alterado_por,
                       g.codigo as grupo_codigo, g.descricao as grupo_descricao
                FROM subgrupos_produto s
                INNER JOIN grupos_produto g ON g.id = s.grupo_id
                WHERE s.id = @id", conn);
        cmd.Parameters.AddWithValue("@id", id);

        using var reader = await cmd.ExecuteReaderAsync();
        return await reader.ReadAsync() ? MapearSubgrupo(reader) : null;
    }

    /// <summary>
    /// Uniqueness is scoped to one group, so the same code may exist in different groups. ignorarId
    /// excludes the row being edited, as in CodigoGrupoExiste.
    /// </summary>
    public async Task<bool> CodigoSubgrupoExiste(string codigo, Guid grupoId, Guid? ignorarId = null)
    {
        using var conn = new NpgsqlConnection(_connectionString);
        await conn.OpenAsync();

        var sql = "SELECT COUNT(1) FROM subgrupos_produto WHERE UPPER(codigo) = UPPER(@codigo) AND grupo_id = @grupoId";
        if (ignorarId.HasValue) sql += " AND id != @ignorarId";

        using var cmd = new NpgsqlCommand(sql, conn);
        cmd.Parameters.AddWithValue("@codigo", codigo);
        cmd.Parameters.AddWithValue("@grupoId", grupoId);
        if (ignorarId.HasValue) cmd.Parameters.AddWithValue("@ignorarId", ignorarId.Value);

        return Convert.ToInt64(await cmd.ExecuteScalarAsync()) > 0;
    }

    public async Task<int> ObterProximoCodigoSubgrupo(Guid grupoId)
    {
        using var conn = new NpgsqlConnection(_connectionString);
        await conn.OpenAsync();

        // Numbering is per group. Example: group G has numeric codes "1" and "3", so the result is
        // 4. A group with no numeric codes gets 1.
        using var cmd = new NpgsqlCommand(@"SELECT COALESCE(MAX(CAST(codigo AS INTEGER)), 0) + 1 
                  FROM subgrupos_produto 
                  WHERE grupo_id = @grupoId AND codigo ~ '^[0-9]+$'", conn);
        cmd.Parameters.AddWithValue("@grupoId", grupoId);
        return Convert.ToInt32(await cmd.ExecuteScalarAsync());
    }

    public async Task InserirSubgrupo(SubgrupoProduto s)
    {
        using var conn = new NpgsqlConnection(_connectionString);
        await conn.OpenAsync();

        // Like InserirGrupo, this binds the full parameter set from the helper, and the statement
        // uses only the insert columns.
        using var cmd = new NpgsqlCommand(@"
                INSERT INTO subgrupos_produto (
                    id, empresa_id, grupo_id, codigo, descricao, descricao_reduzida,
                    observacoes, status, created_at, criado_por
                ) VALUES (
                    @id, @empresaId, @grupoId, @codigo, @descricao, @descricaoReduzida,
                    @observacoes, @status::status_registro, @createdAt, @criadoPor
                )", conn);

        AdicionarParametrosSubgrupo(cmd, s);
        await cmd.ExecuteNonQueryAsync();
    }

    public async Task AtualizarSubgrupo(SubgrupoProduto s)
    {
        using var conn = new NpgsqlConnection(_connectionString);
        await conn.OpenAsync();

        // Writing grupo_id lets an update move the subgroup to another group. The same null rules
        // for updated_at and alterado_por apply as in AtualizarGrupo.
        using var cmd = new NpgsqlCommand(@"
                UPDATE subgrupos_produto SET
                    grupo_id            = @grupoId,
                    codigo              = @codigo,
                    descricao           = @descricao,
                    descricao_reduzida  = @descricaoReduzida,
                    observacoes         = @observacoes,
                    status              = @status::status_registro,
                    updated_at          = @updatedAt,
                    alterado_por        = @alteradoPor
                WHERE id = @id", conn);

        AdicionarParametrosSubgrupo(cmd, s);
        await cmd.ExecuteNonQueryAsync();
    }

    public async Task AlterarStatusSubgrupo(Guid id, string status)
    {
        using var conn = new NpgsqlConnection(_connectionString);
        await conn.OpenAsync();

        // Same untyped-status technique and local timestamp as AlterarStatusGrupo.
        using var cmd = new NpgsqlCommand(@"UPDATE subgrupos_produto SET status = @status::status_registro, updated_at = @updatedAt WHERE id = @id", conn);
        cmd.Parameters.Add(new NpgsqlParameter("@status", NpgsqlDbType.Unknown) { Value = status });
        cmd.Parameters.AddWithValue("@updatedAt", DateTime.Now);
        cmd.Parameters.AddWithValue("@id", id);
        await cmd.ExecuteNonQueryAsync();
    }

    public async Task<bool> SubgrupoPossuiProdutos(Guid subgrupoId)
    {
        using var conn = new NpgsqlConnection(_connectionString);
        await conn.OpenAsync();

        // Counts products of any status that point at this subgroup.
        using var cmd = new NpgsqlCommand("SELECT COUNT(1) FROM produtos WHERE subgrupo_id = @subgrupoId", conn);
        cmd.Parameters.AddWithValue("@subgrupoId", subgrupoId);
        return Convert.ToInt64(await cmd.ExecuteScalarAsync()) > 0;
    }

    public async Task ExcluirSubgrupo(Guid id)
    {
        using var conn = new NpgsqlConnection(_connectionString);
        await conn.OpenAsync();

        // Deletes the subgroup row only, with no dependency check here.
        using var cmd = new NpgsqlCommand("DELETE FROM subgrupos_produto WHERE id = @id", conn);
        cmd.Parameters.AddWithValue("@id", id);
        await cmd.ExecuteNonQueryAsync();
    }

    #endregion

    #region Helpers

    /// <summary>
    /// Columns are looked up by name, so every query feeding this must use the same aliases. A NULL
    /// empresa_id becomes Guid.Empty, which AdicionarParametrosGrupo turns back into NULL on write.
    /// NULL codigo, descricao and descricao_reduzida become "", and a NULL status becomes "ativo".
    /// </summary>
    private static GrupoProduto MapearGrupo(NpgsqlDataReader r)
    {
        var g = new GrupoProduto
        {
            Id = r.GetGuid(r.GetOrdinal("id")),
            EmpresaId = r.IsDBNull(r.GetOrdinal("empresa_id")) ? Guid.Empty : r.GetGuid(r.GetOrdinal("empresa_id")),
            Codigo = Ler("codigo") ?? "",
            Descricao = Ler("descricao") ?? "",
            DescricaoReduzida = Ler("descricao_reduzida") ?? "",
            Observacoes = Ler("observacoes"),
            Status = Ler("status") ?? "ativo",
            CreatedAt = LerData("created_at"),
            UpdatedAt = LerData("updated_at"),
            CriadoPor = Ler("criado_por"),
            AlteradoPor = Ler("alterado_por"),
        };
        // Exact, case-sensitive comparison. Any status other than "ativo" counts as inactive.
        g.IsAtivo = g.Status == "ativo";

        // Total de subgrupos
        try
        {
            // GetOrdinal throws when the column is absent, and the empty catch swallows that,
            // leaving TotalSubgrupos at its default. The SQL COUNT arrives as a 64-bit value, so
            // Convert.ToInt32 narrows it.
            var ord = r.GetOrdinal("total_subgrupos");
            if (!r.IsDBNull(ord)) g.TotalSubgrupos = Convert.ToInt32(r.GetValue(ord));
        }
        catch { }

        return g;

        // Local functions defined after the return statement. They capture r and return null for
        // SQL NULL instead of throwing.
        string? Ler(string col) { var o = r.GetOrdinal(col); return r.IsDBNull(o) ? null : r.GetString(o); }
        DateTime? LerData(string col) { var o = r.GetOrdinal(col); return r.IsDBNull(o) ? null : r.GetDateTime(o); }
    }

    private static SubgrupoProduto MapearSubgrupo(NpgsqlDataReader r)
    {
        // Unlike MapearGrupo, grupo_codigo and grupo_descricao are read with no try/catch. Any
        // query feeding this must include those two aliases, or GetOrdinal throws.
        var s = new SubgrupoProduto
        {
            Id = r.GetGuid(r.GetOrdinal("id")),
            EmpresaId = r.IsDBNull(r.GetOrdinal("empresa_id")) ? Guid.Empty : r.GetGuid(r.GetOrdinal("empresa_id")),
            GrupoId = r.GetGuid(r.GetOrdinal("grupo_id")),
            Codigo = Ler("codigo") ?? "",
            Descricao = Ler("descricao") ?? "",
            DescricaoReduzida = Ler("descricao_reduzida") ?? "",
            Observacoes = Ler("observacoes"),
            Status = Ler("status") ?? "ativo",
            GrupoCodigo = Ler("grupo_codigo"),
            GrupoDescricao = Ler("grupo_descricao"),
            CreatedAt = LerData("created_at"),
            UpdatedAt = LerData("updated_at"),
            CriadoPor = Ler("criado_por"),
            AlteradoPor = Ler("alterado_por"),
        };
        s.IsAtivo = s.Status == "ativo";
        return s;

        string? Ler(string col) { var o = r.GetOrdinal(col); return r.IsDBNull(o) ? null : r.GetString(o); }
        DateTime? LerData(string col) { var o = r.GetOrdinal(col); return r.IsDBNull(o) ? null : r.GetDateTime(o); }
    }

    /// <summary>
    /// Binds the superset of parameters used by both the insert and the update. Guid.Empty for
    /// EmpresaId is stored as NULL. Codigo and Descricao go in as they are, while the optional
    /// fields pass through PDbNull.
    /// </summary>
    private static void AdicionarParametrosGrupo(NpgsqlCommand cmd, GrupoProduto g)
    {
        cmd.Parameters.AddWithValue("@id", g.Id);
        cmd.Parameters.AddWithValue("@empresaId", g.EmpresaId == Guid.Empty ? (object)DBNull.Value : g.EmpresaId);
        cmd.Parameters.AddWithValue("@codigo", g.Codigo);
        cmd.Parameters.AddWithValue("@descricao", g.Descricao);
        cmd.Parameters.AddWithValue("@descricaoReduzida", PDbNull(g.DescricaoReduzida));
        cmd.Parameters.AddWithValue("@observacoes", PDbNull(g.Observacoes));
        // A null Status falls back to "ativo", matching the default applied when reading.
        cmd.Parameters.Add(new NpgsqlParameter("@status", NpgsqlDbType.Unknown) { Value = g.Status ?? "ativo" });
        cmd.Parameters.AddWithValue("@createdAt", PDbNull(g.CreatedAt));
        cmd.Parameters.AddWithValue("@updatedAt", PDbNull(g.UpdatedAt));
        cmd.Parameters.AddWithValue("@criadoPor", PDbNull(g.CriadoPor));
        cmd.Parameters.AddWithValue("@alteradoPor", PDbNull(g.AlteradoPor));
    }

    private static void AdicionarParametrosSubgrupo(NpgsqlCommand cmd, SubgrupoProduto s)
    {
        cmd.Parameters.AddWithValue("@id", s.Id);
        cmd.Parameters.AddWithValue("@empresaId", s.EmpresaId == Guid.Empty ? (object)DBNull.Value : s.EmpresaId);
        cmd.Parameters.AddWithValue("@grupoId", s.GrupoId);
        cmd.Parameters.AddWithValue("@codigo", s.Codigo);
        cmd.Parameters.AddWithValue("@descricao", s.Descricao);
        cmd.Parameters.AddWithValue("@descricaoReduzida", PDbNull(s.DescricaoReduzida));
        cmd.Parameters.AddWithValue("@observacoes", PDbNull(s.Observacoes));
        cmd.Parameters.Add(new NpgsqlParameter("@status", NpgsqlDbType.Unknown) { Value = s.Status ?? "ativo" });
        cmd.Parameters.AddWithValue("@createdAt", PDbNull(s.CreatedAt));
        cmd.Parameters.AddWithValue("@updatedAt", PDbNull(s.UpdatedAt));
        cmd.Parameters.AddWithValue("@criadoPor", PDbNull(s.CriadoPor));
        cmd.Parameters.AddWithValue("@alteradoPor", PDbNull(s.AlteradoPor));
    }

    /// <summary>
    /// ADO.NET parameters need DBNull.Value, not null, to send SQL NULL. Example: a null DateTime?
    /// boxes to null, so DBNull.Value is returned. A string "x" is returned unchanged.
    /// </summary>
    internal static object PDbNull(object? v) => v ?? DBNull.Value;

    #endregion
}
