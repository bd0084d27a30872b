/*
 * Stores and reads per-company tax rule rows of the cfop_tributos table in PostgreSQL through
 * Npgsql. The constructor keeps only a connection string, and every public method opens, uses and
 * disposes its own connection, so an instance holds no open connection between calls. Reads go
 * through Map, which turns a SELECT * row into a CfopTributo with fixed defaults for NULL columns.
 * Inserir and Atualizar share AddParams to bind the same named parameters. Listings sort numeric
 * codes before alphanumeric ones, and ObterProximoCodigo derives the next code from the same
 * numeric-only rule.
 */
using ERP.Virtual.Data;
using ERP.Virtual.Models.Fiscal;
using Npgsql;

namespace ERP.Virtual.Repositories.Fiscal;

public class CfopTributoRepository : ICfopTributoRepository
{
    /// <summary>
    /// Connection string used by every method. It is empty when the factory's connection is not an
    /// NpgsqlConnection.
    /// </summary>
    private readonly string _cs;
    public CfopTributoRepository(IDbConnectionFactory dbFactory)
    {
        // The factory connection is created only to read its connection string and is disposed
        // when the constructor ends. The `as` cast yields null for any other connection type,
        // which the next line turns into "".
        using var c = dbFactory.CreateConnection() as NpgsqlConnection;
        _cs = c?.ConnectionString ?? "";
    }

    /// <summary>
    /// Turns a null string into DBNull.Value so the parameter is sent as SQL NULL. Non-null strings
    /// pass through unchanged.
    /// </summary>
    private static object N(string? v) => v is null ? DBNull.Value : v;
    /// <summary>
    /// S, D, B and DT look the column up by name and map NULL to null, 0, false and null
    /// respectively, so callers never see DBNull.
    /// </summary>
    private static string? S(NpgsqlDataReader r, string col) => r.IsDBNull(r.GetOrdinal(col)) ? null : r.GetString(r.GetOrdinal(col));
    /// <summary>
    /// Once mapped, a NULL rate or base reads as 0 and cannot be told apart from a stored zero.
    /// </summary>
    private static decimal D(NpgsqlDataReader r, string col) => r.IsDBNull(r.GetOrdinal(col)) ? 0 : r.GetDecimal(r.GetOrdinal(col));
    private static bool B(NpgsqlDataReader r, string col) => !r.IsDBNull(r.GetOrdinal(col)) && r.GetBoolean(r.GetOrdinal(col));
    private static DateTime? DT(NpgsqlDataReader r, string col) => r.IsDBNull(r.GetOrdinal(col)) ? null : r.GetDateTime(r.GetOrdinal(col));

