/*
 * Persists bank account movements in movimentacao_bancaria through Dapper, joined to bancos for a
 * readable bank label. Listing methods append a WHERE clause built from the given filters to a
 * shared select, the single insert can join a caller's connection and transaction, and InserirLote
 * imports a batch in one transaction, skipping rows whose bank, document and date already exist.
 * ExisteDocumento checks that same bank, document and date key. Conciliar and
 * DesconciliarPorPeriodo set and clear the reconciliation flag together with its date.
 */
using System.Data;
using Dapper;
using ERP.Virtual.Data;
using ERP.Virtual.Models.Financeiro;

namespace ERP.Virtual.Repositories.Financeiro;

public class MovimentacaoBancariaRepository : IMovimentacaoBancariaRepository
{
    private readonly IDbConnectionFactory _dbFactory;

    public MovimentacaoBancariaRepository(IDbConnectionFactory dbFactory)
    {
        _dbFactory = dbFactory;
    }

    /// <summary>
    /// Shared column list for both listings; it ends at the join so callers append WHERE and ORDER
    /// BY. The label joins bank code and name, e.g. code 001 and name Central give "001 - Central";
    /// the LEFT JOIN keeps movements whose bank row is missing, and COALESCE turns their null label
    /// into an empty string.
    /// </summary>
    private const string SelectBase = @"SELECT m.id, m.numero, m.empresa_id AS empresaid, m.banco_id AS bancoid,
            m.data_movimento AS datamovimento, m.tipo, m.valor,
            m.natureza_id AS naturezaid, m.natureza_codigo AS naturezacodigo, m.origem,
            m.conta_receber_id AS contareceberid, m.conta_pagar_id AS contapagarid, m.baixa_id AS baixaid,
            m.banco_destino_id AS bancodestinoid,
            m.conciliado, m.data_conciliacao AS dataconciliacao,
            m.documento, m.historico, m.observacoes, m.usuario_nome AS usuarionome,
            m.created_at AS createdat, m.updated_at AS updatedat,
            COALESCE(b.codigo_banco || ' - ' || b.nome_banco, '') AS bancodescricao
            FROM movimentacao_bancaria m
            LEFT JOIN bancos b ON b.id = m.banco_id";

    public async Task<IEnumerable<MovimentacaoBancaria>> ListarPorBanco(
        Guid bancoId, DateTime? dataInicio = null, DateTime? dataFim = null, bool? conciliado = null)
    {
        using var conn = _dbFactory.CreateConnection();
        // Each optional filter adds its condition only when it has a value, and values always
        // travel as parameters, never spliced into the SQL text. Date bounds are inclusive.
        // Example: only conciliado = false gives WHERE m.banco_id = @BancoId AND m.conciliado =
        // @Conciliado, newest first.
        var where = " WHERE m.banco_id = @BancoId";
        if (dataInicio.HasValue)
            where += " AND m.data_movimento >= @DataInicio";
        if (dataFim.HasValue)
            where += " AND m.data_movimento <= @DataFim";
        if (conciliado.HasValue)
            where += " AND m.conciliado = @Conciliado";
        where += " ORDER BY m.data_movimento DESC, m.numero DESC";
        return await conn.QueryAsync<MovimentacaoBancaria>(SelectBase + where,
            new { BancoId = bancoId, DataInicio = dataInicio, DataFim = dataFim, Conciliado = conciliado });
    }

    public async Task<IEnumerable<MovimentacaoBancaria>> ListarPorEmpresa(
        Guid empresaId, DateTime? dataInicio = null, DateTime? dataFim = null)
    {
        using var conn = _dbFactory.CreateConnection();
        // Same date filtering as ListarPorBanco but across all of the company's banks, with no
        // reconciliation filter and capped at the 500 most recent movements by date and number.
        var where = " WHERE m.empresa_id = @EmpresaId";
        if (dataInicio.HasValue)
            where += " AND m.data_movimento >= @DataInicio";
        if (dataFim.HasValue)
            where += " AND m.data_movimento <= @DataFim";
        where += " ORDER BY m.data_movimento DESC, m.numero DESC LIMIT 500";
        return await conn.QueryAsync<MovimentacaoBancaria>(SelectBase + where,
            new { EmpresaId = empresaId, DataInicio = dataInicio, DataFim = dataFim });
    }

    public async Task Inserir(MovimentacaoBancaria m, IDbConnection? conn = null, IDbTransaction? tx = null)
    {
        // A connection passed by the caller is used as is and not disposed here, because
        // conexaoPropria stays null; only a connection created here is disposed at the end.
        using var conexaoPropria = conn == null ? _dbFactory.CreateConnection() : null;
        conn ??= conexaoPropria!;
        // numero is not inserted, so the database fills it; tx must belong to the connection being
        // used.
        await conn.ExecuteAsync(@"INSERT INTO movimentacao_bancaria
                (id, empresa_id, banco_id, data_movimento, tipo, valor,
                 natureza_id, natureza_codigo, origem,
                 conta_receber_id, conta_pagar_id, baixa_id, banco_destino_id,
                 conciliado, documento, historico, observacoes, usuario_nome)
                VALUES
                (@Id, @EmpresaId, @BancoId, @DataMovimento, @Tipo, @Valor,
                 @NaturezaId, @NaturezaCodigo, @Origem,
                 @ContaReceberId, @ContaPagarId, @BaixaId, @BancoDestinoId,
                 @Conciliado, @Documento, @Historico, @Observacoes, @UsuarioNome)",
            new {
                m.Id, m.EmpresaId, m.BancoId, m.DataMovimento, m.Tipo, m.Valor,
                m.NaturezaId, m.NaturezaCodigo, m.Origem,
                m.ContaReceberId, m.ContaPagarId, m.BaixaId, m.BancoDestinoId,
                m.Conciliado, m.Documento, m.Historico, m.Observacoes, m.UsuarioNome
            }, tx);
        // The read-back runs on the same connection and transaction, so the not-yet-committed row
        // is visible, and its number is stored on the passed object.
        m.Numero = await conn.ExecuteScalarAsync<int>(
            "SELECT numero FROM movimentacao_bancaria WHERE id = @Id", new { m.Id }, tx);
    }

