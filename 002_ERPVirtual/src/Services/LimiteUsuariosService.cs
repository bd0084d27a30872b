/*
 * Checks whether a company may add another active user by reading the licensed maximum from the
 * single licenca_status row and counting that company's rows in usuarios whose status is 'ativo'.
 * Any error in the first query is swallowed, and a null or unreadable maximum means no limit,
 * reported with a count of zero; errors in the count query propagate.
 */
using System;
using System.Threading.Tasks;
using Dapper;
using ERP.Virtual.Data;

namespace ERP.Virtual.Services;

public record ResultadoLimiteUsuarios(bool Permitido, int? Limite, int UsuariosAtivos);

public class LimiteUsuariosService : ILimiteUsuariosService
{
    private readonly IDbConnectionFactory _dbFactory;

    public LimiteUsuariosService(IDbConnectionFactory dbFactory)
    {
        _dbFactory = dbFactory;
    }

    public async Task<ResultadoLimiteUsuarios> VerificarAsync(Guid empresaId)
    {
        int? limite = null;
        try
        {
            using var conn = _dbFactory.CreateConnection();
            limite = await conn.ExecuteScalarAsync<int?>("SELECT max_usuarios FROM licenca_status WHERE id = 1").ConfigureAwait(false);
        }
        catch { limite = null; }

        if (limite == null) return new ResultadoLimiteUsuarios(true, null, 0);

        using var conn2 = _dbFactory.CreateConnection();
        var ativos = await conn2.ExecuteScalarAsync<int>(
            "SELECT COUNT(*) FROM usuarios WHERE empresa_id = @empresaId AND status = 'ativo'",
            new { empresaId }).ConfigureAwait(false);

        // With a limit of 5 and 5 active users, 5 < 5 is false, so Permitido is false; 4 active
        // users would allow one more.
        return new ResultadoLimiteUsuarios(ativos < limite.Value, limite, ativos);
    }
}
