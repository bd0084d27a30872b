/*
 * Reads and writes billing configuration rows in the cobranca_config table through Dapper.
 * BuscarPorEmpresa looks a row up by company id. Inserir adds a row and Atualizar rewrites the
 * editable columns of an existing one. Each method opens its own connection from the injected
 * factory and disposes it before returning, so calls share no connection or transaction and need
 * no particular order. The aliases in Sel turn the snake_case columns into the model's property
 * names, which is how Dapper knows where to put each value.
 */
using Dapper;
using ERP.Virtual.Data;
using ERP.Virtual.Models.Cobranca;

namespace ERP.Virtual.Repositories.Cobranca;

public class CobrancaConfigRepository : ICobrancaConfigRepository
{
    /// <summary>
    /// Source of a new connection for every call; the repository keeps no open connection of its
    /// own.
    /// </summary>
    private readonly IDbConnectionFactory _dbf;

    /// <summary>
    /// Holds no WHERE clause, so callers append their own filter. An alias that does not match a
    /// property name leaves that property at its default value after mapping.
    /// </summary>
    private const string Sel = @"
            SELECT id AS Id, empresa_id AS EmpresaId, provider AS Provider,
                   asaas_api_key AS AsaasApiKey, asaas_ambiente AS AsaasAmbiente,
                   asaas_webhook_token AS AsaasWebhookToken, asaas_walletid AS AsaasWalletId,
                   gerar_automatico AS GerarAutomatico, enviar_email_auto AS EnviarEmailAuto,
                   dias_vencimento_default AS DiasVencimentoDefault, descricao_padrao AS DescricaoPadrao,
                   multa_pct AS MultaPct, juros_dia_pct AS JurosDiaPct,
                   desconto_antecipacao_pct AS DescontoAntecipacaoPct, dias_desconto AS DiasDesconto,
                   smtp_servidor AS SmtpServidor, smtp_porta AS SmtpPorta, smtp_usuario AS SmtpUsuario,
                   smtp_senha AS SmtpSenha, smtp_usar_ssl AS SmtpUsarSsl,
                   smtp_remetente_nome AS SmtpRemetenteNome, smtp_remetente_email AS SmtpRemetenteEmail,
                   cnab_agencia AS CnabAgencia, cnab_conta AS CnabConta,
                   cnab_convenio AS CnabConvenio, cnab_carteira AS CnabCarteira,
                   cnab_cedente AS CnabCedente, cnab_variacao_carteira AS CnabVariacaoCarteira,
                   ativo AS Ativo, created_at AS CreatedAt, updated_at AS UpdatedAt
              FROM cobranca_config";

    public CobrancaConfigRepository(IDbConnectionFactory dbf) => _dbf = dbf;

    public async Task<CobrancaConfig?> BuscarPorEmpresa(Guid empresaId)
    {
        using var db = _dbf.CreateConnection();
        // QueryFirstOrDefaultAsync gives null when the company has no row. If several rows share
        // the empresa_id, the first one the database returns is used, and with no ORDER BY that
        // choice is not fixed.
        return await db.QueryFirstOrDefaultAsync<CobrancaConfig>(Sel + " WHERE empresa_id=@empresaId", new { empresaId });
    }

    public async Task<Guid> Inserir(CobrancaConfig c)
    {
        using var db = _dbf.CreateConnection();
        // A caller may preset the Id; otherwise a new one is made. It is written back into c, so
        // the caller's object and the return value hold the same key.
        if (c.Id == Guid.Empty) c.Id = Guid.NewGuid();
        // Each @Name is bound from the property of c with the same name. created_at and updated_at
        // are not in the column list, so this statement never sets them.
        await db.ExecuteAsync(@"
                INSERT INTO cobranca_config (
                    id, empresa_id, provider, asaas_api_key, asaas_ambiente,
                    asaas_webhook_token, asaas_walletid, gerar_automatico, enviar_email_auto,
                    dias_vencimento_default, descricao_padrao, multa_pct, juros_dia_pct,
                    desconto_antecipacao_pct, dias_desconto, smtp_servidor, smtp_porta,
                    smtp_usuario, smtp_senha, smtp_usar_ssl, smtp_remetente_nome,
                    smtp_remetente_email, cnab_agencia, cnab_conta, cnab_convenio,
                    cnab_carteira, cnab_cedente, cnab_variacao_carteira, ativo, criado_por
                ) VALUES (
                    @Id,@EmpresaId,@Provider,@AsaasApiKey,@AsaasAmbiente,@AsaasWebhookToken,
                    @AsaasWalletId,@GerarAutomatico,@EnviarEmailAuto,@DiasVencimentoDefault,
                    @DescricaoPadrao,@MultaPct,@JurosDiaPct,@DescontoAntecipacaoPct,@DiasDesconto,
                    @SmtpServidor,@SmtpPorta,@SmtpUsuario,@SmtpSenha,@SmtpUsarSsl,
                    @SmtpRemetenteNome,@SmtpRemetenteEmail,@CnabAgencia,@CnabConta,@CnabConvenio,
                    @CnabCarteira,@CnabCedente,@CnabVariacaoCarteira,@Ativo,@CriadoPor
                );", c);
        return c.Id;
    }

    public async Task<bool> Atualizar(CobrancaConfig c)
    {
        using var db = _dbf.CreateConnection();
        // id and empresa_id are only used for matching or left as they are, never changed, and
        // updated_at comes from the database clock. The result is true when the affected row count
        // is above zero, and false when no row has that Id, for example when the Id is Guid.Empty.
        return await db.ExecuteAsync(@"
                UPDATE cobranca_config SET
                    provider=@Provider, asaas_api_key=@AsaasApiKey, asaas_ambiente=@AsaasAmbiente,
                    asaas_webhook_token=@AsaasWebhookToken, asaas_walletid=@AsaasWalletId,
                    gerar_automatico=@GerarAutomatico, enviar_email_auto=@EnviarEmailAuto,
                    dias_vencimento_default=@DiasVencimentoDefault, descricao_padrao=@DescricaoPadrao,
                    multa_pct=@MultaPct, juros_dia_pct=@JurosDiaPct,
                    desconto_antecipacao_pct=@DescontoAntecipacaoPct, dias_desconto=@DiasDesconto,
                    smtp_servidor=@SmtpServidor, smtp_porta=@SmtpPorta, smtp_usuario=@SmtpUsuario,
                    smtp_senha=@SmtpSenha, smtp_usar_ssl=@SmtpUsarSsl,
                    smtp_remetente_nome=@SmtpRemetenteNome, smtp_remetente_email=@SmtpRemetenteEmail,
                    cnab_agencia=@CnabAgencia, cnab_conta=@CnabConta, cnab_convenio=@CnabConvenio,
                    cnab_carteira=@CnabCarteira, cnab_cedente=@CnabCedente,
                    cnab_variacao_carteira=@CnabVariacaoCarteira,
                    ativo=@Ativo, alterado_por=@AlteradoPor, updated_at=NOW()
                  WHERE id=@Id;", c) > 0;
    }
}
