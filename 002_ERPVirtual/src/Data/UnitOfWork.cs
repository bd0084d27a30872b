using System.Data;
using Npgsql;

namespace ERP.Virtual.Data;

/// <summary>
/// One connection and one transaction. The connection is opened by <see cref="BeginAsync"/>;
/// disposing without a commit rolls the transaction back.
/// </summary>
public class UnitOfWork : IUnitOfWork
{
    private NpgsqlTransaction? _transaction;

    public UnitOfWork(NpgsqlConnection connection) => NpgsqlConnection = connection;

    public IDbConnection Connection => NpgsqlConnection;
    public NpgsqlConnection NpgsqlConnection { get; }
    public IDbTransaction? Transaction => _transaction;
    public bool HasActiveTransaction => _transaction != null;

    public async Task BeginAsync(IsolationLevel isolation = IsolationLevel.ReadCommitted)
    {
        if (_transaction != null)
            throw new InvalidOperationException("Já existe uma transação em andamento.");
        if (NpgsqlConnection.State != ConnectionState.Open)
            await NpgsqlConnection.OpenAsync();
        _transaction = await NpgsqlConnection.BeginTransactionAsync(isolation);
    }

    public async Task CommitAsync()
    {
        if (_transaction == null)
            throw new InvalidOperationException("Nenhuma transação em andamento.");
        try { await _transaction.CommitAsync(); }
        finally
        {
            await _transaction.DisposeAsync();
            _transaction = null;
        }
    }

    /// <summary>
    /// Without an active transaction (committed, failed commit or never begun) this does nothing,
    /// so a catch block may call it whatever failed.
    /// </summary>
    public async Task RollbackAsync()
    {
        if (_transaction == null) return;
        try { await _transaction.RollbackAsync(); }
        finally
        {
            await _transaction.DisposeAsync();
            _transaction = null;
        }
    }

    public void Dispose()
    {
        _transaction?.Dispose();
        _transaction = null;
        NpgsqlConnection.Dispose();
    }

    public async ValueTask DisposeAsync()
    {
        if (_transaction != null)
        {
            await _transaction.DisposeAsync();
            _transaction = null;
        }
        await NpgsqlConnection.DisposeAsync();
    }
}
