/*
 * Reads and writes one settings row per company in the configuracao_sistema table, holding SMTP
 * sending details, the nfe_assunto and nfe_corpo_email text, and menu, alert, logout, PDF and
 * base-folder options. Each method opens its own connection from the injected factory and disposes
 * it when the method returns, so calls share no connection or transaction. Both write methods are
 * PostgreSQL upserts keyed on empresa_id. A second save for the same company therefore updates the
 * existing row rather than adding one, which needs a unique constraint or index on that column.
 */
using Dapper;
using ERP.Virtual.Data;
using ERP.Virtual.Models.Configuracoes;
using ERP.Virtual.Repositories.Configuracoes;

namespace ERP.Virtual.Repositories.Configuracoes;

public class ConfiguracaoSistemaRepository : IConfiguracaoSistemaRepository
{
    /// <summary>
    /// The connection factory is the class's only state, so an instance holds no open connection
    /// between calls.
    /// </summary>
    private readonly IDbConnectionFactory _dbf;

    public ConfiguracaoSistemaRepository(IDbConnectionFactory dbf) => _dbf = dbf;

    /// <summary>
    /// Returns null when the company has no row. Every column is aliased to a property name so
    /// Dapper can map it. A new column needs a matching alias here, or its property stays at its
    /// default.
    /// </summary>
    public async Task<ConfiguracaoSistema?> ObterPorEmpresa(Guid empresaId)
    {
        using var db = _dbf.CreateConnection();
        return await db.QueryFirstOrDefaultAsync<ConfiguracaoSistema>("""
            SELECT id                          AS Id,
                   empresa_id                  AS EmpresaId,
                   smtp_host                   AS SmtpHost,
                   smtp_porta                  AS SmtpPorta,
                   smtp_usa_ssl                AS SmtpUsaSsl,
                   smtp_usuario                AS SmtpUsuario,
                   smtp_senha                  AS SmtpSenha,
                   smtp_remetente              AS SmtpRemetente,
                   smtp_nome_remetente         AS SmtpNomeRemetente,
                   nfe_assunto                 AS NfeAssunto,
                   nfe_corpo_email             AS NfeCorpoEmail,
                   menu_fixo                   AS MenuFixo,
                   alerta_vencimento_dias      AS AlertaVencimentoDias,
                   alerta_estoque_minimo       AS AlertaEstoqueMinimo,
                   logout_inatividade_min      AS LogoutInativiadadMin,
                   abrir_pdf_automaticamente   AS AbrirPdfAutomaticamente,
                   pasta_arquivos_base         AS PastaArquivosBase,
                   criado_em                   AS CriadoEm,
                   atualizado_em               AS AtualizadoEm
              FROM configuracao_sistema
             WHERE empresa_id = @EmpresaId
             LIMIT 1
        """, new { EmpresaId = empresaId });
    }

    /// <summary>
    /// Inserts the whole settings object. When a row for config.EmpresaId already exists, it
    /// overwrites every setting column with the new values instead. On update the existing id and
    /// criado_em are kept, so config.Id matters only for the first insert. Both timestamps come
    /// from the database clock, not from the model.
    /// </summary>
    public async Task Salvar(ConfiguracaoSistema config)
    {
        using var db = _dbf.CreateConnection();
        // Dapper binds each @Name to the config property of the same name, so renaming a property
        // without editing this SQL breaks the call. Null properties are written as NULL, which
        // clears the stored value on update.
        await db.ExecuteAsync("""
            INSERT INTO configuracao_sistema
                (id, empresa_id,
                 smtp_host, smtp_porta, smtp_usa_ssl, smtp_usuario, smtp_senha,
                 smtp_remetente, smtp_nome_remetente,
                 nfe_assunto, nfe_corpo_email,
                 menu_fixo,
                 alerta_vencimento_dias, alerta_estoque_minimo,
                 logout_inatividade_min,
                 abrir_pdf_automaticamente,
                 pasta_arquivos_base,
                 criado_em, atualizado_em)
            VALUES
                (@Id, @EmpresaId,
                 @SmtpHost, @SmtpPorta, @SmtpUsaSsl, @SmtpUsuario, @SmtpSenha,
                 @SmtpRemetente, @SmtpNomeRemetente,
                 @NfeAssunto, @NfeCorpoEmail,
                 @MenuFixo,
                 @AlertaVencimentoDias, @AlertaEstoqueMinimo,
                 @LogoutInativiadadMin,
                 @AbrirPdfAutomaticamente,
                 @PastaArquivosBase,
                 NOW(), NOW())
            ON CONFLICT (empresa_id) DO UPDATE SET
                smtp_host                = EXCLUDED.smtp_host,
                smtp_porta               = EXCLUDED.smtp_porta,
                smtp_usa_ssl             = EXCLUDED.smtp_usa_ssl,
                smtp_usuario             = EXCLUDED.smtp_usuario,
                smtp_senha               = EXCLUDED.smtp_senha,
                smtp_remetente           = EXCLUDED.smtp_remetente,
                smtp_nome_remetente      = EXCLUDED.smtp_nome_remetente,
                nfe_assunto              = EXCLUDED.nfe_assunto,
                nfe_corpo_email          = EXCLUDED.nfe_corpo_email,
                menu_fixo                = EXCLUDED.menu_fixo,
                alerta_vencimento_dias   = EXCLUDED.alerta_vencimento_dias,
                alerta_estoque_minimo    = EXCLUDED.alerta_estoque_minimo,
                logout_inatividade_min   = EXCLUDED.logout_inatividade_min,
                abrir_pdf_automaticamente = EXCLUDED.abrir_pdf_automaticamente,
                pasta_arquivos_base      = EXCLUDED.pasta_arquivos_base,
                atualizado_em            = NOW()
        """, config);
    }

    /// <summary>
    /// Returns null both when the company has no row and when its pasta_arquivos_base column is
    /// NULL.
    /// </summary>
    public async Task<string?> ObterPastaArquivosBase(Guid empresaId)
    {
        using var db = _dbf.CreateConnection();
        return await db.ExecuteScalarAsync<string?>(
            "SELECT pasta_arquivos_base FROM configuracao_sistema WHERE empresa_id = @EmpresaId LIMIT 1",
            new { EmpresaId = empresaId });
    }

    /// <summary>
    /// Sets only the base folder. When the company has no row, it creates a minimal one with a new
    /// UUID, and the other columns take their table defaults. An existing row keeps all its other
    /// settings.
    /// </summary>
    public async Task SalvarPastaArquivosBase(Guid empresaId, string? pasta)
    {
        using var db = _dbf.CreateConnection();
        // Blank input is turned into NULL, so passing "" or "   " clears the folder rather than
        // storing whitespace.
        await db.ExecuteAsync("""
            INSERT INTO configuracao_sistema (id, empresa_id, pasta_arquivos_base, criado_em, atualizado_em)
            VALUES (gen_random_uuid(), @EmpresaId, @Pasta, NOW(), NOW())
            ON CONFLICT (empresa_id) DO UPDATE SET
                pasta_arquivos_base = EXCLUDED.pasta_arquivos_base,
                atualizado_em       = NOW()
        """, new { EmpresaId = empresaId, Pasta = string.IsNullOrWhiteSpace(pasta) ? null : pasta });
    }
}
