/*
 * Stores billing charges (cobrancas) and their event log (cobranca_eventos) through Dapper.
 * Charges are created with Inserir and then changed in three ways: a full rewrite with Atualizar,
 * a status and payment change with AtualizarStatus, or linking a receivable with
 * VincularContaReceber. Lookups by id or by Asaas payment id share the private BuscarUm helper.
 * Listar builds its WHERE clause from whichever filters are given. ListarPendentesParaPolling
 * selects open charges that have an Asaas payment id, and JaExisteParaPedido reports whether an
 * order already has a live charge. Every method opens and disposes its own connection.
 */
using Dapper;
using ERP.Virtual.Data;
using ERP.Virtual.Models.Cobranca;

namespace ERP.Virtual.Repositories.Cobranca;

public class CobrancaRepository : ICobrancaRepository
{
    private readonly IDbConnectionFactory _dbf;

    /// <summary>
    /// Has no WHERE clause; each query appends its own filter and ordering after it.
    /// </summary>
    private const string Sel = @"
            SELECT id AS Id, empresa_id AS EmpresaId, pedido_venda_id AS PedidoVendaId,
                   pedido_numero AS PedidoNumero, cliente_id AS ClienteId,
                   cliente_nome AS ClienteNome, cliente_cpf_cnpj AS ClienteCpfCnpj,
                   cliente_email AS ClienteEmail, cliente_telefone AS ClienteTelefone,
                   forma_pagamento AS FormaPagamento, parcelas AS Parcelas,
                   valor_total AS ValorTotal, valor_pago AS ValorPago,
                   data_emissao AS DataEmissao, data_vencimento AS DataVencimento,
                   data_pagamento AS DataPagamento, data_cancelamento AS DataCancelamento,
                   provider AS Provider, asaas_payment_id AS AsaasPaymentId,
                   asaas_customer_id AS AsaasCustomerId, asaas_invoice_url AS AsaasInvoiceUrl,
                   asaas_bank_slip_url AS AsaasBankSlipUrl, pix_qr_code AS PixQrCode,
                   pix_qr_code_image AS PixQrCodeImage, pix_expiracao AS PixExpiracao,
                   status AS Status, motivo_erro AS MotivoErro,
                   conta_receber_id AS ContaReceberId, descricao AS Descricao,
                   observacao AS Observacao, created_at AS CreatedAt, updated_at AS UpdatedAt,
                   criado_por AS CriadoPor, alterado_por AS AlteradoPor
              FROM cobrancas";

    public CobrancaRepository(IDbConnectionFactory dbf) => _dbf = dbf;

