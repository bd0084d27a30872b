/*
 * Reads and writes accounts-payable rows in the contas_pagar table through Dapper. Every method
 * opens and disposes its own connection from the injected factory, except AtualizarBaixa, which
 * can instead run on a connection and transaction supplied by the caller. All reads share one
 * column list. Insert does not write numero and reads it back afterwards. Changes are split three
 * ways: a full edit, a payment settlement that recomputes saldo in SQL, and a status change.
 */
using System.Data;
using Dapper;
using ERP.Virtual.Data;
using ERP.Virtual.Models.Financeiro;

namespace ERP.Virtual.Repositories.Financeiro;

public class ContaPagarRepository : IContaPagarRepository
{
    private readonly IDbConnectionFactory _dbFactory;

    /// <summary>
    /// Each alias drops the underscores from its column, so Dapper's case-insensitive mapping links
    /// for example valor_original to ValorOriginal. Callers append a WHERE clause directly to this
    /// string, so it must keep ending at FROM contas_pagar.
    /// </summary>
    private const string SelectBase = @"SELECT id, numero, empresa_id AS empresaid,
            prefixo, titulo, parcela, tipo,
            fornecedor_id AS fornecedorid, fornecedor_codigo AS fornecedorcodigo, fornecedor_nome AS fornecedornome,
            valor_original AS valororiginal, valor_juros AS valorjuros, valor_multa AS valormulta,
            valor_desconto AS valordesconto, valor_abatimento AS valorabatimento, valor_acrescimo AS valoracrescimo,
            valor_pago AS valorpago, saldo,
            data_emissao AS dataemissao, data_vencimento AS datavencimento, data_vencimento_real AS datavencimentoreal,
            data_pagamento AS datapagamento, data_debito AS datadebito, data_competencia AS datacompetencia,
            natureza_id AS naturezaid, natureza_codigo AS naturezacodigo,
            banco_id AS bancoid, banco_codigo AS bancocodigo,
            documento_tipo AS documentotipo, documento_id AS documentoid, documento_numero AS documentonumero,
            condpag_id AS condpagid, condpag_codigo AS condpagcodigo, forma_pagamento AS formapagamento,
            codigo_barras AS codigobarras, linha_digitavel AS linhadigitavel, chave_pix AS chavepix,
            bordero_id AS borderoid, centro_custo AS centrocusto, historico, observacoes,
            valor_irrf AS valorirrf, valor_pis AS valorpis, valor_cofins AS valorcofins,
            valor_csll AS valorcsll, valor_inss AS valorinss, valor_iss AS valoriss,
            status, motivo_cancelamento AS motivocancelamento,
            usuario_baixa AS usuariobaixa, usuario_nome AS usuarionome,
            created_at AS createdat, updated_at AS updatedat, criado_por AS criadopor, alterado_por AS alteradopor
            FROM contas_pagar";

    public ContaPagarRepository(IDbConnectionFactory dbFactory) => _dbFactory = dbFactory;

    /// <summary>
    /// Builds the WHERE clause by appending fixed fragments only. Every user value travels as a
    /// parameter, never as text in the SQL.
    /// </summary>
    public async Task<IEnumerable<ContaPagar>> ListarPorEmpresa(Guid empresaId, string? status = null, DateTime? dataInicio = null, DateTime? dataFim = null, string? filtro = null)
    {
        using var conn = _dbFactory.CreateConnection();
        var sql = SelectBase + " WHERE empresa_id = @EmpresaId";
        if (!string.IsNullOrEmpty(status) && status != "todos")
            sql += " AND status = @Status";
        // The date bounds are inclusive and independent, so either one can be given alone.
        if (dataInicio.HasValue)
            sql += " AND data_vencimento >= @DataInicio";
        if (dataFim.HasValue)
            sql += " AND data_vencimento <= @DataFim";
        // Only fornecedor_nome passes through LOWER. titulo and documento_numero are matched as
        // stored against the lower-cased pattern.
        if (!string.IsNullOrWhiteSpace(filtro))
            sql += " AND (LOWER(fornecedor_nome) LIKE @Filtro OR titulo LIKE @Filtro OR documento_numero LIKE @Filtro)";
        // Orders by due date, and by titulo for rows that share a due date.
        sql += " ORDER BY data_vencimento, titulo";

        // The pattern is built even when filtro is empty (giving "%%"), but it is used only when
        // the clause above was appended. A filtro of "Acme" becomes "%acme%".
        return await conn.QueryAsync<ContaPagar>(sql, new { EmpresaId = empresaId, Status = status, DataInicio = dataInicio, DataFim = dataFim, Filtro = $"%{filtro?.ToLower()}%" });
    }

    public async Task<ContaPagar?> ObterPorId(Guid id)
    {
        using var conn = _dbFactory.CreateConnection();
        // Returns null when no row has that id.
        return await conn.QueryFirstOrDefaultAsync<ContaPagar>(SelectBase + " WHERE id = @Id", new { Id = id });
    }

