/*
 * Reads, adds and removes rows of cobranca_historico tied to a client unit, mapping snake_case
 * columns to CobrancaHistorico through SQL aliases. Each method opens its own connection from the
 * injected factory and disposes it when the call ends, so no state is shared between calls.
 */
using Dapper;
using ERP.Virtual.Data;
using ERP.Virtual.Models.Cobranca;

namespace ERP.Virtual.Repositories.Cobranca;

public class CobrancaHistoricoRepository : ICobrancaHistoricoRepository
{
    private readonly IDbConnectionFactory _dbFactory;

    public CobrancaHistoricoRepository(IDbConnectionFactory dbFactory) => _dbFactory = dbFactory;

    /// <summary>
    /// Rows come newest first because they are ordered by data_contato descending; an unknown unit
    /// id gives an empty sequence rather than null.
    /// </summary>
    public async Task<IEnumerable<CobrancaHistorico>> ListarPorUnidade(int clienteUnidadeId)
    {
        using var conn = _dbFactory.CreateConnection();
        const string sql = @"SELECT id, empresa_id AS EmpresaId,
                         cliente_unidade_id AS ClienteUnidadeId,
                         data_contato AS DataContato, canal, observacao,
                         anexo_arquivo AS AnexoArquivo,
                         conta_receber_id AS ContaReceberId,
                         criado_em AS CriadoEm, criado_por AS CriadoPor
                    FROM cobranca_historico
                   WHERE cliente_unidade_id = @UnidadeId
                   ORDER BY data_contato DESC";
        return await conn.QueryAsync<CobrancaHistorico>(sql, new { UnidadeId = clienteUnidadeId });
    }

    /// <summary>
    /// criado_em is filled by NOW() on the database, so any CriadoEm on h is ignored; RETURNING id
    /// makes ExecuteScalarAsync yield the new key, and h.Id is not updated here.
    /// </summary>
    public async Task<int> Inserir(CobrancaHistorico h)
    {
        using var conn = _dbFactory.CreateConnection();
        const string sql = @"INSERT INTO cobranca_historico
                    (empresa_id, cliente_unidade_id, data_contato, canal,
                     observacao, anexo_arquivo, conta_receber_id, criado_em, criado_por)
                  VALUES
                    (@EmpresaId, @ClienteUnidadeId, @DataContato, @Canal,
                     @Observacao, @AnexoArquivo, @ContaReceberId, NOW(), @CriadoPor)
                  RETURNING id";
        return await conn.ExecuteScalarAsync<int>(sql, new
        {
            h.EmpresaId, h.ClienteUnidadeId, h.DataContato, h.Canal,
            h.Observacao, h.AnexoArquivo, h.ContaReceberId, h.CriadoPor
        });
    }

    /// <summary>
    /// An id that matches no row completes without error, because the affected row count is
    /// discarded.
    /// </summary>
    public async Task Excluir(int id)
    {
        using var conn = _dbFactory.CreateConnection();
        await conn.ExecuteAsync("DELETE FROM cobranca_historico WHERE id = @Id", new { Id = id });
    }
}
