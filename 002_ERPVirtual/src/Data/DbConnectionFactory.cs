using System.Data;
using ERP.Virtual.Helpers;
using Npgsql;

namespace ERP.Virtual.Data;

/// <summary>
/// Creates connections from the string saved by <see cref="ConfiguracaoConexao"/>. Connections are
/// returned closed; each caller opens and disposes its own.
/// </summary>
public class DbConnectionFactory : IDbConnectionFactory
{
    public IDbConnection CreateConnection() => CreateNpgsqlConnection();

    public NpgsqlConnection CreateNpgsqlConnection() => new(GetConnectionString());

    /// <summary>
    /// The saved string is read on every call, so a connection saved after start-up is used at
    /// once. Without one, this throws instead of returning an empty string.
    /// </summary>
    public string GetConnectionString()
        => ConfiguracaoConexao.CarregarConnString()
           ?? throw new InvalidOperationException("Conexão com o banco de dados não configurada.");
}
