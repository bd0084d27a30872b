/*
 * Produces a projected cash flow: open balances of receivables count as inflows and open balances
 * of payables as outflows, summed per due day inside the period. A single query stacks both tables
 * and groups by day. The loop then derives each day's net and a running total from zero. Only days
 * that have at least one open title appear as rows.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Dapper;
using ERP.Virtual.Data;
using ERP.Virtual.Models.Relatorios;

namespace ERP.Virtual.Services.Relatorios
{
    /// <summary>
    /// Fluxo de caixa previsto: saldos em aberto de contas a receber (entradas) e
    /// contas a pagar (saídas), somados por dia de vencimento, com saldo acumulado.
    /// </summary>
    public class FluxoCaixaRelatorio : IRelatorio
    {
        private readonly IDbConnectionFactory _dbf;
        public FluxoCaixaRelatorio(IDbConnectionFactory dbf) { _dbf = dbf; }

        /// <summary>
        /// PeriodoPadrao suggests the next 90 days as the default range; there is no status option
        /// because the status rule is fixed in the query.
        /// </summary>
        public DefinicaoRelatorio Definicao => new DefinicaoRelatorio
        {
            Codigo = "fluxo_caixa",
            Nome = "Fluxo de Caixa",
            Descricao = "Entradas e saídas previstas por dia, com saldo acumulado.",
            Categoria = CategoriaRelatorio.Financeiro,
            Icone = "ChartLine",
            UsaPeriodo = true,
            PeriodoPadrao = PeriodoPadraoRelatorio.Proximos90Dias,
        };

        public async Task<ResultadoRelatorio> GerarAsync(FiltroRelatorio f)
        {
            using var db = _dbf.CreateConnection();

            // UNION ALL keeps duplicate rows; plain UNION would merge two receivables of 100 due
            // the same day into one row and report 100 instead of 200.
            var linhas = (await db.QueryAsync<dynamic>(@"
                SELECT dia, SUM(entrada) AS entrada, SUM(saida) AS saida
                  FROM (
                    SELECT data_vencimento::date AS dia, saldo AS entrada, 0::numeric AS saida
                      FROM contas_receber
                     WHERE empresa_id = @EmpresaId
                       AND data_vencimento BETWEEN @DataInicio AND @DataFim
                       AND (status IS NULL OR status NOT IN ('pago','cancelado','baixado','quitado'))
                    UNION ALL
                    SELECT data_vencimento::date AS dia, 0::numeric AS entrada, saldo AS saida
                      FROM contas_pagar
                     WHERE empresa_id = @EmpresaId
                       AND data_vencimento BETWEEN @DataInicio AND @DataFim
                       AND (status IS NULL OR status NOT IN ('pago','cancelado','baixado','quitado'))
                  ) t
                 GROUP BY dia
                 ORDER BY dia", new { f.EmpresaId, f.DataInicio, f.DataFim }))
                .ToList();

            var res = new ResultadoRelatorio
            {
                Titulo = "Fluxo de Caixa Previsto",
                Subtitulo = $"Período: {f.DataInicio:dd/MM/yyyy} a {f.DataFim:dd/MM/yyyy}",
                Colunas = new List<ColunaRelatorio>
                {
                    new("dia",        "Data",             TipoColuna.Data,    90),
                    new("entrada",    "Entradas",         TipoColuna.Moeda,  120),
                    new("saida",      "Saídas",           TipoColuna.Moeda,  120),
                    new("saldo_dia",  "Saldo do Dia",     TipoColuna.Moeda,  120),
                    new("acumulado",  "Saldo Acumulado",  TipoColuna.Moeda,  130),
                }
            };

            decimal totalEntradas = 0m, totalSaidas = 0m, acumulado = 0m;
            foreach (var r in linhas)
            {
                IDictionary<string, object> row = r;
                // A day with only payables has entrada 0 from the 0::numeric column, not NULL; the
                // null fallback covers a NULL saldo summed alone.
                var entrada = Convert.ToDecimal(row["entrada"] ?? 0m);
                var saida   = Convert.ToDecimal(row["saida"]   ?? 0m);
                // Example: a day with 500 in and 200 out gives 300 and accumulates 300; a next day
                // with 0 in and 400 out gives -400 and leaves -100 accumulated.
                var saldoDia = entrada - saida;
                acumulado     += saldoDia;
                totalEntradas += entrada;
                totalSaidas   += saida;
                res.Linhas.Add(new Dictionary<string, object>
                {
                    ["dia"]       = ((DateOnly)row["dia"]).ToDateTime(TimeOnly.MinValue),
                    ["entrada"]   = entrada,
                    ["saida"]     = saida,
                    ["saldo_dia"] = saldoDia,
                    ["acumulado"] = acumulado,
                });
            }

            res.Totalizadores.Add(new TotalizadorRelatorio("Total entradas", FmtFin.Moeda(totalEntradas), false));
            res.Totalizadores.Add(new TotalizadorRelatorio("Total saídas",   FmtFin.Moeda(totalSaidas),   false));
            // Equals the last row's accumulated balance, since both are entrada minus saida summed
            // over the same rows.
            res.Totalizadores.Add(new TotalizadorRelatorio("Saldo do período", FmtFin.Moeda(totalEntradas - totalSaidas), true));
            return res;
        }
    }
}
