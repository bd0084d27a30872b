/*
 * Appends e-mail sending records to email_envio_log and reads them back per company.
 * RegistrarAsync writes one row per call and takes every value from the model, including Id and
 * DataHora. The three list methods share the ColunasSelect projection, differ only in their
 * filters, and all return rows newest first by data_hora. Each call opens and disposes its own
 * connection.
 */
using Dapper;
using ERP.Virtual.Data;
using ERP.Virtual.Models.Configuracoes;

namespace ERP.Virtual.Repositories.Configuracoes;

public class EmailEnvioLogRepository : IEmailEnvioLogRepository
{
    private readonly IDbConnectionFactory _dbf;

    public EmailEnvioLogRepository(IDbConnectionFactory dbf) => _dbf = dbf;

    public async Task RegistrarAsync(EmailEnvioLog log)
    {
        using var db = _dbf.CreateConnection();
        await db.ExecuteAsync("""
            INSERT INTO email_envio_log
                (id, empresa_id, data_hora, destinatarios, assunto, tipo_envio, sucesso, mensagem_erro, criado_por,
                 periodo_ano, periodo_mes, tipos_incluidos, caminho_zip, caminho_pdf)
            VALUES
                (@Id, @EmpresaId, @DataHora, @Destinatarios, @Assunto, @TipoEnvio, @Sucesso, @MensagemErro, @CriadoPor,
                 @PeriodoAno, @PeriodoMes, @TiposIncluidos, @CaminhoZip, @CaminhoPdf)
        """, log);
    }

    /// <summary>
    /// Column list aliased to EmailEnvioLog property names and spliced into each SELECT through
    /// raw-string interpolation. It is a compile-time constant, so no caller value becomes part of
    /// the SQL text. Adding a column here updates all three queries at once.
    /// </summary>
    private const string ColunasSelect = """
                       id             AS Id,
                       empresa_id     AS EmpresaId,
                       data_hora      AS DataHora,
                       destinatarios  AS Destinatarios,
                       assunto        AS Assunto,
                       tipo_envio     AS TipoEnvio,
                       sucesso        AS Sucesso,
                       mensagem_erro  AS MensagemErro,
                       criado_por     AS CriadoPor,
                       periodo_ano    AS PeriodoAno,
                       periodo_mes    AS PeriodoMes,
                       tipos_incluidos AS TiposIncluidos,
                       caminho_zip    AS CaminhoZip,
                       caminho_pdf    AS CaminhoPdf
        """;

    /// <summary>
    /// Returns at most limite rows, most recent first. With the default that is the latest 50, and
    /// a limite of 0 gives an empty sequence.
    /// </summary>
    public async Task<IEnumerable<EmailEnvioLog>> ListarPorEmpresaAsync(Guid empresaId, int limite = 50)
    {
        using var db = _dbf.CreateConnection();
        var sql = $"""
                SELECT {ColunasSelect}
                  FROM email_envio_log
                 WHERE empresa_id = @EmpresaId
                 ORDER BY data_hora DESC
                 LIMIT @Limite
                """;
        return await db.QueryAsync<EmailEnvioLog>(sql,
            new { EmpresaId = empresaId, Limite = limite });
    }

    /// <summary>
    /// Works like ListarPorEmpresaAsync but keeps only rows whose tipo_envio exactly equals
    /// tipoEnvio.
    /// </summary>
    public async Task<IEnumerable<EmailEnvioLog>> ListarPorEmpresaETipoAsync(Guid empresaId, string tipoEnvio, int limite = 50)
    {
        using var db = _dbf.CreateConnection();
        var sql = $"""
                SELECT {ColunasSelect}
                  FROM email_envio_log
                 WHERE empresa_id = @EmpresaId AND tipo_envio = @TipoEnvio
                 ORDER BY data_hora DESC
                 LIMIT @Limite
                """;
        return await db.QueryAsync<EmailEnvioLog>(sql,
            new { EmpresaId = empresaId, TipoEnvio = tipoEnvio, Limite = limite });
    }

    /// <summary>
    /// Returns every matching row with no cap, for one tipoEnvio and one periodo_ano/periodo_mes
    /// pair. Rows whose period columns are NULL never pass the equality test, so they are left out.
    /// </summary>
    public async Task<IEnumerable<EmailEnvioLog>> ListarPorPeriodoAsync(Guid empresaId, string tipoEnvio, int ano, int mes)
    {
        using var db = _dbf.CreateConnection();
        var sql = $"""
                SELECT {ColunasSelect}
                  FROM email_envio_log
                 WHERE empresa_id = @EmpresaId AND tipo_envio = @TipoEnvio
                   AND periodo_ano = @Ano AND periodo_mes = @Mes
                 ORDER BY data_hora DESC
                """;
        return await db.QueryAsync<EmailEnvioLog>(sql,
            new { EmpresaId = empresaId, TipoEnvio = tipoEnvio, Ano = ano, Mes = mes });
    }
}