    public async Task Conciliar(Guid id, DateTime dataConciliacao)
    {
        using var conn = _dbFactory.CreateConnection();
        // An unknown id updates nothing and raises no error.
        await conn.ExecuteAsync(
            @"UPDATE movimentacao_bancaria SET conciliado = TRUE, data_conciliacao = @DataConciliacao WHERE id = @Id",
            new { Id = id, DataConciliacao = dataConciliacao });
    }

    public async Task DesconciliarPorPeriodo(Guid bancoId, DateTime dataInicio, DateTime dataFim)
    {
        using var conn = _dbFactory.CreateConnection();
        // BETWEEN includes both dates; every movement of the bank in the range, reconciled or not,
        // ends with conciliado false and no reconciliation date.
        await conn.ExecuteAsync(
            @"UPDATE movimentacao_bancaria SET conciliado = FALSE, data_conciliacao = NULL
                  WHERE banco_id = @BancoId AND data_movimento BETWEEN @DataInicio AND @DataFim",
            new { BancoId = bancoId, DataInicio = dataInicio, DataFim = dataFim });
    }

    public async Task<(int Importadas, int Ignoradas)> InserirLote(IEnumerable<MovimentacaoBancaria> movimentos)
    {
        int inseridos = 0, duplicados = 0;
        using var conn = _dbFactory.CreateConnection();
        // Opened explicitly because BeginTransaction needs an open connection.
        conn.Open();
        using var transaction = conn.BeginTransaction();
        try
        {
            foreach (var m in movimentos)
            {
                // Movements without an id get a fresh one so the insert never stores the empty
                // Guid.
                if (m.Id == Guid.Empty) m.Id = Guid.NewGuid();
                // ON CONFLICT DO NOTHING on bank, document and date makes an already imported line
                // affect zero rows instead of raising an error; this relies on a unique constraint
                // over those three columns.
                var rows = await conn.ExecuteAsync(@"
                    INSERT INTO movimentacao_bancaria
                        (id, empresa_id, banco_id, data_movimento, tipo, valor,
                         natureza_id, natureza_codigo, origem,
                         conta_receber_id, conta_pagar_id, baixa_id, banco_destino_id,
                         conciliado, documento, historico, observacoes, usuario_nome)
                    VALUES
                        (@Id, @EmpresaId, @BancoId, @DataMovimento, @Tipo, @Valor,
                         @NaturezaId, @NaturezaCodigo, @Origem,
                         @ContaReceberId, @ContaPagarId, @BaixaId, @BancoDestinoId,
                         @Conciliado, @Documento, @Historico, @Observacoes, @UsuarioNome)
                    ON CONFLICT (banco_id, documento, data_movimento) DO NOTHING",
                    new {
                        m.Id, m.EmpresaId, m.BancoId, m.DataMovimento, m.Tipo, m.Valor,
                        m.NaturezaId, m.NaturezaCodigo, m.Origem,
                        m.ContaReceberId, m.ContaPagarId, m.BaixaId, m.BancoDestinoId,
                        m.Conciliado, m.Documento, m.Historico, m.Observacoes, m.UsuarioNome
                    }, transaction);

                // Example: a batch of 10 where 3 already exist returns (7, 3); an empty batch
                // commits nothing and returns (0, 0). Unlike Inserir, numero is not read back.
                if (rows > 0) inseridos++;
                else duplicados++;
            }
            transaction.Commit();
        }
        catch
        {
            // Any failure undoes every row of the batch, including those already counted, and
            // rethrows, so no partial counts are returned.
            transaction.Rollback();
            throw;
        }
        return (inseridos, duplicados);
    }

    public async Task<bool> ExisteDocumento(Guid bancoId, string documento, DateTime data)
    {
        // Null, empty or whitespace-only documents are never reported as existing, and no query
        // runs.
        if (string.IsNullOrWhiteSpace(documento)) return false;
        using var conn = _dbFactory.CreateConnection();
        // data.Date drops the time, e.g. 14:30 on a day is compared as midnight of that day, so
        // only rows whose data_movimento equals that value match.
        var count = await conn.ExecuteScalarAsync<int>(
            @"SELECT COUNT(1) FROM movimentacao_bancaria
                  WHERE banco_id = @BancoId AND documento = @Documento AND data_movimento = @Data",
            new { BancoId = bancoId, Documento = documento, Data = data.Date });
        return count > 0;
    }
}
