/*
 * Three Dapper repositories over PostgreSQL for accounting data: journal entries with their
 * debit/credit lines, the chart of accounts, and per-event rules that name a debit and a credit
 * account. Each method opens its own connection from the injected factory and runs parameterised
 * SQL. Columns are mapped to model properties through aliases that drop the underscores. Only
 * entry insertion spans several statements: it first checks that debits equal credits, then writes
 * the header and all lines in one transaction. Cancelling an entry or deactivating an account
 * flips a flag instead of deleting the row, and BuscarPorBaixa, BuscarPorOrigem, BuscarPorEvento
 * and ListarAnaliticas skip rows whose flag is off.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Dapper;
using Npgsql;
using ERP.Virtual.Data;
using ERP.Virtual.Models.Contabil;

namespace ERP.Virtual.Repositories.Contabil;

// ─────────────────────────────────────────────────────────────────
//  LancamentoContabil — cabeçalho + partidas (débito/crédito)
// ─────────────────────────────────────────────────────────────────

public class LancamentoContabilRepository : ILancamentoContabilRepository
{
    /// <summary>
    /// Source of every connection; no connection is kept between calls, so each method opens and
    /// disposes its own.
    /// </summary>
    private readonly IDbConnectionFactory _dbFactory;

    public LancamentoContabilRepository(IDbConnectionFactory dbFactory)
    {
        _dbFactory = dbFactory;
    }

    /// <summary>
    /// Aliases such as data_competencia AS datacompetencia give names that Dapper can match to
    /// properties like DataCompetencia, since its column-to-property matching ignores case. A new
    /// column must get an alias like this or its property stays at its default.
    /// </summary>
    private const string SelectCabecalho = @"
            SELECT id, empresa_id AS empresaid, numero,
                   data_lancamento AS datalancamento, data_competencia AS datacompetencia,
                   historico, origem,
                   documento_tipo AS documentotipo, documento_numero AS documentonumero,
                   valor_total AS valortotal, conferido, status, observacoes,
                   baixa_id AS baixaid, origem_id AS origemid,
                   created_at AS createdat, updated_at AS updatedat,
                   criado_por AS criadopor, alterado_por AS alteradopor
            FROM lancamento_contabil";

    /// <summary>
    /// The ordem column is what the readers sort lines by; Inserir numbers it from 0 in list order.
    /// </summary>
    private const string SelectPartidas = @"
            SELECT id, lancamento_id AS lancamentoid, conta_id AS contaid,
                   conta_codigo AS contacodigo, conta_descricao AS contadescricao,
                   tipo, valor,
                   historico_complementar AS historicocomplementar,
                   centro_custo_id AS centrocustoid, ordem,
                   created_at AS createdat
            FROM lancamento_partida";

    /// <summary>
    /// Returns one company's entries whose competence date falls in [ini, fim], newest number
    /// first, each with its lines attached. Both bounds are cut to .Date and BETWEEN includes both
    /// ends, so an entry dated on fim is returned whatever time of day fim carried.
    /// </summary>
    public async Task<List<LancamentoContabil>> Listar(Guid empresaId, DateTime ini, DateTime fim)
    {
        using var conn = _dbFactory.CreateConnection();
        var lista = await conn.QueryAsync<LancamentoContabil>(@"
            SELECT id, empresa_id AS empresaid, numero,
                   data_lancamento AS datalancamento, data_competencia AS datacompetencia,
                   historico, origem,
                   documento_tipo AS documentotipo, documento_numero AS documentonumero,
                   valor_total AS valortotal, conferido, status, observacoes,
                   baixa_id AS baixaid, origem_id AS origemid,
                   created_at AS createdat, updated_at AS updatedat,
                   criado_por AS criadopor, alterado_por AS alteradopor
            FROM lancamento_contabil WHERE empresa_id = @EmpresaId AND data_competencia BETWEEN @Ini AND @Fim ORDER BY numero DESC",
            new { EmpresaId = empresaId, Ini = ini.Date, Fim = fim.Date }).ConfigureAwait(false);
        // Each entry carries its lines, read in one query for the whole list, so the selected entry
        // shows them.
        var partidas = (await conn.QueryAsync<LancamentoPartida>(@"
            SELECT id, lancamento_id AS lancamentoid, conta_id AS contaid,
                   conta_codigo AS contacodigo, conta_descricao AS contadescricao,
                   tipo, valor,
                   historico_complementar AS historicocomplementar,
                   centro_custo_id AS centrocustoid, ordem,
                   created_at AS createdat
            FROM lancamento_partida WHERE lancamento_id = ANY(@Ids) ORDER BY ordem",
            new { Ids = lista.Select(l => l.Id).ToArray() }).ConfigureAwait(false)).ToLookup(p => p.LancamentoId);
        // A lookup yields an empty sequence for a missing key, so an entry with no stored lines
        // just keeps an empty Partidas. If no header matched, the Ids array is empty, ANY matches
        // nothing, and the list comes back empty.
        foreach (var l in lista)
            foreach (var p in partidas[l.Id]) l.Partidas.Add(p);
        return lista.AsList();
    }

    /// <summary>
    /// Loads one entry by id together with its lines in ordem order, or null when the id is not
    /// found.
    /// </summary>
    public async Task<LancamentoContabil?> BuscarPorId(Guid id)
    {
        using var conn = _dbFactory.CreateConnection();
        var lanc = await conn.QueryFirstOrDefaultAsync<LancamentoContabil>(@"
            SELECT id, empresa_id AS empresaid, numero,
                   data_lancamento AS datalancamento, data_competencia AS datacompetencia,
                   historico, origem,
                   documento_tipo AS documentotipo, documento_numero AS documentonumero,
                   valor_total AS valortotal, conferido, status, observacoes,
                   baixa_id AS baixaid, origem_id AS origemid,
                   created_at AS createdat, updated_at AS updatedat,
                   criado_por AS criadopor, alterado_por AS alteradopor
            FROM lancamento_contabil WHERE id = @Id", new { Id = id }).ConfigureAwait(false);

        // Stops before the second query, so a missing id costs one round trip and never touches
        // lancamento_partida.
        if (lanc is null) return null;

        // Runs on the same connection as the header query; the lines come back sorted by ordem, so
        // Partidas follows the order in which Inserir numbered them.
        var partidas = await conn.QueryAsync<LancamentoPartida>(@"
            SELECT id, lancamento_id AS lancamentoid, conta_id AS contaid,
                   conta_codigo AS contacodigo, conta_descricao AS contadescricao,
                   tipo, valor,
                   historico_complementar AS historicocomplementar,
                   centro_custo_id AS centrocustoid, ordem,
                   created_at AS createdat
            FROM lancamento_partida WHERE lancamento_id = @LancamentoId ORDER BY ordem",
            new { LancamentoId = id }).ConfigureAwait(false);

        foreach (var p in partidas)
            lanc.Partidas.Add(p);

        return lanc;
    }

    /// <summary>
    /// Finds the active entry linked to a baixa id. An entry that Cancelar has marked 'cancelado'
    /// no longer matches, so a new entry can be generated for the same baixa. Lines are not loaded,
    /// so Partidas stays as the model initialises it. If several active rows match, only the first
    /// is returned.
    /// </summary>
    public async Task<LancamentoContabil?> BuscarPorBaixa(Guid baixaId)
    {
        using var conn = _dbFactory.CreateConnection();
        return await conn.QueryFirstOrDefaultAsync<LancamentoContabil>(@"
            SELECT id, empresa_id AS empresaid, numero,
                   data_lancamento AS datalancamento, data_competencia AS datacompetencia,
                   historico, origem,
                   documento_tipo AS documentotipo, documento_numero AS documentonumero,
                   valor_total AS valortotal, conferido, status, observacoes,
                   baixa_id AS baixaid, origem_id AS origemid,
                   created_at AS createdat, updated_at AS updatedat,
                   criado_por AS criadopor, alterado_por AS alteradopor
            FROM lancamento_contabil WHERE baixa_id = @BaixaId AND status = 'ativo'",
            new { BaixaId = baixaId }).ConfigureAwait(false);
    }

    /// <summary>
    /// Same as BuscarPorBaixa but keyed on the pair (origem, origemId). Both values must match, and
    /// only entries with status 'ativo' are returned. Lines are not loaded.
    /// </summary>
    public async Task<LancamentoContabil?> BuscarPorOrigem(string origem, Guid origemId)
    {
        using var conn = _dbFactory.CreateConnection();
        return await conn.QueryFirstOrDefaultAsync<LancamentoContabil>(@"
            SELECT id, empresa_id AS empresaid, numero,
                   data_lancamento AS datalancamento, data_competencia AS datacompetencia,
                   historico, origem,
                   documento_tipo AS documentotipo, documento_numero AS documentonumero,
                   valor_total AS valortotal, conferido, status, observacoes,
                   baixa_id AS baixaid, origem_id AS origemid,
                   created_at AS createdat, updated_at AS updatedat,
                   criado_por AS criadopor, alterado_por AS alteradopor
            FROM lancamento_contabil WHERE origem = @Origem AND origem_id = @OrigemId AND status = 'ativo'",
            new { Origem = origem, OrigemId = origemId }).ConfigureAwait(false);
    }

    /// <summary>
    /// Next entry number within one company: the largest stored numero plus one, counting cancelled
    /// entries too.
    /// </summary>
    public async Task<int> ObterProximoNumero(Guid empresaId)
    {
        using var conn = _dbFactory.CreateConnection();
        var max = await conn.ExecuteScalarAsync<int?>(
            "SELECT MAX(numero) FROM lancamento_contabil WHERE empresa_id = @EmpresaId",
            new { EmpresaId = empresaId }).ConfigureAwait(false);
        // MAX over no rows is NULL, read here as a null int?, so a company's first entry gets 1.
        // With a stored maximum of 41 the result is 42.
        return (max ?? 0) + 1;
    }

    /// <summary>
    /// Saves an entry header and all its lines, returning the entry id. Numero, Status and the
    /// other header fields are written as given. ValorTotal is not taken from the model but
    /// replaced by the computed debit total.
    /// </summary>
    public async Task<Guid> Inserir(LancamentoContabil lanc)
    {
        // Validações de partidas
        decimal totalD = 0, totalC = 0;
        // Only the exact strings "D" and "C" count toward the totals. A line with any other Tipo
        // is left out of the balance check but is still inserted below.
        foreach (var p in lanc.Partidas)
        {
            if (p.Tipo == "D") totalD += p.Valor;
            else if (p.Tipo == "C") totalC += p.Valor;
        }
        // Rejects an entry with no lines, or whose lines are all zero or not D, as well as any
        // unbalanced entry. For example, D 100 against C 60 and C 40 gives totalD = totalC = 100
        // and passes, while D 100 against C 90 throws before any connection is opened.
        if (totalD == 0 || totalD != totalC)
            throw new InvalidOperationException("Lançamento não balanceado: o total de débitos deve ser igual ao total de créditos.");

        // The id is fixed before the inserts because every line row needs it as lancamento_id. The
        // caller's object is changed, so the caller sees the generated id afterwards.
        if (lanc.Id == Guid.Empty) lanc.Id = Guid.NewGuid();

        // Uses the Npgsql-typed connection and opens it explicitly, because a transaction can only
        // begin on an open connection.
        using var conn = _dbFactory.CreateNpgsqlConnection();
        await conn.OpenAsync().ConfigureAwait(false);
        // Header and lines are committed together, so a failure on any line leaves no header
        // without its lines.
        using var tx = conn.BeginTransaction();
        try
        {
            // ValorTotal = totalD stores the checked debit total. Since debits equal credits at
            // this point, it is also the credit total.
            await conn.ExecuteAsync(@"
                    INSERT INTO lancamento_contabil
                        (id, empresa_id, numero, data_lancamento, data_competencia, historico, origem,
                         documento_tipo, documento_numero, valor_total, conferido, status, observacoes,
                         baixa_id, origem_id, criado_por)
                    VALUES
                        (@Id, @EmpresaId, @Numero, @DataLancamento, @DataCompetencia, @Historico, @Origem,
                         @DocumentoTipo, @DocumentoNumero, @ValorTotal, @Conferido, @Status, @Observacoes,
                         @BaixaId, @OrigemId, @CriadoPor)",
                new
                {
                    lanc.Id, lanc.EmpresaId, lanc.Numero, lanc.DataLancamento, lanc.DataCompetencia,
                    lanc.Historico, lanc.Origem, lanc.DocumentoTipo, lanc.DocumentoNumero,
                    ValorTotal = totalD, lanc.Conferido, lanc.Status, lanc.Observacoes,
                    lanc.BaixaId, lanc.OrigemId, lanc.CriadoPor
                }, transaction: tx).ConfigureAwait(false);

            // Ordem is renumbered 0, 1, 2 in list order, overwriting any value the caller set.
            // Each line's LancamentoId is also set to the header's id, so these fields on the
            // caller's objects match what was stored.
            int ordem = 0;
            foreach (var p in lanc.Partidas)
            {
                if (p.Id == Guid.Empty) p.Id = Guid.NewGuid();
                p.LancamentoId = lanc.Id;
                p.Ordem = ordem++;
                await conn.ExecuteAsync(@"
                        INSERT INTO lancamento_partida
                            (id, lancamento_id, conta_id, conta_codigo, conta_descricao,
                             tipo, valor, historico_complementar, centro_custo_id, ordem)
                        VALUES
                            (@Id, @LancamentoId, @ContaId, @ContaCodigo, @ContaDescricao,
                             @Tipo, @Valor, @HistoricoComplementar, @CentroCustoId, @Ordem)",
                    new
                    {
                        p.Id, p.LancamentoId, p.ContaId, p.ContaCodigo, p.ContaDescricao,
                        p.Tipo, p.Valor, p.HistoricoComplementar, p.CentroCustoId, p.Ordem
                    }, transaction: tx).ConfigureAwait(false);
            }

            // The returned id is the one already written to lanc.Id, so the caller can use either.
            tx.Commit();
            return lanc.Id;
        }
        catch
        {
            // Undoes the header and any lines already inserted, then rethrows the original
            // exception unchanged.
            tx.Rollback();
            throw;
        }
    }

    /// <summary>
    /// Soft cancel: the row and its lines stay, and only status and updated_at change. Returns
    /// false when no row has that id. After this, BuscarPorBaixa and BuscarPorOrigem no longer
    /// return the entry, but Listar and BuscarPorId still do.
    /// </summary>
    public async Task<bool> Cancelar(Guid id)
    {
        using var conn = _dbFactory.CreateConnection();
        return await conn.ExecuteAsync(
            "UPDATE lancamento_contabil SET status = 'cancelado', updated_at = NOW() WHERE id = @Id",
            new { Id = id }).ConfigureAwait(false) > 0;
    }
}

// ─────────────────────────────────────────────────────────────────
//  PlanoConta — plano de contas contábil
// ─────────────────────────────────────────────────────────────────

public class PlanoContaRepository : IPlanoContaRepository
{
    /// <summary>
    /// Connection source for the chart-of-accounts queries; each method opens and disposes its own
    /// connection.
    /// </summary>
    private readonly IDbConnectionFactory _dbFactory;

    public PlanoContaRepository(IDbConnectionFactory dbFactory)
    {
        _dbFactory = dbFactory;
    }

    /// <summary>
    /// Column list shared in shape by every plano_contas read below; its aliases drop underscores
    /// so that Dapper can fill PlanoConta.
    /// </summary>
    private const string SelectBase = @"
            SELECT id, empresa_id AS empresaid, codigo, descricao, tipo, natureza, nivel,
                   conta_pai_id AS contapaiid, analitica, codigo_referencial AS codigoreferencial,
                   ativo, created_at AS createdat, updated_at AS updatedat,
                   criado_por AS criadopor, alterado_por AS alteradopor
            FROM plano_contas";

    /// <summary>
    /// Returns every account of a company, inactive ones included, sorted by codigo as text.
    /// </summary>
    public async Task<List<PlanoConta>> ListarTodas(Guid empresaId)
    {
        using var conn = _dbFactory.CreateConnection();
        var lista = await conn.QueryAsync<PlanoConta>(@"
            SELECT id, empresa_id AS empresaid, codigo, descricao, tipo, natureza, nivel,
                   conta_pai_id AS contapaiid, analitica, codigo_referencial AS codigoreferencial,
                   ativo, created_at AS createdat, updated_at AS updatedat,
                   criado_por AS criadopor, alterado_por AS alteradopor
            FROM plano_contas WHERE empresa_id = @EmpresaId ORDER BY codigo",
            new { EmpresaId = empresaId }).ConfigureAwait(false);
        return lista.AsList();
    }

    /// <summary>
    /// Looks up by id alone, with no company filter, so the caller must check EmpresaId if that
    /// matters.
    /// </summary>
    public async Task<PlanoConta?> BuscarPorId(Guid id)
    {
        using var conn = _dbFactory.CreateConnection();
        return await conn.QueryFirstOrDefaultAsync<PlanoConta>(@"
            SELECT id, empresa_id AS empresaid, codigo, descricao, tipo, natureza, nivel,
                   conta_pai_id AS contapaiid, analitica, codigo_referencial AS codigoreferencial,
                   ativo, created_at AS createdat, updated_at AS updatedat,
                   criado_por AS criadopor, alterado_por AS alteradopor
            FROM plano_contas WHERE id = @Id", new { Id = id }).ConfigureAwait(false);
    }

    /// <summary>
    /// Returns the account with this code in the company, or null. If duplicates exist, only the
    /// first row found is returned; CodigoExiste is the check that keeps codes unique.
    /// </summary>
    public async Task<PlanoConta?> BuscarPorCodigo(Guid empresaId, string codigo)
    {
        using var conn = _dbFactory.CreateConnection();
        return await conn.QueryFirstOrDefaultAsync<PlanoConta>(@"
            SELECT id, empresa_id AS empresaid, codigo, descricao, tipo, natureza, nivel,
                   conta_pai_id AS contapaiid, analitica, codigo_referencial AS codigoreferencial,
                   ativo, created_at AS createdat, updated_at AS updatedat,
                   criado_por AS criadopor, alterado_por AS alteradopor
            FROM plano_contas WHERE empresa_id = @EmpresaId AND codigo = @Codigo",
            new { EmpresaId = empresaId, Codigo = codigo }).ConfigureAwait(false);
    }

    /// <summary>
    /// Only accounts that are both analitica and ativo are returned, so inactive or summary
    /// accounts drop out of this list.
    /// </summary>
    public async Task<List<PlanoConta>> ListarAnaliticas(Guid empresaId)
    {
        using var conn = _dbFactory.CreateConnection();
        var lista = await conn.QueryAsync<PlanoConta>(@"
            SELECT id, empresa_id AS empresaid, codigo, descricao, tipo, natureza, nivel,
                   conta_pai_id AS contapaiid, analitica, codigo_referencial AS codigoreferencial,
                   ativo, created_at AS createdat, updated_at AS updatedat,
                   criado_por AS criadopor, alterado_por AS alteradopor
            FROM plano_contas WHERE empresa_id = @EmpresaId AND analitica = TRUE AND ativo = TRUE ORDER BY codigo",
            new { EmpresaId = empresaId }).ConfigureAwait(false);
        return lista.AsList();
    }

    /// <summary>
    /// Creates an account, generating the id when empty and writing it back to c. Ativo is always
    /// stored as TRUE whatever the model holds.
    /// </summary>
    public async Task<Guid> Inserir(PlanoConta c)
    {
        if (c.Id == Guid.Empty) c.Id = Guid.NewGuid();
        using var conn = _dbFactory.CreateConnection();
        await conn.ExecuteAsync(@"
                INSERT INTO plano_contas
                    (id, empresa_id, codigo, descricao, tipo, natureza, nivel,
                     conta_pai_id, analitica, codigo_referencial, ativo, criado_por)
                VALUES
                    (@Id, @EmpresaId, @Codigo, @Descricao, @Tipo, @Natureza, @Nivel,
                     @ContaPaiId, @Analitica, @CodigoReferencial, TRUE, @CriadoPor)",
            new
            {
                c.Id, c.EmpresaId, c.Codigo, c.Descricao, c.Tipo, c.Natureza, c.Nivel,
                c.ContaPaiId, c.Analitica, c.CodigoReferencial, c.CriadoPor
            }).ConfigureAwait(false);
        return c.Id;
    }

    /// <summary>
    /// Updates the editable fields and stamps alterado_por and updated_at. Neither empresa_id nor
    /// ativo is changed here; Inativar is the method that changes ativo. Returns false when no row
    /// has the id.
    /// </summary>
    public async Task<bool> Atualizar(PlanoConta c)
    {
        using var conn = _dbFactory.CreateConnection();
        return await conn.ExecuteAsync(@"
                UPDATE plano_contas SET
                    codigo = @Codigo, descricao = @Descricao, tipo = @Tipo, natureza = @Natureza,
                    nivel = @Nivel, conta_pai_id = @ContaPaiId, analitica = @Analitica,
                    codigo_referencial = @CodigoReferencial,
                    alterado_por = @AlteradoPor, updated_at = NOW()
                WHERE id = @Id",
            new
            {
                c.Id, c.Codigo, c.Descricao, c.Tipo, c.Natureza, c.Nivel,
                c.ContaPaiId, c.Analitica, c.CodigoReferencial, c.AlteradoPor
            }).ConfigureAwait(false) > 0;
    }

    /// <summary>
    /// Soft deactivation: the row stays, so existing entry lines that point to it are kept, but
    /// ListarAnaliticas stops returning it.
    /// </summary>
    public async Task<bool> Inativar(Guid id)
    {
        using var conn = _dbFactory.CreateConnection();
        return await conn.ExecuteAsync(
            "UPDATE plano_contas SET ativo = FALSE, updated_at = NOW() WHERE id = @Id",
            new { Id = id }).ConfigureAwait(false) > 0;
    }

    /// <summary>
    /// Tells whether a code is already taken in the company. When an id to exclude is given, that
    /// account's own row is ignored, so editing account A while keeping its code returns false,
    /// while reusing account B's code returns true.
    /// </summary>
    public async Task<bool> CodigoExiste(Guid empresaId, string codigo, Guid? excluirId = null)
    {
        using var conn = _dbFactory.CreateConnection();
        // Inactive accounts are counted too, so a deactivated account's code still counts as
        // taken.
        string sql = excluirId.HasValue
            ? "SELECT COUNT(1) FROM plano_contas WHERE empresa_id = @EmpresaId AND codigo = @Codigo AND id <> @ExcluirId"
            : "SELECT COUNT(1) FROM plano_contas WHERE empresa_id = @EmpresaId AND codigo = @Codigo";
        // ExcluirId is always bound, even when null; the query without the exclusion does not
        // reference it.
        return await conn.ExecuteScalarAsync<int>(sql,
            new { EmpresaId = empresaId, Codigo = codigo, ExcluirId = excluirId }).ConfigureAwait(false) > 0;
    }
}

// ─────────────────────────────────────────────────────────────────
//  RegraContabilizacao — parametrização dos eventos contábeis
// ─────────────────────────────────────────────────────────────────

public class RegraContabilizacaoRepository : IRegraContabilizacaoRepository
{
    /// <summary>
    /// Connection source for the rule queries; each method opens and disposes its own connection.
    /// </summary>
    private readonly IDbConnectionFactory _dbFactory;

    public RegraContabilizacaoRepository(IDbConnectionFactory dbFactory)
    {
        _dbFactory = dbFactory;
    }

    /// <summary>
    /// LEFT JOINs bring each account's code and description alongside the rule. A rule whose debit
    /// or credit account id finds no plano_contas row is still returned, with those code and
    /// description fields set to null.
    /// </summary>
    private const string SelectBase = @"
            SELECT r.id, r.empresa_id AS empresaid, r.evento, r.descricao,
                   r.conta_debito_id  AS contadebitoid,
                   r.conta_credito_id AS contacreditoid,
                   r.historico_padrao AS historicopadrao, r.ativo,
                   r.created_at AS createdat, r.updated_at AS updatedat,
                   pd.codigo    AS contadebitocodigo,
                   pd.descricao AS contadebitodescricao,
                   pc.codigo    AS contacreditocodigo,
                   pc.descricao AS contacreditodescricao
              FROM regra_contabilizacao r
              LEFT JOIN plano_contas pd ON pd.id = r.conta_debito_id
              LEFT JOIN plano_contas pc ON pc.id = r.conta_credito_id";

    /// <summary>
    /// Returns all rules of a company, active and inactive, sorted by evento.
    /// </summary>
    public async Task<List<RegraContabilizacao>> Listar(Guid empresaId)
    {
        using var conn = _dbFactory.CreateConnection();
        var lista = await conn.QueryAsync<RegraContabilizacao>(@"
            SELECT r.id, r.empresa_id AS empresaid, r.evento, r.descricao,
                   r.conta_debito_id  AS contadebitoid,
                   r.conta_credito_id AS contacreditoid,
                   r.historico_padrao AS historicopadrao, r.ativo,
                   r.created_at AS createdat, r.updated_at AS updatedat,
                   pd.codigo    AS contadebitocodigo,
                   pd.descricao AS contadebitodescricao,
                   pc.codigo    AS contacreditocodigo,
                   pc.descricao AS contacreditodescricao
              FROM regra_contabilizacao r
              LEFT JOIN plano_contas pd ON pd.id = r.conta_debito_id
              LEFT JOIN plano_contas pc ON pc.id = r.conta_credito_id WHERE r.empresa_id = @EmpresaId ORDER BY r.evento",
            new { EmpresaId = empresaId }).ConfigureAwait(false);
        return lista.AsList();
    }

    /// <summary>
    /// Returns the active rule for an event in the company, or null. Inactive rules are skipped, so
    /// deactivating a rule makes this lookup find nothing for that event. Only the first row is
    /// returned if several match.
    /// </summary>
    public async Task<RegraContabilizacao?> BuscarPorEvento(Guid empresaId, string evento)
    {
        using var conn = _dbFactory.CreateConnection();
        return await conn.QueryFirstOrDefaultAsync<RegraContabilizacao>(@"
            SELECT r.id, r.empresa_id AS empresaid, r.evento, r.descricao,
                   r.conta_debito_id  AS contadebitoid,
                   r.conta_credito_id AS contacreditoid,
                   r.historico_padrao AS historicopadrao, r.ativo,
                   r.created_at AS createdat, r.updated_at AS updatedat,
                   pd.codigo    AS contadebitocodigo,
                   pd.descricao AS contadebitodescricao,
                   pc.codigo    AS contacreditocodigo,
                   pc.descricao AS contacreditodescricao
              FROM regra_contabilizacao r
              LEFT JOIN plano_contas pd ON pd.id = r.conta_debito_id
              LEFT JOIN plano_contas pc ON pc.id = r.conta_credito_id WHERE r.empresa_id = @EmpresaId AND r.evento = @Evento AND r.ativo = TRUE",
            new { EmpresaId = empresaId, Evento = evento }).ConfigureAwait(false);
    }

    /// <summary>
    /// Creates a rule with the caller's Ativo value, unlike PlanoContaRepository.Inserir, which
    /// forces TRUE. The id is generated when empty and written back to r.
    /// </summary>
    public async Task<Guid> Inserir(RegraContabilizacao r)
    {
        if (r.Id == Guid.Empty) r.Id = Guid.NewGuid();
        using var conn = _dbFactory.CreateConnection();
        await conn.ExecuteAsync(@"
                INSERT INTO regra_contabilizacao
                    (id, empresa_id, evento, descricao, conta_debito_id, conta_credito_id, historico_padrao, ativo)
                VALUES
                    (@Id, @EmpresaId, @Evento, @Descricao, @ContaDebitoId, @ContaCreditoId, @HistoricoPadrao, @Ativo)",
            new
            {
                r.Id, r.EmpresaId, r.Evento, r.Descricao, r.ContaDebitoId,
                r.ContaCreditoId, r.HistoricoPadrao, r.Ativo
            }).ConfigureAwait(false);
        return r.Id;
    }

    /// <summary>
    /// Changes the description, both accounts, the default history text and the active flag. Evento
    /// and empresa_id stay as they were. Returns false when no row has the id.
    /// </summary>
    public async Task<bool> Atualizar(RegraContabilizacao r)
    {
        using var conn = _dbFactory.CreateConnection();
        return await conn.ExecuteAsync(@"
                UPDATE regra_contabilizacao
                   SET descricao        = @Descricao,
                       conta_debito_id  = @ContaDebitoId,
                       conta_credito_id = @ContaCreditoId,
                       historico_padrao = @HistoricoPadrao,
                       ativo            = @Ativo,
                       updated_at       = NOW()
                 WHERE id = @Id",
            new
            {
                r.Id, r.Descricao, r.ContaDebitoId, r.ContaCreditoId,
                r.HistoricoPadrao, r.Ativo
            }).ConfigureAwait(false) > 0;
    }
}
