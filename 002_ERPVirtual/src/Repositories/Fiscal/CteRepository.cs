/*
 * Reads and writes CT-e transport documents of a company in PostgreSQL through Npgsql, along with
 * their transported documents in cte_documentos and their value components in cte_componentes.
 * Every public method opens its own connection from the one connection string taken at
 * construction, runs its command and disposes everything on return; only Inserir wraps its work in
 * a transaction. Rows of cte leave the database through SelectCte and MapCte, which must agree
 * column by column. They enter it through BindParams, which Inserir and Atualizar share. Status
 * changes, the authorized XML and soft deletion each use a narrow UPDATE of their own instead of
 * the full row.
 */
using System.Data;
using Dapper;
using ERP.Virtual.Data;
using ERP.Virtual.Models.Fiscal;

namespace ERP.Virtual.Repositories.Fiscal;

public class CteRepository : ICteRepository
{
    /// <summary>
    /// Each method reads this to open a fresh NpgsqlConnection. Npgsql pools physical connections
    /// by connection string by default, so opening one per call does not open a new server session
    /// every time.
    /// </summary>
    private readonly string _connectionString;

    /// <summary>
    /// MapCte reads this column order by ordinal, from id at 0 to alterado_por at 84, so adding,
    /// removing or moving a column means shifting every later index in MapCte. Callers append WHERE
    /// and ORDER BY text to it, so it must end with the FROM clause.
    /// </summary>
    private const string SelectCte = @"
            SELECT id, empresa_id, numero, serie, tipo_cte, cfop, natureza_operacao,
                   data_emissao, tipo_emissao, modal, tipo_servico,
                   municipio_ini_codigo, municipio_ini_nome, uf_ini,
                   municipio_fim_codigo, municipio_fim_nome, uf_fim, retira,
                   remetente_nome, remetente_cpf_cnpj, remetente_ie,
                   remetente_endereco, remetente_numero, remetente_complemento,
                   remetente_bairro, remetente_cod_municipio, remetente_cidade, remetente_uf, remetente_cep, remetente_telefone,
                   destinatario_nome, destinatario_cpf_cnpj, destinatario_ie,
                   destinatario_endereco, destinatario_numero, destinatario_complemento,
                   destinatario_bairro, destinatario_cod_municipio, destinatario_cidade, destinatario_uf, destinatario_cep, destinatario_telefone,
                   tomador, tomador_nome, tomador_cpf_cnpj, tomador_ie,
                   tomador_endereco, tomador_cidade, tomador_uf, tomador_cep,
                   valor_prestacao, valor_receber, valor_carga,
                   cst_icms, base_icms, aliquota_icms, valor_icms,
                   peso_bruto, unidade_medida, tipo_carga,
                   rntrc, placa_veiculo, uf_veiculo, renavam, tipo_carroceria, tipo_rodado,
                   motorista_nome, motorista_cpf,
                   chave_acesso, protocolo, status, motivo_rejeicao, xml_autorizado,
                   retorno_sefaz, codigo_retorno,
                   data_autorizacao, data_cancelamento, protocolo_cancelamento, motivo_cancelamento,
                   observacoes, informacoes_complementares,
                   criado_em, atualizado_em, criado_por, alterado_por
            FROM cte";

    public CteRepository(IDbConnectionFactory dbFactory)
    {
        // The factory's connection serves only to read its connection string and is disposed
        // straight away. If the factory returns anything other than an NpgsqlConnection, the cast
        // gives null and the stored string is empty.
        var conn = dbFactory.CreateConnection() as Npgsql.NpgsqlConnection;
        _connectionString = conn?.ConnectionString ?? "";
        conn?.Dispose();
    }

