/*
 * Reads, records and reverses settlement rows in baixas_financeiras through Dapper. Listing
 * returns every settlement of one título in baixa-date order, and nothing filters out reversed
 * rows. Insertion can run on a caller's connection and transaction so it joins a wider unit of
 * work, then reads back the number the database assigned. Reversal only flags the row; it neither
 * deletes it nor touches any bank balance.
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
    public class BaixaFinanceiraRepository : IBaixaFinanceiraRepository
    {
        private readonly IDbConnectionFactory _dbFactory;
        public BaixaFinanceiraRepository(IDbConnectionFactory dbFactory) => _dbFactory = dbFactory;

        public async Task<IEnumerable<BaixaFinanceira>> ListarPorTitulo(Guid tituloId)
        {
            using var conn = _dbFactory.CreateConnection();
            // Columns are aliased to underscore-free names so Dapper's case-insensitive matching
            // finds the model's properties.
            return await conn.QueryAsync<BaixaFinanceira>(
                @"SELECT id, numero, empresa_id AS empresaid, tipo_titulo AS tipotitulo, titulo_id AS tituloid,
                  banco_id AS bancoid, data_baixa AS databaixa, valor_baixa AS valorbaixa,
                  valor_juros AS valorjuros, valor_multa AS valormulta, valor_desconto AS valordesconto,
                  valor_acrescimo AS valoracrescimo, valor_total AS valortotal,
                  tipo_baixa AS tipobaixa, forma_pagamento AS formapagamento, documento,
                  estornada, data_estorno AS dataestorno, motivo_estorno AS motivoestorno,
                  historico, usuario_nome AS usuarionome, created_at AS createdat
                  FROM baixas_financeiras WHERE titulo_id = @TituloId ORDER BY data_baixa",
                new { TituloId = tituloId });
        }

        public async Task Inserir(BaixaFinanceira b, IDbConnection? conn = null, IDbTransaction? tx = null)
        {
            // A connection is created here and disposed at the end only when none is passed; a
            // caller-supplied connection stays open and belongs to the caller, together with its
            // transaction.
            using var conexaoPropria = conn == null ? _dbFactory.CreateConnection() : null;
            conn ??= conexaoPropria!;
            // Runs before the parameter object is built, so any values it sets on b are the ones
            // written.
            b.CalcularTotal();
            await conn.ExecuteAsync(
                @"INSERT INTO baixas_financeiras
                (id, empresa_id, tipo_titulo, titulo_id, banco_id,
                 data_baixa, valor_baixa, valor_juros, valor_multa, valor_desconto, valor_acrescimo, valor_total,
                 tipo_baixa, forma_pagamento, documento, historico, usuario_nome)
                VALUES
                (@Id, @EmpresaId, @TipoTitulo, @TituloId, @BancoId,
                 @DataBaixa, @ValorBaixa, @ValorJuros, @ValorMulta, @ValorDesconto, @ValorAcrescimo, @ValorTotal,
                 @TipoBaixa, @FormaPagamento, @Documento, @Historico, @UsuarioNome)",
                new {
                    b.Id, b.EmpresaId, b.TipoTitulo, b.TituloId, b.BancoId,
                    b.DataBaixa, b.ValorBaixa, b.ValorJuros, b.ValorMulta, b.ValorDesconto, b.ValorAcrescimo, b.ValorTotal,
                    b.TipoBaixa, b.FormaPagamento, b.Documento, b.Historico, b.UsuarioNome
                }, tx);
            // numero is not in the INSERT column list, so its value comes from the database.
            // Reading it on the same connection and transaction lets the row just inserted be seen
            // before any commit.
            b.Numero = await conn.ExecuteScalarAsync<int>(
                "SELECT numero FROM baixas_financeiras WHERE id = @Id", new { b.Id }, tx);
        }

        public async Task Estornar(Guid baixaId, string motivo, string? usuario)
        {
            using var conn = _dbFactory.CreateConnection();
            // data_estorno takes the database server's current date, not a value from the
            // application.
            await conn.ExecuteAsync(
                @"UPDATE baixas_financeiras SET estornada = TRUE, data_estorno = CURRENT_DATE, motivo_estorno = @Motivo
                  WHERE id = @Id",
                new { Id = baixaId, Motivo = motivo });
        }
    }
}
