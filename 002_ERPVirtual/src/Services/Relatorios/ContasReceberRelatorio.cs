/*
 * Builds the accounts-receivable report, a mirror of the payable one over contas_receber, with
 * cliente_nome in place of the supplier column. GerarAsync filters one company's titles by an
 * inclusive due-date range and an optional status. It then turns each row into an output
 * dictionary and accumulates original, paid and open totals. Definicao declares which inputs the
 * caller must fill in FiltroRelatorio.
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
    public class ContasReceberRelatorio : IRelatorio
    {
        private readonly IDbConnectionFactory _dbf;
        public ContasReceberRelatorio(IDbConnectionFactory dbf) { _dbf = dbf; }

        /// <summary>
        /// A new object on every access; UsaPeriodo and UsaStatus flag that GerarAsync reads
        /// DataInicio, DataFim and Status from the filter.
        /// </summary>
        public DefinicaoRelatorio Definicao => new DefinicaoRelatorio
        {
            Codigo = "contas_receber",
            Nome = "Contas a Receber",
            Descricao = "Títulos a receber por data de vencimento, com saldo em aberto.",
            Categoria = CategoriaRelatorio.Financeiro,
            Icone = "CashPlus",
            UsaPeriodo = true,
            UsaStatus = true,
            OpcoesStatus = new List<string> { "Todos", "aberto", "baixado_parcial", "baixado", "cancelado" }
        };

        public async Task<ResultadoRelatorio> GerarAsync(FiltroRelatorio f)
        {
            // Opened per call and disposed at method exit, so no connection is shared between
            // report runs.
            using var db = _dbf.CreateConnection();

            var sql = @"
                SELECT data_vencimento, titulo, parcela, cliente_nome,
                       valor_original, valor_pago, saldo, status
                  FROM contas_receber
                 WHERE empresa_id = @EmpresaId
                   AND data_vencimento >= @DataInicio
                   AND data_vencimento <= @DataFim";
            // Whitespace-only input counts as blank, so "  " also returns every status instead of
            // matching nothing.
            if (!string.IsNullOrWhiteSpace(f.Status) && f.Status != "Todos")
                sql += " AND status = @Status";
            // Sorting by title and installment after the date keeps installments of the same title
            // adjacent and in order when they share a due date.
            sql += " ORDER BY data_vencimento, titulo, parcela";

            // The anonymous object's property names become the @EmpresaId, @DataInicio, @DataFim
            // and @Status parameters in the SQL.
            var linhas = (await db.QueryAsync<dynamic>(sql, new
            {
                f.EmpresaId,
                f.DataInicio,
                f.DataFim,
                f.Status
            })).ToList();

            var res = new ResultadoRelatorio
            {
                Titulo = "Contas a Receber",
                Subtitulo = $"Vencimentos de {f.DataInicio:dd/MM/yyyy} a {f.DataFim:dd/MM/yyyy}",
                Colunas = new List<ColunaRelatorio>
                {
                    new("data_vencimento", "Vencimento",  TipoColuna.Data,   90),
                    new("titulo",          "Título",       TipoColuna.Texto,  90),
                    new("parcela",         "Parc.",        TipoColuna.Texto,  50),
                    new("cliente_nome",    "Cliente",      TipoColuna.Texto, 120),
                    new("valor_original",  "Original",     TipoColuna.Moeda,  100),
                    new("valor_pago",      "Pago",         TipoColuna.Moeda,  100),
                    new("saldo",           "Saldo",        TipoColuna.Moeda,  100),
                    new("status",          "Status",       TipoColuna.Texto,   80),
                }
            };

            // Sums run over exactly the rows listed, so the totals always agree with the table;
            // with no rows all three stay 0.
            decimal totalOriginal = 0, totalPago = 0, totalSaldo = 0;
            foreach (var r in linhas)
            {
                // Indexing the dictionary form throws if a column name is misspelt relative to the
                // SELECT list, so both lists must change together.
                IDictionary<string, object> row = r;
                // Convert.ToDecimal accepts whatever numeric type the driver returns, so integer
                // and numeric columns both add up.
                totalOriginal += Convert.ToDecimal(row["valor_original"] ?? 0m);
                totalPago     += Convert.ToDecimal(row["valor_pago"]     ?? 0m);
                totalSaldo    += Convert.ToDecimal(row["saldo"]          ?? 0m);
                // Only the eight selected columns are copied, in the same keys the Colunas list
                // declares.
                res.Linhas.Add(new Dictionary<string, object>
                {
                    ["data_vencimento"] = row["data_vencimento"],
                    ["titulo"]          = row["titulo"],
                    ["parcela"]         = row["parcela"],
                    ["cliente_nome"]    = row["cliente_nome"],
                    ["valor_original"]  = row["valor_original"],
                    ["valor_pago"]      = row["valor_pago"],
                    ["saldo"]           = row["saldo"],
                    ["status"]          = row["status"],
                });
            }

            // Displayed totals are preformatted strings; FmtFin.Moeda formats the currency values
            // and the title count uses plain ToString.
            res.Totalizadores.Add(new TotalizadorRelatorio("Títulos", linhas.Count.ToString(), false));
            res.Totalizadores.Add(new TotalizadorRelatorio("Total original", FmtFin.Moeda(totalOriginal), false));
            res.Totalizadores.Add(new TotalizadorRelatorio("Total pago",     FmtFin.Moeda(totalPago),     false));
            res.Totalizadores.Add(new TotalizadorRelatorio("Saldo a receber", FmtFin.Moeda(totalSaldo),   true));
            return res;
        }
    }
}