    /// <summary>
    /// Builds the WHERE clause from the optional filters, then binds parameters under the same
    /// tests. Each test here and its twin further down must change together, or a placeholder stays
    /// unbound. Rows with ativo = FALSE, as Excluir leaves them, are never returned.
    /// </summary>
    public async Task<IEnumerable<ConhecimentoTransporte>> ListarPorEmpresa(Guid empresaId, string? status = null, DateTime? dataInicio = null, DateTime? dataFim = null, string? filtro = null)
    {
        var sql = SelectCte + " WHERE empresa_id = @e AND ativo = TRUE";
        if (!string.IsNullOrEmpty(status) && status != "todos") sql += " AND status = @status";
        if (dataInicio.HasValue) sql += " AND data_emissao >= @di";
        if (dataFim.HasValue) sql += " AND data_emissao < @df";
        // ILIKE makes the name and key matches case-insensitive. The number is cast to text so
        // that part of it matches: filtro "12" finds numbers 12, 112 and 1203.
        if (!string.IsNullOrWhiteSpace(filtro))
            sql += " AND (remetente_nome ILIKE @f OR destinatario_nome ILIKE @f OR chave_acesso ILIKE @f OR CAST(numero AS TEXT) LIKE @f)";
        // Newest issue date comes first, and documents issued at the same instant are ordered by
        // descending number.
        sql += " ORDER BY data_emissao DESC, numero DESC";

        await using var conn = new Npgsql.NpgsqlConnection(_connectionString);
        await conn.OpenAsync();
        await using var cmd = new Npgsql.NpgsqlCommand(sql, conn);
        cmd.Parameters.AddWithValue("@e", empresaId);
        if (!string.IsNullOrEmpty(status) && status != "todos") cmd.Parameters.AddWithValue("@status", status);
        if (dataInicio.HasValue) cmd.Parameters.AddWithValue("@di", dataInicio.Value);
        // The end date is truncated to its day and advanced one day because data_emissao carries a
        // time: with dataFim = 2024-03-10, a document issued 2024-03-10 15:00 passes and one at
        // 2024-03-11 00:00 does not, since the comparison is <.
        if (dataFim.HasValue) cmd.Parameters.AddWithValue("@df", dataFim.Value.Date.AddDays(1));
        // The filter is wrapped in % on both sides so it matches anywhere in the text; any % or _
        // inside the filter itself also acts as a LIKE wildcard.
        if (!string.IsNullOrWhiteSpace(filtro)) cmd.Parameters.AddWithValue("@f", $"%{filtro}%");

        var lista = new List<ConhecimentoTransporte>();
        await using var r = await cmd.ExecuteReaderAsync();
        // Each row is mapped while the reader is positioned on it, and the list is fully built
        // before the connection is disposed.
        while (await r.ReadAsync())
            lista.Add(MapCte(r));
        return lista;
    }

    /// <summary>
    /// Looks the row up by id alone, without the ativo test of ListarPorEmpresa, so a CT-e removed
    /// through Excluir is still returned. Null means no row with that id exists.
    /// </summary>
    public async Task<ConhecimentoTransporte?> ObterPorId(Guid id)
    {
        await using var conn = new Npgsql.NpgsqlConnection(_connectionString);
        await conn.OpenAsync();
        await using var cmd = new Npgsql.NpgsqlCommand(SelectCte + " WHERE id = @id", conn);
        cmd.Parameters.AddWithValue("@id", id);
        await using var r = await cmd.ExecuteReaderAsync();
        if (!await r.ReadAsync()) return null;
        return MapCte(r);
    }

    /// <summary>
    /// Rows come back in criado_em order. A NULL tipo_documento reads as "NFe" and a NULL valor or
    /// peso as 0, while the other nullable columns stay null.
    /// </summary>
    public async Task<IEnumerable<DocumentoTransportadoCte>> ListarDocumentos(Guid cteId)
    {
        await using var conn = new Npgsql.NpgsqlConnection(_connectionString);
        await conn.OpenAsync();
        await using var cmd = new Npgsql.NpgsqlCommand(
            "SELECT id, cte_id, tipo_documento, chave_nfe, numero_nf, serie_nf, " +
            "data_emissao, valor, cfop, descricao_produto, peso FROM cte_documentos WHERE cte_id = @id ORDER BY criado_em", conn);
        cmd.Parameters.AddWithValue("@id", cteId);
        var lista = new List<DocumentoTransportadoCte>();
        await using var r = await cmd.ExecuteReaderAsync();
        while (await r.ReadAsync())
        {
            lista.Add(new DocumentoTransportadoCte
            {
                Id = r.GetGuid(0),
                CteId = r.GetGuid(1),
                TipoDocumento = r.IsDBNull(2) ? "NFe" : r.GetString(2),
                ChaveNfe = r.IsDBNull(3) ? null : r.GetString(3),
                NumeroNf = r.IsDBNull(4) ? null : r.GetString(4),
                SerieNf = r.IsDBNull(5) ? null : r.GetString(5),
                DataEmissao = r.IsDBNull(6) ? null : r.GetDateTime(6),
                Valor = r.IsDBNull(7) ? 0 : r.GetDecimal(7),
                Cfop = r.IsDBNull(8) ? null : r.GetString(8),
                DescricaoProduto = r.IsDBNull(9) ? null : r.GetString(9),
                Peso = r.IsDBNull(10) ? 0 : r.GetDecimal(10)
            });
        }
        return lista;
    }

    /// <summary>
    /// Nome and valor are read without a null test, so a NULL in either column makes GetString or
    /// GetDecimal throw.
    /// </summary>
    public async Task<IEnumerable<ComponenteValorCte>> ListarComponentes(Guid cteId)
    {
        await using var conn = new Npgsql.NpgsqlConnection(_connectionString);
        await conn.OpenAsync();
        await using var cmd = new Npgsql.NpgsqlCommand(
            "SELECT id, cte_id, nome, valor FROM cte_componentes WHERE cte_id = @id ORDER BY criado_em", conn);
        cmd.Parameters.AddWithValue("@id", cteId);
        var lista = new List<ComponenteValorCte>();
        await using var r = await cmd.ExecuteReaderAsync();
        while (await r.ReadAsync())
        {
            lista.Add(new ComponenteValorCte
            {
                Id = r.GetGuid(0),
                CteId = r.GetGuid(1),
                Nome = r.GetString(2),
                Valor = r.GetDecimal(3)
            });
        }
        return lista;
    }

