/*
 * Writes and reads rows of the log_sistema table through Dapper, opening and disposing a
 * connection from the injected factory on each call. Inserir binds the LogSistema properties by
 * name to the INSERT parameters. Listar assembles a WHERE clause from its optional filters and
 * returns the newest entries first, capped at limite rows.
 */
using System.Text;
using Dapper;
using ERP.Virtual.Data;
using ERP.Virtual.Models.Auditoria;

namespace ERP.Virtual.Repositories.Administracao;

public class LogSistemaRepository : ILogSistemaRepository
{
    private readonly IDbConnectionFactory _dbFactory;

    public LogSistemaRepository(IDbConnectionFactory dbFactory)
    {
        _dbFactory = dbFactory;
    }

    public async Task Inserir(LogSistema log)
    {
        using var conn = _dbFactory.CreateConnection();
        await conn.ExecuteAsync("""
            INSERT INTO log_sistema
                (empresa_id, usuario_id, usuario_nome, data_hora, nivel, categoria, acao, detalhe)
            VALUES
                (@EmpresaId, @UsuarioId, @UsuarioNome, @DataHora, @Nivel, @Categoria, @Acao, @Detalhe)
            """, log).ConfigureAwait(false);
    }

    public async Task<List<LogSistema>> Listar(
        Guid? empresaId, DateTime ini, DateTime fim,
        string? nivel, string? textoBusca, int limite = 500)
    {
        using var conn = _dbFactory.CreateConnection();

        // BETWEEN includes both ends, so entries stamped exactly at ini or at fim are returned.
        var sb = new StringBuilder("WHERE data_hora BETWEEN @Ini AND @Fim");
        // When a company is given, entries with no company are kept as well as that company's own.
        if (empresaId.HasValue)
            sb.Append(" AND (empresa_id = @EmpresaId OR empresa_id IS NULL)");
        if (!string.IsNullOrWhiteSpace(nivel))
            sb.Append(" AND nivel = @Nivel");
        // The search text is wrapped as %text%, so "nota" matches "Emitiu nota 12"; ILIKE ignores
        // case, and a % or _ typed by the user also acts as a wildcard.
        if (!string.IsNullOrWhiteSpace(textoBusca))
            sb.Append(" AND (acao ILIKE @Busca OR detalhe ILIKE @Busca OR usuario_nome ILIKE @Busca)");

        // Columns are aliased without underscores so Dapper can match them to the LogSistema
        // properties by name.
        var sql = $"""
            SELECT id, empresa_id AS empresaid, usuario_id AS usuarioid,
                   usuario_nome AS usuarionome, data_hora AS datahora,
                   nivel, categoria, acao, detalhe
            FROM log_sistema
            {sb}
            ORDER BY data_hora DESC
            LIMIT @Limite
            """;

        var rows = await conn.QueryAsync<LogSistema>(sql, new
        {
            Ini = ini,
            Fim = fim,
            EmpresaId = empresaId,
            Nivel = nivel,
            Busca = string.IsNullOrWhiteSpace(textoBusca) ? null : $"%{textoBusca}%",
            Limite = limite,
        }).ConfigureAwait(false);

        return rows.AsList();
    }
}
