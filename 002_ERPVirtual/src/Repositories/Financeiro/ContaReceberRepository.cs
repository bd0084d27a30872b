/*
 * Reads and writes receivable titles in contas_receber through Dapper. Each method opens and
 * disposes its own connection from the injected factory, except AtualizarBaixa, which can run on a
 * caller's connection and transaction. Every read that returns ContaReceber uses one shared
 * SELECT. Writes are split by concern: Inserir and Atualizar carry the descriptive and amount
 * fields, AtualizarBaixa records payments and recomputes saldo, and AlterarStatus changes status
 * with a reason. A dashboard summary spans receivables, payables and bank balances, and a
 * cash-flow listing is read from a view.
 */
using System.Data;
using Dapper;
using ERP.Virtual.Data;
using ERP.Virtual.Models.Financeiro;

namespace ERP.Virtual.Repositories.Financeiro;

public class ContaReceberRepository : IContaReceberRepository
{
    /// <summary>
    /// Snake_case columns are aliased to lowercase names without underscores so Dapper can match
    /// them to ContaReceber properties by name. The LEFT JOIN keeps titles that have no
    /// cliente_unidade; for those rows, both unit columns come back null. Callers append a WHERE
    /// clause directly after this text.
    /// </summary>
    private const string SelectBase = @"SELECT cr.id, cr.numero, cr.empresa_id AS empresaid,
            cr.prefixo, cr.titulo, cr.parcela, cr.tipo,
            cr.cliente_id AS clienteid, cr.cliente_codigo AS clientecodigo, cr.cliente_nome AS clientenome,
            cr.valor_original AS valororiginal, cr.valor_juros AS valorjuros, cr.valor_multa AS valormulta,
            cr.valor_desconto AS valordesconto, cr.valor_abatimento AS valorabatimento, cr.valor_acrescimo AS valoracrescimo,
            cr.valor_pago AS valorpago, cr.saldo,
            cr.data_emissao AS dataemissao, cr.data_vencimento AS datavencimento, cr.data_vencimento_real AS datavencimentoreal,
            cr.data_pagamento AS datapagamento, cr.data_credito AS datacredito, cr.data_competencia AS datacompetencia,
            cr.natureza_id AS naturezaid, cr.natureza_codigo AS naturezacodigo,
            cr.banco_id AS bancoid, cr.banco_codigo AS bancocodigo,
            cr.documento_tipo AS documentotipo, cr.documento_id AS documentoid, cr.documento_numero AS documentonumero,
            cr.condpag_id AS condpagid, cr.condpag_codigo AS condpagcodigo, cr.forma_pagamento AS formapagamento,
            cr.nosso_numero AS nossonumero, cr.seu_numero AS seunumero, cr.linha_digitavel AS linhadigitavel,
            cr.codigo_barras AS codigobarras, cr.bordero_id AS borderoid, cr.centro_custo AS centrocusto,
            cr.historico, cr.observacoes, cr.status, cr.motivo_cancelamento AS motivocancelamento,
            cr.usuario_baixa AS usuariobaixa, cr.usuario_nome AS usuarionome,
            cr.created_at AS createdat, cr.updated_at AS updatedat, cr.criado_por AS criadopor, cr.alterado_por AS alteradopor,
            cr.cliente_unidade_id AS clienteunidadeid,
            cu.identificacao AS clienteunidadeidentificacao,
            cu.nome_morador   AS clienteunidadenomemorador
            FROM contas_receber cr
            LEFT JOIN cliente_unidade cu ON cu.id = cr.cliente_unidade_id";

    /// <summary>
    /// Every method asks this factory for a new connection, so no connection state is shared
    /// between calls.
    /// </summary>
    private readonly IDbConnectionFactory _dbFactory;

    public ContaReceberRepository(IDbConnectionFactory dbFactory) => _dbFactory = dbFactory;

    public async Task<IEnumerable<ContaReceber>> ListarPorEmpresa(Guid empresaId, string? status = null,
        DateTime? dataInicio = null, DateTime? dataFim = null, string? filtro = null)
    {
        // The SQL is built by appending fixed fragments, and every value is sent as a parameter.
        // Filters whose argument is absent are left out of the query, although their parameters
        // are still bound.
        using var conn = _dbFactory.CreateConnection();
        var sql = SelectBase + " WHERE cr.empresa_id = @EmpresaId";
        if (!string.IsNullOrEmpty(status) && status != "todos") sql += " AND cr.status = @Status";
        // Both date bounds apply to data_vencimento and are inclusive. Either bound can be given
        // alone.
        if (dataInicio.HasValue) sql += " AND cr.data_vencimento >= @DataInicio";
        if (dataFim.HasValue) sql += " AND cr.data_vencimento <= @DataFim";
        // The search term is lowercased and wrapped in % wildcards, so "Silva" becomes "%silva%".
        // Only cliente_nome is lowercased on the column side, so matching ignores case for the
        // client name but not for titulo or documento_numero.
        if (!string.IsNullOrWhiteSpace(filtro))
            sql += " AND (LOWER(cr.cliente_nome) LIKE @Filtro OR cr.titulo LIKE @Filtro OR cr.documento_numero LIKE @Filtro)";
        sql += " ORDER BY cr.data_vencimento, cr.titulo";
        return await conn.QueryAsync<ContaReceber>(sql, new { EmpresaId = empresaId, Status = status, DataInicio = dataInicio, DataFim = dataFim, Filtro = $"%{filtro?.ToLower()}%" });
    }

