/*
 * Tracks SPED Fiscal apuração periods per company and competência year and month, each marked
 * aberto or fechado. AbrirPeriodo looks up the competência first and returns the existing row when
 * there is one; otherwise it inserts a new row as aberto and reloads it by id. FecharPeriodo moves
 * a period from aberto to fechado and records who closed it and when. Every query awaits with
 * ConfigureAwait(false), so continuations do not resume on the caller's context.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Dapper;
using ERP.Virtual.Data;
using ERP.Virtual.Models.Fiscal.Sped;

namespace ERP.Virtual.Repositories.Fiscal
{
    public class SpedPeriodoApuracaoRepository : ISpedPeriodoApuracaoRepository
    {
        private readonly IDbConnectionFactory _dbFactory;

        /// <summary>
        /// Aliased to underscore-free names for Dapper's case-insensitive mapping. Because it is
        /// const, it can be concatenated into the const sql strings below.
        /// </summary>
        private const string SelectBase = @"
            SELECT id, empresa_id AS empresaid, competencia_ano AS competenciaano,
                   competencia_mes AS competenciames, perfil, status,
                   data_fechamento AS datafechamento, fechado_por AS fechadopor,
                   data_transmissao AS datatransmissao,
                   criado_em AS criadoem, atualizado_em AS atualizadoem
            FROM sped_periodo_apuracao";

        public SpedPeriodoApuracaoRepository(IDbConnectionFactory dbFactory) => _dbFactory = dbFactory;

        public async Task<IEnumerable<SpedPeriodoApuracao>> ListarPorEmpresa(Guid empresaId)
        {
            using var conn = _dbFactory.CreateConnection();
            // Newest competência comes first: a later year precedes an earlier one, and within a
            // year month 12 precedes month 1.
            const string sql = SelectBase + " WHERE empresa_id = @EmpresaId ORDER BY competencia_ano DESC, competencia_mes DESC";
            return await conn.QueryAsync<SpedPeriodoApuracao>(sql, new { EmpresaId = empresaId }).ConfigureAwait(false);
        }

        public async Task<SpedPeriodoApuracao?> ObterPorId(Guid id)
        {
            using var conn = _dbFactory.CreateConnection();
            const string sql = SelectBase + " WHERE id = @Id";
            return await conn.QueryFirstOrDefaultAsync<SpedPeriodoApuracao>(sql, new { Id = id }).ConfigureAwait(false);
        }

        public async Task<SpedPeriodoApuracao?> ObterPorCompetencia(Guid empresaId, int ano, int mes)
        {
            using var conn = _dbFactory.CreateConnection();
            const string sql = SelectBase +
                " WHERE empresa_id = @EmpresaId AND competencia_ano = @Ano AND competencia_mes = @Mes";
            return await conn.QueryFirstOrDefaultAsync<SpedPeriodoApuracao>(sql,
                new { EmpresaId = empresaId, Ano = ano, Mes = mes }).ConfigureAwait(false);
        }

        public async Task<SpedPeriodoApuracao> AbrirPeriodo(Guid empresaId, int ano, int mes, PerfilApresentacaoSped perfil)
        {
            // An existing row is returned unchanged, even if its perfil differs from the one
            // requested.
            var existente = await ObterPorCompetencia(empresaId, ano, mes).ConfigureAwait(false);
            if (existente != null) return existente;

            using var conn = _dbFactory.CreateConnection();
            var id = Guid.NewGuid();
            const string sql = @"
                INSERT INTO sped_periodo_apuracao
                    (id, empresa_id, competencia_ano, competencia_mes, perfil, status, criado_em)
                VALUES
                    (@Id, @EmpresaId, @Ano, @Mes, @Perfil, @Status, @CriadoEm)";
            // Perfil is converted by ParaBanco before storage. criado_em takes the application's
            // local clock through DateTime.Now.
            await conn.ExecuteAsync(sql, new
            {
                Id = id,
                EmpresaId = empresaId,
                Ano = ano,
                Mes = mes,
                Perfil = perfil.ParaBanco(),
                Status = "aberto",
                CriadoEm = DateTime.Now
            }).ConfigureAwait(false);

            // Reloading returns the row exactly as stored. If the row is missing here, the method
            // throws instead of returning null.
            return await ObterPorId(id).ConfigureAwait(false)
                   ?? throw new InvalidOperationException("Falha ao abrir o período de apuração do SPED Fiscal.");
        }

        public async Task FecharPeriodo(Guid id, string? fechadoPor)
        {
            using var conn = _dbFactory.CreateConnection();
            // The status = aberto condition makes closing a one-way step. A period that is already
            // fechado, or an unknown id, matches no row, and the call finishes with no error and
            // no change.
            const string sql = @"
                UPDATE sped_periodo_apuracao
                SET status = @Status, data_fechamento = @DataFechamento,
                    fechado_por = @FechadoPor, atualizado_em = @AtualizadoEm
                WHERE id = @Id AND status = @StatusAberto";
            await conn.ExecuteAsync(sql, new
            {
                Id = id,
                Status = "fechado",
                DataFechamento = DateTime.Now,
                FechadoPor = fechadoPor,
                AtualizadoEm = DateTime.Now,
                StatusAberto = "aberto"
            }).ConfigureAwait(false);
        }
    }
}