    /// <summary>
    /// Relies on SELECT * returning every named column, because GetOrdinal throws if one is
    /// missing. id and empresa_id are read without a NULL check. Codigo, Cfop and Descricao fall
    /// back to "", TipoOperacao to "S" and Finalidade to "normal" when NULL. GeraFinanceiro repeats
    /// B's logic inline, so a NULL there also reads as false.
    /// </summary>
    private static CfopTributo Map(NpgsqlDataReader r) => new()
    {
        Id = r.GetGuid(r.GetOrdinal("id")),
        EmpresaId = r.GetGuid(r.GetOrdinal("empresa_id")),
        Codigo = S(r, "codigo") ?? "",
        Cfop = S(r, "cfop") ?? "",
        Descricao = S(r, "descricao") ?? "",
        Elo = S(r, "elo"),
        TipoOperacao = S(r, "tipo_operacao") ?? "S",
        BaseIcms = D(r, "base_icms"),
        AliquotaIcms = D(r, "aliquota_icms"),
        Mva = D(r, "mva"),
        ReducaoBaseIcms = D(r, "reducao_base_icms"),
        AliquotaIcmsSt = D(r, "aliquota_icms_st"),
        BaseIcmsSt = D(r, "base_icms_st"),
        Fcp = D(r, "fcp"),
        AliquotaIpi = D(r, "aliquota_ipi"),
        CstIpiEntrada = S(r, "cst_ipi_entrada"),
        CstIpiSaida = S(r, "cst_ipi_saida"),
        EnquadramentoIpi = S(r, "enquadramento_ipi"),
        CstPis = S(r, "cst_pis"),
        BasePis = D(r, "base_pis"),
        AliquotaPis = D(r, "aliquota_pis"),
        BasePisSt = D(r, "base_pis_st"),
        AliquotaPisSt = D(r, "aliquota_pis_st"),
        CstCofins = S(r, "cst_cofins"),
        BaseCofins = D(r, "base_cofins"),
        AliquotaCofins = D(r, "aliquota_cofins"),
        BaseCofinsSt = D(r, "base_cofins_st"),
        AliquotaCofinsSt = D(r, "aliquota_cofins_st"),
        AliquotaCbs = D(r, "aliquota_cbs"),
        CstCbs = S(r, "cst_cbs"),
        AliquotaIbs = D(r, "aliquota_ibs"),
        CstIbs = S(r, "cst_ibs"),
        CstIcmsConsFinal = S(r, "cst_icms_cons_final"),
        CsosnConsFinal = S(r, "csosn_cons_final"),
        OrigemConsFinal = S(r, "origem_cons_final"),
        CstIcmsRevenda = S(r, "cst_icms_revenda"),
        CsosnRevenda = S(r, "csosn_revenda"),
        OrigemRevenda = S(r, "origem_revenda"),
        MovimentaEstoque = B(r, "movimenta_estoque"),
        Apbs = B(r, "apbs"),
        Formula = S(r, "formula"),
        Padrao = B(r, "padrao"),
        IsAtivo = B(r, "is_ativo"),
        GeraFinanceiro = !r.IsDBNull(r.GetOrdinal("gera_financeiro")) && r.GetBoolean(r.GetOrdinal("gera_financeiro")),
        Finalidade = S(r, "finalidade") ?? "normal",
        CreatedAt = DT(r, "created_at"),
        UpdatedAt = DT(r, "updated_at"),
        CriadoPor = S(r, "criado_por"),
        AlteradoPor = S(r, "alterado_por"),
    };