    /// <summary>
    /// Only reads the current maximum for the company. Nothing is reserved or written here.
    /// </summary>
    public async Task<int> ObterProximoNumero(Guid empresaId)
    {
        using var conn = _dbFactory.CreateConnection();
        var max = await conn.ExecuteScalarAsync<int?>("SELECT MAX(numero) FROM contas_pagar WHERE empresa_id = @EmpresaId", new { EmpresaId = empresaId });
        // MAX over no rows gives NULL, so a company's first number is 1. If the highest numero is
        // 41, the result is 42.
        return (max ?? 0) + 1;
    }

    /// <summary>
    /// The INSERT leaves out numero, data_pagamento, data_debito, bordero_id, motivo_cancelamento,
    /// usuario_baixa, created_at, updated_at and alterado_por. Those columns take whatever the
    /// table supplies.
    /// </summary>
    public async Task Inserir(ContaPagar cp)
    {
        using var conn = _dbFactory.CreateConnection();
        await conn.ExecuteAsync(@"INSERT INTO contas_pagar
                (id, empresa_id, prefixo, titulo, parcela, tipo,
                 fornecedor_id, fornecedor_codigo, fornecedor_nome,
                 valor_original, valor_juros, valor_multa, valor_desconto, valor_abatimento, valor_acrescimo, valor_pago, saldo,
                 data_emissao, data_vencimento, data_vencimento_real, data_competencia,
                 natureza_id, natureza_codigo, banco_id, banco_codigo,
                 documento_tipo, documento_id, documento_numero,
                 condpag_id, condpag_codigo, forma_pagamento,
                 codigo_barras, linha_digitavel, chave_pix, centro_custo, historico, observacoes,
                 valor_irrf, valor_pis, valor_cofins, valor_csll, valor_inss, valor_iss,
                 status, usuario_nome, criado_por)
                VALUES
                (@Id, @EmpresaId, @Prefixo, @Titulo, @Parcela, @Tipo,
                 @FornecedorId, @FornecedorCodigo, @FornecedorNome,
                 @ValorOriginal, @ValorJuros, @ValorMulta, @ValorDesconto, @ValorAbatimento, @ValorAcrescimo, @ValorPago, @Saldo,
                 @DataEmissao, @DataVencimento, @DataVencimentoReal, @DataCompetencia,
                 @NaturezaId, @NaturezaCodigo, @BancoId, @BancoCodigo,
                 @DocumentoTipo, @DocumentoId, @DocumentoNumero,
                 @CondpagId, @CondpagCodigo, @FormaPagamento,
                 @CodigoBarras, @LinhaDigitavel, @ChavePix, @CentroCusto, @Historico, @Observacoes,
                 @ValorIrrf, @ValorPis, @ValorCofins, @ValorCsll, @ValorInss, @ValorIss,
                 @Status, @UsuarioNome, @CriadoPor)",
            new { cp.Id, cp.EmpresaId, cp.Prefixo, cp.Titulo, cp.Parcela, cp.Tipo,
                cp.FornecedorId, cp.FornecedorCodigo, cp.FornecedorNome,
                cp.ValorOriginal, cp.ValorJuros, cp.ValorMulta, cp.ValorDesconto, cp.ValorAbatimento, cp.ValorAcrescimo, cp.ValorPago, cp.Saldo,
                cp.DataEmissao, cp.DataVencimento, cp.DataVencimentoReal, cp.DataCompetencia,
                cp.NaturezaId, cp.NaturezaCodigo, cp.BancoId, cp.BancoCodigo,
                cp.DocumentoTipo, cp.DocumentoId, cp.DocumentoNumero,
                cp.CondpagId, cp.CondpagCodigo, cp.FormaPagamento,
                cp.CodigoBarras, cp.LinhaDigitavel, cp.ChavePix, cp.CentroCusto, cp.Historico, cp.Observacoes,
                cp.ValorIrrf, cp.ValorPis, cp.ValorCofins, cp.ValorCsll, cp.ValorInss, cp.ValorIss,
                cp.Status, cp.UsuarioNome, cp.CriadoPor });

        // Reads back the numero stored for the new row and sets it on the passed model. The
        // caller's object therefore carries the value the table assigned.
        cp.Numero = await conn.ExecuteScalarAsync<int>("SELECT numero FROM contas_pagar WHERE id = @Id", new { cp.Id });
    }

