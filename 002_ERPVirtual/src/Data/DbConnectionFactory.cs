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
    private string? _connectionString;

    public IDbConnection CreateConnection() => CreateNpgsqlConnection();

    public NpgsqlConnection CreateNpgsqlConnection() => new(GetConnectionString());

    /// <summary>
    /// The saved string is read on first use and kept. Without one, this throws instead of
    /// returning an empty string.
    /// </summary>
    public string GetConnectionString()
        => _connectionString ??= ConfiguracaoConexao.CarregarConnString()
           ?? throw new InvalidOperationException("Conexão com o banco de dados não configurada.");
}
