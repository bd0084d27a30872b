/*
 * Stores and reads service invoices and their lines in PostgreSQL through Npgsql, each public
 * method opening its own connection from one connection string and closing it before it returns.
 * Reads build a row with Map over the shared Select() column list, and the list and by-id reads
 * then fill its lines through ListarItensPorNfse. Numbering is computed as MAX+1, first as a
 * suggestion and then again inside Inserir under a table lock, which can change the numbers the
 * caller proposed. After insertion the row is changed in separate steps: Atualizar rewrites
 * editable data, SalvarRetornoEmissor records the emitter's answer and MarcarCancelada flags
 * cancellation.
 */
using Npgsql;
using System.Text;
using ERP.Virtual.Data;
using ERP.Virtual.Models.Fiscal;

namespace ERP.Virtual.Repositories.Fiscal;

/// <summary>
/// No connection or transaction lives across two calls, so a header write and the writes of its
/// lines are separate commits unless a caller wraps them.
/// </summary>
public class NfseRepository : INfseRepository
{
    /// <summary>
    /// The connection string is taken once, at construction, and is the only state the methods
    /// share; every call builds and disposes its own connection from it.
    /// </summary>
    private readonly string _cs;
    public NfseRepository(IDbConnectionFactory f) => _cs = f.GetConnectionString();

    // ── Leituras ──────────────────────────────────────────────────────────────

    public async Task<IEnumerable<NotaFiscalServico>> ListarPorEmpresa(
        Guid empresaId, string? status = null, DateTime? dataInicio = null,
        DateTime? dataFim = null, string? filtro = null)
    {
        // Each optional filter adds a WHERE clause and, under the same test, its parameter; the
        // conditions that build the clauses and those that add the parameters must stay paired, or
        // the SQL names a parameter that was never added.
        var lista = new List<NotaFiscalServico>();
        await using var conn = new NpgsqlConnection(_cs);
        await conn.OpenAsync();
        // Only fixed SQL fragments are appended to this builder; every caller-supplied value
        // travels as a parameter.
        var where = new StringBuilder("WHERE empresa_id = @EmpresaId");
        // A status that is empty or only whitespace counts as no filter, the same as null.
        if (!string.IsNullOrWhiteSpace(status))     where.Append(" AND status = @Status");
        if (dataInicio.HasValue)                    where.Append(" AND data_emissao >= @DataInicio");
        if (dataFim.HasValue)                       where.Append(" AND data_emissao <= @DataFim");
        // The text filter matches any of three columns, case-insensitively through ILIKE; a row
        // whose three columns are all NULL never matches.
        if (!string.IsNullOrWhiteSpace(filtro))
            where.Append(" AND (tomador_nome ILIKE @Filtro OR numero_nfse ILIKE @Filtro OR chave_acesso ILIKE @Filtro)");

        // Select() ends with FROM nfse, so the WHERE text goes right after it. Rows come newest
        // emission first, ties broken by higher number, and at most 500 come back.
        await using var cmd = new NpgsqlCommand(
            $"{Select()} {where} ORDER BY data_emissao DESC, numero DESC LIMIT 500", conn);
        cmd.Parameters.AddWithValue("@EmpresaId", empresaId);
        if (!string.IsNullOrWhiteSpace(status))   cmd.Parameters.AddWithValue("@Status",     status);
        if (dataInicio.HasValue)                  cmd.Parameters.AddWithValue("@DataInicio", dataInicio.Value);
        // The end date is made inclusive: a dataFim at midnight of day D becomes 23:59:59 of D, so
        // emissions during the whole of D pass the <= test.
        if (dataFim.HasValue)                     cmd.Parameters.AddWithValue("@DataFim",    dataFim.Value.AddDays(1).AddSeconds(-1));
        // Wrapping in % turns the filter into a substring match: "ana" becomes "%ana%" and matches
        // any of the three columns containing it.
        if (!string.IsNullOrWhiteSpace(filtro))   cmd.Parameters.AddWithValue("@Filtro",     $"%{filtro}%");

        // All header rows are read into the list before any lines are loaded; each
        // ListarItensPorNfse call then opens one more connection and runs one query, so a full
        // page of 500 invoices costs up to 500 extra queries.
        await using var r = await cmd.ExecuteReaderAsync();
        while (await r.ReadAsync()) lista.Add(Map(r));
        // Each invoice carries its lines, so editing, viewing and emitting see them.
        foreach (var n in lista) n.Itens.AddRange(await ListarItensPorNfse(n.Id));
        // With no match the result is an empty list, never null.
        return lista;
    }

