/*
 * Stores fiscal documents per company in PostgreSQL through Dapper, along with a per-company NSU
 * cursor kept in a separate control table. Each method opens its own connection from the factory
 * and disposes it on return, so no transaction spans two calls. Documents are written by an upsert
 * that merges a repeated arrival into the existing row. That row is matched by company and access
 * key when a key is present, otherwise by company and NSU. Reads map snake_case columns to
 * properties through lowercase aliases. Narrow update methods change single fields by row id.
 */
using Dapper;
using ERP.Virtual.Data;
using ERP.Virtual.Models.Fiscal;

namespace ERP.Virtual.Repositories.Fiscal;

public class DfeDocumentoRepository : IDfeDocumentoRepository
{
    /// <summary>
    /// Source of every connection; it is never held open between calls.
    /// </summary>
    private readonly IDbConnectionFactory _dbFactory;

    private const string SelectBase = @"
            SELECT id, empresa_id AS empresaid, nsu, chave, tipo,
                   cnpj_emitente AS cnpjemitente, nome_emitente AS nomeemitente,
                   valor, data_emissao AS dataemissao, situacao_nfe AS situacaonfe,
                   situacao_manifesto AS situacaomanifesto, xml_resumo AS xmlresumo,
                   xml_completo AS xmlcompleto, status_interno AS statusinterno,
                   origem, criado_em AS criadoem
            FROM dfe_documento";

    public DfeDocumentoRepository(IDbConnectionFactory dbFactory)
    {
        _dbFactory = dbFactory;
    }

    /// <summary>
    /// Reads the company's stored cursor as a nullable scalar, so both a missing row and a NULL
    /// column fall back to 0 through the ?? operator.
    /// </summary>
    public async Task<long> ObterUltimoNsu(Guid empresaId)
    {
        using var conn = _dbFactory.CreateConnection();
        return await conn.ExecuteScalarAsync<long?>(
            "SELECT ultimo_nsu FROM dfe_nsu_controle WHERE empresa_id = @EmpresaId",
            new { EmpresaId = empresaId }).ConfigureAwait(false) ?? 0;
    }

    /// <summary>
    /// Upserts on empresa_id, so the first call creates the company's row and later calls overwrite
    /// it. The value is written as given, not compared with the stored one, so passing a smaller
    /// nsu lowers the cursor.
    /// </summary>
    public async Task AtualizarUltimoNsu(Guid empresaId, long nsu)
    {
        using var conn = _dbFactory.CreateConnection();
        await conn.ExecuteAsync(@"
                INSERT INTO dfe_nsu_controle (empresa_id, ultimo_nsu, atualizado_em)
                VALUES (@EmpresaId, @Nsu, NOW())
                ON CONFLICT (empresa_id) DO UPDATE
                    SET ultimo_nsu = EXCLUDED.ultimo_nsu,
                        atualizado_em = EXCLUDED.atualizado_em",
            new { EmpresaId = empresaId, Nsu = nsu }).ConfigureAwait(false);
    }

    /// <summary>
    /// Builds the WHERE clause from the company id plus only the filters that were supplied. All
    /// values are bound as parameters rather than concatenated into the SQL text.
    /// </summary>
    public async Task<IEnumerable<DfeDocumento>> ListarPorEmpresa(
        Guid empresaId, string? statusInterno = null,
        DateTime? dataInicio = null, DateTime? dataFim = null, string? filtro = null)
    {
        using var conn = _dbFactory.CreateConnection();

        var sql = @"
            SELECT id, empresa_id AS empresaid, nsu, chave, tipo,
                   cnpj_emitente AS cnpjemitente, nome_emitente AS nomeemitente,
                   valor, data_emissao AS dataemissao, situacao_nfe AS situacaonfe,
                   situacao_manifesto AS situacaomanifesto, xml_resumo AS xmlresumo,
                   xml_completo AS xmlcompleto, status_interno AS statusinterno,
                   origem, criado_em AS criadoem
            FROM dfe_documento WHERE empresa_id = @EmpresaId";

        if (!string.IsNullOrWhiteSpace(statusInterno) && statusInterno != "todos")
            sql += " AND status_interno = @StatusInterno";
        // Both date bounds are inclusive and can be used alone or together.
        if (dataInicio.HasValue)
            sql += " AND data_emissao >= @DataInicio";
        if (dataFim.HasValue)
            sql += " AND data_emissao <= @DataFim";
        // The search text is lowercased and wrapped in wildcards further down. For example, "ABC"
        // becomes "%abc%". Only nome_emitente is lowercased on the column side, so chave and
        // cnpj_emitente are compared as stored.
        if (!string.IsNullOrWhiteSpace(filtro))
            sql += " AND (LOWER(nome_emitente) LIKE @Filtro OR chave LIKE @Filtro OR cnpj_emitente LIKE @Filtro)";

        // Highest NSU first. Rows without an NSU come after all numbered rows, and ties are broken
        // by newest creation time.
        sql += " ORDER BY nsu DESC NULLS LAST, criado_em DESC";

        return await conn.QueryAsync<DfeDocumento>(sql, new
        {
            EmpresaId = empresaId,
            StatusInterno = statusInterno,
            DataInicio = dataInicio,
            DataFim = dataFim,
            Filtro = $"%{filtro?.ToLower()}%"
        }).ConfigureAwait(false);
    }

