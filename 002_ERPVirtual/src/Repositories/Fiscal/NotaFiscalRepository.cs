/*
 * Stores and reads fiscal notes and their items in PostgreSQL, and builds new draft notes from
 * sales orders. Every public method opens its own short-lived NpgsqlConnection from the string
 * captured in the constructor, so calls share no transaction: a header written by Inserir and
 * items written by InserirItem commit separately. Reads go through MapNota and MapItem.
 * GerarNfeFromPedidoVenda reads the order and its items, checks each item's TES, fills each item
 * through AplicarTributacaoCfop and RecalcularImpostosItem, sums the taxes into the header and
 * finally assigns the number, returning an unsaved object. Edits and deletes run only while the
 * status allows them; AlterarStatus, GravarRetornoSefaz and SalvarXmlAutorizado record the results
 * of sending the note.
 */
using System.Linq;
using ERP.Virtual.Data;
using Npgsql;
using ERP.Virtual.Models.Fiscal;

namespace ERP.Virtual.Repositories.Fiscal;

/// <summary>
/// Repository for the notas_fiscais and notas_fiscais_itens tables. It holds no state besides the
/// connection string, so one instance can serve concurrent calls that each open their own
/// connection.
/// </summary>
public class NotaFiscalRepository : INotaFiscalRepository
{
    /// <summary>
    /// Set once in the constructor and reused by every method to open a fresh connection. It is an
    /// empty string when the factory did not return an NpgsqlConnection.
    /// </summary>
    private readonly string _connectionString;

    /// <summary>
    /// The factory is used only to learn the connection string. It must return an NpgsqlConnection;
    /// any other connection type leaves _connectionString empty, and every later OpenAsync then
    /// fails.
    /// </summary>
    public NotaFiscalRepository(IDbConnectionFactory dbFactory)
    {
        // The "as" cast yields null instead of throwing when the type differs, which the
        // null-conditional operators below handle.
        var conn = dbFactory.CreateConnection() as NpgsqlConnection;
        _connectionString = conn?.ConnectionString
                            ?? string.Empty;
        // The probe connection is disposed at once because every method creates its own connection
        // from the saved string.
        conn?.Dispose();
    }

    private const string SelectNf = @"
            SELECT id, empresa_id, numero, serie, modelo, data_emissao, data_saida,
                   tipo_operacao, natureza_operacao, finalidade_emissao,
                   cliente_id, fornecedor_id, destinatario_nome, destinatario_cpf_cnpj, destinatario_ie,
                   destinatario_endereco, destinatario_bairro, destinatario_fone, destinatario_cidade, destinatario_uf, destinatario_cep, destinatario_codigo_ibge,
                   valor_produtos, valor_frete, valor_seguro, valor_desconto, valor_outras,
                   valor_ipi, valor_icms, valor_icms_st, valor_pis, valor_cofins, valor_total,
                   chave_acesso, protocolo, digest_value, motivo_rejeicao,
                   retorno_sefaz, codigo_retorno,
                   data_autorizacao, data_cancelamento, protocolo_cancelamento, motivo_cancelamento,
                   status, documento_tipo, documento_id, documento_numero,
                   modalidade_frete, transportadora_id, transportadora_nome,
                   informacoes_complementares, informacoes_fisco, observacoes,
                   created_at, updated_at, criado_por, alterado_por
            FROM notas_fiscais";

    /// <summary>
    /// Lists one company's notes, newest first, with optional filters. The WHERE clause and the
    /// parameter list are built by the same conditions, so a change to one filter must be made in
    /// both places.
    /// </summary>
    public async Task<IEnumerable<NotaFiscal>> ListarPorEmpresa(Guid empresaId, string? status = null, DateTime? dataInicio = null, DateTime? dataFim = null, string? filtro = null)
    {
        // The column list must match what MapNota reads by name; a column removed here makes
        // MapNota throw from GetOrdinal, except for the columns it reads through SafeGetString.
        var sql = @"
            SELECT id, empresa_id, numero, serie, modelo, data_emissao, data_saida,
                   tipo_operacao, natureza_operacao, finalidade_emissao,
                   cliente_id, fornecedor_id, destinatario_nome, destinatario_cpf_cnpj, destinatario_ie,
                   destinatario_endereco, destinatario_bairro, destinatario_fone, destinatario_cidade, destinatario_uf, destinatario_cep, destinatario_codigo_ibge,
                   valor_produtos, valor_frete, valor_seguro, valor_desconto, valor_outras,
                   valor_ipi, valor_icms, valor_icms_st, valor_pis, valor_cofins, valor_total,
                   chave_acesso, protocolo, digest_value, motivo_rejeicao,
                   retorno_sefaz, codigo_retorno,
                   data_autorizacao, data_cancelamento, protocolo_cancelamento, motivo_cancelamento,
                   status, documento_tipo, documento_id, documento_numero,
                   modalidade_frete, transportadora_id, transportadora_nome,
                   informacoes_complementares, informacoes_fisco, observacoes,
                   created_at, updated_at, criado_por, alterado_por
            FROM notas_fiscais WHERE empresa_id = @empresaId";

        if (!string.IsNullOrEmpty(status) && status != "todos") sql += " AND status = @status";
        // The start bound is inclusive and is compared with its time part as given.
        if (dataInicio.HasValue) sql += " AND data_emissao >= @dataInicio";
        // The end bound is exclusive; the value bound to @dataFim below is the day after dataFim.
        if (dataFim.HasValue) sql += " AND data_emissao < @dataFim";
        // One text term is tried against the recipient name and the access key case-insensitively
        // with ILIKE, and against the number cast to text with LIKE. For example the term "123"
        // matches number 1234 and any key containing 123.
        if (!string.IsNullOrWhiteSpace(filtro))
            sql += " AND (destinatario_nome ILIKE @filtro OR chave_acesso ILIKE @filtro OR CAST(numero AS TEXT) LIKE @filtro)";
        // The number breaks ties between notes issued at the same instant, highest number first.
        sql += " ORDER BY data_emissao DESC, numero DESC";

        await using var conn = new NpgsqlConnection(_connectionString);
        await conn.OpenAsync();
        await using var cmd = new NpgsqlCommand(sql, conn);
        cmd.Parameters.AddWithValue("@empresaId", empresaId);
        // This repeats the condition at the top of the method so that @status exists exactly when
        // the SQL refers to it.
        if (!string.IsNullOrEmpty(status) && status != "todos") cmd.Parameters.AddWithValue("@status", status);
        if (dataInicio.HasValue) cmd.Parameters.AddWithValue("@dataInicio", dataInicio.Value);
        // One day is added so a date-only end bound includes the whole end day, e.g. end 10/03
        // becomes data_emissao < 11/03 00:00.
        if (dataFim.HasValue) cmd.Parameters.AddWithValue("@dataFim", dataFim.Value.Date.AddDays(1));
        // The term is wrapped in % on both sides for a substring match. A % or _ typed by the user
        // stays a wildcard because it is not escaped.
        if (!string.IsNullOrWhiteSpace(filtro)) cmd.Parameters.AddWithValue("@filtro", "%" + filtro + "%");

        var notas = new List<NotaFiscal>();
        // Rows are mapped one by one into a materialized list, so the reader and the connection
        // are closed before the caller sees the result.
        await using var r = await cmd.ExecuteReaderAsync();
        while (await r.ReadAsync()) notas.Add(MapNota(r));
        return notas;
    }

