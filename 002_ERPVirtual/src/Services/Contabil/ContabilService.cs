/*
 * Computes per-account trial-balance figures and a single-account ledger for one company over a
 * date range, reading the chart of accounts and journal lines through Dapper. CalcularSaldosAsync
 * sums the debits and credits of active entries for each active account and derives each balance
 * with CalcSaldo according to the account's nature. ConsolidarSinteticas then rolls child totals
 * up into parent accounts. ListarMovimentosContaAsync lists one account's lines in date and number
 * order and carries a running balance using the same nature rule. Each call opens and disposes its
 * own connection.
 */
using System.Data;
using Dapper;
using ERP.Virtual.Data;
using ERP.Virtual.Models.Contabil;
using ERP.Virtual.Repositories.Cadastros;

namespace ERP.Virtual.Services.Contabil;

public class ContabilService : IContabilService
{
    private readonly IDbConnectionFactory _dbFactory;

    public ContabilService(IDbConnectionFactory dbFactory)
    {
        _dbFactory = dbFactory;
    }

    public async Task<List<SaldoConta>> CalcularSaldosAsync(Guid empresaId, DateTime ini, DateTime fim)
    {
        using var conn = _dbFactory.CreateConnection();
        // Times are dropped from both bounds, so both are compared as midnight values, and BETWEEN
        // keeps both ends inclusive.
        var iniPt = ini.Date;
        var fimPt = fim.Date;

        // The entry filters sit in the LEFT JOIN's ON clause, not in WHERE. Accounts with no
        // matching movement therefore still appear with zero totals. Lines from cancelled,
        // out-of-range or other-company entries leave lc.id null and add 0 through the CASE.
        var saldos = (await conn.QueryAsync<SaldoConta>(@"
                SELECT pc.id            AS contaid,
                       pc.codigo        AS codigo,
                       pc.descricao     AS descricao,
                       pc.tipo          AS tipo,
                       pc.natureza      AS natureza,
                       pc.analitica     AS analitica,
                       pc.nivel         AS nivel,
                       pc.conta_pai_id  AS contapaiid,
                       COALESCE(SUM(CASE WHEN lc.id IS NOT NULL AND lp.tipo = 'D' THEN lp.valor ELSE 0 END), 0) AS totaldebito,
                       COALESCE(SUM(CASE WHEN lc.id IS NOT NULL AND lp.tipo = 'C' THEN lp.valor ELSE 0 END), 0) AS totalcredito
                  FROM plano_contas pc
                  LEFT JOIN lancamento_partida lp ON lp.conta_id = pc.id
                  LEFT JOIN lancamento_contabil lc ON lc.id = lp.lancamento_id
                                                  AND lc.status = 'ativo'
                                                  AND lc.data_competencia BETWEEN @Ini AND @Fim
                                                  AND lc.empresa_id = @EmpresaId
                 WHERE pc.empresa_id = @EmpresaId
                   AND pc.ativo = TRUE
                 GROUP BY pc.id, pc.codigo, pc.descricao, pc.tipo, pc.natureza,
                          pc.analitica, pc.nivel, pc.conta_pai_id
                 ORDER BY pc.codigo",
            new { EmpresaId = empresaId, Ini = iniPt, Fim = fimPt }).ConfigureAwait(false)).ToList();

        foreach (var s in saldos)
            s.SaldoFinal = CalcSaldo(s.Natureza, s.TotalDebito, s.TotalCredito);

        ConsolidarSinteticas(saldos);

        return saldos;
    }

    public async Task<List<MovimentoRazao>> ListarMovimentosContaAsync(Guid empresaId, Guid contaId, DateTime ini, DateTime fim)
    {
        using var conn = _dbFactory.CreateConnection();
        var iniPt = ini.Date;
        var fimPt = fim.Date;

        // An account that is not found for this company falls back to the debit nature.
        var natureza = await conn.QueryFirstOrDefaultAsync<string>(@"
                SELECT natureza FROM plano_contas
                WHERE id = @ContaId AND empresa_id = @EmpresaId",
            new { ContaId = contaId, EmpresaId = empresaId }).ConfigureAwait(false) ?? "DEVEDORA";

        // The counterpart column shows the other account's description when exactly one other line
        // exists in the entry, and 'Diversos' when several do. It is an empty string when there is
        // none, because MAX over no rows gives NULL.
        var movimentos = (await conn.QueryAsync<MovimentoRazao>(@"
                SELECT lc.data_competencia                          AS data,
                       lc.numero                                    AS lancamentonumero,
                       lc.historico                                 AS historico,
                       lp.tipo                                      AS tipopartida,
                       lp.valor                                     AS valor,
                       COALESCE((
                           SELECT CASE WHEN COUNT(*) > 1 THEN 'Diversos'
                                       ELSE MAX(pc2.descricao) END
                             FROM lancamento_partida lp2
                             JOIN plano_contas pc2 ON pc2.id = lp2.conta_id
                            WHERE lp2.lancamento_id = lc.id
                              AND lp2.conta_id != @ContaId
                       ), '')                                       AS contacontrapartida
                  FROM lancamento_partida lp
                  JOIN lancamento_contabil lc ON lc.id = lp.lancamento_id
                 WHERE lp.conta_id = @ContaId
                   AND lc.empresa_id = @EmpresaId
                   AND lc.status = 'ativo'
                   AND lc.data_competencia BETWEEN @Ini AND @Fim
                 ORDER BY lc.data_competencia, lc.numero",
            new { ContaId = contaId, EmpresaId = empresaId, Ini = iniPt, Fim = fimPt }).ConfigureAwait(false)).ToList();

        // The running balance starts at zero, so it reflects only movement inside the range.
        // Example for a debit-nature account: D 100 then C 40 gives 100, then 60.
        decimal saldo = 0m;
        foreach (var m in movimentos)
        {
            if (natureza == "DEVEDORA")
                saldo += m.TipoPartida == "D" ? m.Valor : -m.Valor;
            else
                saldo += m.TipoPartida == "C" ? m.Valor : -m.Valor;
            m.SaldoAcumulado = saldo;
        }

        return movimentos;
    }

    /// <summary>
    /// Any nature other than "DEVEDORA" is treated as credit nature. Example: debit 100 and credit
    /// 30 give 70 for DEVEDORA and -70 otherwise.
    /// </summary>
    private static decimal CalcSaldo(string natureza, decimal debito, decimal credito)
        => natureza == "DEVEDORA" ? debito - credito : credito - debito;

    /// <summary>
    /// Accounts are visited from the highest Nivel down, and the dictionary holds the same objects
    /// as the list. By the time a parent is added to its own parent, its totals already include its
    /// children. This relies on a parent having a lower Nivel than its children. A parent absent
    /// from the list, such as an inactive one, receives nothing. Example: a level-3 account with D
    /// 50 adds into its level-2 parent, which then carries that 50 on to level 1.
    /// </summary>
    private static void ConsolidarSinteticas(List<SaldoConta> saldos)
    {
        var porId = saldos.ToDictionary(s => s.ContaId);

        foreach (var s in saldos.OrderByDescending(x => x.Nivel))
        {
            if (s.ContaPaiId.HasValue && porId.TryGetValue(s.ContaPaiId.Value, out var pai))
            {
                pai.TotalDebito  += s.TotalDebito;
                pai.TotalCredito += s.TotalCredito;
                pai.SaldoFinal    = CalcSaldo(pai.Natureza, pai.TotalDebito, pai.TotalCredito);
            }
        }
    }
}
