/*
 * Builds the accounts-payable report for one company. GerarAsync reads contas_pagar rows whose due
 * date falls in the requested period, with an optional status filter. It copies each row into a
 * dictionary keyed like the declared columns and sums original, paid and open amounts into four
 * totals. Definicao describes the filters the report accepts, and FiltroRelatorio supplies
 * EmpresaId, the period and the status.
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
    public class ContasPagarRelatorio : IRelatorio
    {
        private readonly IDbConnectionFactory _dbf;
        public ContasPagarRelatorio(IDbConnectionFactory dbf) { _dbf = dbf; }

        public DefinicaoRelatorio Definicao => new DefinicaoRelatorio
        {
            Codigo = "contas_pagar",
            Nome = "Contas a Pagar",
            Descricao = "Títulos a pagar por data de vencimento, com saldo em aberto.",
            Categoria = CategoriaRelatorio.Financeiro,
            Icone = "CashMinus",
            UsaPeriodo = true,
            UsaStatus = true,
            OpcoesStatus = new List<string> { "Todos", "aberto", "baixado_parcial", "baixado", "cancelado" }
        };

        public async Task<ResultadoRelatorio> GerarAsync(FiltroRelatorio f)
        {
            // The using declaration disposes the connection when GerarAsync returns, after all
            // rows are already in memory.
            using var db = _dbf.CreateConnection();

            // Both period bounds are inclusive, so a title due exactly on DataFim is listed.
            var sql = @"
                SELECT data_vencimento, titulo, parcela, fornecedor_nome,
                       valor_original, valor_pago, saldo, status
                  FROM contas_pagar
                 WHERE empresa_id = @EmpresaId
                   AND data_vencimento >= @DataInicio
                   AND data_vencimento <= @DataFim";
            if (!string.IsNullOrWhiteSpace(f.Status) && f.Status != "Todos")
                sql += " AND status = @Status";
            // Appended after any status clause so ORDER BY stays last; rows come out by due date,
            // then title, then installment.
            sql += " ORDER BY data_vencimento, titulo, parcela";

            // ToList materialises the rows so they can be counted for the totals and iterated
            // once.
            var linhas = (await db.QueryAsync<dynamic>(sql, new
            {
                f.EmpresaId,
                f.DataInicio,
                f.DataFim,
                f.Status
            })).ToList();

            var res = new ResultadoRelatorio
            {
                Titulo = "Contas a Pagar",
                Subtitulo = $"Vencimentos de {f.DataInicio:dd/MM/yyyy} a {f.DataFim:dd/MM/yyyy}",
                Colunas = new List<ColunaRelatorio>
                {
                    new("data_vencimento", "Vencimento",  TipoColuna.Data,   90),
                    new("titulo",          "Título",       TipoColuna.Texto,  90),
                    new("parcela",         "Parc.",        TipoColuna.Texto,  50),
                    new("fornecedor_nome", "Fornecedor",  TipoColuna.Texto, 120),
                    new("valor_original",  "Original",     TipoColuna.Moeda,  100),
                    new("valor_pago",      "Pago",         TipoColuna.Moeda,  100),
                    new("saldo",           "Saldo",        TipoColuna.Moeda,  100),
                    new("status",          "Status",       TipoColuna.Texto,   80),
                }
            };

            // A NULL amount comes back from Dapper as null and is counted as zero: a row with
            // valor_original 150 and valor_pago NULL adds 150 to the first total and 0 to the
            // second.
            decimal totalOriginal = 0, totalPago = 0, totalSaldo = 0;
            foreach (var r in linhas)
            {
                // Dapper's dynamic rows implement IDictionary<string, object>, which gives lookup
                // by column name.
                IDictionary<string, object> row = r;
                totalOriginal += Convert.ToDecimal(row["valor_original"] ?? 0m);
                totalPago     += Convert.ToDecimal(row["valor_pago"]     ?? 0m);
                totalSaldo    += Convert.ToDecimal(row["saldo"]          ?? 0m);
                // Keys must match the first argument of each ColunaRelatorio above; values pass
                // through unconverted, so a NULL stays null in the output row.
                res.Linhas.Add(new Dictionary<string, object>
                {
                    ["data_vencimento"] = row["data_vencimento"],
                    ["titulo"]          = row["titulo"],
                    ["parcela"]         = row["parcela"],
                    ["fornecedor_nome"] = row["fornecedor_nome"],
                    ["valor_original"]  = row["valor_original"],
                    ["valor_pago"]      = row["valor_pago"],
                    ["saldo"]           = row["saldo"],
                    ["status"]          = row["status"],
                });
            }

            // The count is the number of rows left after filtering; only the open-balance total
            // passes true as its last argument.
            res.Totalizadores.Add(new TotalizadorRelatorio("Títulos", linhas.Count.ToString(), false));
            res.Totalizadores.Add(new TotalizadorRelatorio("Total original", FmtFin.Moeda(totalOriginal), false));
            res.Totalizadores.Add(new TotalizadorRelatorio("Total pago",     FmtFin.Moeda(totalPago),     false));
            res.Totalizadores.Add(new TotalizadorRelatorio("Saldo a pagar",  FmtFin.Moeda(totalSaldo),    true));
            return res;
        }
    }
}
