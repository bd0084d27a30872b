using System;
using System.Data;
using Npgsql;

namespace ERP.Virtual.Data
{
    /// <summary>
    /// Unidade de trabalho transacional: agrupa várias operações em uma única
    /// transação com COMMIT/ROLLBACK explícitos.
    ///
    /// Expõe <see cref="Connection"/> e <see cref="Transaction"/> para que os
    /// repositórios participem da mesma transação (padrão Dapper).
    /// </summary>
    public interface IUnitOfWork : IAsyncDisposable, IDisposable
    {
        /// <summary>
        /// Conexão ativa — passe como argumento de ExecuteAsync/QueryAsync.
        /// </summary>
        IDbConnection Connection { get; }

        /// <summary>
        /// Conexão tipada (NpgsqlConnection) — útil para BulkCopy e copiers que exigem tipo concreto.
        /// </summary>
        NpgsqlConnection NpgsqlConnection { get; }

        /// <summary>
        /// Transação ativa — sempre passar o mesmo parâmetro que Connection.
        /// </summary>
        IDbTransaction? Transaction { get; }

        /// <summary>
        /// Indica se uma transação está em andamento.
        /// </summary>
        bool HasActiveTransaction { get; }

        /// <summary>
        /// Inicia a transação com o nível de isolamento desejado.
        /// Deve ser chamado antes de executar as operações.
        /// </summary>
        Task BeginAsync(IsolationLevel isolation = IsolationLevel.ReadCommitted);

        /// <summary>
        /// Confirma todas as operações realizadas desde BeginAsync.
        /// </summary>
        Task CommitAsync();

        /// <summary>
        /// Desfaz todas as operações realizadas desde BeginAsync.
        /// </summary>
        Task RollbackAsync();
    }
}