    // ==== Consultas ====
    public async Task<IEnumerable<CfopTributo>> ListarAtivos(Guid empresaId)
    {
        // Same selection as ListarPorEmpresa with apenasAtivos true and no type filter.
        var lista = new List<CfopTributo>();
        await using var conn = new NpgsqlConnection(_cs);
        // Example of the ORDER BY below: codes "10", "ELO1", "2" and "1" come back as 1, 2, 10,
        // ELO1. The first key splits all-digit codes from the rest, and the second orders the
        // all-digit codes by numeric value. The CASE only reaches the integer cast for codes that
        // match the regex. The last key orders the alphanumeric codes as text.
        await conn.OpenAsync();
        // ORDEM INTELIGENTE: codigos numericos primeiro (0..N), depois os alfanumericos (ELO1, ELO2...)
        // Evita "1 < 10 < 2 < 20" do ORDER BY alfabetico
        await using var cmd = new NpgsqlCommand(@"SELECT * FROM cfop_tributos WHERE empresa_id = @eid AND is_ativo = TRUE
                  ORDER BY CASE WHEN codigo ~ '^[0-9]+$' THEN 0 ELSE 1 END,
                           CASE WHEN codigo ~ '^[0-9]+$' THEN codigo::integer ELSE NULL END,
                           codigo", conn);
        cmd.Parameters.AddWithValue("@eid", empresaId);
        // The whole result is read into the list before the reader and connection are disposed, so
        // callers get a materialized collection.
        await using var r = await cmd.ExecuteReaderAsync();
        while (await r.ReadAsync()) lista.Add(Map(r));
        return lista;
    }

    public async Task<IEnumerable<CfopTributo>> ListarPorEmpresa(Guid empresaId, string? tipoOperacao = null, bool apenasAtivos = false)
    {
        var lista = new List<CfopTributo>();
        await using var conn = new NpgsqlConnection(_cs);
        await conn.OpenAsync();
        // The SQL text grows only from fixed fragments. Filter values are always bound as
        // parameters.
        var sql = "SELECT * FROM cfop_tributos WHERE empresa_id = @eid";
        // A null or empty tipoOperacao means no type filter. The same test guards the @tipo
        // binding below, so the parameter exists exactly when the SQL refers to it.
        if (!string.IsNullOrEmpty(tipoOperacao)) sql += " AND tipo_operacao = @tipo";
        // When apenasAtivos is false, inactive rows are returned too.
        if (apenasAtivos) sql += " AND is_ativo = TRUE";
        // Codigos numericos primeiro (ordem 0..N), depois os alfanumericos
        sql += @" ORDER BY CASE WHEN codigo ~ '^[0-9]+$' THEN 0 ELSE 1 END,
                               CASE WHEN codigo ~ '^[0-9]+$' THEN codigo::integer ELSE NULL END,
                               codigo";
        await using var cmd = new NpgsqlCommand(sql, conn);
        cmd.Parameters.AddWithValue("@eid", empresaId);
        if (!string.IsNullOrEmpty(tipoOperacao)) cmd.Parameters.AddWithValue("@tipo", tipoOperacao);
        await using var r = await cmd.ExecuteReaderAsync();
        while (await r.ReadAsync()) lista.Add(Map(r));
        return lista;
    }

    public async Task<CfopTributo?> ObterPorId(Guid id)
    {
        await using var conn = new NpgsqlConnection(_cs);
        await conn.OpenAsync();
        await using var cmd = new NpgsqlCommand("SELECT * FROM cfop_tributos WHERE id = @id", conn);
        cmd.Parameters.AddWithValue("@id", id);
        await using var r = await cmd.ExecuteReaderAsync();
        // Returns null when no row has that id. The lookup is not restricted to any company.
        return await r.ReadAsync() ? Map(r) : null;
    }

    public async Task<CfopTributo?> ObterPorElo(Guid empresaId, string elo)
    {
        await using var conn = new NpgsqlConnection(_cs);
        await conn.OpenAsync();
        // Matching ignores case because both sides are uppercased, so "elo1" finds a row stored as
        // "Elo1". Rows with a NULL elo never match. When several active rows match, LIMIT 1
        // without ORDER BY returns any one of them.
        await using var cmd = new NpgsqlCommand(@"SELECT * FROM cfop_tributos WHERE empresa_id = @eid AND UPPER(elo) = @elo AND is_ativo = TRUE LIMIT 1", conn);
        cmd.Parameters.AddWithValue("@eid", empresaId);
        // A null elo makes ToUpperInvariant throw before the query runs.
        cmd.Parameters.AddWithValue("@elo", elo.ToUpperInvariant());
        await using var r = await cmd.ExecuteReaderAsync();
        return await r.ReadAsync() ? Map(r) : null;
    }

    public async Task<int> ObterProximoCodigo(Guid empresaId)
    {
        await using var conn = new NpgsqlConnection(_cs);
        await conn.OpenAsync();
        // Em vez de MAX(codigo::int), usa o maior codigo numerico (ignora ELO1, ELO2)
        // Evita conflitos quando o usuario foi criando codigos manuais no meio
        await using var cmd = new NpgsqlCommand(@"SELECT COALESCE(MAX(CAST(codigo AS INTEGER)), 0) + 1
                  FROM cfop_tributos
                  WHERE empresa_id = @eid AND codigo ~ '^[0-9]+$'", conn);
        cmd.Parameters.AddWithValue("@eid", empresaId);
        // Example: numeric codes "1", "5" and "12" plus "ELO1" give 13, while a text MAX would
        // have picked "5". A company with no numeric code gets COALESCE(NULL, 0) + 1 = 1. An
        // all-digit code too large for integer makes the cast, and so the query, fail. The number
        // is only read, not reserved, so it stays the same until a row using it is saved.
        var v = await cmd.ExecuteScalarAsync();
        return Convert.ToInt32(v);
    }

    // ==== Insert / Update ====
    public async Task Inserir(CfopTributo c)
    {
        await using var conn = new NpgsqlConnection(_cs);
        await conn.OpenAsync();
        // created_at, updated_at and alterado_por are not in the column list, so their stored
        // values come from the table rather than from c.
        await using var cmd = new NpgsqlCommand(@"
                INSERT INTO cfop_tributos (
                    id, empresa_id, codigo, cfop, descricao, elo, tipo_operacao,
                    base_icms, aliquota_icms, mva, reducao_base_icms, aliquota_icms_st, base_icms_st, fcp,
                    aliquota_ipi, cst_ipi_entrada, cst_ipi_saida, enquadramento_ipi,
                    cst_pis, base_pis, aliquota_pis, base_pis_st, aliquota_pis_st,
                    cst_cofins, base_cofins, aliquota_cofins, base_cofins_st, aliquota_cofins_st,
                    aliquota_cbs, cst_cbs, aliquota_ibs, cst_ibs,
                    cst_icms_cons_final, csosn_cons_final, origem_cons_final,
                    cst_icms_revenda, csosn_revenda, origem_revenda,
                    movimenta_estoque, apbs, formula, padrao, is_ativo,
                    gera_financeiro, finalidade,
                    criado_por
                ) VALUES (
                    @id, @eid, @codigo, @cfop, @desc, @elo, @tipo,
                    @baseIcms, @aliqIcms, @mva, @redBase, @aliqIcmsSt, @baseIcmsSt, @fcp,
                    @aliqIpi, @cstIpiE, @cstIpiS, @enquadIpi,
                    @cstPis, @basePis, @aliqPis, @basePisSt, @aliqPisSt,
                    @cstCof, @baseCof, @aliqCof, @baseCofSt, @aliqCofSt,
                    @aliqCbs, @cstCbs, @aliqIbs, @cstIbs,
                    @cstIcmsCf, @csosnCf, @origCf,
                    @cstIcmsRv, @csosnRv, @origRv,
                    @movEst, @apbs, @formula, @padrao, @ativo,
                    @geraFin, @finalidade,
                    @criadoPor
                )", conn);
        // AddParams binds every parameter this INSERT names, including @criadoPor.
        AddParams(cmd, c);
        await cmd.ExecuteNonQueryAsync();
    }

    public async Task Atualizar(CfopTributo c)
    {
        await using var conn = new NpgsqlConnection(_cs);
        await conn.OpenAsync();
        // empresa_id and criado_por are absent from the SET list. An update therefore never moves
        // a row to another company or changes its creator, even though AddParams binds @eid and
        // @criadoPor. created_at and updated_at are also left to the table.
        await using var cmd = new NpgsqlCommand(@"
                UPDATE cfop_tributos SET
                    codigo = @codigo, cfop = @cfop, descricao = @desc, elo = @elo, tipo_operacao = @tipo,
                    base_icms = @baseIcms, aliquota_icms = @aliqIcms, mva = @mva,
                    reducao_base_icms = @redBase, aliquota_icms_st = @aliqIcmsSt, base_icms_st = @baseIcmsSt, fcp = @fcp,
                    aliquota_ipi = @aliqIpi, cst_ipi_entrada = @cstIpiE, cst_ipi_saida = @cstIpiS, enquadramento_ipi = @enquadIpi,
                    cst_pis = @cstPis, base_pis = @basePis, aliquota_pis = @aliqPis,
                    base_pis_st = @basePisSt, aliquota_pis_st = @aliqPisSt,
                    cst_cofins = @cstCof, base_cofins = @baseCof, aliquota_cofins = @aliqCof,
                    base_cofins_st = @baseCofSt, aliquota_cofins_st = @aliqCofSt,
                    aliquota_cbs = @aliqCbs, cst_cbs = @cstCbs, aliquota_ibs = @aliqIbs, cst_ibs = @cstIbs,
                    cst_icms_cons_final = @cstIcmsCf, csosn_cons_final = @csosnCf, origem_cons_final = @origCf,
                    cst_icms_revenda = @cstIcmsRv, csosn_revenda = @csosnRv, origem_revenda = @origRv,
                    movimenta_estoque = @movEst, apbs = @apbs, formula = @formula, padrao = @padrao, is_ativo = @ativo,
                    gera_financeiro = @geraFin, finalidade = @finalidade,
                    alterado_por = @altPor
                WHERE id = @id", conn);
        AddParams(cmd, c);
        // AddParams does not bind @altPor, so it is added here. A null AlteradoPor is stored as
        // NULL.
        cmd.Parameters.AddWithValue("@altPor", N(c.AlteradoPor));
        // No error is raised when no row has c.Id, because the affected-row count is discarded.
        await cmd.ExecuteNonQueryAsync();
    }

    public async Task Excluir(Guid id)
    {
        await using var conn = new NpgsqlConnection(_cs);
        await conn.OpenAsync();
        // Removes the row outright rather than setting is_ativo to false. A missing id is not an
        // error.
        await using var cmd = new NpgsqlCommand("DELETE FROM cfop_tributos WHERE id = @id", conn);
        cmd.Parameters.AddWithValue("@id", id);
        await cmd.ExecuteNonQueryAsync();
    }

    public async Task<bool> EloEmUso(Guid empresaId, string elo, Guid? excluirId = null)
    {
        await using var conn = new NpgsqlConnection(_cs);
        await conn.OpenAsync();
        // Unlike ObterPorElo, this count includes inactive rows, so an elo held only by an
        // inactive record is still reported as in use.
        var sql = "SELECT COUNT(*) FROM cfop_tributos WHERE empresa_id = @eid AND UPPER(elo) = @elo";
        // When editing, pass the record's own id so its current elo doesn't count against it. For
        // example, saving row A that already holds "ELO1" returns false unless another row of the
        // company also has "ELO1".
        if (excluirId.HasValue) sql += " AND id != @exId";
        await using var cmd = new NpgsqlCommand(sql, conn);
        cmd.Parameters.AddWithValue("@eid", empresaId);
        cmd.Parameters.AddWithValue("@elo", elo.ToUpperInvariant());
        if (excluirId.HasValue) cmd.Parameters.AddWithValue("@exId", excluirId.Value);
        var v = await cmd.ExecuteScalarAsync();
        return Convert.ToInt32(v) > 0;
    }

    public async Task<int> CarregarCatalogoPadrao(Guid empresaId)
    {
        await using var conn = new NpgsqlConnection(_cs);
        await conn.OpenAsync();
        // Delegates the loading to the database function sp_carregar_catalogo_cfop_padrao and
        // returns its scalar result converted to int.
        await using var cmd = new NpgsqlCommand("SELECT sp_carregar_catalogo_cfop_padrao(@eid)", conn);
        cmd.Parameters.AddWithValue("@eid", empresaId);
        var v = await cmd.ExecuteScalarAsync();
        return Convert.ToInt32(v);
    }

    /// <summary>
    /// Shared by Inserir and Atualizar, so the parameter names here must match both SQL texts.
    /// Nullable strings go through N. Codigo, Cfop, Descricao, TipoOperacao and Finalidade are
    /// bound directly, as are the decimal and bool values.
    /// </summary>
    private static void AddParams(NpgsqlCommand cmd, CfopTributo c)
    {
        cmd.Parameters.AddWithValue("@id", c.Id);
        cmd.Parameters.AddWithValue("@eid", c.EmpresaId);
        cmd.Parameters.AddWithValue("@codigo", c.Codigo);
        cmd.Parameters.AddWithValue("@cfop", c.Cfop);
        cmd.Parameters.AddWithValue("@desc", c.Descricao);
        // Elo is optional, and a null here is stored as NULL. That is the case ObterPorElo and
        // EloEmUso never match.
        cmd.Parameters.AddWithValue("@elo", N(c.Elo));
        cmd.Parameters.AddWithValue("@tipo", c.TipoOperacao);
        cmd.Parameters.AddWithValue("@baseIcms", c.BaseIcms);
        cmd.Parameters.AddWithValue("@aliqIcms", c.AliquotaIcms);
        cmd.Parameters.AddWithValue("@mva", c.Mva);
        cmd.Parameters.AddWithValue("@redBase", c.ReducaoBaseIcms);
        cmd.Parameters.AddWithValue("@aliqIcmsSt", c.AliquotaIcmsSt);
        cmd.Parameters.AddWithValue("@baseIcmsSt", c.BaseIcmsSt);
        cmd.Parameters.AddWithValue("@fcp", c.Fcp);
        cmd.Parameters.AddWithValue("@aliqIpi", c.AliquotaIpi);
        cmd.Parameters.AddWithValue("@cstIpiE", N(c.CstIpiEntrada));
        cmd.Parameters.AddWithValue("@cstIpiS", N(c.CstIpiSaida));
        cmd.Parameters.AddWithValue("@enquadIpi", N(c.EnquadramentoIpi));
        cmd.Parameters.AddWithValue("@cstPis", N(c.CstPis));
        cmd.Parameters.AddWithValue("@basePis", c.BasePis);
        cmd.Parameters.AddWithValue("@aliqPis", c.AliquotaPis);
        cmd.Parameters.AddWithValue("@basePisSt", c.BasePisSt);
        cmd.Parameters.AddWithValue("@aliqPisSt", c.AliquotaPisSt);
        cmd.Parameters.AddWithValue("@cstCof", N(c.CstCofins));
        cmd.Parameters.AddWithValue("@baseCof", c.BaseCofins);
        cmd.Parameters.AddWithValue("@aliqCof", c.AliquotaCofins);
        cmd.Parameters.AddWithValue("@baseCofSt", c.BaseCofinsSt);
        cmd.Parameters.AddWithValue("@aliqCofSt", c.AliquotaCofinsSt);
        cmd.Parameters.AddWithValue("@aliqCbs", c.AliquotaCbs);
        cmd.Parameters.AddWithValue("@cstCbs", N(c.CstCbs));
        cmd.Parameters.AddWithValue("@aliqIbs", c.AliquotaIbs);
        cmd.Parameters.AddWithValue("@cstIbs", N(c.CstIbs));
        cmd.Parameters.AddWithValue("@cstIcmsCf", N(c.CstIcmsConsFinal));
        cmd.Parameters.AddWithValue("@csosnCf", N(c.CsosnConsFinal));
        cmd.Parameters.AddWithValue("@origCf", N(c.OrigemConsFinal));
        cmd.Parameters.AddWithValue("@cstIcmsRv", N(c.CstIcmsRevenda));
        cmd.Parameters.AddWithValue("@csosnRv", N(c.CsosnRevenda));
        cmd.Parameters.AddWithValue("@origRv", N(c.OrigemRevenda));
        cmd.Parameters.AddWithValue("@movEst", c.MovimentaEstoque);
        cmd.Parameters.AddWithValue("@apbs", c.Apbs);
        cmd.Parameters.AddWithValue("@formula", N(c.Formula));
        cmd.Parameters.AddWithValue("@padrao", c.Padrao);
        cmd.Parameters.AddWithValue("@ativo", c.IsAtivo);
        cmd.Parameters.AddWithValue("@geraFin", c.GeraFinanceiro);
        cmd.Parameters.AddWithValue("@finalidade", c.Finalidade);
        cmd.Parameters.AddWithValue("@criadoPor", N(c.CriadoPor));
    }
}