    /// <summary>
    /// Rewrites the editable fields of an existing row. valor_pago, status, data_pagamento, numero,
    /// empresa_id and the condpag columns are left untouched here. saldo is stored exactly as the
    /// caller computed it, not recalculated.
    /// </summary>
    public async Task Atualizar(ContaPagar cp)
    {
        using var conn = _dbFactory.CreateConnection();
        await conn.ExecuteAsync(@"UPDATE contas_pagar SET
                prefixo = @Prefixo, titulo = @Titulo, parcela = @Parcela, tipo = @Tipo,
                fornecedor_id = @FornecedorId, fornecedor_codigo = @FornecedorCodigo, fornecedor_nome = @FornecedorNome,
                valor_original = @ValorOriginal, valor_juros = @ValorJuros, valor_multa = @ValorMulta,
                valor_desconto = @ValorDesconto, valor_abatimento = @ValorAbatimento, valor_acrescimo = @ValorAcrescimo, saldo = @Saldo,
                data_emissao = @DataEmissao, data_vencimento = @DataVencimento, data_vencimento_real = @DataVencimentoReal, data_competencia = @DataCompetencia,
                natureza_id = @NaturezaId, natureza_codigo = @NaturezaCodigo, banco_id = @BancoId, banco_codigo = @BancoCodigo,
                documento_tipo = @DocumentoTipo, documento_id = @DocumentoId, documento_numero = @DocumentoNumero,
                forma_pagamento = @FormaPagamento, codigo_barras = @CodigoBarras, linha_digitavel = @LinhaDigitavel, chave_pix = @ChavePix,
                centro_custo = @CentroCusto, historico = @Historico, observacoes = @Observacoes,
                valor_irrf = @ValorIrrf, valor_pis = @ValorPis, valor_cofins = @ValorCofins,
                valor_csll = @ValorCsll, valor_inss = @ValorInss, valor_iss = @ValorIss,
                alterado_por = @AlteradoPor, updated_at = NOW()
                WHERE id = @Id",
            new { cp.Id, cp.Prefixo, cp.Titulo, cp.Parcela, cp.Tipo,
                cp.FornecedorId, cp.FornecedorCodigo, cp.FornecedorNome,
                cp.ValorOriginal, cp.ValorJuros, cp.ValorMulta, cp.ValorDesconto, cp.ValorAbatimento, cp.ValorAcrescimo, cp.Saldo,
                cp.DataEmissao, cp.DataVencimento, cp.DataVencimentoReal, cp.DataCompetencia,
                cp.NaturezaId, cp.NaturezaCodigo, cp.BancoId, cp.BancoCodigo,
                cp.DocumentoTipo, cp.DocumentoId, cp.DocumentoNumero,
                cp.FormaPagamento, cp.CodigoBarras, cp.LinhaDigitavel, cp.ChavePix,
                cp.CentroCusto, cp.Historico, cp.Observacoes,
                cp.ValorIrrf, cp.ValorPis, cp.ValorCofins, cp.ValorCsll, cp.ValorInss, cp.ValorIss,
                cp.AlteradoPor });
    }

    /// <summary>
    /// Records a settlement. valorPago replaces the stored total paid rather than adding to it.
    /// Passing tx lets this update commit or roll back together with the caller's other work.
    /// </summary>
    public async Task AtualizarBaixa(Guid id, decimal valorPago, string status, DateTime? dataPagamento, IDbConnection? conn = null, IDbTransaction? tx = null)
    {
        // A connection is created only when none was supplied. A supplied connection stays owned
        // by the caller and is not disposed here, and a null in the using statement is ignored.
        using var conexaoPropria = conn == null ? _dbFactory.CreateConnection() : null;
        conn ??= conexaoPropria!;
        // saldo is derived in SQL from the amounts already stored in the row. For example, 1000
        // original + 20 interest + 10 fine + 0 surcharge − 50 discount − 0 rebate − 980 paid gives
        // a saldo of 0.
        await conn.ExecuteAsync(@"UPDATE contas_pagar SET
                valor_pago = @ValorPago, saldo = valor_original + valor_juros + valor_multa + valor_acrescimo - valor_desconto - valor_abatimento - @ValorPago,
                status = @Status, data_pagamento = @DataPagamento, updated_at = NOW()
                WHERE id = @Id",
            new { Id = id, ValorPago = valorPago, Status = status, DataPagamento = dataPagamento }, tx);
    }

    /// <summary>
    /// motivo_cancelamento is overwritten on every call, so a null motivo clears any reason stored
    /// earlier.
    /// </summary>
    public async Task AlterarStatus(Guid id, string status, string? motivo, string? usuario)
    {
        using var conn = _dbFactory.CreateConnection();
        await conn.ExecuteAsync(@"UPDATE contas_pagar SET status = @Status, motivo_cancelamento = @Motivo,
                alterado_por = @Usuario, updated_at = NOW() WHERE id = @Id",
            new { Id = id, Status = status, Motivo = motivo, Usuario = usuario });
    }

    /// <summary>
    /// Finds the titles generated from one source document, matched by type and id. No ORDER BY is
    /// applied, so the order of rows is whatever the database returns.
    /// </summary>
    public async Task<IEnumerable<ContaPagar>> ListarPorDocumento(string documentoTipo, Guid documentoId)
    {
        using var conn = _dbFactory.CreateConnection();
        return await conn.QueryAsync<ContaPagar>(SelectBase + " WHERE documento_tipo = @Tipo AND documento_id = @DocId",
            new { Tipo = documentoTipo, DocId = documentoId });
    }
}