    /// <summary>
    /// Returns null when no row has this id; otherwise the invoice comes back with its lines,
    /// loaded on a second connection while this reader is still open.
    /// </summary>
    public async Task<NotaFiscalServico?> ObterPorId(Guid id)
    {
        await using var conn = new NpgsqlConnection(_cs);
        await conn.OpenAsync();
        await using var cmd = new NpgsqlCommand(Select() + " WHERE id = @id", conn);
        cmd.Parameters.AddWithValue("@id", id);
        await using var r = await cmd.ExecuteReaderAsync();
        // No row means no invoice; nothing else is read or loaded.
        if (!await r.ReadAsync()) return null;
        var nfse = Map(r);
        nfse.Itens.AddRange(await ListarItensPorNfse(id));
        return nfse;
    }

    /// <summary>
    /// Unlike ObterPorId, this leaves Itens as the model creates it. The query has no ORDER BY, so
    /// if several rows share a key, which one is returned is not defined. The key column is only
    /// filled by SalvarRetornoEmissor, so an invoice without a saved emitter answer is not found
    /// here.
    /// </summary>
    public async Task<NotaFiscalServico?> ObterPorChave(string chaveAcesso)
    {
        await using var conn = new NpgsqlConnection(_cs);
        await conn.OpenAsync();
        await using var cmd = new NpgsqlCommand(Select() + " WHERE chave_acesso = @chave", conn);
        cmd.Parameters.AddWithValue("@chave", chaveAcesso);
        await using var r = await cmd.ExecuteReaderAsync();
        return await r.ReadAsync() ? Map(r) : null;
    }

    /// <summary>
    /// Same shape as ObterPorChave: first matching row, lines not loaded, null when the service
    /// order has no invoice.
    /// </summary>
    public async Task<NotaFiscalServico?> ObterPorOrdemServico(Guid ordemServicoId)
    {
        await using var conn = new NpgsqlConnection(_cs);
        await conn.OpenAsync();
        await using var cmd = new NpgsqlCommand(Select() + " WHERE ordem_servico_id = @osId", conn);
        cmd.Parameters.AddWithValue("@osId", ordemServicoId);
        await using var r = await cmd.ExecuteReaderAsync();
        return await r.ReadAsync() ? Map(r) : null;
    }

    /// <summary>
    /// Lines come sorted by their ordem column. Fields are read by position, so the indexes below
    /// must follow the SELECT column order.
    /// </summary>
    public async Task<IEnumerable<ItemServico>> ListarItensPorNfse(Guid nfseId)
    {
        var lista = new List<ItemServico>();
        await using var conn = new NpgsqlConnection(_cs);
        await conn.OpenAsync();
        await using var cmd = new NpgsqlCommand(
            "SELECT id, nfse_id, ordem, descricao, quantidade, valor_unitario, valor_desconto, valor_total FROM nfse_itens WHERE nfse_id = @id ORDER BY ordem", conn);
        cmd.Parameters.AddWithValue("@id", nfseId);
        await using var r = await cmd.ExecuteReaderAsync();
        // Only valor_desconto is null-checked and becomes 0; the other columns are read directly
        // and are expected to be non-null.
        while (await r.ReadAsync())
            lista.Add(new ItemServico
            {
                Id            = r.GetGuid(0), NfseId = r.GetGuid(1),
                Ordem         = r.GetInt32(2),     Descricao  = r.GetString(3),
                Quantidade    = r.GetDecimal(4),   ValorUnitario = r.GetDecimal(5),
                ValorDesconto = r.IsDBNull(6) ? 0 : r.GetDecimal(6),
                ValorTotal    = r.GetDecimal(7)
            });
        // An invoice without lines gives an empty list.
        return lista;
    }

    // ── Numeração ─────────────────────────────────────────────────────────────