    public async Task<Guid> Inserir(Models.Cobranca.Cobranca c)
    {
        using var db = _dbf.CreateConnection();
        // Keeps an Id the caller supplied, otherwise makes one, and stores it back in c so the
        // object matches the returned key.
        if (c.Id == Guid.Empty) c.Id = Guid.NewGuid();
        await db.ExecuteAsync(@"
                INSERT INTO cobrancas (
                    id, empresa_id, pedido_venda_id, pedido_numero, cliente_id,
                    cliente_nome, cliente_cpf_cnpj, cliente_email, cliente_telefone,
                    forma_pagamento, parcelas, valor_total, valor_pago,
                    data_emissao, data_vencimento, data_pagamento, data_cancelamento,
                    provider, asaas_payment_id, asaas_customer_id, asaas_invoice_url,
                    asaas_bank_slip_url, pix_qr_code, pix_qr_code_image, pix_expiracao,
                    status, motivo_erro, conta_receber_id, descricao, observacao, criado_por
                ) VALUES (
                    @Id, @EmpresaId, @PedidoVendaId, @PedidoNumero, @ClienteId,
                    @ClienteNome, @ClienteCpfCnpj, @ClienteEmail, @ClienteTelefone,
                    @FormaPagamento, @Parcelas, @ValorTotal, @ValorPago,
                    @DataEmissao, @DataVencimento, @DataPagamento, @DataCancelamento,
                    @Provider, @AsaasPaymentId, @AsaasCustomerId, @AsaasInvoiceUrl,
                    @AsaasBankSlipUrl, @PixQrCode, @PixQrCodeImage, @PixExpiracao,
                    @Status, @MotivoErro, @ContaReceberId, @Descricao, @Observacao, @CriadoPor
                );", c);
        return c.Id;
    }

    public async Task<bool> Atualizar(Models.Cobranca.Cobranca c)
    {
        using var db = _dbf.CreateConnection();
        // Leaves the company, order, client, emission date, provider and criado_por columns as
        // they were; only payment, provider-link, status and text fields are rewritten. Returns
        // false when no row has c.Id.
        return await db.ExecuteAsync(@"
                UPDATE cobrancas SET
                    forma_pagamento=@FormaPagamento, parcelas=@Parcelas, valor_total=@ValorTotal,
                    valor_pago=@ValorPago, data_vencimento=@DataVencimento, data_pagamento=@DataPagamento,
                    data_cancelamento=@DataCancelamento, asaas_payment_id=@AsaasPaymentId,
                    asaas_customer_id=@AsaasCustomerId, asaas_invoice_url=@AsaasInvoiceUrl,
                    asaas_bank_slip_url=@AsaasBankSlipUrl, pix_qr_code=@PixQrCode,
                    pix_qr_code_image=@PixQrCodeImage, pix_expiracao=@PixExpiracao, status=@Status,
                    motivo_erro=@MotivoErro, conta_receber_id=@ContaReceberId,
                    descricao=@Descricao, observacao=@Observacao, alterado_por=@AlteradoPor,
                    updated_at=NOW()
                  WHERE id=@Id;", c) > 0;
    }

    public async Task<bool> AtualizarStatus(Guid id, string novoStatus, decimal? valorPago = null, DateTime? dataPagamento = null)
    {
        using var db = _dbf.CreateConnection();
        // COALESCE keeps the stored value when an argument is null. AtualizarStatus(id, "vencida")
        // changes only the status and updated_at. Passing valorPago 150.00 overwrites valor_pago
        // as well. This method cannot set either column back to null.
        return await db.ExecuteAsync(@"
                UPDATE cobrancas SET status=@novoStatus,
                    valor_pago=COALESCE(@valorPago, valor_pago),
                    data_pagamento=COALESCE(@dataPagamento, data_pagamento),
                    updated_at=NOW()
                  WHERE id=@id;", new { id, novoStatus, valorPago, dataPagamento }) > 0;
    }

    public async Task<bool> VincularContaReceber(Guid cobrancaId, Guid contaReceberId)
    {
        using var db = _dbf.CreateConnection();
        // Touches only the link column and updated_at. Returns false when no charge has
        // cobrancaId.
        return await db.ExecuteAsync(
            "UPDATE cobrancas SET conta_receber_id=@contaReceberId, updated_at=NOW() WHERE id=@cobrancaId;",
            new { cobrancaId, contaReceberId }) > 0;
    }

    public Task<Models.Cobranca.Cobranca?> BuscarPorId(Guid id) =>
        BuscarUm(Sel + " WHERE id=@id", new { id });

    public Task<Models.Cobranca.Cobranca?> BuscarPorAsaasPaymentId(string asaasPaymentId) =>
        BuscarUm(Sel + " WHERE asaas_payment_id=@id", new { id = asaasPaymentId });

    /// <summary>
    /// The sql passed in must produce Sel's aliases, or the returned fields stay unset. Returns
    /// null when no row matches.
    /// </summary>
    private async Task<Models.Cobranca.Cobranca?> BuscarUm(string sql, object p)
    {
        using var db = _dbf.CreateConnection();
        return await db.QueryFirstOrDefaultAsync<Models.Cobranca.Cobranca>(sql, p);
    }

    public async Task<List<Models.Cobranca.Cobranca>> Listar(
        Guid empresaId,
        string? statusFiltro = null,
        DateTime? de = null,
        DateTime? ate = null)
    {
        using var db = _dbf.CreateConnection();
        var sql = Sel + " WHERE empresa_id=@empresaId";
        // A null, empty or whitespace-only status means no status filter.
        if (!string.IsNullOrWhiteSpace(statusFiltro)) sql += " AND status=@statusFiltro";
        // The date range is half-open: de is inclusive and ate is exclusive. With de on the first
        // of a month and ate on the first of the next, the list is exactly that month.
        if (de.HasValue) sql += " AND data_emissao>=@de";
        if (ate.HasValue) sql += " AND data_emissao<@ate";
        // created_at breaks ties between charges issued at the same data_emissao, so the newest
        // comes first.
        sql += " ORDER BY data_emissao DESC, created_at DESC";
        // The anonymous object always carries all four values; only the ones named in the SQL
        // built above affect the query.
        return (await db.QueryAsync<Models.Cobranca.Cobranca>(sql,
            new { empresaId, statusFiltro, de, ate })).ToList();
    }

    public async Task<List<Models.Cobranca.Cobranca>> ListarPendentesParaPolling(Guid empresaId, int limite = 200)
    {
        using var db = _dbf.CreateConnection();
        // Only charges already registered with Asaas and in gerada, aguardando_pagto or vencida
        // are picked. The earliest due dates come first, and limite caps the batch, with a default
        // of 200.
        var sql = Sel + @" WHERE empresa_id=@empresaId AND asaas_payment_id IS NOT NULL
                         AND status IN ('gerada','aguardando_pagto','vencida')
                         ORDER BY data_vencimento ASC LIMIT @limite";
        return (await db.QueryAsync<Models.Cobranca.Cobranca>(sql, new { empresaId, limite })).ToList();
    }

    public async Task<bool> JaExisteParaPedido(Guid pedidoVendaId)
    {
        using var db = _dbf.CreateConnection();
        // The query returns 1 per match or no row; reading it as int? turns no row into null,
        // which becomes false.
        var found = await db.QueryFirstOrDefaultAsync<int?>(
            @"SELECT 1 FROM cobrancas WHERE pedido_venda_id=@pedidoVendaId
                  AND status NOT IN ('cancelada','erro') LIMIT 1;", new { pedidoVendaId });
        return found.HasValue;
    }

    public async Task<Guid> InserirEvento(CobrancaEvento ev)
    {
        using var db = _dbf.CreateConnection();
        // The event's Id is set the same way as a charge's; criado_em is not supplied here.
        if (ev.Id == Guid.Empty) ev.Id = Guid.NewGuid();
        await db.ExecuteAsync(@"
                INSERT INTO cobranca_eventos (id, cobranca_id, tipo, descricao, payload_json, origem, usuario)
                VALUES (@Id,@CobrancaId,@Tipo,@Descricao,@PayloadJson,@Origem,@Usuario);", ev);
        return ev.Id;
    }

    public async Task<List<CobrancaEvento>> ListarEventos(Guid cobrancaId)
    {
        using var db = _dbf.CreateConnection();
        // Newest events come first. Unaliased columns such as tipo rely on Dapper matching names
        // without regard to case.
        return (await db.QueryAsync<CobrancaEvento>(@"
                SELECT id, cobranca_id AS CobrancaId, tipo, descricao, payload_json AS PayloadJson,
                       origem, usuario, criado_em AS CriadoEm
                  FROM cobranca_eventos WHERE cobranca_id=@cobrancaId ORDER BY criado_em DESC;",
            new { cobrancaId })).ToList();
    }
}