    /// <summary>
    /// Returns the note without its items (ListarItensPorNota loads those), or null when no row has
    /// this id. The company is not checked here.
    /// </summary>
    public async Task<NotaFiscal?> ObterPorId(Guid id)
    {
        await using var conn = new NpgsqlConnection(_connectionString);
        await conn.OpenAsync();
        await using var cmd = new NpgsqlCommand(@"
            SELECT id, empresa_id, numero, serie, modelo, data_emissao, data_saida,
                   tipo_operacao, natureza_operacao, finalidade_emissao,
                   cliente_id, fornecedor_id, destinatario_nome, destinatario_cpf_cnpj, destinatario_ie,
                   destinatario_endereco, destinatario_bairro, destinatario_fone, destinatario_cidade, destinatario_uf, destinatario_cep, destinatario_codigo_ibge,
                   valor_produtos, valor_frete, valor_seguro, valor_desconto, valor_outras,
                   valor_ipi, valor_icms, valor_icms_st, valor_pis, valor_cofins, valor_total,
                   chave_acesso, protocolo, digest_value, motivo_rejeicao,
                   retorno_sefaz, codigo_retorno,
                   data_autorizacao, data_cancelamento, protocolo_cancelamento, motivo_cancelamento,
                   status, documento_tipo, documento_id, documento_numero,
                   modalidade_frete, transportadora_id, transportadora_nome,
                   informacoes_complementares, informacoes_fisco, observacoes,
                   created_at, updated_at, criado_por, alterado_por
            FROM notas_fiscais WHERE id = @id", conn);
        cmd.Parameters.AddWithValue("@id", id);
        await using var r = await cmd.ExecuteReaderAsync();
        // Only the first row is read; id is expected to be unique.
        return await r.ReadAsync() ? MapNota(r) : null;
    }

    /// <summary>
    /// Returns the highest number already used for this company, series and model, plus one. For
    /// example 41 gives 42, and no notes at all gives 1. The company's own proximo_numero_nfe is
    /// not read here; ObterProximoNumeroEfetivo takes it into account.
    /// </summary>
    public async Task<int> ObterProximoNumero(Guid empresaId, string serie, string modelo)
    {
        // COALESCE turns the NULL from MAX over zero rows into 0, so the query always yields one
        // row.
        var sql = "SELECT COALESCE(MAX(numero), 0) + 1 FROM notas_fiscais WHERE empresa_id = @e AND serie = @s AND modelo = @m";
        await using var conn = new NpgsqlConnection(_connectionString);
        await conn.OpenAsync(); await using var cmd = new NpgsqlCommand(sql, conn);
        cmd.Parameters.AddWithValue("@e", empresaId); cmd.Parameters.AddWithValue("@s", serie); cmd.Parameters.AddWithValue("@m", modelo);
        // The scalar is a bigint or an int depending on the column type; Convert.ToInt32 accepts
        // either, but throws if the value exceeds the int range.
        var r = await cmd.ExecuteScalarAsync();
        return Convert.ToInt32(r);
    }

    /// <summary>
    /// Public entry point that opens a connection and delegates, so the same logic can also run on
    /// an already open connection.
    /// </summary>
    public async Task<int> ObterProximoNumeroEfetivo(Guid empresaId, string serie, string modelo)
    {
        await using var conn = new NpgsqlConnection(_connectionString);
        await conn.OpenAsync();
        return await ObterProximoNumeroEfetivoInterno(conn, empresaId, serie, modelo);
    }

    /// <summary>
    /// Takes the larger of "highest number used + 1" and the company's proximo_numero_nfe. With
    /// highest 41 and configured 100 the result is 100; with highest 150 and configured 100 it is
    /// 151. A missing company or a NULL setting counts as 1. Nothing is reserved or written, so two
    /// callers reading at the same moment receive the same number.
    /// </summary>
    private static async Task<int> ObterProximoNumeroEfetivoInterno(NpgsqlConnection conn, Guid empresaId, string serie, string modelo)
    {
        // GREATEST always returns one row and both arguments are coalesced, so the result is not
        // NULL.
        var sql = @"
                SELECT GREATEST(
                    COALESCE((SELECT MAX(numero) FROM notas_fiscais
                              WHERE empresa_id = @e AND serie = @s AND modelo = @m), 0) + 1,
                    COALESCE((SELECT proximo_numero_nfe FROM empresas WHERE id = @e), 1)
                )";
        await using var cmd = new NpgsqlCommand(sql, conn);
        cmd.Parameters.AddWithValue("@e", empresaId); cmd.Parameters.AddWithValue("@s", serie); cmd.Parameters.AddWithValue("@m", modelo);
        var r = await cmd.ExecuteScalarAsync();
        // The ?? 1 only applies if the scalar itself comes back null.
        return Convert.ToInt32(r ?? 1);
    }

    /// <summary>
    /// Writes only the header columns set while composing a note. The SEFAZ columns (key, protocol,
    /// return code, dates) are left to the database defaults and are written later by AlterarStatus
    /// and GravarRetornoSefaz. The items must be inserted separately with InserirItem.
    /// </summary>
    public async Task Inserir(NotaFiscal nf)
    {
        // The column and placeholder lists are positional pairs; adding a column means adding it
        // in both lists and binding the matching parameter below.
        var sql = @"INSERT INTO notas_fiscais (id, empresa_id, numero, serie, modelo, data_emissao, data_saida,
                tipo_operacao, natureza_operacao, finalidade_emissao,
                cliente_id, fornecedor_id, destinatario_nome, destinatario_cpf_cnpj, destinatario_ie,
                destinatario_endereco, destinatario_bairro, destinatario_fone, destinatario_cidade, destinatario_uf, destinatario_cep, destinatario_codigo_ibge,
                valor_produtos, valor_frete, valor_seguro, valor_desconto, valor_outras,
                valor_ipi, valor_icms, valor_icms_st, valor_pis, valor_cofins, valor_total,
                status, documento_tipo, documento_id, documento_numero,
                modalidade_frete, transportadora_id, transportadora_nome,
                informacoes_complementares, observacoes, criado_por)
            VALUES (@id, @empresaId, @numero, @serie, @modelo, @dtEmissao, @dtSaida,
                @tipoOp, @natOp, @finalidade,
                @cliId, @fornId, @destNome, @destCpfCnpj, @destIe,
                @destEnd, @destBairro, @destFone, @destCidade, @destUf, @destCep, @destCodIbge,
                @vlProd, @vlFrete, @vlSeg, @vlDesc, @vlOutras,
                @vlIpi, @vlIcms, @vlIcmsSt, @vlPis, @vlCofins, @vlTotal,
                @status, @docTipo, @docId, @docNum,
                @modFrete, @transpId, @transpNome,
                @infComp, @obs, @criado)";
        await using var conn = new NpgsqlConnection(_connectionString);
        await conn.OpenAsync();
        await using var cmd = new NpgsqlCommand(sql, conn);
        // The id comes from the caller's object and is not generated here; InserirItem rows point
        // to it through nota_fiscal_id.
        cmd.Parameters.AddWithValue("@id", nf.Id);
        cmd.Parameters.AddWithValue("@empresaId", nf.EmpresaId);
        cmd.Parameters.AddWithValue("@numero", nf.Numero);
        cmd.Parameters.AddWithValue("@serie", nf.Serie);
        cmd.Parameters.AddWithValue("@modelo", nf.Modelo);
        cmd.Parameters.AddWithValue("@dtEmissao", nf.DataEmissao);
        cmd.Parameters.AddWithValue("@dtSaida", nf.DataSaida);
        cmd.Parameters.AddWithValue("@tipoOp", nf.TipoOperacao);
        cmd.Parameters.AddWithValue("@natOp", nf.NaturezaOperacao);
        cmd.Parameters.AddWithValue("@finalidade", nf.FinalidadeEmissao);
        // Optional values are cast to object so that ?? can replace a null with DBNull.Value,
        // which is how a SQL NULL is sent as a parameter.
        cmd.Parameters.AddWithValue("@cliId", (object?)nf.ClienteId ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@fornId", (object?)nf.FornecedorId ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@destNome", nf.DestinatarioNome);
        cmd.Parameters.AddWithValue("@destCpfCnpj", (object?)nf.DestinatarioCpfCnpj ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@destIe", (object?)nf.DestinatarioIe ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@destEnd", (object?)nf.DestinatarioEndereco ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@destBairro", (object?)nf.DestinatarioBairro ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@destFone", (object?)nf.DestinatarioFone ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@destCidade", (object?)nf.DestinatarioCidade ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@destUf", (object?)nf.DestinatarioUf ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@destCep", (object?)nf.DestinatarioCep ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@destCodIbge", (object?)nf.DestinatarioCodigoIbge ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@vlProd", nf.ValorProdutos);
        cmd.Parameters.AddWithValue("@vlFrete", nf.ValorFrete);
        cmd.Parameters.AddWithValue("@vlSeg", nf.ValorSeguro);
        cmd.Parameters.AddWithValue("@vlDesc", nf.ValorDesconto);
        cmd.Parameters.AddWithValue("@vlOutras", nf.ValorOutras);
        cmd.Parameters.AddWithValue("@vlIpi", nf.ValorIpi);
        cmd.Parameters.AddWithValue("@vlIcms", nf.ValorIcms);
        cmd.Parameters.AddWithValue("@vlIcmsSt", nf.ValorIcmsSt);
        cmd.Parameters.AddWithValue("@vlPis", nf.ValorPis);
        cmd.Parameters.AddWithValue("@vlCofins", nf.ValorCofins);
        cmd.Parameters.AddWithValue("@vlTotal", nf.ValorTotal);
        cmd.Parameters.AddWithValue("@status", nf.Status);
        cmd.Parameters.AddWithValue("@docTipo", (object?)nf.DocumentoTipo ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@docId", (object?)nf.DocumentoId ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@docNum", (object?)nf.DocumentoNumero ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@modFrete", nf.ModalidadeFrete);
        cmd.Parameters.AddWithValue("@transpId", (object?)nf.TransportadoraId ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@transpNome", (object?)nf.TransportadoraNome ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@infComp", (object?)nf.InformacoesComplementares ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@obs", (object?)nf.Observacoes ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@criado", (object?)nf.CriadoPor ?? DBNull.Value);
        // An error from the database, such as a duplicate id, surfaces as an exception from this
        // call.
        await cmd.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// Updates the editable header fields of a note still in digitacao, validada or rejeitada. For
    /// any other status, or an unknown id, zero rows change and no error is raised, so callers that
    /// need to know must check the status themselves.
    /// </summary>
    public async Task Atualizar(NotaFiscal nf)
    {
        // Number, model, dates, company, status and the SEFAZ columns are not in the SET list, so
        // this update cannot change them. updated_at is taken from the database clock.
        var sql = @"UPDATE notas_fiscais SET
                serie=@serie, natureza_operacao=@natOp, finalidade_emissao=@fin,
                destinatario_nome=@destNome, destinatario_cpf_cnpj=@destCpfCnpj,
                destinatario_endereco=@destEnd, destinatario_bairro=@destBairro, destinatario_fone=@destFone, destinatario_cidade=@destCidade, destinatario_uf=@destUf, destinatario_codigo_ibge=@destCodIbge,
                valor_produtos=@vlProd, valor_frete=@vlFrete, valor_seguro=@vlSeg, valor_desconto=@vlDesc, valor_outras=@vlOutras,
                valor_ipi=@vlIpi, valor_icms=@vlIcms, valor_icms_st=@vlIcmsSt, valor_pis=@vlPis, valor_cofins=@vlCofins,
                valor_total=@vlTotal, modalidade_frete=@modFrete,
                transportadora_id=@transpId, transportadora_nome=@transpNome,
                informacoes_complementares=@infComp, observacoes=@obs,
                alterado_por=@alterado, updated_at=NOW()
                WHERE id=@id AND status IN ('digitacao','validada','rejeitada')";
        await using var conn = new NpgsqlConnection(_connectionString);
        await conn.OpenAsync();
        await using var cmd = new NpgsqlCommand(sql, conn);
        cmd.Parameters.AddWithValue("@id", nf.Id);
        cmd.Parameters.AddWithValue("@serie", nf.Serie);
        cmd.Parameters.AddWithValue("@natOp", nf.NaturezaOperacao);
        cmd.Parameters.AddWithValue("@fin", nf.FinalidadeEmissao);
        cmd.Parameters.AddWithValue("@destNome", nf.DestinatarioNome);
        cmd.Parameters.AddWithValue("@destCpfCnpj", (object?)nf.DestinatarioCpfCnpj ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@destEnd", (object?)nf.DestinatarioEndereco ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@destBairro", (object?)nf.DestinatarioBairro ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@destFone", (object?)nf.DestinatarioFone ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@destCidade", (object?)nf.DestinatarioCidade ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@destUf", (object?)nf.DestinatarioUf ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@destCodIbge", (object?)nf.DestinatarioCodigoIbge ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@vlProd", nf.ValorProdutos);
        cmd.Parameters.AddWithValue("@vlFrete", nf.ValorFrete);
        cmd.Parameters.AddWithValue("@vlSeg", nf.ValorSeguro);
        cmd.Parameters.AddWithValue("@vlDesc", nf.ValorDesconto);
        cmd.Parameters.AddWithValue("@vlOutras", nf.ValorOutras);
        cmd.Parameters.AddWithValue("@vlIpi", nf.ValorIpi);
        cmd.Parameters.AddWithValue("@vlIcms", nf.ValorIcms);
        cmd.Parameters.AddWithValue("@vlIcmsSt", nf.ValorIcmsSt);
        cmd.Parameters.AddWithValue("@vlPis", nf.ValorPis);
        cmd.Parameters.AddWithValue("@vlCofins", nf.ValorCofins);
        cmd.Parameters.AddWithValue("@vlTotal", nf.ValorTotal);
        cmd.Parameters.AddWithValue("@modFrete", nf.ModalidadeFrete);
        cmd.Parameters.AddWithValue("@transpId", (object?)nf.TransportadoraId ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@transpNome", (object?)nf.TransportadoraNome ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@infComp", (object?)nf.InformacoesComplementares ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@obs", (object?)nf.Observacoes ?? DBNull.Value);
        // The editor is recorded in alterado_por; criado_por keeps the value written by Inserir.
        cmd.Parameters.AddWithValue("@alterado", (object?)nf.AlteradoPor ?? DBNull.Value);
        await cmd.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// Moves a note to a new status and writes the extra columns that status needs. The SET clause
    /// is assembled from the arguments, so the same parameters end up in different columns
    /// depending on the status.
    /// </summary>
    public async Task AlterarStatus(Guid id, string status, string? protocolo, string? chave, string? motivo, string? usuario)
    {
        // Status, editor and updated_at are written on every call, whatever the target status.
        var sql = "UPDATE notas_fiscais SET status=@s, alterado_por=@u, updated_at=NOW()";
        // For a cancellation the protocol is written to protocolo_cancelamento further on instead,
        // so the authorization protocol in protocolo is kept.
        if (!string.IsNullOrEmpty(protocolo) && status != "cancelada") sql += ", protocolo=@p";
        // An empty or null key leaves the stored access key as it is rather than clearing it.
        if (!string.IsNullOrEmpty(chave)) sql += ", chave_acesso=@c";
        // Timestamps come from NOW() on the database, not from the application clock.
        if (status == "autorizada") sql += ", data_autorizacao=NOW()";
        // Here @p and @m are written even when they are null, so cancelling without a protocol or
        // reason stores NULL in those columns.
        if (status == "cancelada") sql += ", data_cancelamento=NOW(), motivo_cancelamento=@m, protocolo_cancelamento=@p";
        // The same @m argument is the rejection reason here and the cancellation reason above;
        // only one of the two branches applies per call.
        if (status == "rejeitada") sql += ", motivo_rejeicao=@m";
        // No status condition is placed on the WHERE clause, so any transition is accepted, and an
        // unknown id changes nothing without error.
        sql += " WHERE id=@id";
        await using var conn = new NpgsqlConnection(_connectionString);
        await conn.OpenAsync();
        await using var cmd = new NpgsqlCommand(sql, conn);
        cmd.Parameters.AddWithValue("@id", id);
        cmd.Parameters.AddWithValue("@s", status);
        cmd.Parameters.AddWithValue("@u", (object?)usuario ?? DBNull.Value);
        // All five optional parameters are bound every time even when the SQL built above does not
        // refer to them.
        cmd.Parameters.AddWithValue("@p", (object?)protocolo ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@c", (object?)chave ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@m", (object?)motivo ?? DBNull.Value);
        await cmd.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// Returns the items of one note ordered by their sequence number, or an empty list when it has
    /// none.
    /// </summary>
    public async Task<IEnumerable<NotaFiscalItem>> ListarItensPorNota(Guid notaId)
    {
        // The column list must match the names MapItem reads.
        var sql = @"SELECT id, nota_fiscal_id, item, produto_id, produto_codigo, produto_nome,
                ncm, cfop, cst, unidade, quantidade, valor_unitario,
                percentual_desconto, valor_desconto, valor_total,
                base_icms, aliquota_icms, valor_icms,
                base_ipi, aliquota_ipi, valor_ipi,
                base_pis, aliquota_pis, valor_pis,
                base_cofins, aliquota_cofins, valor_cofins,
                pedido_item_id, tes_id, origem, cest, cst_pis, cst_cofins
                FROM notas_fiscais_itens WHERE nota_fiscal_id=@nid ORDER BY item";
        await using var conn = new NpgsqlConnection(_connectionString);
        await conn.OpenAsync();
        await using var cmd = new NpgsqlCommand(sql, conn);
        cmd.Parameters.AddWithValue("@nid", notaId);
        var itens = new List<NotaFiscalItem>();
        // Items are read into a list before the connection closes.
        await using var r = await cmd.ExecuteReaderAsync();
        while (await r.ReadAsync()) itens.Add(MapItem(r));
        return itens;
    }

    /// <summary>
    /// Inserts one item row. It must run after the header exists if the table enforces the link to
    /// notas_fiscais; each call opens its own connection, so a batch of items is not atomic.
    /// </summary>
    public async Task InserirItem(NotaFiscalItem item)
    {
        // The column and VALUES lists are positional pairs; keep them aligned with the bindings
        // below.
        var sql = @"INSERT INTO notas_fiscais_itens (id, nota_fiscal_id, item, produto_id, produto_codigo, produto_nome,
                ncm, cfop, cst, unidade, quantidade, valor_unitario,
                percentual_desconto, valor_desconto, valor_total,
                base_icms, aliquota_icms, valor_icms, base_ipi, aliquota_ipi, valor_ipi,
                base_pis, aliquota_pis, valor_pis, base_cofins, aliquota_cofins, valor_cofins,
                pedido_item_id, tes_id, origem, cest, cst_pis, cst_cofins)
                VALUES (@id,@nid,@item,@pid,@pcod,@pnome,@ncm,@cfop,@cst,@un,@qtd,@vlu,
                @percDesc,@vlDesc,@vlTotal,@bIcms,@aIcms,@vIcms,@bIpi,@aIpi,@vIpi,
                @bPis,@aPis,@vPis,@bCof,@aCof,@vCof,
                @pedItemId,@tesId,@origem,@cest,@cstPis,@cstCofins)";
        await using var conn = new NpgsqlConnection(_connectionString);
        await conn.OpenAsync();
        await using var cmd = new NpgsqlCommand(sql, conn);
        cmd.Parameters.AddWithValue("@id", item.Id);
        cmd.Parameters.AddWithValue("@nid", item.NotaFiscalId);
        cmd.Parameters.AddWithValue("@item", item.Item);
        // Nullable references and ids are sent as SQL NULL; ProdutoNome and Unidade are bound
        // directly.
        cmd.Parameters.AddWithValue("@pid", (object?)item.ProdutoId ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@pcod", (object?)item.ProdutoCodigo ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@pnome", item.ProdutoNome);
        cmd.Parameters.AddWithValue("@ncm", (object?)item.Ncm ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@cfop", (object?)item.Cfop ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@cst", (object?)item.Cst ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@un", item.Unidade);
        cmd.Parameters.AddWithValue("@qtd", item.Quantidade);
        cmd.Parameters.AddWithValue("@vlu", item.ValorUnitario);
        cmd.Parameters.AddWithValue("@percDesc", item.PercentualDesconto);
        cmd.Parameters.AddWithValue("@vlDesc", item.ValorDesconto);
        cmd.Parameters.AddWithValue("@vlTotal", item.ValorTotal);
        cmd.Parameters.AddWithValue("@bIcms", item.BaseIcms);
        cmd.Parameters.AddWithValue("@aIcms", item.AliquotaIcms);
        cmd.Parameters.AddWithValue("@vIcms", item.ValorIcms);
        cmd.Parameters.AddWithValue("@bIpi", item.BaseIpi);
        cmd.Parameters.AddWithValue("@aIpi", item.AliquotaIpi);
        cmd.Parameters.AddWithValue("@vIpi", item.ValorIpi);
        cmd.Parameters.AddWithValue("@bPis", item.BasePis);
        cmd.Parameters.AddWithValue("@aPis", item.AliquotaPis);
        cmd.Parameters.AddWithValue("@vPis", item.ValorPis);
        cmd.Parameters.AddWithValue("@bCof", item.BaseCofins);
        cmd.Parameters.AddWithValue("@aCof", item.AliquotaCofins);
        cmd.Parameters.AddWithValue("@vCof", item.ValorCofins);
        cmd.Parameters.AddWithValue("@pedItemId", (object?)item.PedidoItemId ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@tesId", (object?)item.TesId ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@origem", (object?)item.Origem ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@cest", (object?)item.Cest ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@cstPis", (object?)item.CstPis ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@cstCofins", (object?)item.CstCofins ?? DBNull.Value);
        await cmd.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// Deletes every item of a note, whatever the note's status. Together with InserirItem this
    /// allows a note's item list to be rewritten.
    /// </summary>
    public async Task RemoverItensPorNota(Guid notaId)
    {
        await using var conn = new NpgsqlConnection(_connectionString);
        await conn.OpenAsync();
        // An id with no items deletes zero rows and raises no error.
        var cmd = new NpgsqlCommand("DELETE FROM notas_fiscais_itens WHERE nota_fiscal_id=@id", conn);
        cmd.Parameters.Add(new NpgsqlParameter("@id", notaId));
        await cmd.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// Deletes the header only when the note is in digitacao or rejeitada; for any other status, or
    /// an unknown id, nothing is deleted and no error is raised. Its items are not deleted here.
    /// </summary>
    public async Task Excluir(Guid id)
    {
        await using var conn = new NpgsqlConnection(_connectionString);
        await conn.OpenAsync();
        var cmd = new NpgsqlCommand("DELETE FROM notas_fiscais WHERE id=@id AND status IN ('digitacao','rejeitada')", conn);
        cmd.Parameters.Add(new NpgsqlParameter("@id", id));
        await cmd.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// Builds, but does not save, a draft note (status digitacao) from a sales order of the given
    /// company, with one item per non-cancelled order item, taxes taken from each item's TES, and
    /// the next number. It returns null when the order is not found for this company, and throws
    /// InvalidOperationException when an item has no TES or its TES is not found for the company.
    /// The caller persists the result with Inserir and InserirItem.
    /// </summary>
    public async Task<NotaFiscal> GerarNfeFromPedidoVenda(Guid pedidoVendaId, Guid empresaId, string serie = "1", string modelo = "55")
    {
        // Buscar pedido de venda com cliente, transportadora e endereço de entrega
        await using var conn = new NpgsqlConnection(_connectionString);
        // One connection is used for the order, the items, the TES rows and the numbering query,
        // one reader at a time.
        await conn.OpenAsync();

        // Assigned inside the reader block so the reader can be disposed before the next command
        // runs on the same connection.
        ERP.Virtual.Models.Fiscal.NotaFiscal? nf = null;

        // The company filter makes an order of another company look like a missing one. The LEFT
        // JOIN keeps the order when the client row is missing; the client columns then read as
        // NULL.
        await using (var cmd = new NpgsqlCommand(@"
        SELECT
            pv.id, pv.numero, pv.cliente_id,
            pv.cliente_nome, pv.cliente_cpf_cnpj,
            pv.valor_produtos, pv.valor_total, pv.valor_frete, pv.valor_desconto,
            pv.valor_seguro, pv.valor_outras, pv.valor_ipi, pv.valor_icms_st,
            pv.data_emissao,
            pv.transportadora_id, pv.transportadora_nome, pv.tipo_frete,
            -- Endereço de entrega: campo direto no PV com fallback para cadastro do cliente
            COALESCE(NULLIF(pv.entrega_logradouro,''), c.logradouro)  AS entrega_logradouro,
            COALESCE(NULLIF(pv.entrega_numero,''),     c.numero)       AS entrega_numero,
            COALESCE(NULLIF(pv.entrega_bairro,''),     c.bairro)       AS entrega_bairro,
            COALESCE(NULLIF(pv.entrega_cidade,''),     c.cidade)       AS entrega_cidade,
            COALESCE(NULLIF(pv.entrega_uf,''),         c.uf)           AS entrega_uf,
            COALESCE(NULLIF(pv.entrega_cep,''),        c.cep)          AS entrega_cep,
            c.inscricao_estadual                                        AS cliente_ie,
            c.telefone                                                  AS cliente_fone,
            c.codigo_ibge                                               AS cliente_codigo_ibge
        FROM pedidos_venda pv
        LEFT JOIN clientes c ON c.id = pv.cliente_id
        WHERE pv.id = @pvId AND pv.empresa_id = @empId", conn))
        {
            cmd.Parameters.AddWithValue("@pvId", pedidoVendaId);
            cmd.Parameters.AddWithValue("@empId", empresaId);

            await using var r = await cmd.ExecuteReaderAsync();
            // Returns null despite the non-nullable return type when no order matches.
            if (!await r.ReadAsync()) return null!;

            // The delivery columns were already chosen in SQL: an empty string on the order falls
            // back to the client's address.
            var enderecoLogradouro = r.IsDBNull(r.GetOrdinal("entrega_logradouro"))
                ? null : r.GetString(r.GetOrdinal("entrega_logradouro"));
            var enderecoNumero = r.IsDBNull(r.GetOrdinal("entrega_numero"))
                ? null : r.GetString(r.GetOrdinal("entrega_numero"));
            // The number is appended only when a street exists: "Rua A" and "10" give "Rua A, 10",
            // "Rua A" with no number stays "Rua A", and no street gives null even if a number
            // exists.
            var enderecoCompleto = enderecoLogradouro is null ? null
                : enderecoLogradouro + (enderecoNumero is not null ? ", " + enderecoNumero : "");

            // Values the order does not supply are fixed here: operation type "1", nature "VENDA",
            // document type "PV" pointing back to the order, and status "digitacao". cliente_nome
            // is read without a null check, so a NULL there throws. Get<decimal> turns a NULL
            // amount into 0.
            nf = new ERP.Virtual.Models.Fiscal.NotaFiscal
            {
                EmpresaId              = empresaId,
                TipoOperacao           = "1",
                NaturezaOperacao       = "VENDA",
                ClienteId              = r.IsDBNull(r.GetOrdinal("cliente_id")) ? (Guid?)null : r.GetGuid(r.GetOrdinal("cliente_id")),
                DestinatarioNome       = r.GetString(r.GetOrdinal("cliente_nome")),
                DestinatarioCpfCnpj    = r.IsDBNull(r.GetOrdinal("cliente_cpf_cnpj")) ? null : r.GetString(r.GetOrdinal("cliente_cpf_cnpj")),
                DestinatarioEndereco   = enderecoCompleto,
                DestinatarioBairro     = r.IsDBNull(r.GetOrdinal("entrega_bairro")) ? null : r.GetString(r.GetOrdinal("entrega_bairro")),
                DestinatarioCidade     = r.IsDBNull(r.GetOrdinal("entrega_cidade")) ? null : r.GetString(r.GetOrdinal("entrega_cidade")),
                DestinatarioUf         = r.IsDBNull(r.GetOrdinal("entrega_uf")) ? null : r.GetString(r.GetOrdinal("entrega_uf")),
                DestinatarioCep        = r.IsDBNull(r.GetOrdinal("entrega_cep")) ? null : r.GetString(r.GetOrdinal("entrega_cep")),
                DestinatarioIe         = r.IsDBNull(r.GetOrdinal("cliente_ie")) ? null : r.GetString(r.GetOrdinal("cliente_ie")),
                DestinatarioFone       = r.IsDBNull(r.GetOrdinal("cliente_fone")) ? null : r.GetString(r.GetOrdinal("cliente_fone")),
                DestinatarioCodigoIbge = r.IsDBNull(r.GetOrdinal("cliente_codigo_ibge")) ? null : r.GetString(r.GetOrdinal("cliente_codigo_ibge")),
                ValorProdutos          = Get<decimal>(r, "valor_produtos"),
                ValorFrete             = Get<decimal>(r, "valor_frete"),
                ValorDesconto          = Get<decimal>(r, "valor_desconto"),
                ValorSeguro            = Get<decimal>(r, "valor_seguro"),
                ValorOutras            = Get<decimal>(r, "valor_outras"),
                ValorIpi               = Get<decimal>(r, "valor_ipi"),
                ValorIcmsSt            = Get<decimal>(r, "valor_icms_st"),
                TransportadoraId       = r.IsDBNull(r.GetOrdinal("transportadora_id")) ? (Guid?)null : r.GetGuid(r.GetOrdinal("transportadora_id")),
                TransportadoraNome     = r.IsDBNull(r.GetOrdinal("transportadora_nome")) ? null : r.GetString(r.GetOrdinal("transportadora_nome")),
                ModalidadeFrete       = MapModalidadeFrete(r.IsDBNull(r.GetOrdinal("tipo_frete")) ? "CIF" : r.GetString(r.GetOrdinal("tipo_frete"))),
                DocumentoTipo          = "PV",
                DocumentoId            = pedidoVendaId,
                DocumentoNumero        = r.GetInt32(r.GetOrdinal("numero")).ToString("D6"),
                Status                 = "digitacao",
                Serie                  = serie,
                Modelo                 = modelo
            };
            // First total from the order's own amounts. For example products 1000, discount 50,
            // freight 30, IPI 20 and nothing else gives 1000. It is recomputed from the items
            // further down when there are any.
            nf.ValorTotal = nf.ValorProdutos - nf.ValorDesconto + nf.ValorFrete
                          + nf.ValorSeguro + nf.ValorOutras + nf.ValorIpi + nf.ValorIcmsSt;
        }

        // Copiar itens do PV, com a TES de cada item
        var itensList = new List<(Guid item_id, Guid? produto_id, string produto_codigo, string produto_nome, string unidade, decimal quantidade, decimal preco_unitario, decimal valor_desconto, decimal valor_total, Guid? tes_id, string ncm, string cest, string origem_mercadoria)>();
        // Cancelled order items are skipped; a NULL status_item counts as active. Missing product
        // data comes back as '' for NCM and CEST and '0' for origin, which is why those three are
        // read without null checks below.
        await using (var cmdItens = new NpgsqlCommand(@"
        SELECT
            pvi.id            AS item_id,
            pvi.produto_id,
            pvi.produto_codigo,
            pvi.produto_nome,
            pvi.unidade,
            pvi.quantidade,
            pvi.preco_unitario,
            pvi.valor_desconto,
            pvi.valor_total,
            pvi.tes_id,
            COALESCE(p.ncm,               '')    AS ncm,
            COALESCE(p.cest,              '')    AS cest,
            COALESCE(p.origem_mercadoria, '0')   AS origem_mercadoria
        FROM pedidos_venda_itens pvi
        LEFT JOIN produtos p ON p.id = pvi.produto_id
        WHERE pvi.pedido_venda_id = @pvId
          AND (pvi.status_item IS NULL OR pvi.status_item <> 'cancelado')
        ORDER BY pvi.item", conn))
        {
            cmdItens.Parameters.AddWithValue("@pvId", pedidoVendaId);

            await using var r2 = await cmdItens.ExecuteReaderAsync();
            while (await r2.ReadAsync())
            {
                // The tuple order must match the declaration above. Missing values default to ""
                // for code and name, "UN" for the unit, 1 for quantity and 0 for the amounts.
                itensList.Add((
                    r2.GetGuid(r2.GetOrdinal("item_id")),
                    r2.IsDBNull(r2.GetOrdinal("produto_id")) ? (Guid?)null : r2.GetGuid(r2.GetOrdinal("produto_id")),
                    r2.IsDBNull(r2.GetOrdinal("produto_codigo")) ? "" : r2.GetString(r2.GetOrdinal("produto_codigo")),
                    r2.IsDBNull(r2.GetOrdinal("produto_nome"))   ? "" : r2.GetString(r2.GetOrdinal("produto_nome")),
                    r2.IsDBNull(r2.GetOrdinal("unidade"))        ? "UN" : r2.GetString(r2.GetOrdinal("unidade")),
                    r2.IsDBNull(r2.GetOrdinal("quantidade"))     ? 1m : r2.GetDecimal(r2.GetOrdinal("quantidade")),
                    r2.IsDBNull(r2.GetOrdinal("preco_unitario")) ? 0m : r2.GetDecimal(r2.GetOrdinal("preco_unitario")),
                    r2.IsDBNull(r2.GetOrdinal("valor_desconto")) ? 0m : r2.GetDecimal(r2.GetOrdinal("valor_desconto")),
                    r2.IsDBNull(r2.GetOrdinal("valor_total"))    ? 0m : r2.GetDecimal(r2.GetOrdinal("valor_total")),
                    r2.IsDBNull(r2.GetOrdinal("tes_id"))         ? (Guid?)null : r2.GetGuid(r2.GetOrdinal("tes_id")),
                    r2.GetString(r2.GetOrdinal("ncm")),
                    r2.GetString(r2.GetOrdinal("cest")),
                    r2.GetString(r2.GetOrdinal("origem_mercadoria"))
                ));
            }
        }

        // Bloqueio: é proibido emitir NF-e com item sem TES. Identificamos todos os
        // itens problemáticos e recusamos a NF-e com mensagem clara.
        var itensSemTes = itensList.Where(i => i.tes_id is null).ToList();
        // Checked before any TES is read, so an order with several items lacking a TES fails once,
        // with all of them listed.
        if (itensSemTes.Any())
        {
            // Each offending item is named by its order item id and product name, separated by ";
            // ".
            var desc = string.Join("; ", itensSemTes.Select(i => $"item {i.item_id} ({i.produto_nome})"));
            throw new InvalidOperationException(
                "Não é possível gerar a NF-e: item sem TES definida. Selecione uma TES " +
                "(Tipo de Operação Fiscal) para cada item do pedido antes de faturar. " +
                $"Item(ns) pendente(s): {desc}.");
        }

        // Busca os CFOPs (NatOp Padrão) para aplicar a TES de cada item
        var tesIds = itensList
            .Select(i => i.tes_id!.Value)
            .Distinct()
            .ToList();
        // TES rows keyed by id, used to look up each item's tax settings.
        var cfopMap = new Dictionary<Guid, ERP.Virtual.Models.Fiscal.CfopTributo>();
        // Every item has a TES at this point, so the list is empty only when the order has no
        // active items; the query is then skipped.
        if (tesIds.Any())
        {
            // One numbered placeholder per distinct TES: ids A, A, B give @t0 and @t1 and
            // ARRAY[@t0,@t1]. Only placeholder names go into the SQL text; the ids themselves are
            // bound as parameters.
            var placeholders = tesIds.Select((_, idx) => $"@t{idx}").ToList();
            // The empresa_id condition makes a TES of another company count as not found, which
            // the orphan check below reports.
            var sqlTes = $@"
            SELECT * FROM cfop_tributos
            WHERE empresa_id = @empId
              AND id = ANY(ARRAY[{string.Join(",", placeholders)}])";

            await using var cmdTes = new NpgsqlCommand(sqlTes, conn);
            cmdTes.Parameters.AddWithValue("@empId", empresaId);
            for (int idx = 0; idx < tesIds.Count; idx++)
                cmdTes.Parameters.AddWithValue(placeholders[idx], tesIds[idx]);

            await using var rTes = await cmdTes.ExecuteReaderAsync();
            while (await rTes.ReadAsync())
            {
                var ct = MapCfopTributo(rTes);
                // Indexing by id keeps the last row per id, so duplicates cannot throw.
                cfopMap[ct.Id] = ct;
            }
        }

        // Each item whose TES id did not come back from the query is reported, which covers
        // deleted rows and those of another company.
        var tesOrfas = itensList.Where(i => !cfopMap.ContainsKey(i.tes_id!.Value)).ToList();
        if (tesOrfas.Any())
        {
            var desc = string.Join("; ", tesOrfas.Select(i => $"item {i.item_id} ({i.produto_nome})"));
            throw new InvalidOperationException(
                "Não é possível gerar a NF-e: a TES selecionada não foi encontrada (pode ter sido " +
                $"excluída ou pertencer a outra empresa). Selecione novamente a TES do(s) item(ns): {desc}.");
        }

        // Note items are renumbered from 1 in the order of the order's item column, so cancelled
        // items leave no gaps: order items 1, 2, 3 with 2 cancelled become note items 1 and 2.
        int idx2 = 1;
        foreach (var (item_id, produto_id, produto_codigo, produto_nome, unidade,
                       quantidade, preco_unitario, val_desconto, val_total, tes_id, ncm, cest, origem_mercadoria) in itensList)
        {
            // NotaFiscalId takes the Id the new note object already carries; this method never
            // assigns one. PedidoItemId links each note item back to its order item.
            var nfItem = new ERP.Virtual.Models.Fiscal.NotaFiscalItem
            {
                Id            = Guid.NewGuid(),
                NotaFiscalId  = nf.Id,
                Item          = idx2++,
                ProdutoId     = produto_id,
                ProdutoCodigo = produto_codigo,
                ProdutoNome   = produto_nome,
                Unidade       = unidade,
                Quantidade    = quantidade,
                ValorUnitario = preco_unitario,
                ValorDesconto = val_desconto,
                ValorTotal    = val_total,
                Ncm           = NormalizarNcm(ncm),
                PedidoItemId  = item_id,
                TesId         = tes_id
            };

            // CFOP, CST e alíquotas vêm do cadastro da TES do item
            var ct = cfopMap[tes_id!.Value];
            // Must run before RecalcularImpostosItem, which needs the rates set here.
            AplicarTributacaoCfop(nfItem, ct, origem_mercadoria);

            // CEST vem do cadastro do produto (p.cest), via query
            nfItem.Cest = string.IsNullOrWhiteSpace(cest) ? null : cest;

            // Bases and tax values are computed from the item's ValorTotal as copied from the
            // order.
            RecalcularImpostosItem(nfItem);

            // Items are added to nf.Itens only; nothing is written to the database.
            nf.Itens.Add(nfItem);
        }

        // With no active items the header keeps the amounts read from the order, including its
        // IPI, and ICMS, PIS and COFINS stay at their model defaults.
        if (nf.Itens.Any())
        {
            // Sempre recalcula os totais da nota a partir dos itens, para que
            // o total do cabeçalho (exibido na lista/edição) bata com a soma dos itens.
            nf.ValorIcms   = nf.Itens.Sum(i => i.ValorIcms);
            // The order's IPI is replaced by the sum of item IPI, which is zero when every TES has
            // a zero IPI rate.
            nf.ValorIpi    = nf.Itens.Sum(i => i.ValorIpi);
            nf.ValorPis    = nf.Itens.Sum(i => i.ValorPis);
            nf.ValorCofins = nf.Itens.Sum(i => i.ValorCofins);
            // The order's product amount wins when it is nonzero; only a zero is replaced by
            // quantity times unit price summed over the items, before item discounts.
            if (nf.ValorProdutos == 0)
                nf.ValorProdutos = nf.Itens.Sum(i => i.Quantidade * i.ValorUnitario);
            // Same formula as before but with the recomputed IPI. ICMS, PIS and COFINS are summed
            // into the header but not added to the total.
            nf.ValorTotal  = nf.ValorProdutos - nf.ValorDesconto + nf.ValorFrete
                           + nf.ValorSeguro + nf.ValorOutras + nf.ValorIpi + nf.ValorIcmsSt;
        }

        // Número atribuído aqui, com a mesma conexão: uma nota de outro PV já
        // inserida em paralelo é vista e avança o próximo número.
        nf.Numero = await ObterProximoNumeroEfetivoInterno(conn, empresaId, serie, modelo);
        // The note is returned unsaved; the number read above is not reserved until the caller
        // inserts the note.
        return nf;
    }

    /// <summary>
    /// Aplica os tributos de uma CFOP (TES) no item.
    ///   CST/CSOSN ICMS: o configurado para revenda; se vazio, o de consumidor final.
    ///   IPI/ICMS: alíquotas da CFOP.
    ///   PIS/COFINS: alíquota da CFOP > padrão.
    /// </summary>
    private static void AplicarTributacaoCfop(NotaFiscalItem item, CfopTributo ct, string origemMercadoria)
    {
        item.Cfop  = ct.Cfop;

        item.Cst   = !string.IsNullOrWhiteSpace(ct.CstIcmsRevenda)   ? ct.CstIcmsRevenda
                   : !string.IsNullOrWhiteSpace(ct.CstIcmsConsFinal) ? ct.CstIcmsConsFinal
                   : null;

        item.Csosn = !string.IsNullOrWhiteSpace(ct.CsosnRevenda)   ? ct.CsosnRevenda
                   : !string.IsNullOrWhiteSpace(ct.CsosnConsFinal) ? ct.CsosnConsFinal
                   : null;
        item.AliquotaIcms = ct.AliquotaIcms;
        item.AliquotaIpi  = ct.AliquotaIpi;

        // PIS/COFINS: aliquota da CFOP > padrão
        item.AliquotaPis    = ct.AliquotaPis    > 0 ? ct.AliquotaPis    : 1.65m;
        // A rate of zero or below in the TES falls back to the fixed default, so every item leaves
        // here with a positive PIS and COFINS rate and always gets a tax value in
        // RecalcularImpostosItem.
        item.AliquotaCofins = ct.AliquotaCofins > 0 ? ct.AliquotaCofins : 7.60m;
        // The PIS and COFINS CST come from the TES as stored, possibly null, with no fallback.
        item.CstPis    = ct.CstPis;
        item.CstCofins = ct.CstCofins;
        // Origin comes from the product, not from the TES's origin columns.
        item.Origem    = origemMercadoria;
    }

    /// <summary>
    /// Sets base and tax amount for each tax from the item's ValorTotal and its rates, which are
    /// percentages. ICMS and IPI get base and value 0 when their rate is not positive; PIS and
    /// COFINS always use the full base.
    /// </summary>
    private static void RecalcularImpostosItem(NotaFiscalItem item)
    {
        // ValorTotal already reflects the order item's discount, so no further discount is applied
        // here.
        var baseCalc = item.ValorTotal;
        // Todos os impostos usam como base o valor total do item.
        item.BaseIcms    = item.AliquotaIcms > 0 ? baseCalc : 0;
        // Worked example for a total of 200 with ICMS 18%, IPI 0%, PIS 1.65% and COFINS 7.60%:
        // ICMS base 200 and value 36.00, IPI base and value 0, PIS 3.30, COFINS 15.20.
        item.ValorIcms   = item.AliquotaIcms > 0 ? Math.Round(baseCalc * item.AliquotaIcms / 100m, 2) : 0;
        item.BaseIpi     = item.AliquotaIpi  > 0 ? baseCalc : 0;
        item.ValorIpi    = item.AliquotaIpi  > 0 ? Math.Round(baseCalc * item.AliquotaIpi  / 100m, 2) : 0;
        // The PIS and COFINS base is set even when the rate is zero, unlike ICMS and IPI.
        item.BasePis     = baseCalc;
        // Math.Round with no mode rounds a midpoint to even, so 0.125 becomes 0.12, not 0.13.
        item.ValorPis    = Math.Round(baseCalc * item.AliquotaPis    / 100m, 2);
        item.BaseCofins  = baseCalc;
        item.ValorCofins = Math.Round(baseCalc * item.AliquotaCofins / 100m, 2);
    }

    /// <summary>NCM só dígitos (sem ponto/barra/traço) e truncado a 8 dígitos.</summary>
    private static string NormalizarNcm(string? ncm)
    {
        // Null, empty or blank input gives an empty string, never null.
        if (string.IsNullOrWhiteSpace(ncm)) return string.Empty;
        // Everything but digits is removed: "8471.30.12" becomes "84713012".
        var digits = new string(ncm.Where(char.IsDigit).ToArray());
        // Shorter results are returned as they are, with no padding: "8471.30" becomes "847130".
        if (digits.Length < 8) return digits;
        // Longer results keep the first eight digits: "8471301299" becomes "84713012".
        return digits[..8];
    }

    /// <summary>
    /// Mapeia o tipo_frete do pedido de venda (CIF/FOB/TER)
    /// para o código de modalidade do frete da NF-e.
    ///   0 - Emitente   1 - Destinatário   2 - Terceiros   9 - Sem ocorrência
    /// </summary>
    private static string MapModalidadeFrete(string tipoFrete) => tipoFrete switch
    {
        "CIF"       => "0",
        "FOB"       => "1",
        "TER"       => "2",
        _           => "9"
    };

    // Helpers
    private static T Get<T>(NpgsqlDataReader r, string col)
    {
        // GetOrdinal throws when the column is not in the result.
        int i = r.GetOrdinal(col);
        // A NULL gives default(T): 0 for decimal and null for reference types, despite the
        // non-nullable return type.
        return r.IsDBNull(i) ? default! : r.GetFieldValue<T>(i);
    }

    /// <summary>
    /// Reads a cfop_tributos row by column name, so it works with SELECT * whatever the column
    /// order, but throws when one of the named columns does not exist.
    /// </summary>
    private static ERP.Virtual.Models.Fiscal.CfopTributo MapCfopTributo(NpgsqlDataReader r)
    {
        // Local helpers capture the reader; text columns turn NULL into null.
        string? SafeStr(string c) => r.IsDBNull(r.GetOrdinal(c)) ? null : r.GetString(r.GetOrdinal(c));
        // NULL rates become 0, which AplicarTributacaoCfop reads as "no rate" for PIS and COFINS.
        decimal SafeDec(string c) => r.IsDBNull(r.GetOrdinal(c)) ? 0 : r.GetDecimal(r.GetOrdinal(c));
        // NULL reads as false.
        bool SafeBool(string c) => !r.IsDBNull(r.GetOrdinal(c)) && r.GetBoolean(r.GetOrdinal(c));
        // Text defaults: code, CFOP and description become "" and the operation type "S" when
        // NULL; id and empresa_id must be non-null or GetGuid throws.
        return new ERP.Virtual.Models.Fiscal.CfopTributo
        {
            Id               = r.GetGuid(r.GetOrdinal("id")),
            EmpresaId        = r.GetGuid(r.GetOrdinal("empresa_id")),
            Codigo           = SafeStr("codigo") ?? "",
            Cfop             = SafeStr("cfop") ?? "",
            Descricao        = SafeStr("descricao") ?? "",
            Elo              = SafeStr("elo"),
            TipoOperacao     = SafeStr("tipo_operacao") ?? "S",
            AliquotaIcms     = SafeDec("aliquota_icms"),
            AliquotaIpi      = SafeDec("aliquota_ipi"),
            CstPis           = SafeStr("cst_pis"),
            AliquotaPis      = SafeDec("aliquota_pis"),
            CstCofins        = SafeStr("cst_cofins"),
            AliquotaCofins   = SafeDec("aliquota_cofins"),
            CstIcmsConsFinal = SafeStr("cst_icms_cons_final"),
            CsosnConsFinal   = SafeStr("csosn_cons_final"),
            OrigemConsFinal  = SafeStr("origem_cons_final"),
            CstIcmsRevenda   = SafeStr("cst_icms_revenda"),
            CsosnRevenda     = SafeStr("csosn_revenda"),
            OrigemRevenda    = SafeStr("origem_revenda"),
            IsAtivo          = SafeBool("is_ativo")
        };
    }

    /// <summary>
    /// Builds a NotaFiscal from a row with the notas_fiscais columns. Required columns are read
    /// directly and throw on NULL; the ones read through SafeGetString tolerate NULL and also an
    /// absent column. Csosn, dates of cancellation and a few others are not mapped here, and Itens
    /// is left as the model creates it.
    /// </summary>
    private static NotaFiscal MapNota(NpgsqlDataReader r)
    {
        // Every decimal amount is read with GetDecimal, so a NULL amount in the table throws
        // InvalidCastException.
        var nf = new NotaFiscal
        {
            Id = r.GetGuid(r.GetOrdinal("id")),
            EmpresaId = r.GetGuid(r.GetOrdinal("empresa_id")),
            Numero = r.GetInt32(r.GetOrdinal("numero")),
            Serie = r.GetString(r.GetOrdinal("serie")),
            Modelo = r.GetString(r.GetOrdinal("modelo")),
            DataEmissao = r.GetDateTime(r.GetOrdinal("data_emissao")),
            DataSaida = r.GetDateTime(r.GetOrdinal("data_saida")),
            TipoOperacao = r.GetString(r.GetOrdinal("tipo_operacao")),
            NaturezaOperacao = r.GetString(r.GetOrdinal("natureza_operacao")),
            FinalidadeEmissao = r.GetString(r.GetOrdinal("finalidade_emissao")),
            ClienteId = r.IsDBNull(r.GetOrdinal("cliente_id")) ? (Guid?)null : r.GetGuid(r.GetOrdinal("cliente_id")),
            FornecedorId = r.IsDBNull(r.GetOrdinal("fornecedor_id")) ? (Guid?)null : r.GetGuid(r.GetOrdinal("fornecedor_id")),
            DestinatarioNome = r.GetString(r.GetOrdinal("destinatario_nome")),
            DestinatarioCpfCnpj = r.IsDBNull(r.GetOrdinal("destinatario_cpf_cnpj")) ? null : r.GetString(r.GetOrdinal("destinatario_cpf_cnpj")),
            DestinatarioEndereco = SafeGetString(r, "destinatario_endereco"),
            DestinatarioBairro = SafeGetString(r, "destinatario_bairro"),
            DestinatarioCidade = SafeGetString(r, "destinatario_cidade"),
            DestinatarioUf = SafeGetString(r, "destinatario_uf"),
            DestinatarioCep = SafeGetString(r, "destinatario_cep"),
            DestinatarioIe = SafeGetString(r, "destinatario_ie"),
            DestinatarioFone = SafeGetString(r, "destinatario_fone"),
            DestinatarioCodigoIbge = SafeGetString(r, "destinatario_codigo_ibge"),
            ValorProdutos = r.GetDecimal(r.GetOrdinal("valor_produtos")),
            ValorFrete = r.GetDecimal(r.GetOrdinal("valor_frete")),
            ValorSeguro = r.GetDecimal(r.GetOrdinal("valor_seguro")),
            ValorDesconto = r.GetDecimal(r.GetOrdinal("valor_desconto")),
            ValorOutras = r.GetDecimal(r.GetOrdinal("valor_outras")),
            ValorIpi = r.GetDecimal(r.GetOrdinal("valor_ipi")),
            ValorIcms = r.GetDecimal(r.GetOrdinal("valor_icms")),
            ValorIcmsSt = r.GetDecimal(r.GetOrdinal("valor_icms_st")),
            ValorPis = r.GetDecimal(r.GetOrdinal("valor_pis")),
            ValorCofins = r.GetDecimal(r.GetOrdinal("valor_cofins")),
            ValorTotal = r.GetDecimal(r.GetOrdinal("valor_total")),
            ModalidadeFrete = SafeGetString(r, "modalidade_frete") ?? "9",
            TransportadoraId = r.IsDBNull(r.GetOrdinal("transportadora_id")) ? (Guid?)null : r.GetGuid(r.GetOrdinal("transportadora_id")),
            TransportadoraNome = SafeGetString(r, "transportadora_nome"),
            DocumentoId = r.IsDBNull(r.GetOrdinal("documento_id")) ? (Guid?)null : r.GetGuid(r.GetOrdinal("documento_id")),
            InformacoesComplementares = SafeGetString(r, "informacoes_complementares"),
            ChaveAcesso = r.IsDBNull(r.GetOrdinal("chave_acesso")) ? null : r.GetString(r.GetOrdinal("chave_acesso")),
            Protocolo = r.IsDBNull(r.GetOrdinal("protocolo")) ? null : r.GetString(r.GetOrdinal("protocolo")),
            DataAutorizacao = r.IsDBNull(r.GetOrdinal("data_autorizacao")) ? null : r.GetDateTime(r.GetOrdinal("data_autorizacao")),
            MotivoRejeicao = SafeGetString(r, "motivo_rejeicao"),
            RetornoSefaz = SafeGetString(r, "retorno_sefaz"),
            CodigoRetorno = SafeGetString(r, "codigo_retorno"),
            Status = r.GetString(r.GetOrdinal("status")),
            DocumentoTipo = r.IsDBNull(r.GetOrdinal("documento_tipo")) ? null : r.GetString(r.GetOrdinal("documento_tipo")),
            DocumentoNumero = r.IsDBNull(r.GetOrdinal("documento_numero")) ? null : r.GetString(r.GetOrdinal("documento_numero")),
            Observacoes = r.IsDBNull(r.GetOrdinal("observacoes")) ? null : r.GetString(r.GetOrdinal("observacoes")),
            CreatedAt = r.GetDateTime(r.GetOrdinal("created_at")),
            CriadoPor = r.IsDBNull(r.GetOrdinal("criado_por")) ? null : r.GetString(r.GetOrdinal("criado_por"))
        };

        // Compatibilidade: se o bairro está vazio e o endereço vem colado
        // na mesma linha ("Rua X - Bairro Y"), separamos pelo " - ".
        if (string.IsNullOrWhiteSpace(nf.DestinatarioBairro) && !string.IsNullOrWhiteSpace(nf.DestinatarioEndereco))
        {
            // Only the first " - " splits the text, compared ordinally: "Rua X, 10 - Centro -
            // Bloco B" gives address "Rua X, 10" and district "Centro - Bloco B".
            var idx = nf.DestinatarioEndereco.IndexOf(" - ", StringComparison.Ordinal);
            // Requiring idx > 0 leaves text starting with " - " unsplit, so the address never
            // becomes empty.
            if (idx > 0)
            {
                // The split changes only the object in memory; the stored row stays as it is until
                // the note is saved again.
                nf.DestinatarioBairro   = nf.DestinatarioEndereco[(idx + 3)..].Trim();
                nf.DestinatarioEndereco = nf.DestinatarioEndereco[..idx].Trim();
            }
        }

        // A stored district is never replaced by this split.
        return nf;
    }

    /// <summary>
    /// Builds a NotaFiscalItem from a notas_fiscais_itens row; columns read with GetString,
    /// GetDecimal or GetInt32 must be non-null, while the ids and the CFOP, CST, NCM columns become
    /// null on NULL. The last four columns go through SafeGetString and also tolerate absence.
    /// </summary>
    private static NotaFiscalItem MapItem(NpgsqlDataReader r) => new NotaFiscalItem
    {
        Id = r.GetGuid(r.GetOrdinal("id")),
        NotaFiscalId = r.GetGuid(r.GetOrdinal("nota_fiscal_id")),
        Item = r.GetInt32(r.GetOrdinal("item")),
        ProdutoId = r.IsDBNull(r.GetOrdinal("produto_id")) ? (Guid?)null : r.GetGuid(r.GetOrdinal("produto_id")),
        ProdutoCodigo = r.IsDBNull(r.GetOrdinal("produto_codigo")) ? "" : r.GetString(r.GetOrdinal("produto_codigo")),
        ProdutoNome = r.GetString(r.GetOrdinal("produto_nome")),
        Ncm = r.IsDBNull(r.GetOrdinal("ncm")) ? null : r.GetString(r.GetOrdinal("ncm")),
        Cfop = r.IsDBNull(r.GetOrdinal("cfop")) ? null : r.GetString(r.GetOrdinal("cfop")),
        Cst = r.IsDBNull(r.GetOrdinal("cst")) ? null : r.GetString(r.GetOrdinal("cst")),
        Unidade = r.GetString(r.GetOrdinal("unidade")),
        Quantidade = r.GetDecimal(r.GetOrdinal("quantidade")),
        ValorUnitario = r.GetDecimal(r.GetOrdinal("valor_unitario")),
        PercentualDesconto = r.GetDecimal(r.GetOrdinal("percentual_desconto")),
        ValorDesconto = r.GetDecimal(r.GetOrdinal("valor_desconto")),
        ValorTotal = r.GetDecimal(r.GetOrdinal("valor_total")),
        BaseIcms = r.GetDecimal(r.GetOrdinal("base_icms")),
        AliquotaIcms = r.GetDecimal(r.GetOrdinal("aliquota_icms")),
        ValorIcms = r.GetDecimal(r.GetOrdinal("valor_icms")),
        BaseIpi = r.GetDecimal(r.GetOrdinal("base_ipi")),
        AliquotaIpi = r.GetDecimal(r.GetOrdinal("aliquota_ipi")),
        ValorIpi = r.GetDecimal(r.GetOrdinal("valor_ipi")),
        BasePis = r.GetDecimal(r.GetOrdinal("base_pis")),
        AliquotaPis = r.GetDecimal(r.GetOrdinal("aliquota_pis")),
        ValorPis = r.GetDecimal(r.GetOrdinal("valor_pis")),
        BaseCofins = r.GetDecimal(r.GetOrdinal("base_cofins")),
        AliquotaCofins = r.GetDecimal(r.GetOrdinal("aliquota_cofins")),
        ValorCofins = r.GetDecimal(r.GetOrdinal("valor_cofins")),
        PedidoItemId = r.IsDBNull(r.GetOrdinal("pedido_item_id")) ? (Guid?)null : r.GetGuid(r.GetOrdinal("pedido_item_id")),
        TesId = r.IsDBNull(r.GetOrdinal("tes_id")) ? (Guid?)null : r.GetGuid(r.GetOrdinal("tes_id")),
        Origem = SafeGetString(r, "origem"),
        Cest = SafeGetString(r, "cest"),
        CstPis = SafeGetString(r, "cst_pis"),
        CstCofins = SafeGetString(r, "cst_cofins")
    };

    /// <summary>
    /// Returns null both for SQL NULL and when the column is not in the result at all, since
    /// GetOrdinal throws in that case and the exception is swallowed.
    /// </summary>
    private static string? SafeGetString(NpgsqlDataReader r, string col)
    {
        // Any exception is swallowed, so a non-text column read here also yields null instead of
        // an error.
        try
        {
            var idx = r.GetOrdinal(col);
            return r.IsDBNull(idx) ? null : r.GetString(idx);
        }
        catch
        {
            // Callers cannot tell a missing column from a NULL value.
            return null;
        }
    }

    /// <summary>
    /// Separa endereco no formato "Rua da Praia 211 - Centro" em
    /// (endereco: "Rua da Praia 211", bairro: "Centro").
    /// Se já vier bairro separado ou não tiver " - ", retorna o original.
    /// </summary>
    private static (string? endereco, string? bairro) SepararEnderecoBairro(string? endCompleto, string? bairroSalvo)
    {
        // A saved district wins and both inputs come back untouched.
        if (!string.IsNullOrWhiteSpace(bairroSalvo)) return (endCompleto, bairroSalvo);
        // A null or blank address also comes back unchanged, together with the empty district.
        if (string.IsNullOrWhiteSpace(endCompleto))  return (endCompleto, bairroSalvo);

        // This IndexOf overload uses the current culture, unlike the ordinal search in MapNota.
        var idx = endCompleto.IndexOf(" - ");
        if (idx > 0)
        {
            var rua   = endCompleto[..idx].Trim();
            var bairro = endCompleto[(idx + 3)..].Trim();
            return (rua, bairro);
        }
        // With no separator the district is null: ("Rua da Praia 211", null) stays ("Rua da Praia
        // 211", null).
        return (endCompleto, null);
    }

    /// <summary>
    /// Stores the XML text and overwrites any earlier value, whatever the status. An unknown id
    /// changes nothing without error.
    /// </summary>
    public async Task SalvarXmlAutorizado(Guid notaId, string xml)
    {
        await using var conn = new NpgsqlConnection(_connectionString);
        await conn.OpenAsync();
        // Only xml_autorizado and updated_at change; status and protocol are set by AlterarStatus.
        await using var cmd = new NpgsqlCommand(
            "UPDATE notas_fiscais SET xml_autorizado = @xml, updated_at = NOW() WHERE id = @id", conn);
        cmd.Parameters.AddWithValue("@id", notaId);
        cmd.Parameters.AddWithValue("@xml", xml);
        await cmd.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// Records the code and text of the last SEFAZ reply, replacing earlier ones. A null argument
    /// clears its column, and an unknown id raises no error.
    /// </summary>
    public async Task GravarRetornoSefaz(Guid notaId, string? codigoRetorno, string? retornoSefaz)
    {
        await using var conn = new NpgsqlConnection(_connectionString);
        await conn.OpenAsync();
        await using var cmd = new NpgsqlCommand(
            @"UPDATE notas_fiscais
                                 SET codigo_retorno = @cod, retorno_sefaz = @ret, updated_at = NOW()
                                 WHERE id = @id", conn);
        cmd.Parameters.AddWithValue("@id",  notaId);
        // The cast to object is needed because string and DBNull have no common type for ??.
        cmd.Parameters.AddWithValue("@cod", codigoRetorno  ?? (object)DBNull.Value);
        cmd.Parameters.AddWithValue("@ret", retornoSefaz   ?? (object)DBNull.Value);
        await cmd.ExecuteNonQueryAsync();
    }
}