    /// <summary>
    /// Returns null when no row has this id.
    /// </summary>
    public async Task<DfeDocumento?> ObterPorId(Guid id)
    {
        using var conn = _dbFactory.CreateConnection();
        return await conn.QueryFirstOrDefaultAsync<DfeDocumento>(@"
            SELECT id, empresa_id AS empresaid, nsu, chave, tipo,
                   cnpj_emitente AS cnpjemitente, nome_emitente AS nomeemitente,
                   valor, data_emissao AS dataemissao, situacao_nfe AS situacaonfe,
                   situacao_manifesto AS situacaomanifesto, xml_resumo AS xmlresumo,
                   xml_completo AS xmlcompleto, status_interno AS statusinterno,
                   origem, criado_em AS criadoem
            FROM dfe_documento WHERE id = @Id", new { Id = id }).ConfigureAwait(false);
    }

    /// <summary>
    /// The lookup is scoped to the company, so the same key under another company is not returned.
    /// </summary>
    public async Task<DfeDocumento?> ObterPorChave(Guid empresaId, string chave)
    {
        using var conn = _dbFactory.CreateConnection();
        return await conn.QueryFirstOrDefaultAsync<DfeDocumento>(@"
            SELECT id, empresa_id AS empresaid, nsu, chave, tipo,
                   cnpj_emitente AS cnpjemitente, nome_emitente AS nomeemitente,
                   valor, data_emissao AS dataemissao, situacao_nfe AS situacaonfe,
                   situacao_manifesto AS situacaomanifesto, xml_resumo AS xmlresumo,
                   xml_completo AS xmlcompleto, status_interno AS statusinterno,
                   origem, criado_em AS criadoem
            FROM dfe_documento WHERE empresa_id = @EmpresaId AND chave = @Chave",
            new { EmpresaId = empresaId, Chave = chave }).ConfigureAwait(false);
    }

    /// <summary>
    /// On conflict, the row's id and criado_em stay as first inserted. Nullable incoming columns
    /// fill a field only when non-null, through COALESCE. tipo only ever moves up to 'completo',
    /// and origem sticks at 'distribuicao' once set. situacao_manifesto and status_interno are
    /// always replaced by the incoming values, even when those are null. For example, a later event
    /// with valor null keeps the stored valor but overwrites status_interno.
    /// </summary>
    public async Task InserirOuAtualizar(DfeDocumento doc)
    {
        using var conn = _dbFactory.CreateConnection();
        // Property names of this anonymous object must match the @ placeholders in both statements
        // below.
        var param = new
        {
            doc.Id,
            doc.EmpresaId,
            doc.Nsu,
            doc.Chave,
            doc.Tipo,
            doc.CnpjEmitente,
            doc.NomeEmitente,
            doc.Valor,
            doc.DataEmissao,
            doc.SituacaoNfe,
            doc.SituacaoManifesto,
            doc.XmlResumo,
            doc.XmlCompleto,
            doc.StatusInterno,
            doc.Origem,
            doc.CriadoEm,
        };

        // An empty key takes the same path as a null one. Each ON CONFLICT target, with its WHERE
        // predicate, needs a matching unique index for PostgreSQL to accept the statement.
        if (!string.IsNullOrEmpty(doc.Chave))
        {
            // Dedup por (empresa_id, chave) — evento que chega depois de um resumo faz merge
            await conn.ExecuteAsync(@"
                    INSERT INTO dfe_documento
                        (id, empresa_id, nsu, chave, tipo, cnpj_emitente, nome_emitente,
                         valor, data_emissao, situacao_nfe, situacao_manifesto,
                         xml_resumo, xml_completo, status_interno, origem, criado_em)
                    VALUES
                        (@Id, @EmpresaId, @Nsu, @Chave, @Tipo, @CnpjEmitente, @NomeEmitente,
                         @Valor, @DataEmissao, @SituacaoNfe, @SituacaoManifesto,
                         @XmlResumo, @XmlCompleto, @StatusInterno, @Origem, @CriadoEm)
                    ON CONFLICT (empresa_id, chave) WHERE chave IS NOT NULL DO UPDATE
                        SET nsu               = COALESCE(EXCLUDED.nsu, dfe_documento.nsu),
                            tipo              = CASE WHEN EXCLUDED.tipo = 'completo' THEN 'completo' ELSE dfe_documento.tipo END,
                            cnpj_emitente     = COALESCE(EXCLUDED.cnpj_emitente, dfe_documento.cnpj_emitente),
                            nome_emitente     = COALESCE(EXCLUDED.nome_emitente, dfe_documento.nome_emitente),
                            valor             = COALESCE(EXCLUDED.valor, dfe_documento.valor),
                            data_emissao      = COALESCE(EXCLUDED.data_emissao, dfe_documento.data_emissao),
                            situacao_nfe      = COALESCE(EXCLUDED.situacao_nfe, dfe_documento.situacao_nfe),
                            situacao_manifesto= EXCLUDED.situacao_manifesto,
                            xml_resumo        = COALESCE(EXCLUDED.xml_resumo, dfe_documento.xml_resumo),
                            xml_completo      = COALESCE(EXCLUDED.xml_completo, dfe_documento.xml_completo),
                            status_interno    = EXCLUDED.status_interno,
                            origem            = CASE WHEN EXCLUDED.origem = 'distribuicao' THEN 'distribuicao' ELSE dfe_documento.origem END",
                param).ConfigureAwait(false);
        }
        else
        {
            // Eventos sem chave — dedup por (empresa_id, nsu)
            await conn.ExecuteAsync(@"
                    INSERT INTO dfe_documento
                        (id, empresa_id, nsu, chave, tipo, cnpj_emitente, nome_emitente,
                         valor, data_emissao, situacao_nfe, situacao_manifesto,
                         xml_resumo, xml_completo, status_interno, origem, criado_em)
                    VALUES
                        (@Id, @EmpresaId, @Nsu, @Chave, @Tipo, @CnpjEmitente, @NomeEmitente,
                         @Valor, @DataEmissao, @SituacaoNfe, @SituacaoManifesto,
                         @XmlResumo, @XmlCompleto, @StatusInterno, @Origem, @CriadoEm)
                    ON CONFLICT (empresa_id, nsu) WHERE nsu IS NOT NULL DO UPDATE
                        SET tipo              = CASE WHEN EXCLUDED.tipo = 'completo' THEN 'completo' ELSE dfe_documento.tipo END,
                            cnpj_emitente     = COALESCE(EXCLUDED.cnpj_emitente, dfe_documento.cnpj_emitente),
                            nome_emitente     = COALESCE(EXCLUDED.nome_emitente, dfe_documento.nome_emitente),
                            valor             = COALESCE(EXCLUDED.valor, dfe_documento.valor),
                            data_emissao      = COALESCE(EXCLUDED.data_emissao, dfe_documento.data_emissao),
                            situacao_nfe      = COALESCE(EXCLUDED.situacao_nfe, dfe_documento.situacao_nfe),
                            situacao_manifesto= EXCLUDED.situacao_manifesto,
                            xml_resumo        = COALESCE(EXCLUDED.xml_resumo, dfe_documento.xml_resumo),
                            xml_completo      = COALESCE(EXCLUDED.xml_completo, dfe_documento.xml_completo),
                            status_interno    = EXCLUDED.status_interno,
                            origem            = CASE WHEN EXCLUDED.origem = 'distribuicao' THEN 'distribuicao' ELSE dfe_documento.origem END",
                param).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Overwrites the status of the row with this id. If no row matches, nothing changes and no
    /// error is raised.
    /// </summary>
    public async Task AtualizarStatusInterno(Guid id, string statusInterno)
    {
        using var conn = _dbFactory.CreateConnection();
        await conn.ExecuteAsync(
            "UPDATE dfe_documento SET status_interno = @Status WHERE id = @Id",
            new { Id = id, Status = statusInterno }).ConfigureAwait(false);
    }

    /// <summary>
    /// Sets the manifest situation directly, outside the merge rules of InserirOuAtualizar.
    /// </summary>
    public async Task AtualizarSituacaoManifesto(Guid id, string situacaoManifesto)
    {
        using var conn = _dbFactory.CreateConnection();
        await conn.ExecuteAsync(
            "UPDATE dfe_documento SET situacao_manifesto = @Situacao WHERE id = @Id",
            new { Id = id, Situacao = situacaoManifesto }).ConfigureAwait(false);
    }

    /// <summary>
    /// Stores the full XML and marks the row 'completo' in the same statement, so a row with this
    /// XML is never left with the summary type.
    /// </summary>
    public async Task AtualizarXmlCompleto(Guid id, string xmlCompleto)
    {
        using var conn = _dbFactory.CreateConnection();
        await conn.ExecuteAsync(
            "UPDATE dfe_documento SET xml_completo = @Xml, tipo = 'completo' WHERE id = @Id",
            new { Id = id, Xml = xmlCompleto }).ConfigureAwait(false);
    }
}