    public async Task<ContaReceber?> ObterPorId(Guid id)
    {
        using var conn = _dbFactory.CreateConnection();
        // Returns null when no row has this id.
        return await conn.QueryFirstOrDefaultAsync<ContaReceber>(SelectBase + " WHERE cr.id = @Id", new { Id = id });
    }

    public async Task<int> ObterProximoNumero(Guid empresaId)
    {
        using var conn = _dbFactory.CreateConnection();
        // MAX returns NULL when the company has no titles yet, hence the nullable int.
        var max = await conn.ExecuteScalarAsync<int?>(
            "SELECT MAX(numero) FROM contas_receber WHERE empresa_id = @EmpresaId", new { EmpresaId = empresaId });
        // An empty company starts at 1; if the highest numero is 41, the result is 42.
        return (max ?? 0) + 1;
    }

    public async Task Inserir(ContaReceber cr)
    {
        using var conn = _dbFactory.CreateConnection();
        // numero is not in the column list, so its value comes from the database, not from cr.
        // Payment, credit, bordero, barcode and cancellation columns are also left out and take
        // their database defaults.
        await conn.ExecuteAsync(@"INSERT INTO contas_receber
                (id, empresa_id, prefixo, titulo, parcela, tipo,
                 cliente_id, cliente_codigo, cliente_nome,
                 valor_original, valor_juros, valor_multa, valor_desconto, valor_abatimento, valor_acrescimo, valor_pago, saldo,
                 data_emissao, data_vencimento, data_vencimento_real, data_competencia,
                 natureza_id, natureza_codigo, banco_id, banco_codigo,
                 documento_tipo, documento_id, documento_numero,
                 condpag_id, condpag_codigo, forma_pagamento,
                 nosso_numero, seu_numero, centro_custo, historico, observacoes, status, usuario_nome, criado_por)
                VALUES
                (@Id, @EmpresaId, @Prefixo, @Titulo, @Parcela, @Tipo,
                 @ClienteId, @ClienteCodigo, @ClienteNome,
                 @ValorOriginal, @ValorJuros, @ValorMulta, @ValorDesconto, @ValorAbatimento, @ValorAcrescimo, @ValorPago, @Saldo,
                 @DataEmissao, @DataVencimento, @DataVencimentoReal, @DataCompetencia,
                 @NaturezaId, @NaturezaCodigo, @BancoId, @BancoCodigo,
                 @DocumentoTipo, @DocumentoId, @DocumentoNumero,
                 @CondpagId, @CondpagCodigo, @FormaPagamento,
                 @NossoNumero, @SeuNumero, @CentroCusto, @Historico, @Observacoes, @Status, @UsuarioNome, @CriadoPor)",
            new { cr.Id, cr.EmpresaId, cr.Prefixo, cr.Titulo, cr.Parcela, cr.Tipo,
                  cr.ClienteId, cr.ClienteCodigo, cr.ClienteNome,
                  cr.ValorOriginal, cr.ValorJuros, cr.ValorMulta, cr.ValorDesconto, cr.ValorAbatimento, cr.ValorAcrescimo, cr.ValorPago, cr.Saldo,
                  cr.DataEmissao, cr.DataVencimento, cr.DataVencimentoReal, cr.DataCompetencia,
                  cr.NaturezaId, cr.NaturezaCodigo, cr.BancoId, cr.BancoCodigo,
                  cr.DocumentoTipo, cr.DocumentoId, cr.DocumentoNumero,
                  cr.CondpagId, cr.CondpagCodigo, cr.FormaPagamento,
                  cr.NossoNumero, cr.SeuNumero, cr.CentroCusto, cr.Historico, cr.Observacoes, cr.Status, cr.UsuarioNome, cr.CriadoPor });
        // Reads back the numero the database assigned and writes it onto the passed object, so
        // callers see it after the await.
        cr.Numero = await conn.ExecuteScalarAsync<int>("SELECT numero FROM contas_receber WHERE id = @Id", new { cr.Id });
    }

