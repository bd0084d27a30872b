/*
 * Lists overdue receivables still open, as of the database's current date, ordered by client and
 * then by due date. The report takes no period; only EmpresaId from the filter is used. Each row
 * carries days overdue computed in SQL, and the loop sums the open balances into a total shown
 * with the title count.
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
    /// Inadimplência: títulos vencidos em aberto, agrupados por cliente.
    /// Usa data de referência = hoje (UsaPeriodo = false).
    /// </summary>
    public class InadimplenciaRelatorio : IRelatorio
    {
        private readonly IDbConnectionFactory _dbf;
        public InadimplenciaRelatorio(IDbConnectionFactory dbf) { _dbf = dbf; }

        /// <summary>
        /// UsaPeriodo false tells the caller not to ask for a date range, matching the query, which
        /// ignores DataInicio and DataFim.
        /// </summary>
        public DefinicaoRelatorio Definicao => new DefinicaoRelatorio
        {
            Codigo = "inadimplencia",
            Nome = "Inadimplência",
            Descricao = "Títulos a receber vencidos e em aberto, agrupados por cliente.",
            Categoria = CategoriaRelatorio.Financeiro,
            Icone = "AlertCircleOutline",
            UsaPeriodo = false
        };

        public async Task<ResultadoRelatorio> GerarAsync(FiltroRelatorio f)
        {
            using var db = _dbf.CreateConnection();

            // Subtracting two PostgreSQL dates yields whole days: a title due five days before
            // today gives dias_atraso 5.
            var linhas = (await db.QueryAsync<dynamic>(@"
                SELECT cliente_nome,
                       data_vencimento,
                       titulo, parcela,
                       saldo,
                       (CURRENT_DATE - data_vencimento::date) AS dias_atraso
                  FROM contas_receber
                 WHERE empresa_id = @EmpresaId
                   AND status IN ('aberto','baixado_parcial')
                   AND data_vencimento < CURRENT_DATE
                 ORDER BY cliente_nome, data_vencimento", new { f.EmpresaId }))
                .ToList();

            var res = new ResultadoRelatorio
            {
                Titulo = "Inadimplência",
                Subtitulo = $"Posição em {DateTime.Today:dd/MM/yyyy} — títulos vencidos e em aberto",
                Colunas = new List<ColunaRelatorio>
                {
                    new("cliente_nome",    "Cliente",       TipoColuna.Texto,   150),
                    new("data_vencimento", "Vencimento",    TipoColuna.Data,     90),
                    new("titulo",          "Título",         TipoColuna.Texto,    90),
                    new("parcela",         "Parc.",          TipoColuna.Texto,    50),
                    new("dias_atraso",     "Dias Atraso",    TipoColuna.Inteiro,  90),
                    new("saldo",           "Saldo Devedor",  TipoColuna.Moeda,   120),
                }
            };

            decimal totalSaldo = 0m;
            foreach (var r in linhas)
            {
                IDictionary<string, object> row = r;
                // Sums the open balance only; original and paid amounts are not read by this
                // report.
                totalSaldo += Convert.ToDecimal(row["saldo"] ?? 0m);
                // dias_atraso is passed through as returned by the query and shown in an
                // integer-typed column.
                res.Linhas.Add(new Dictionary<string, object>
                {
                    ["cliente_nome"]    = row["cliente_nome"],
                    ["data_vencimento"] = row["data_vencimento"],
                    ["titulo"]          = row["titulo"],
                    ["parcela"]         = row["parcela"],
                    ["dias_atraso"]     = row["dias_atraso"],
                    ["saldo"]           = row["saldo"],
                });
            }

            // Counts titles, not clients; a client with three overdue installments adds three.
            res.Totalizadores.Add(new TotalizadorRelatorio("Títulos vencidos", linhas.Count.ToString(), false));
            res.Totalizadores.Add(new TotalizadorRelatorio("Total inadimplente", FmtFin.Moeda(totalSaldo), true));
            return res;
        }
    }
}