    public async Task<int> ObterProximoNumero(Guid empresaId, string serie)
    {
        // The number is counted per company and per series, so each series of a company has its
        // own sequence.
        await using var conn = new NpgsqlConnection(_cs);
        await conn.OpenAsync();
        // The next number is MAX+1 within the company and series, and it starts at 1 when none
        // exist. Nothing reserves it here; Inserir replaces it when another invoice took it first.
        // Cancelled rows still count toward MAX, so their numbers are never reused.
        await using var cmd = new NpgsqlCommand(
            "SELECT COALESCE(MAX(numero),0)+1 FROM nfse WHERE empresa_id=@eid AND serie=@serie", conn);
        cmd.Parameters.AddWithValue("@eid", empresaId);
        cmd.Parameters.AddWithValue("@serie", serie);
        // Convert.ToInt32 turns the boxed scalar into int. Example: stored numbers 1, 2 and 7 in
        // the series give 8; the gaps 3 to 6 are never handed out.
        return Convert.ToInt32(await cmd.ExecuteScalarAsync());
    }

    /// <summary>
    /// The DPS counter is per company across every series, unlike numero: if series A reaches DPS
    /// 10 and series B reaches 12, the next DPS is 13 whichever series the invoice uses.
    /// </summary>
    public async Task<long> ObterProximoNumeroDps(Guid empresaId)
    {
        await using var conn = new NpgsqlConnection(_cs);
        await conn.OpenAsync();
        await using var cmd = new NpgsqlCommand(
            "SELECT COALESCE(MAX(numero_dps),0)+1 FROM nfse WHERE empresa_id=@eid", conn);
        cmd.Parameters.AddWithValue("@eid", empresaId);
        // Read as Int64 to match the way Map reads numero_dps.
        return Convert.ToInt64(await cmd.ExecuteScalarAsync());
    }

    // ── Escrita ───────────────────────────────────────────────────────────────

