/*
 * Manages bank account rows in the bancos table with Dapper: it reads through one shared column
 * list, and it inserts, updates, deletes and moves the running balance. AtualizarSaldo can enlist
 * in a caller's connection and transaction, so a balance change can commit together with other
 * writes. The other methods always open their own connection. The sequential codigo is filled by
 * the database on insert and read back afterwards, while ObterProximoCodigo computes a next value
 * separately from a MAX query. Only Inserir and AtualizarSaldo write saldo_atual.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Threading.Tasks;
using Dapper;
using ERP.Virtual.Data;
using ERP.Virtual.Models.Financeiro;

namespace ERP.Virtual.Repositories.Financeiro
{
    public class BancoRepository : IBancoRepository
    {
        private readonly IDbConnectionFactory _dbFactory;
        /// <summary>
        /// Both reads share this list. The aliases drop the underscores so Dapper's
        /// case-insensitive mapping reaches the Banco properties. Callers append a WHERE clause, so
        /// the text must end at the FROM.
        /// </summary>
        private const string SelectBase = @"SELECT id, codigo, empresa_id AS empresaid, codigo_banco AS codigobanco,
            nome_banco AS nomebanco, agencia, agencia_digito AS agenciadigito, conta, conta_digito AS contadigito,
            tipo_conta AS tipoconta, titular, cnpj_titular AS cnpjtitular,
            saldo_inicial AS saldoinicial, saldo_atual AS saldoatual, data_saldo AS datasaldo, limite_credito AS limitecredito,
            carteira, convenio, cedente, posto, variacao_carteira AS variacaocarteira, modalidade,
            aceita_lancamento AS aceitalancamento, observacoes, status,
            created_at AS createdat, updated_at AS updatedat, criado_por AS criadopor, alterado_por AS alteradopor
            FROM bancos";

        public BancoRepository(IDbConnectionFactory dbFactory) => _dbFactory = dbFactory;

        public async Task<IEnumerable<Banco>> ListarPorEmpresa(Guid empresaId)
        {
            using var conn = _dbFactory.CreateConnection();
            return await conn.QueryAsync<Banco>(SelectBase + " WHERE empresa_id = @EmpresaId ORDER BY codigo",
                new { EmpresaId = empresaId });
        }

        public async Task<Banco?> ObterPorId(Guid id)
        {
            using var conn = _dbFactory.CreateConnection();
            return await conn.QueryFirstOrDefaultAsync<Banco>(
                SelectBase + " WHERE id = @Id", new { Id = id });
        }

        public async Task<int> ObterProximoCodigo(Guid empresaId)
        {
            using var conn = _dbFactory.CreateConnection();
            // MAX over no rows gives NULL, which is read into int? as null. A company without
            // banks gets 0 + 1 = 1, and one whose highest codigo is 7 gets 8.
            var ultimo = await conn.ExecuteScalarAsync<int?>(
                "SELECT MAX(codigo) FROM bancos WHERE empresa_id = @EmpresaId", new { EmpresaId = empresaId });
            return (ultimo ?? 0) + 1;
        }

        public async Task Inserir(Banco b)
        {
            using var conn = _dbFactory.CreateConnection();
            // codigo is left for the database to fill. The opening balance also seeds the current
            // balance, so a saldo_inicial of 1000 starts saldo_atual at 1000. Status is sent as
            // text and cast to the status_registro database type.
            await conn.ExecuteAsync(
                @"INSERT INTO bancos
                (id, empresa_id, codigo_banco, nome_banco, agencia, agencia_digito, conta, conta_digito,
                 tipo_conta, titular, cnpj_titular, saldo_inicial, saldo_atual, data_saldo, limite_credito,
                 carteira, convenio, cedente, posto, variacao_carteira, modalidade,
                 aceita_lancamento, observacoes, status, criado_por)
                VALUES
                (@Id, @EmpresaId, @CodigoBanco, @NomeBanco, @Agencia, @AgenciaDigito, @Conta, @ContaDigito,
                 @TipoConta, @Titular, @CnpjTitular, @SaldoInicial, @SaldoAtual, @DataSaldo, @LimiteCredito,
                 @Carteira, @Convenio, @Cedente, @Posto, @VariacaoCarteira, @Modalidade,
                 @AceitaLancamento, @Observacoes, @Status::status_registro, @CriadoPor)",
                new { b.Id, b.EmpresaId, b.CodigoBanco, b.NomeBanco, b.Agencia, b.AgenciaDigito, b.Conta, b.ContaDigito,
                    b.TipoConta, b.Titular, b.CnpjTitular, b.SaldoInicial, SaldoAtual = b.SaldoInicial, b.DataSaldo, b.LimiteCredito,
                    b.Carteira, b.Convenio, b.Cedente, b.Posto, b.VariacaoCarteira, b.Modalidade,
                    b.AceitaLancamento, b.Observacoes, b.Status, b.CriadoPor });
            // Read back on the same connection so the caller's Banco carries the codigo the
            // database assigned.
            b.Codigo = await conn.ExecuteScalarAsync<int>("SELECT codigo FROM bancos WHERE id = @Id", new { b.Id });
        }

        public async Task Atualizar(Banco b)
        {
            using var conn = _dbFactory.CreateConnection();
            // Rewrites only the editable fields. saldo_atual, data_saldo, empresa_id, codigo and
            // the creation audit columns stay as they are, so changing saldo_inicial here does not
            // shift the current balance. updated_at uses the database clock.
            await conn.ExecuteAsync(
                @"UPDATE bancos SET
                codigo_banco = @CodigoBanco, nome_banco = @NomeBanco, agencia = @Agencia, agencia_digito = @AgenciaDigito,
                conta = @Conta, conta_digito = @ContaDigito, tipo_conta = @TipoConta, titular = @Titular,
                cnpj_titular = @CnpjTitular, saldo_inicial = @SaldoInicial, limite_credito = @LimiteCredito,
                carteira = @Carteira, convenio = @Convenio, cedente = @Cedente, posto = @Posto,
                variacao_carteira = @VariacaoCarteira, modalidade = @Modalidade,
                aceita_lancamento = @AceitaLancamento, observacoes = @Observacoes, status = @Status::status_registro,
                alterado_por = @AlteradoPor, updated_at = NOW()
                WHERE id = @Id",
                new { b.Id, b.CodigoBanco, b.NomeBanco, b.Agencia, b.AgenciaDigito, b.Conta, b.ContaDigito,
                    b.TipoConta, b.Titular, b.CnpjTitular, b.SaldoInicial, b.LimiteCredito,
                    b.Carteira, b.Convenio, b.Cedente, b.Posto, b.VariacaoCarteira, b.Modalidade,
                    b.AceitaLancamento, b.Observacoes, b.Status, b.AlteradoPor });
        }

        public async Task Excluir(Guid id)
        {
            using var conn = _dbFactory.CreateConnection();
            await conn.ExecuteAsync("DELETE FROM bancos WHERE id = @Id", new { Id = id });
        }

        public async Task AtualizarSaldo(Guid bancoId, decimal valor, IDbConnection? conn = null, IDbTransaction? tx = null)
        {
            // A connection is created and disposed here only when none is supplied; a supplied
            // connection stays open and belongs to the caller, along with tx.
            using var conexaoPropria = conn == null ? _dbFactory.CreateConnection() : null;
            conn ??= conexaoPropria!;
            // The increment happens in SQL, so concurrent calls add up instead of overwriting each
            // other. A negative valor lowers the balance; for example, 500 with -120 becomes 380.
            // data_saldo moves to the server's current date on every call.
            await conn.ExecuteAsync(
                "UPDATE bancos SET saldo_atual = saldo_atual + @Valor, data_saldo = CURRENT_DATE, updated_at = NOW() WHERE id = @Id",
                new { Id = bancoId, Valor = valor }, tx);
        }
    }
}
