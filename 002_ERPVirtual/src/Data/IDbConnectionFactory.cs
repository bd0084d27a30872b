/*
 * A contract that hands out database connections, either as an IDbConnection or as an
 * NpgsqlConnection, and exposes their connection string.
 */
using System.Data;
using Npgsql;

namespace ERP.Virtual.Data;

public interface IDbConnectionFactory
{
    IDbConnection CreateConnection();
    NpgsqlConnection CreateNpgsqlConnection();
    string GetConnectionString();
}