    /// <summary>
    /// Returns one more than the highest number stored for the company and series, or 1 when there
    /// is none; with 1, 2 and 7 stored it returns 8. Inactive rows count too, so numbers of removed
    /// CT-es are not handed out again. The query takes no lock, so two callers can get the same
    /// value, and Inserir settles that when saving.
    /// </summary>
    public async Task<int> ObterProximoNumero(Guid empresaId, string serie)
    {
        await using var conn = new Npgsql.NpgsqlConnection(_connectionString);
        await conn.OpenAsync();
        await using var cmd = new Npgsql.NpgsqlCommand(
            "SELECT COALESCE(MAX(numero), 0) + 1 FROM cte WHERE empresa_id = @e AND serie = @s", conn);
        cmd.Parameters.AddWithValue("@e", empresaId);
        cmd.Parameters.AddWithValue("@s", serie);
        var result = await cmd.ExecuteScalarAsync();
        return Convert.ToInt32(result);
    }

    /// <summary>
    /// A number already stored by another CT-e of the company and series is replaced by the next
    /// free one, so CT-es saved at the same time do not share a number.
    /// </summary>
    public async Task Inserir(ConhecimentoTransporte c)
    {
        await using var conn = new Npgsql.NpgsqlConnection(_connectionString);
        await conn.OpenAsync();
        // The transaction spans the lock, the number check and the insert, so all three see the
        // same table state.
        await using var tx = await conn.BeginTransactionAsync();
        // Concurrent inserts wait on this lock, so each one sees the numbers stored before it.
        await using (var lockCmd = new Npgsql.NpgsqlCommand("LOCK TABLE cte IN SHARE ROW EXCLUSIVE MODE", conn, tx))
            await lockCmd.ExecuteNonQueryAsync();
        // Keeps the caller's number when it is free, and otherwise takes MAX + 1 for the company
        // and series. With 1 to 5 stored, Numero 5 becomes 6, Numero 3 also becomes 6, and Numero
        // 9 stays 9.
        await using (var numCmd = new Npgsql.NpgsqlCommand(@"
                SELECT CASE WHEN EXISTS (SELECT 1 FROM cte WHERE empresa_id = @e AND serie = @s AND numero = @n)
                            THEN (SELECT COALESCE(MAX(numero), 0) + 1 FROM cte WHERE empresa_id = @e AND serie = @s) ELSE @n END", conn, tx))
        {
            numCmd.Parameters.AddWithValue("@e", c.EmpresaId);
            numCmd.Parameters.AddWithValue("@s", c.Serie);
            numCmd.Parameters.AddWithValue("@n", c.Numero);
            // c.Numero is overwritten on the caller's object, so after Inserir returns it holds
            // the number actually stored, which may differ from the one passed in.
            c.Numero = Convert.ToInt32(await numCmd.ExecuteScalarAsync());
        }
        await using var cmd = new Npgsql.NpgsqlCommand(@"
                INSERT INTO cte (id, empresa_id, numero, serie, tipo_cte, cfop, natureza_operacao,
                    data_emissao, tipo_emissao, modal, tipo_servico,
                    municipio_ini_codigo, municipio_ini_nome, uf_ini,
                    municipio_fim_codigo, municipio_fim_nome, uf_fim, retira,
                    remetente_nome, remetente_cpf_cnpj, remetente_ie,
                    remetente_endereco, remetente_numero, remetente_complemento,
                    remetente_bairro, remetente_cod_municipio, remetente_cidade, remetente_uf, remetente_cep, remetente_telefone,
                    destinatario_nome, destinatario_cpf_cnpj, destinatario_ie,
                    destinatario_endereco, destinatario_numero, destinatario_complemento,
                    destinatario_bairro, destinatario_cod_municipio, destinatario_cidade, destinatario_uf, destinatario_cep, destinatario_telefone,
                    tomador, tomador_nome, tomador_cpf_cnpj, tomador_ie,
                    tomador_endereco, tomador_cidade, tomador_uf, tomador_cep,
                    valor_prestacao, valor_receber, valor_carga,
                    cst_icms, base_icms, aliquota_icms, valor_icms,
                    peso_bruto, unidade_medida, tipo_carga,
                    rntrc, placa_veiculo, uf_veiculo, renavam, tipo_carroceria, tipo_rodado,
                    motorista_nome, motorista_cpf,
                    chave_acesso, status, observacoes, informacoes_complementares,
                    criado_em, atualizado_em, criado_por, alterado_por)
                VALUES (@id, @emp, @num, @ser, @tc, @cfop, @nat,
                    @de, @te, @mod, @ts,
                    @mig, @min, @ufi, @mfg, @mfn, @uff, @ret,
                    @remN, @remC, @remI, @remE, @remNr, @remCo, @remB, @remCm, @remCi, @remU, @remCp, @remT,
                    @desN, @desC, @desI, @desE, @desNr, @desCo, @desB, @desCm, @desCi, @desU, @desCp, @desT,
                    @tom, @tomN, @tomC, @tomI, @tomE, @tomCi, @tomU, @tomCp,
                    @vp, @vr, @vc,
                    @cst, @bi, @ai, @vi,
                    @pb, @um, @tca,
                    @rn, @pv, @uv, @ren, @tcar, @trod,
                    @mn, @mc,
                    @cha, @sta, @obs, @inf,
                    @cr, @up, @crp, @alp)", conn, tx);

        // BindParams supplies every placeholder of the INSERT, including criado_em and
        // atualizado_em from a single UtcNow reading.
        BindParams(cmd, c);
        await cmd.ExecuteNonQueryAsync();
        // The table lock is held until this commit. If any earlier step throws, the transaction is
        // disposed without a commit and Npgsql rolls it back, so neither the row nor its number is
        // kept.
        await tx.CommitAsync();
    }

    /// <summary>
    /// Rewrites the editable columns of one row by id. Numero, serie, tipo_cte, tipo_emissao,
    /// empresa_id, chave_acesso, status, criado_em and criado_por are not in the SET list, so they
    /// keep their stored values, and status and key change only through AlterarStatus. An unknown
    /// id changes no row and raises no error.
    /// </summary>
    public async Task Atualizar(ConhecimentoTransporte c)
    {
        await using var conn = new Npgsql.NpgsqlConnection(_connectionString);
        await conn.OpenAsync();
        await using var cmd = new Npgsql.NpgsqlCommand(@"
                UPDATE cte SET
                    cfop = @cfop, natureza_operacao = @nat, data_emissao = @de,
                    modal = @mod, tipo_servico = @ts,
                    municipio_ini_codigo = @mig, municipio_ini_nome = @min, uf_ini = @ufi,
                    municipio_fim_codigo = @mfg, municipio_fim_nome = @mfn, uf_fim = @uff, retira = @ret,
                    remetente_nome = @remN, remetente_cpf_cnpj = @remC, remetente_ie = @remI,
                    remetente_endereco = @remE, remetente_numero = @remNr, remetente_complemento = @remCo,
                    remetente_bairro = @remB, remetente_cod_municipio = @remCm,
                    remetente_cidade = @remCi, remetente_uf = @remU, remetente_cep = @remCp, remetente_telefone = @remT,
                    destinatario_nome = @desN, destinatario_cpf_cnpj = @desC, destinatario_ie = @desI,
                    destinatario_endereco = @desE, destinatario_numero = @desNr, destinatario_complemento = @desCo,
                    destinatario_bairro = @desB, destinatario_cod_municipio = @desCm,
                    destinatario_cidade = @desCi, destinatario_uf = @desU, destinatario_cep = @desCp, destinatario_telefone = @desT,
                    tomador = @tom, tomador_nome = @tomN, tomador_cpf_cnpj = @tomC, tomador_ie = @tomI,
                    tomador_endereco = @tomE, tomador_cidade = @tomCi, tomador_uf = @tomU, tomador_cep = @tomCp,
                    valor_prestacao = @vp, valor_receber = @vr, valor_carga = @vc,
                    cst_icms = @cst, base_icms = @bi, aliquota_icms = @ai, valor_icms = @vi,
                    peso_bruto = @pb, unidade_medida = @um, tipo_carga = @tca,
                    rntrc = @rn, placa_veiculo = @pv, uf_veiculo = @uv, renavam = @ren,
                    tipo_carroceria = @tcar, tipo_rodado = @trod, motorista_nome = @mn, motorista_cpf = @mc,
                    observacoes = @obs, informacoes_complementares = @inf,
                    atualizado_em = @up, alterado_por = @alp
                WHERE id = @id", conn);
        // Of the two timestamps BindParams provides, only @up is named here, so criado_em is left
        // as stored.
        BindParams(cmd, c);
        await cmd.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// This is a soft delete: the row, its documents and its components stay in place, and only the
    /// ativo test in ListarPorEmpresa hides it. atualizado_em comes from the database clock through
    /// NOW(), not from the application clock used in BindParams.
    /// </summary>
    public async Task Excluir(Guid id)
    {
        await using var conn = new Npgsql.NpgsqlConnection(_connectionString);
        await conn.OpenAsync();
        await using var cmd = new Npgsql.NpgsqlCommand("UPDATE cte SET ativo = FALSE, atualizado_em = NOW() WHERE id = @id", conn);
        cmd.Parameters.AddWithValue("@id", id);
        await cmd.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// Builds the SET list from which arguments are present and from the target status, then binds
    /// parameters under matching tests. For example, status "cancelada" with a protocol and a
    /// reason sets status, atualizado_em, alterado_por, motivo_cancelamento, data_cancelamento and
    /// protocolo_cancelamento. It leaves protocolo and motivo_rejeicao as they were.
    /// </summary>
    public async Task AlterarStatus(Guid id, string status, string protocolo, string? chave, string? motivo, string usuario)
    {
        var sql = "UPDATE cte SET status = @s, atualizado_em = NOW(), alterado_por = @u";
        // On cancellation the protocol goes to protocolo_cancelamento instead, so the protocol
        // already stored in protocolo is kept.
        if (!string.IsNullOrEmpty(protocolo) && status != "cancelada") sql += ", protocolo = @p";
        // An empty or null key leaves the stored chave_acesso unchanged.
        if (!string.IsNullOrEmpty(chave)) sql += ", chave_acesso = @c";
        // One reason argument serves both cases: it is stored as the cancellation reason when
        // cancelling, and as the rejection reason for any other status.
        if (!string.IsNullOrEmpty(motivo)) sql += status == "cancelada" ? ", motivo_cancelamento = @m" : ", motivo_rejeicao = @m";
        // Authorization and cancellation dates come from the database clock via NOW().
        if (status == "autorizada") sql += ", data_autorizacao = NOW()";
        if (status == "cancelada") sql += ", data_cancelamento = NOW(), protocolo_cancelamento = @pc";
        sql += " WHERE id = @id";

        await using var conn = new Npgsql.NpgsqlConnection(_connectionString);
        await conn.OpenAsync();
        await using var cmd = new Npgsql.NpgsqlCommand(sql, conn);
        cmd.Parameters.AddWithValue("@s", status);
        // A null usuario is stored as SQL NULL in alterado_por.
        cmd.Parameters.AddWithValue("@u", (object?)usuario ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@id", id);
        if (!string.IsNullOrEmpty(protocolo)) cmd.Parameters.AddWithValue("@p", protocolo);
        if (!string.IsNullOrEmpty(chave)) cmd.Parameters.AddWithValue("@c", chave);
        if (!string.IsNullOrEmpty(motivo)) cmd.Parameters.AddWithValue("@m", motivo);
        // A null protocolo writes NULL as the cancellation protocol, while an empty string is
        // stored as empty text.
        if (status == "cancelada") cmd.Parameters.AddWithValue("@pc", (object?)protocolo ?? DBNull.Value);
        await cmd.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// Stores the XML as given, replacing any earlier value, and leaves the status alone.
    /// </summary>
    public async Task SalvarXmlAutorizado(Guid id, string xml)
    {
        await using var conn = new Npgsql.NpgsqlConnection(_connectionString);
        await conn.OpenAsync();
        await using var cmd = new Npgsql.NpgsqlCommand("UPDATE cte SET xml_autorizado = @x, atualizado_em = NOW() WHERE id = @id", conn);
        cmd.Parameters.AddWithValue("@x", xml);
        cmd.Parameters.AddWithValue("@id", id);
        await cmd.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// Only the nullable reference fields are turned into SQL NULL. Valor and peso are always
    /// written as numbers, so a zero stays zero here, unlike valor_carga in BindParams.
    /// </summary>
    public async Task InserirDocumento(DocumentoTransportadoCte doc)
    {
        await using var conn = new Npgsql.NpgsqlConnection(_connectionString);
        await conn.OpenAsync();
        await using var cmd = new Npgsql.NpgsqlCommand(
            "INSERT INTO cte_documentos " +
            "(id, cte_id, tipo_documento, chave_nfe, numero_nf, serie_nf, data_emissao, valor, cfop, descricao_produto, peso) " +
            "VALUES (@id, @cte, @td, @cn, @nn, @sn, @de, @v, @cf, @dp, @pe)", conn);
        cmd.Parameters.AddWithValue("@id", doc.Id);
        cmd.Parameters.AddWithValue("@cte", doc.CteId);
        cmd.Parameters.AddWithValue("@td", doc.TipoDocumento);
        cmd.Parameters.AddWithValue("@cn", (object?)doc.ChaveNfe ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@nn", (object?)doc.NumeroNf ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@sn", (object?)doc.SerieNf ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@de", (object?)doc.DataEmissao ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@v", doc.Valor);
        cmd.Parameters.AddWithValue("@cf", (object?)doc.Cfop ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@dp", (object?)doc.DescricaoProduto ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@pe", doc.Peso);
        await cmd.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// Deletes every document of the CT-e in one statement. It opens its own connection, so pairing
    /// it with InserirDocumento calls to rewrite a list does not run as one transaction, and a
    /// failure midway leaves the list partly written.
    /// </summary>
    public async Task RemoverDocumentos(Guid cteId)
    {
        await using var conn = new Npgsql.NpgsqlConnection(_connectionString);
        await conn.OpenAsync();
        await using var cmd = new Npgsql.NpgsqlCommand("DELETE FROM cte_documentos WHERE cte_id = @id", conn);
        cmd.Parameters.AddWithValue("@id", cteId);
        await cmd.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// Nome and Valor are sent as they are, without the null handling that BindParams applies.
    /// </summary>
    public async Task InserirComponente(ComponenteValorCte comp)
    {
        await using var conn = new Npgsql.NpgsqlConnection(_connectionString);
        await conn.OpenAsync();
        await using var cmd = new Npgsql.NpgsqlCommand(
            "INSERT INTO cte_componentes (id, cte_id, nome, valor) VALUES (@id, @cte, @n, @v)", conn);
        cmd.Parameters.AddWithValue("@id", comp.Id);
        cmd.Parameters.AddWithValue("@cte", comp.CteId);
        cmd.Parameters.AddWithValue("@n", comp.Nome);
        cmd.Parameters.AddWithValue("@v", comp.Valor);
        await cmd.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// Removes all components of the CT-e at once. Like RemoverDocumentos, it runs outside any
    /// transaction shared with the inserts that may follow.
    /// </summary>
    public async Task RemoverComponentes(Guid cteId)
    {
        await using var conn = new Npgsql.NpgsqlConnection(_connectionString);
        await conn.OpenAsync();
        await using var cmd = new Npgsql.NpgsqlCommand("DELETE FROM cte_componentes WHERE cte_id = @id", conn);
        cmd.Parameters.AddWithValue("@id", cteId);
        await cmd.ExecuteNonQueryAsync();
    }

    // ─── helpers ───

    private static ConhecimentoTransporte MapCte(Npgsql.NpgsqlDataReader r)
    {
        // Columns 0 to 10 are read without a null test, so a NULL in any of them makes the getter
        // throw. The same holds further down for retira, tomador and both timestamps.
        var c = new ConhecimentoTransporte
        {
            Id = r.GetGuid(0),
            EmpresaId = r.GetGuid(1),
            Numero = r.GetInt32(2),
            Serie = r.GetString(3),
            TipoCte = r.GetString(4),
            Cfop = r.GetString(5),
            NaturezaOperacao = r.GetString(6),
            DataEmissao = r.GetDateTime(7),
            TipoEmissao = r.GetString(8),
            Modal = r.GetString(9),
            TipoServico = r.GetString(10),
        };
        // Missing route fields read as empty strings, and BindParams turns empty strings back into
        // NULL, so an empty value survives a load and save unchanged.
        c.MunicipioIniCodigo = r.IsDBNull(11) ? "" : r.GetString(11);
        c.MunicipioIniNome = r.IsDBNull(12) ? "" : r.GetString(12);
        c.UfIni = r.IsDBNull(13) ? "" : r.GetString(13);
        c.MunicipioFimCodigo = r.IsDBNull(14) ? "" : r.GetString(14);
        c.MunicipioFimNome = r.IsDBNull(15) ? "" : r.GetString(15);
        c.UfFim = r.IsDBNull(16) ? "" : r.GetString(16);
        c.Retira = r.GetString(17);

        // Sender and recipient are built as new objects on every read. Only the name falls back to
        // an empty string; the other parts stay null when the column is NULL.
        c.Remetente = new ParticipanteCte
        {
            Nome = r.IsDBNull(18) ? "" : r.GetString(18),
            CpfCnpj = r.IsDBNull(19) ? null : r.GetString(19),
            Ie = r.IsDBNull(20) ? null : r.GetString(20),
            Endereco = r.IsDBNull(21) ? null : r.GetString(21),
            Numero = r.IsDBNull(22) ? null : r.GetString(22),
            Complemento = r.IsDBNull(23) ? null : r.GetString(23),
            Bairro = r.IsDBNull(24) ? null : r.GetString(24),
            CodMunicipio = r.IsDBNull(25) ? null : r.GetString(25),
            Cidade = r.IsDBNull(26) ? null : r.GetString(26),
            Uf = r.IsDBNull(27) ? null : r.GetString(27),
            Cep = r.IsDBNull(28) ? null : r.GetString(28),
            Telefone = r.IsDBNull(29) ? null : r.GetString(29),
        };
        c.Destinatario = new ParticipanteCte
        {
            Nome = r.IsDBNull(30) ? "" : r.GetString(30),
            CpfCnpj = r.IsDBNull(31) ? null : r.GetString(31),
            Ie = r.IsDBNull(32) ? null : r.GetString(32),
            Endereco = r.IsDBNull(33) ? null : r.GetString(33),
            Numero = r.IsDBNull(34) ? null : r.GetString(34),
            Complemento = r.IsDBNull(35) ? null : r.GetString(35),
            Bairro = r.IsDBNull(36) ? null : r.GetString(36),
            CodMunicipio = r.IsDBNull(37) ? null : r.GetString(37),
            Cidade = r.IsDBNull(38) ? null : r.GetString(38),
            Uf = r.IsDBNull(39) ? null : r.GetString(39),
            Cep = r.IsDBNull(40) ? null : r.GetString(40),
            Telefone = r.IsDBNull(41) ? null : r.GetString(41),
        };
        c.Tomador = r.GetInt32(42);
        // Payer details default to empty strings, mirroring BindParams, which stores empty payer
        // fields as NULL.
        c.TomadorNome = r.IsDBNull(43) ? "" : r.GetString(43);
        c.TomadorCpfCnpj = r.IsDBNull(44) ? "" : r.GetString(44);
        c.TomadorIe = r.IsDBNull(45) ? "" : r.GetString(45);
        c.TomadorEndereco = r.IsDBNull(46) ? "" : r.GetString(46);
        c.TomadorCidade = r.IsDBNull(47) ? "" : r.GetString(47);
        c.TomadorUf = r.IsDBNull(48) ? "" : r.GetString(48);
        c.TomadorCep = r.IsDBNull(49) ? "" : r.GetString(49);
        c.ValorPrestacao = r.IsDBNull(50) ? 0 : r.GetDecimal(50);
        c.ValorReceber = r.IsDBNull(51) ? 0 : r.GetDecimal(51);
        // BindParams stores a zero valor_carga and a zero peso_bruto as NULL, and they come back
        // here as 0.
        c.ValorCarga = r.IsDBNull(52) ? 0 : r.GetDecimal(52);
        // A NULL tax situation or unit reads as "00" or "01" instead of an empty string.
        c.CstIcms = r.IsDBNull(53) ? "00" : r.GetString(53);
        c.BaseIcms = r.IsDBNull(54) ? 0 : r.GetDecimal(54);
        c.AliquotaIcms = r.IsDBNull(55) ? 0 : r.GetDecimal(55);
        c.ValorIcms = r.IsDBNull(56) ? 0 : r.GetDecimal(56);
        c.PesoBruto = r.IsDBNull(57) ? 0 : r.GetDecimal(57);
        c.UnidadeMedida = r.IsDBNull(58) ? "01" : r.GetString(58);
        c.TipoCarga = r.IsDBNull(59) ? "" : r.GetString(59);
        c.Rntrc = r.IsDBNull(60) ? null : r.GetString(60);
        c.PlacaVeiculo = r.IsDBNull(61) ? null : r.GetString(61);
        c.UfVeiculo = r.IsDBNull(62) ? null : r.GetString(62);
        c.Renavam = r.IsDBNull(63) ? null : r.GetString(63);
        c.TipoCarroceria = r.IsDBNull(64) ? null : r.GetString(64);
        c.TipoRodado = r.IsDBNull(65) ? null : r.GetString(65);
        c.MotoristaNome = r.IsDBNull(66) ? null : r.GetString(66);
        c.MotoristaCpf = r.IsDBNull(67) ? null : r.GetString(67);
        c.ChaveAcesso = r.IsDBNull(68) ? null : r.GetString(68);
        c.Protocolo = r.IsDBNull(69) ? null : r.GetString(69);
        // A NULL status reads as "digitacao".
        c.Status = r.IsDBNull(70) ? "digitacao" : r.GetString(70);
        c.MotivoRejeicao = r.IsDBNull(71) ? null : r.GetString(71);
        c.XmlAutorizado = r.IsDBNull(72) ? null : r.GetString(72);
        c.RetornoSefaz = r.IsDBNull(73) ? null : r.GetString(73);
        c.CodigoRetorno = r.IsDBNull(74) ? null : r.GetString(74);
        c.DataAutorizacao = r.IsDBNull(75) ? null : r.GetDateTime(75);
        c.DataCancelamento = r.IsDBNull(76) ? null : r.GetDateTime(76);
        c.ProtocoloCancelamento = r.IsDBNull(77) ? null : r.GetString(77);
        c.MotivoCancelamento = r.IsDBNull(78) ? null : r.GetString(78);
        c.Observacoes = r.IsDBNull(79) ? null : r.GetString(79);
        c.InformacoesComplementares = r.IsDBNull(80) ? null : r.GetString(80);
        c.CreatedAt = r.GetDateTime(81);
        c.UpdatedAt = r.GetDateTime(82);
        c.CriadoPor = r.IsDBNull(83) ? null : r.GetString(83);
        c.AlteradoPor = r.IsDBNull(84) ? null : r.GetString(84);
        return c;
    }

    /// <summary>
    /// Binds the same named parameters for Inserir and Atualizar from one ConhecimentoTransporte,
    /// so the names here must match the placeholders in both statements. Empty strings in the
    /// route, payer and cargo-type fields, and a zero cargo value or gross weight, are sent as
    /// NULL, the inverse of the defaults in MapCte. c.Remetente and c.Destinatario are
    /// dereferenced, so neither may be null.
    /// </summary>
    private static void BindParams(Npgsql.NpgsqlCommand cmd, ConhecimentoTransporte c)
    {
        // One clock reading feeds both @cr and @up, so a new row gets identical creation and
        // update times.
        var now = DateTime.UtcNow;
        // Turns a null value into DBNull.Value so that it is sent as SQL NULL.
        void P(string n, object? v) => cmd.Parameters.AddWithValue(n, v ?? DBNull.Value);

        P("@id", c.Id); P("@emp", c.EmpresaId); P("@num", c.Numero); P("@ser", c.Serie);
        P("@tc", c.TipoCte); P("@cfop", c.Cfop); P("@nat", c.NaturezaOperacao);
        P("@de", c.DataEmissao); P("@te", c.TipoEmissao); P("@mod", c.Modal); P("@ts", c.TipoServico);
        P("@mig", string.IsNullOrEmpty(c.MunicipioIniCodigo) ? (object?)null : c.MunicipioIniCodigo);
        P("@min", string.IsNullOrEmpty(c.MunicipioIniNome) ? (object?)null : c.MunicipioIniNome);
        P("@ufi", string.IsNullOrEmpty(c.UfIni) ? (object?)null : c.UfIni);
        P("@mfg", string.IsNullOrEmpty(c.MunicipioFimCodigo) ? (object?)null : c.MunicipioFimCodigo);
        P("@mfn", string.IsNullOrEmpty(c.MunicipioFimNome) ? (object?)null : c.MunicipioFimNome);
        P("@uff", string.IsNullOrEmpty(c.UfFim) ? (object?)null : c.UfFim);
        P("@ret", c.Retira);

        P("@remN", c.Remetente.Nome); P("@remC", c.Remetente.CpfCnpj); P("@remI", c.Remetente.Ie);
        P("@remE", c.Remetente.Endereco); P("@remNr", c.Remetente.Numero); P("@remCo", c.Remetente.Complemento);
        P("@remB", c.Remetente.Bairro); P("@remCm", c.Remetente.CodMunicipio); P("@remCi", c.Remetente.Cidade);
        P("@remU", c.Remetente.Uf); P("@remCp", c.Remetente.Cep); P("@remT", c.Remetente.Telefone);

        P("@desN", c.Destinatario.Nome); P("@desC", c.Destinatario.CpfCnpj); P("@desI", c.Destinatario.Ie);
        P("@desE", c.Destinatario.Endereco); P("@desNr", c.Destinatario.Numero); P("@desCo", c.Destinatario.Complemento);
        P("@desB", c.Destinatario.Bairro); P("@desCm", c.Destinatario.CodMunicipio); P("@desCi", c.Destinatario.Cidade);
        P("@desU", c.Destinatario.Uf); P("@desCp", c.Destinatario.Cep); P("@desT", c.Destinatario.Telefone);

        P("@tom", c.Tomador);
        P("@tomN", string.IsNullOrEmpty(c.TomadorNome) ? (object?)null : c.TomadorNome);
        P("@tomC", string.IsNullOrEmpty(c.TomadorCpfCnpj) ? (object?)null : c.TomadorCpfCnpj);
        P("@tomI", string.IsNullOrEmpty(c.TomadorIe) ? (object?)null : c.TomadorIe);
        P("@tomE", string.IsNullOrEmpty(c.TomadorEndereco) ? (object?)null : c.TomadorEndereco);
        P("@tomCi", string.IsNullOrEmpty(c.TomadorCidade) ? (object?)null : c.TomadorCidade);
        P("@tomU", string.IsNullOrEmpty(c.TomadorUf) ? (object?)null : c.TomadorUf);
        P("@tomCp", string.IsNullOrEmpty(c.TomadorCep) ? (object?)null : c.TomadorCep);

        // valor_prestacao and valor_receber keep a zero, while a zero ValorCarga is written as
        // NULL and read back by MapCte as 0.
        P("@vp", c.ValorPrestacao); P("@vr", c.ValorReceber); P("@vc", c.ValorCarga == 0 ? (object?)null : c.ValorCarga);
        P("@cst", c.CstIcms); P("@bi", c.BaseIcms); P("@ai", c.AliquotaIcms); P("@vi", c.ValorIcms);
        P("@pb", c.PesoBruto == 0 ? (object?)null : c.PesoBruto);
        P("@um", c.UnidadeMedida); P("@tca", string.IsNullOrEmpty(c.TipoCarga) ? (object?)null : c.TipoCarga);
        P("@rn", c.Rntrc); P("@pv", c.PlacaVeiculo); P("@uv", c.UfVeiculo); P("@ren", c.Renavam);
        P("@tcar", c.TipoCarroceria); P("@trod", c.TipoRodado); P("@mn", c.MotoristaNome); P("@mc", c.MotoristaCpf);
        P("@cha", c.ChaveAcesso); P("@sta", c.Status);
        P("@obs", c.Observacoes); P("@inf", c.InformacoesComplementares);
        // These go straight to AddWithValue rather than through P, because now is a DateTime and
        // is never null.
        cmd.Parameters.AddWithValue("@cr", now); cmd.Parameters.AddWithValue("@up", now);
        P("@crp", c.CriadoPor); P("@alp", c.AlteradoPor);
    }
}