    public async Task Atualizar(ContaReceber cr)
    {
        using var conn = _dbFactory.CreateConnection();
        // valor_pago, status, data_pagamento, numero and empresa_id are never changed here;
        // AtualizarBaixa and AlterarStatus own those. saldo is written exactly as the caller
        // computed it, not derived from the amounts.
        await conn.ExecuteAsync(@"UPDATE contas_receber SET
                prefixo = @Prefixo, titulo = @Titulo, parcela = @Parcela, tipo = @Tipo,
                cliente_id = @ClienteId, cliente_codigo = @ClienteCodigo, cliente_nome = @ClienteNome,
                valor_original = @ValorOriginal, valor_juros = @ValorJuros, valor_multa = @ValorMulta,
                valor_desconto = @ValorDesconto, valor_abatimento = @ValorAbatimento, valor_acrescimo = @ValorAcrescimo, saldo = @Saldo,
                data_emissao = @DataEmissao, data_vencimento = @DataVencimento, data_vencimento_real = @DataVencimentoReal, data_competencia = @DataCompetencia,
                natureza_id = @NaturezaId, natureza_codigo = @NaturezaCodigo, banco_id = @BancoId, banco_codigo = @BancoCodigo,
                documento_tipo = @DocumentoTipo, documento_id = @DocumentoId, documento_numero = @DocumentoNumero,
                condpag_id = @CondpagId, condpag_codigo = @CondpagCodigo, forma_pagamento = @FormaPagamento,
                nosso_numero = @NossoNumero, seu_numero = @SeuNumero, centro_custo = @CentroCusto,
                historico = @Historico, observacoes = @Observacoes, alterado_por = @AlteradoPor, updated_at = NOW()
                WHERE id = @Id",
            new { cr.Id, cr.Prefixo, cr.Titulo, cr.Parcela, cr.Tipo,
                  cr.ClienteId, cr.ClienteCodigo, cr.ClienteNome,
                  cr.ValorOriginal, cr.ValorJuros, cr.ValorMulta, cr.ValorDesconto, cr.ValorAbatimento, cr.ValorAcrescimo, cr.Saldo,
                  cr.DataEmissao, cr.DataVencimento, cr.DataVencimentoReal, cr.DataCompetencia,
                  cr.NaturezaId, cr.NaturezaCodigo, cr.BancoId, cr.BancoCodigo,
                  cr.DocumentoTipo, cr.DocumentoId, cr.DocumentoNumero,
                  cr.CondpagId, cr.CondpagCodigo, cr.FormaPagamento,
                  cr.NossoNumero, cr.SeuNumero, cr.CentroCusto, cr.Historico, cr.Observacoes, cr.AlteradoPor });
    }

    public async Task AtualizarBaixa(Guid id, decimal valorPago, string status, DateTime? dataPagamento, IDbConnection? conn = null, IDbTransaction? tx = null)
    {
        // A connection is created and disposed only when the caller passes none. A caller-supplied
        // connection is left open for the caller to manage.
        using var conexaoPropria = conn == null ? _dbFactory.CreateConnection() : null;
        conn ??= conexaoPropria!;
        // valor_pago is replaced, not added to, so callers pass the cumulative amount paid. The
        // balance is recomputed from the stored amounts. For example, original 1000 plus interest
        // 10 and penalty 20, minus discount 30 and 500 paid, gives a saldo of 500.
        await conn.ExecuteAsync(@"UPDATE contas_receber SET
                valor_pago = @ValorPago, saldo = valor_original + valor_juros + valor_multa + valor_acrescimo - valor_desconto - valor_abatimento - @ValorPago,
                status = @Status, data_pagamento = @DataPagamento, updated_at = NOW()
                WHERE id = @Id",
            new { Id = id, ValorPago = valorPago, Status = status, DataPagamento = dataPagamento }, tx);
    }

    public async Task AlterarStatus(Guid id, string status, string? motivo, string usuario)
    {
        using var conn = _dbFactory.CreateConnection();
        // motivo_cancelamento is always overwritten, so passing a null motivo clears any earlier
        // reason.
        await conn.ExecuteAsync(@"UPDATE contas_receber SET status = @Status, motivo_cancelamento = @Motivo,
                alterado_por = @Usuario, updated_at = NOW() WHERE id = @Id",
            new { Id = id, Status = status, Motivo = motivo, Usuario = usuario });
    }