    /// <summary>
    /// A number or DPS number already stored by another invoice of the company is replaced by the
    /// next free one, so invoices opened at the same time do not share a number.
    /// </summary>
    public async Task Inserir(NotaFiscalServico n)
    {
        // The caller's proposed Numero and NumeroDps are checked and possibly changed on the
        // object itself before the row is written.
        await using var conn = new NpgsqlConnection(_cs);
        await conn.OpenAsync();
        // The table lock is held until this transaction ends. SHARE ROW EXCLUSIVE conflicts with
        // itself and with the ROW EXCLUSIVE lock that INSERT, UPDATE and DELETE take, so while one
        // Inserir runs, other inserts and updates on nfse wait; plain SELECTs still go on. If any
        // step throws before commit, disposing the transaction rolls it back, nothing is stored
        // and the lock is released.
        await using var tx = await conn.BeginTransactionAsync();
        // Concurrent inserts wait on this lock, so each one sees the numbers stored before it.
        await using (var lockCmd = new NpgsqlCommand("LOCK TABLE nfse IN SHARE ROW EXCLUSIVE MODE", conn, tx))
            await lockCmd.ExecuteNonQueryAsync();
        // Each CASE keeps the proposed value if it is free and otherwise jumps past the current
        // maximum. Example: series numbers 1 to 5 stored, proposal 5 gives 6, while proposal 9 is
        // kept as 9 because no row has it; the DPS number follows the same rule over the whole
        // company.
        await using (var numCmd = new NpgsqlCommand(@"
                SELECT CASE WHEN EXISTS (SELECT 1 FROM nfse WHERE empresa_id=@eid AND serie=@serie AND numero=@numero)
                            THEN (SELECT COALESCE(MAX(numero),0)+1 FROM nfse WHERE empresa_id=@eid AND serie=@serie) ELSE @numero END,
                       CASE WHEN EXISTS (SELECT 1 FROM nfse WHERE empresa_id=@eid AND numero_dps=@numeroDps)
                            THEN (SELECT COALESCE(MAX(numero_dps),0)+1 FROM nfse WHERE empresa_id=@eid) ELSE @numeroDps END", conn, tx))
        {
            numCmd.Parameters.AddWithValue("@eid", n.EmpresaId);
            numCmd.Parameters.AddWithValue("@serie", n.Serie);
            numCmd.Parameters.AddWithValue("@numero", n.Numero);
            numCmd.Parameters.AddWithValue("@numeroDps", n.NumeroDps);
            // The block scope disposes this reader before the INSERT runs, since a connection can
            // serve only one open reader at a time.
            await using var r = await numCmd.ExecuteReaderAsync();
            await r.ReadAsync();
            // Writing the results back into n lets AddParams send the final numbers and lets the
            // caller see what was actually stored.
            n.Numero = r.GetInt32(0);
            n.NumeroDps = r.GetInt64(1);
        }
        // The insert runs in the same transaction, so the numbers chosen above are still unused
        // when the row lands; if the insert fails, the transaction is rolled back and nothing is
        // stored.
        await using var cmd = new NpgsqlCommand(SqlInsert(), conn, tx);
        AddParams(cmd, n);
        await cmd.ExecuteNonQueryAsync();
        // Committing releases the lock. Lines are not written here; they go through InserirItem in
        // their own calls.
        await tx.CommitAsync();
    }

    /// <summary>
    /// AddParams fills the full parameter set, but SqlUpdate only rewrites recipient, service, tax,
    /// value, xml_dps and alteration fields; id, company, numbers, series, status, emission date,
    /// creation audit and emitter-answer columns stay as stored. An unknown id updates no row and
    /// raises no error.
    /// </summary>
    public async Task Atualizar(NotaFiscalServico n)
    {
        await using var conn = new NpgsqlConnection(_cs);
        await conn.OpenAsync();
        await using var cmd = new NpgsqlCommand(SqlUpdate(), conn);
        AddParams(cmd, n);
        await cmd.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// Inserts one line exactly as given, including its id and ValorTotal, which is stored without
    /// being recomputed from quantity, price and discount.
    /// </summary>
    public async Task InserirItem(ItemServico item)
    {
        await using var conn = new NpgsqlConnection(_cs);
        await conn.OpenAsync();
        await using var cmd = new NpgsqlCommand(@"
                INSERT INTO nfse_itens(id, nfse_id, ordem, descricao, quantidade, valor_unitario, valor_desconto, valor_total)
                VALUES(@id,@nfseId,@ordem,@desc,@qtd,@vUnit,@vDesc,@vTot)", conn);
        cmd.Parameters.AddWithValue("@id",        item.Id);
        cmd.Parameters.AddWithValue("@nfseId",    item.NfseId);
        cmd.Parameters.AddWithValue("@ordem",     item.Ordem);
        cmd.Parameters.AddWithValue("@desc",      item.Descricao);
        cmd.Parameters.AddWithValue("@qtd",       item.Quantidade);
        cmd.Parameters.AddWithValue("@vUnit",     item.ValorUnitario);
        cmd.Parameters.AddWithValue("@vDesc",     item.ValorDesconto);
        cmd.Parameters.AddWithValue("@vTot",      item.ValorTotal);
        await cmd.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// Removes every line of the invoice at once; with no lines it changes nothing. It runs on its
    /// own connection, apart from any later InserirItem calls.
    /// </summary>
    public async Task ExcluirItens(Guid nfseId)
    {
        await using var conn = new NpgsqlConnection(_cs);
        await conn.OpenAsync();
        await using var cmd = new NpgsqlCommand("DELETE FROM nfse_itens WHERE nfse_id=@id", conn);
        cmd.Parameters.AddWithValue("@id", nfseId);
        await cmd.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// Every answer column is overwritten in one UPDATE: a null argument writes NULL and clears
    /// what was stored before rather than keeping it.
    /// </summary>
    public async Task SalvarRetornoEmissor(
        Guid id, string? codigoRetorno, string status,
        string? numeroNfse, string? chaveAcesso, string? codVerif,
        string? xmlNfse, string? qrCode, string? urlNfse, string? retornoRaw)
    {
        await using var conn = new NpgsqlConnection(_cs);
        await conn.OpenAsync();
        await using var cmd = new NpgsqlCommand(@"
                UPDATE nfse SET
                    codigo_retorno     = @cod,
                    status             = @status,
                    numero_nfse        = @num,
                    chave_acesso       = @chave,
                    codigo_verificacao = @codVerif,
                    xml_nfse           = @xml,
                    qr_code            = @qr,
                    url_nfse           = @url,
                    retorno_emissor    = @retorno,
                    alterado_em        = @agora
                WHERE id = @id", conn);
        cmd.Parameters.AddWithValue("@cod",     codigoRetorno  ?? (object)DBNull.Value);
        cmd.Parameters.AddWithValue("@status",  status);
        cmd.Parameters.AddWithValue("@num",     numeroNfse     ?? (object)DBNull.Value);
        cmd.Parameters.AddWithValue("@chave",   chaveAcesso    ?? (object)DBNull.Value);
        cmd.Parameters.AddWithValue("@codVerif",codVerif       ?? (object)DBNull.Value);
        cmd.Parameters.AddWithValue("@xml",     xmlNfse        ?? (object)DBNull.Value);
        cmd.Parameters.AddWithValue("@qr",      qrCode         ?? (object)DBNull.Value);
        cmd.Parameters.AddWithValue("@url",     urlNfse        ?? (object)DBNull.Value);
        cmd.Parameters.AddWithValue("@retorno", retornoRaw     ?? (object)DBNull.Value);
        // The change time is the server's local clock at this call, not a value from the caller.
        cmd.Parameters.AddWithValue("@agora",   DateTime.Now);
        cmd.Parameters.AddWithValue("@id",      id);
        await cmd.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// Cancellation keeps the row and sets the status to the literal 'cancelada'; the cancellation
    /// date comes from the caller, while alterado_em takes the current local time.
    /// </summary>
    public async Task MarcarCancelada(Guid id, string motivo, DateTime dataCancelamento)
    {
        await using var conn = new NpgsqlConnection(_cs);
        await conn.OpenAsync();
        await using var cmd = new NpgsqlCommand(@"
                UPDATE nfse SET status='cancelada', motivo_cancelamento=@motivo,
                    data_cancelamento=@data, alterado_em=@agora
                WHERE id=@id", conn);
        cmd.Parameters.AddWithValue("@motivo", motivo);
        cmd.Parameters.AddWithValue("@data",   dataCancelamento);
        cmd.Parameters.AddWithValue("@agora",  DateTime.Now);
        cmd.Parameters.AddWithValue("@id",     id);
        await cmd.ExecuteNonQueryAsync();
    }

    // ── Helpers ───────────────────────────────────────────────────────────────

    static string Select() => @"
            SELECT id, empresa_id, numero, serie, numero_dps, ambiente,
                   status, chave_acesso, codigo_verificacao, numero_nfse,
                   data_emissao, data_competencia, data_cancelamento,
                   cliente_id, ordem_servico_id,
                   tomador_nome, tomador_cpf_cnpj, tomador_im, tomador_email,
                   tomador_logradouro, tomador_numero, tomador_complemento,
                   tomador_bairro, tomador_cidade, tomador_uf, tomador_cep,
                   tomador_codigo_ibge, tomador_fone,
                   codigo_tributacao_nacional, codigo_tributacao_municipal,
                   cnae, descricao_servico,
                   codigo_ibge_local_prestacao, cidade_local_prestacao,
                   informacoes_complementares,
                   valor_servico, valor_desconto, valor_deducoes,
                   aliquota_iss, valor_iss, iss_retido,
                   aliquota_pis, valor_pis,
                   aliquota_cofins, valor_cofins,
                   aliquota_csll, valor_csll,
                   aliquota_irrf, valor_irrf,
                   aliquota_inss, valor_inss,
                   xml_dps, xml_nfse, qr_code, url_nfse,
                   codigo_retorno, retorno_emissor, motivo_cancelamento, motivo_rejeicao,
                   criado_em, alterado_em, criado_por, alterado_por
            FROM nfse";

    /// <summary>
    /// Emitter-answer and cancellation columns, and alterado_em and alterado_por, are left out, so
    /// a new row starts with whatever the table gives them until SalvarRetornoEmissor,
    /// MarcarCancelada or Atualizar sets them.
    /// </summary>
    static string SqlInsert() => @"
            INSERT INTO nfse (
                id, empresa_id, numero, serie, numero_dps, ambiente, status,
                cliente_id, ordem_servico_id,
                tomador_nome, tomador_cpf_cnpj, tomador_im, tomador_email,
                tomador_logradouro, tomador_numero, tomador_complemento,
                tomador_bairro, tomador_cidade, tomador_uf, tomador_cep,
                tomador_codigo_ibge, tomador_fone,
                codigo_tributacao_nacional, codigo_tributacao_municipal,
                cnae, descricao_servico,
                codigo_ibge_local_prestacao, cidade_local_prestacao,
                informacoes_complementares,
                data_emissao, data_competencia,
                valor_servico, valor_desconto, valor_deducoes,
                aliquota_iss, valor_iss, iss_retido,
                aliquota_pis, valor_pis,
                aliquota_cofins, valor_cofins,
                aliquota_csll, valor_csll,
                aliquota_irrf, valor_irrf,
                aliquota_inss, valor_inss,
                xml_dps, criado_em, criado_por
            ) VALUES (
                @id, @empresaId, @numero, @serie, @numeroDps, @ambiente, @status,
                @clienteId, @ordemServicoId,
                @tomNome, @tomCpfCnpj, @tomIm, @tomEmail,
                @tomLogr, @tomNro, @tomComp,
                @tomBairro, @tomCidade, @tomUf, @tomCep,
                @tomIbge, @tomFone,
                @codTribNac, @codTribMun,
                @cnae, @descServico,
                @ibgeLocal, @cidadeLocal,
                @infoCompl,
                @dataEmissao, @dataCompetencia,
                @vServico, @vDesconto, @vDeducoes,
                @aliqIss, @vIss, @issRetido,
                @aliqPis, @vPis,
                @aliqCofins, @vCofins,
                @aliqCsll, @vCsll,
                @aliqIrrf, @vIrrf,
                @aliqInss, @vInss,
                @xmlDps, @criadoEm, @criadoPor
            )";

    /// <summary>
    /// Its placeholders use the same names as SqlInsert, which lets one AddParams serve both
    /// statements.
    /// </summary>
    static string SqlUpdate() => @"
            UPDATE nfse SET
                tomador_nome=@tomNome, tomador_cpf_cnpj=@tomCpfCnpj, tomador_im=@tomIm,
                tomador_email=@tomEmail, tomador_logradouro=@tomLogr, tomador_numero=@tomNro,
                tomador_complemento=@tomComp, tomador_bairro=@tomBairro,
                tomador_cidade=@tomCidade, tomador_uf=@tomUf, tomador_cep=@tomCep,
                tomador_codigo_ibge=@tomIbge, tomador_fone=@tomFone,
                codigo_tributacao_nacional=@codTribNac, codigo_tributacao_municipal=@codTribMun,
                cnae=@cnae, descricao_servico=@descServico,
                codigo_ibge_local_prestacao=@ibgeLocal, cidade_local_prestacao=@cidadeLocal,
                informacoes_complementares=@infoCompl,
                data_competencia=@dataCompetencia,
                valor_servico=@vServico, valor_desconto=@vDesconto, valor_deducoes=@vDeducoes,
                aliquota_iss=@aliqIss, valor_iss=@vIss, iss_retido=@issRetido,
                aliquota_pis=@aliqPis, valor_pis=@vPis,
                aliquota_cofins=@aliqCofins, valor_cofins=@vCofins,
                aliquota_csll=@aliqCsll, valor_csll=@vCsll,
                aliquota_irrf=@aliqIrrf, valor_irrf=@vIrrf,
                aliquota_inss=@aliqInss, valor_inss=@vInss,
                xml_dps=@xmlDps, alterado_em=@alteradoEm, alterado_por=@alteradoPor
            WHERE id=@id";

    /// <summary>
    /// Adds the parameters of both the insert and the update, so each statement receives some it
    /// does not use. Optional members go through a cast to object and fall back to DBNull.Value,
    /// because ADO.NET sends SQL NULL only for DBNull.Value, not for a plain null.
    /// </summary>
    static void AddParams(NpgsqlCommand cmd, NotaFiscalServico n)
    {
        cmd.Parameters.AddWithValue("@id",               n.Id);
        cmd.Parameters.AddWithValue("@empresaId",        n.EmpresaId);
        cmd.Parameters.AddWithValue("@numero",           n.Numero);
        cmd.Parameters.AddWithValue("@serie",            n.Serie);
        cmd.Parameters.AddWithValue("@numeroDps",        n.NumeroDps);
        cmd.Parameters.AddWithValue("@ambiente",         n.Ambiente);
        cmd.Parameters.AddWithValue("@status",           n.Status);
        // The cast to object? lets ?? combine a nullable Guid with DBNull, which have no common
        // type otherwise.
        cmd.Parameters.AddWithValue("@clienteId",        (object?)n.ClienteId      ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@ordemServicoId",   (object?)n.OrdemServicoId ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@tomNome",          n.TomadorNome);
        cmd.Parameters.AddWithValue("@tomCpfCnpj",       (object?)n.TomadorCpfCnpj  ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@tomIm",            (object?)n.TomadorIm       ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@tomEmail",         (object?)n.TomadorEmail    ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@tomLogr",          (object?)n.TomadorLogradouro ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@tomNro",           (object?)n.TomadorNumero   ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@tomComp",          (object?)n.TomadorComplemento ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@tomBairro",        (object?)n.TomadorBairro   ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@tomCidade",        (object?)n.TomadorCidade   ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@tomUf",            (object?)n.TomadorUf       ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@tomCep",           (object?)n.TomadorCep      ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@tomIbge",          (object?)n.TomadorCodigoIbge ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@tomFone",          (object?)n.TomadorFone     ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@codTribNac",       (object?)n.CodigoTributacaoNacional ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@codTribMun",       (object?)n.CodigoTributacaoMunicipal ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@cnae",             (object?)n.Cnae            ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@descServico",      (object?)n.DescricaoServico ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@ibgeLocal",        (object?)n.CodigoIbgeLocalPrestacao ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@cidadeLocal",      (object?)n.CidadeLocalPrestacao ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@infoCompl",        (object?)n.InformacoesComplementares ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@dataEmissao",      n.DataEmissao);
        cmd.Parameters.AddWithValue("@dataCompetencia",  n.DataCompetencia);
        cmd.Parameters.AddWithValue("@vServico",         n.ValorServico);
        cmd.Parameters.AddWithValue("@vDesconto",        n.ValorDesconto);
        cmd.Parameters.AddWithValue("@vDeducoes",        n.ValorDeducoes);
        cmd.Parameters.AddWithValue("@aliqIss",          n.AliquotaIss);
        cmd.Parameters.AddWithValue("@vIss",             n.ValorIss);
        cmd.Parameters.AddWithValue("@issRetido",        n.IssRetido);
        cmd.Parameters.AddWithValue("@aliqPis",          n.AliquotaPis);
        cmd.Parameters.AddWithValue("@vPis",             n.ValorPis);
        cmd.Parameters.AddWithValue("@aliqCofins",       n.AliquotaCofins);
        cmd.Parameters.AddWithValue("@vCofins",          n.ValorCofins);
        cmd.Parameters.AddWithValue("@aliqCsll",         n.AliquotaCsll);
        cmd.Parameters.AddWithValue("@vCsll",            n.ValorCsll);
        cmd.Parameters.AddWithValue("@aliqIrrf",         n.AliquotaIrrf);
        cmd.Parameters.AddWithValue("@vIrrf",            n.ValorIrrf);
        cmd.Parameters.AddWithValue("@aliqInss",         n.AliquotaInss);
        cmd.Parameters.AddWithValue("@vInss",            n.ValorInss);
        cmd.Parameters.AddWithValue("@xmlDps",           (object?)n.XmlDps ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@criadoEm",         (object?)n.CriadoEm ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@criadoPor",        (object?)n.CriadoPor ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@alteradoEm",       (object?)n.AlteradoEm ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@alteradoPor",      (object?)n.AlteradoPor ?? DBNull.Value);
    }

    /// <summary>
    /// Reads columns by name through GetOrdinal, so the column order in Select() may change, but
    /// every name used here must appear there or GetOrdinal throws. The columns read with direct
    /// getters, such as id, numero, serie and the two dates, are expected to be non-null.
    /// </summary>
    static NotaFiscalServico Map(NpgsqlDataReader r)
    {
        return new NotaFiscalServico
        {
            Id                      = r.GetGuid(r.GetOrdinal("id")),
            EmpresaId               = r.GetGuid(r.GetOrdinal("empresa_id")),
            Numero                  = r.GetInt32(r.GetOrdinal("numero")),
            Serie                   = r.GetString(r.GetOrdinal("serie")),
            NumeroDps               = r.GetInt64(r.GetOrdinal("numero_dps")),
            Ambiente                = r.GetString(r.GetOrdinal("ambiente")),
            Status                  = r.GetString(r.GetOrdinal("status")),
            ChaveAcesso             = GetStr("chave_acesso"),
            CodigoVerificacao       = GetStr("codigo_verificacao"),
            NumeroNfse              = GetStr("numero_nfse"),
            DataEmissao             = r.GetDateTime(r.GetOrdinal("data_emissao")),
            DataCompetencia         = r.GetDateTime(r.GetOrdinal("data_competencia")),
            DataCancelamento        = GetDt("data_cancelamento"),
            ClienteId               = GetGuid("cliente_id"),
            OrdemServicoId          = GetGuid("ordem_servico_id"),
            TomadorNome             = GetStr("tomador_nome") ?? string.Empty,
            TomadorCpfCnpj          = GetStr("tomador_cpf_cnpj"),
            TomadorIm               = GetStr("tomador_im"),
            TomadorEmail            = GetStr("tomador_email"),
            TomadorLogradouro       = GetStr("tomador_logradouro"),
            TomadorNumero           = GetStr("tomador_numero"),
            TomadorComplemento      = GetStr("tomador_complemento"),
            TomadorBairro           = GetStr("tomador_bairro"),
            TomadorCidade           = GetStr("tomador_cidade"),
            TomadorUf               = GetStr("tomador_uf"),
            TomadorCep              = GetStr("tomador_cep"),
            TomadorCodigoIbge       = GetStr("tomador_codigo_ibge"),
            TomadorFone             = GetStr("tomador_fone"),
            CodigoTributacaoNacional= GetStr("codigo_tributacao_nacional"),
            CodigoTributacaoMunicipal=GetStr("codigo_tributacao_municipal"),
            Cnae                    = GetStr("cnae"),
            DescricaoServico        = GetStr("descricao_servico"),
            CodigoIbgeLocalPrestacao= GetStr("codigo_ibge_local_prestacao"),
            CidadeLocalPrestacao    = GetStr("cidade_local_prestacao"),
            InformacoesComplementares=GetStr("informacoes_complementares"),
            AliquotaIss             = GetDec("aliquota_iss"),
            IssRetido               = GetBool("iss_retido"),
            AliquotaPis             = GetDec("aliquota_pis"),
            AliquotaCofins          = GetDec("aliquota_cofins"),
            AliquotaCsll            = GetDec("aliquota_csll"),
            AliquotaIrrf            = GetDec("aliquota_irrf"),
            AliquotaInss            = GetDec("aliquota_inss"),
            XmlDps                  = GetStr("xml_dps"),
            XmlNfse                 = GetStr("xml_nfse"),
            QrCode                  = GetStr("qr_code"),
            UrlNfse                 = GetStr("url_nfse"),
            CodigoRetorno           = GetStr("codigo_retorno"),
            RetornoEmissor          = GetStr("retorno_emissor"),
            MotivoCancelamento      = GetStr("motivo_cancelamento"),
            MotivoRejeicao          = GetStr("motivo_rejeicao"),
            CriadoEm                = GetDt("criado_em"),
            AlteradoEm              = GetDt("alterado_em"),
            CriadoPor               = GetStr("criado_por"),
            AlteradoPor             = GetStr("alterado_por"),
            ValorServico            = GetDec("valor_servico"),
            ValorDesconto           = GetDec("valor_desconto"),
            ValorDeducoes           = GetDec("valor_deducoes"),
            ValorIss                = GetDec("valor_iss"),
            ValorPis                = GetDec("valor_pis"),
            ValorCofins             = GetDec("valor_cofins"),
            ValorCsll               = GetDec("valor_csll"),
            ValorIrrf               = GetDec("valor_irrf"),
            ValorInss               = GetDec("valor_inss"),
        };

        // These local functions capture the reader r and are declared after the return, which C#
        // allows for local functions; a NULL text column becomes null.
        string?    GetStr(string c) { var o = r.GetOrdinal(c); return r.IsDBNull(o) ? null : r.GetString(o); }
        // A NULL decimal becomes 0, so a missing tax rate or amount reads the same as zero.
        decimal    GetDec(string c) { var o = r.GetOrdinal(c); return r.IsDBNull(o) ? 0 : r.GetDecimal(o); }
        // A NULL flag reads as false, so an unset iss_retido means not withheld.
        bool       GetBool(string c){ var o = r.GetOrdinal(c); return !r.IsDBNull(o) && r.GetBoolean(o); }
        // A NULL date becomes null, as for the cancellation date of an invoice that was never
        // cancelled.
        DateTime?  GetDt(string c)  { var o = r.GetOrdinal(c); return r.IsDBNull(o) ? null : r.GetDateTime(o); }
        // A NULL id becomes null, as for an invoice with no client or service order.
        Guid?      GetGuid(string c){ var o = r.GetOrdinal(c); return r.IsDBNull(o) ? null : r.GetGuid(o); }
    }
}
