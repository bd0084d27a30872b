/*
 * Reads and writes rows of public.cliente_unidade through Dapper. Each method gets its own
 * connection from the injected factory and disposes it when the call ends. Listing, single insert,
 * update, delete and the active count each run one statement. The batch insert is the only method
 * that opens the connection itself and groups several statements in one transaction. A unit
 * belongs to a client through a Guid, while its own key is an int that the database generates and
 * returns on insert.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Threading.Tasks;
using Dapper;
using ERP.Virtual.Data;
using ERP.Virtual.Models.Cadastros;

namespace ERP.Virtual.Services
{
    public class ClienteUnidadeService : IClienteUnidadeService
    {
        /// <summary>
        /// The only state the service holds. Every method asks it for a fresh connection, so no
        /// connection or transaction is shared between calls.
        /// </summary>
        private readonly IDbConnectionFactory _dbFactory;

        public ClienteUnidadeService(IDbConnectionFactory dbFactory)
        {
            _dbFactory = dbFactory;
        }

        private const string SelectBase = @"
            SELECT id, cliente_id AS clienteid, identificacao,
                   nome_morador AS nomemorador, cpf_morador AS cpfmorador,
                   endereco, numero, complemento, bairro, cidade, uf, cep,
                   email, telefone, ativo, observacao,
                   criado_em AS criadoem, atualizado_em AS atualizadoem
            FROM public.cliente_unidade";

        /// <summary>Lista unidades de um cliente (condomínio).</summary>
        public async Task<List<ClienteUnidade>> ListarPorClienteAsync(Guid clienteId)
        {
            using var conn = _dbFactory.CreateConnection();
            // The snake_case columns are aliased to names without underscores (cliente_id AS
            // clienteid) so Dapper's case-insensitive matching can fill ClienteId and the other
            // properties. Inactive units are included, and rows come back sorted by identificacao.
            return (await conn.QueryAsync<ClienteUnidade>(@"
            SELECT id, cliente_id AS clienteid, identificacao,
                   nome_morador AS nomemorador, cpf_morador AS cpfmorador,
                   endereco, numero, complemento, bairro, cidade, uf, cep,
                   email, telefone, ativo, observacao,
                   criado_em AS criadoem, atualizado_em AS atualizadoem
            FROM public.cliente_unidade WHERE cliente_id = @ClienteId ORDER BY identificacao",
                new { ClienteId = clienteId }).ConfigureAwait(false)).AsList();
        }

        /// <summary>Insere uma unidade. Retorna o ID.</summary>
        public async Task<int> InserirAsync(ClienteUnidade u)
        {
            using var conn = _dbFactory.CreateConnection();
            // RETURNING id makes the INSERT yield the generated key as a scalar, which
            // ExecuteScalarAsync reads as an int. Both timestamps come from the database's NOW(),
            // so any CriadoEm or AtualizadoEm set on u is ignored.
            return await conn.ExecuteScalarAsync<int>(@"
                INSERT INTO public.cliente_unidade
                    (cliente_id, identificacao, nome_morador, cpf_morador,
                     endereco, numero, complemento, bairro, cidade, uf, cep,
                     email, telefone, ativo, observacao, criado_em, atualizado_em)
                VALUES
                    (@ClienteId, @Identificacao, @NomeMorador, @CpfMorador,
                     @Endereco, @Numero, @Complemento, @Bairro, @Cidade, @Uf, @Cep,
                     @Email, @Telefone, @Ativo, @Observacao, NOW(), NOW())
                RETURNING id", u).ConfigureAwait(false);
        }

        /// <summary>Atualiza uma unidade existente.</summary>
        public async Task AtualizarAsync(ClienteUnidade u)
        {
            using var conn = _dbFactory.CreateConnection();
            // cliente_id and criado_em are not in the SET list, so an update cannot move a unit to
            // another client or change its creation time. If no row has u.Id, nothing changes and
            // no error is raised, because the affected-row count is discarded.
            await conn.ExecuteAsync(@"
                UPDATE public.cliente_unidade SET
                    identificacao  = @Identificacao,
                    nome_morador   = @NomeMorador,
                    cpf_morador    = @CpfMorador,
                    endereco       = @Endereco,
                    numero         = @Numero,
                    complemento    = @Complemento,
                    bairro         = @Bairro,
                    cidade         = @Cidade,
                    uf             = @Uf,
                    cep            = @Cep,
                    email          = @Email,
                    telefone       = @Telefone,
                    ativo          = @Ativo,
                    observacao     = @Observacao,
                    atualizado_em  = NOW()
                WHERE id = @Id", u).ConfigureAwait(false);
        }

        /// <summary>Exclui uma unidade.</summary>
        public async Task ExcluirAsync(int id)
        {
            using var conn = _dbFactory.CreateConnection();
            // Deleting an id that does not exist affects zero rows and completes without error.
            await conn.ExecuteAsync("DELETE FROM public.cliente_unidade WHERE id = @Id", new { Id = id }).ConfigureAwait(false);
        }

        /// <summary>Conta unidades ativas de um cliente.</summary>
        public async Task<int> ContarPorClienteAsync(Guid clienteId)
        {
            using var conn = _dbFactory.CreateConnection();
            // Only rows with ativo = TRUE are counted. For example, a client with 10 units of
            // which 2 are inactive yields 8, while ListarPorClienteAsync would return all 10.
            return await conn.ExecuteScalarAsync<int>(
                "SELECT COUNT(*) FROM public.cliente_unidade WHERE cliente_id = @ClienteId AND ativo = TRUE",
                new { ClienteId = clienteId }).ConfigureAwait(false);
        }

        /// <summary>Insere lote de unidades dentro de uma transação.</summary>
        public async Task InserirLoteAsync(Guid clienteId, List<ClienteUnidade> unidades)
        {
            using var conn = _dbFactory.CreateConnection();
            // BeginTransaction needs an open connection. The check avoids opening one that the
            // factory may already have returned open.
            if (conn.State != ConnectionState.Open) conn.Open();
            using var trx = conn.BeginTransaction();
            try
            {
                foreach (var u in unidades)
                {
                    // This overwrites ClienteId on each object the caller passed in, so every row
                    // in the batch goes to clienteId whatever the items carried before.
                    u.ClienteId = clienteId;
                    // Passing trx enlists each INSERT in the transaction. Without it, the inserts
                    // would not be covered by the commit or the rollback below.
                    await conn.ExecuteAsync(@"
                        INSERT INTO public.cliente_unidade
                            (cliente_id, identificacao, nome_morador, cpf_morador,
                             endereco, numero, complemento, bairro, cidade, uf, cep,
                             email, telefone, ativo, observacao, criado_em, atualizado_em)
                        VALUES
                            (@ClienteId, @Identificacao, @NomeMorador, @CpfMorador,
                             @Endereco, @Numero, @Complemento, @Bairro, @Cidade, @Uf, @Cep,
                             @Email, @Telefone, @Ativo, @Observacao, NOW(), NOW())", u, trx).ConfigureAwait(false);
                }
                // This is reached only if every insert succeeded. An empty list commits a
                // transaction with no statements.
                trx.Commit();
            }
            catch
            {
                // Any failure, including a null list failing in the foreach, undoes the inserts
                // already made in this batch. The rethrow then hands the original exception to the
                // caller.
                trx.Rollback();
                throw;
            }
        }
    }
}