    public async Task<ResumoFinanceiro> ObterResumo(Guid empresaId)
    {
        using var conn = _dbFactory.CreateConnection();
        var resumo = new ResumoFinanceiro();
        // Only titles with status aberto or baixado_parcial are counted, and the amounts summed
        // are their remaining saldo. A title due today counts as a vencer, not vencido. On an
        // empty set, COUNT gives 0 but the CASE sums give NULL, which the ?? 0 below turns into
        // zero.
        var r = await conn.QueryFirstOrDefaultAsync<dynamic>(@"SELECT COUNT(*) AS qtd, COALESCE(SUM(saldo), 0) AS total,
                  SUM(CASE WHEN data_vencimento < CURRENT_DATE THEN saldo ELSE 0 END) AS vencido,
                  SUM(CASE WHEN data_vencimento >= CURRENT_DATE THEN saldo ELSE 0 END) AS avencer,
                  SUM(CASE WHEN data_vencimento < CURRENT_DATE THEN 1 ELSE 0 END) AS qtd_vencido
                  FROM contas_receber WHERE empresa_id = @EmpresaId AND status IN ('aberto','baixado_parcial')",
            new { EmpresaId = empresaId });
        // The row is dynamic, so each column is cast explicitly to the property's type.
        if (r != null) { resumo.QtdTitulosReceber = (int)(r.qtd ?? 0); resumo.TotalReceber = (decimal)(r.total ?? 0);
            resumo.TotalReceberVencido = (decimal)(r.vencido ?? 0); resumo.TotalReceberAVencer = (decimal)(r.avencer ?? 0);
            resumo.QtdTitulosReceberVencidos = (int)(r.qtd_vencido ?? 0); }

        // Repeats the same aggregation on contas_pagar, using the same connection, for the payable
        // side of the summary.
        var p = await conn.QueryFirstOrDefaultAsync<dynamic>(@"SELECT COUNT(*) AS qtd, COALESCE(SUM(saldo), 0) AS total,
                  SUM(CASE WHEN data_vencimento < CURRENT_DATE THEN saldo ELSE 0 END) AS vencido,
                  SUM(CASE WHEN data_vencimento >= CURRENT_DATE THEN saldo ELSE 0 END) AS avencer,
                  SUM(CASE WHEN data_vencimento < CURRENT_DATE THEN 1 ELSE 0 END) AS qtd_vencido
                  FROM contas_pagar WHERE empresa_id = @EmpresaId AND status IN ('aberto','baixado_parcial')",
            new { EmpresaId = empresaId });
        if (p != null) { resumo.QtdTitulosPagar = (int)(p.qtd ?? 0); resumo.TotalPagar = (decimal)(p.total ?? 0);
            resumo.TotalPagarVencido = (decimal)(p.vencido ?? 0); resumo.TotalPagarAVencer = (decimal)(p.avencer ?? 0);
            resumo.QtdTitulosPagarVencidos = (int)(p.qtd_vencido ?? 0); }

        // Sums saldo_atual for active banks only; COALESCE returns 0 when the company has none.
        resumo.SaldoBancos = await conn.ExecuteScalarAsync<decimal>(
            "SELECT COALESCE(SUM(saldo_atual), 0) FROM bancos WHERE empresa_id = @EmpresaId AND status = 'ativo'",
            new { EmpresaId = empresaId });
        return resumo;
    }

    public async Task ExcluirPorDocumento(string documentoTipo, Guid documentoId)
    {
        using var conn = _dbFactory.CreateConnection();
        // Only titles still open or partially paid are deleted; fully settled or otherwise closed
        // titles linked to the document are kept.
        await conn.ExecuteAsync(@"DELETE FROM contas_receber
                  WHERE documento_tipo = @Tipo AND documento_id = @DocId
                    AND status IN ('aberto','baixado_parcial')",
            new { Tipo = documentoTipo, DocId = documentoId });
    }

    public async Task<IEnumerable<ContaReceber>> ListarPorDocumento(string documentoTipo, Guid documentoId)
    {
        using var conn = _dbFactory.CreateConnection();
        // Returns titles in every status, with no ordering applied.
        return await conn.QueryAsync<ContaReceber>(SelectBase + " WHERE cr.documento_tipo = @Tipo AND cr.documento_id = @DocId",
            new { Tipo = documentoTipo, DocId = documentoId });
    }

    public async Task<IEnumerable<FluxoCaixaItem>> ObterFluxoCaixa(Guid empresaId, DateTime dataInicio, DateTime dataFim)
    {
        using var conn = _dbFactory.CreateConnection();
        // BETWEEN includes both endpoints. Rows are sorted by date and then by tipo, so entries
        // for the same day stay together.
        return await conn.QueryAsync<FluxoCaixaItem>(@"SELECT data_prevista AS dataprevista, tipo, valor_previsto AS valorprevisto, quantidade
                  FROM vw_fluxo_caixa
                  WHERE empresa_id = @EmpresaId AND data_prevista BETWEEN @DataInicio AND @DataFim
                  ORDER BY data_prevista, tipo",
            new { EmpresaId = empresaId, DataInicio = dataInicio, DataFim = dataFim });
    }
}
