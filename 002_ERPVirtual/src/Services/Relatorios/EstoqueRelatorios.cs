/*
 * Four report generators implement IRelatorio, and each follows the same path. Definicao tells the
 * caller the report's code, title, category and which filters to offer, such as a period or a
 * status list. GerarAsync opens a connection from the injected factory and runs one Dapper query
 * scoped to the company and a date range whose end is exclusive. It then copies each row into a
 * ResultadoRelatorio whose column keys match the row keys, and adds totals formatted as pt-BR
 * currency through FmtFin. No instance state is shared between calls apart from the factory, so
 * each call stands alone.
 */
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Dapper;
using ERP.Virtual.Data;
using ERP.Virtual.Models.Relatorios;

namespace ERP.Virtual.Services.Relatorios
{
    /// <summary>Movimentações de estoque (entradas/saídas) por período.</summary>
    public class MovimentacoesEstoqueRelatorio : IRelatorio
    {
        /// <summary>
        /// Only the factory is held; each GerarAsync call creates its own connection and disposes
        /// it at the end of the method through the using declaration.
        /// </summary>
        private readonly IDbConnectionFactory _dbf;
        public MovimentacoesEstoqueRelatorio(IDbConnectionFactory dbf) { _dbf = dbf; }

        /// <summary>
        /// Expression-bodied, so every read builds a fresh DefinicaoRelatorio; a caller that
        /// mutates it does not affect later reads.
        /// </summary>
        public DefinicaoRelatorio Definicao => new()
        {
            Codigo = "movimentacoes_estoque",
            Nome = "Movimentações de Estoque",
            Descricao = "Entradas e saídas de estoque registradas no período.",
            Categoria = CategoriaRelatorio.Estoque,
            Icone = "SwapVertical",
            UsaPeriodo = true
        };

        public async Task<ResultadoRelatorio> GerarAsync(FiltroRelatorio f)
        {
            using IDbConnection db = _dbf.CreateConnection();

            // The LEFT JOIN keeps movements whose produto_id matches no product, and those rows
            // get a null produto_nome. Rows are ordered newest first, with numero breaking ties on
            // the same timestamp.
            const string sql = @"
                SELECT m.data_movimento, m.numero, m.tipo,
                       pr.nome AS produto_nome,
                       m.quantidade, m.custo_unitario, m.custo_total,
                       m.documento_numero
                  FROM estoque_movimentos m
                  LEFT JOIN produtos pr ON pr.id = m.produto_id
                 WHERE m.empresa_id = @EmpresaId
                   AND m.data_movimento >= @DataInicio
                   AND m.data_movimento <  @DataFimMais1
                 ORDER BY m.data_movimento DESC, m.numero DESC";

            // The query uses an exclusive upper bound of DataFim plus one day. For example, with
            // DataFim 31/03 the filter becomes < 01/04, so a movement at 31/03 23:59 is still
            // included.
            var linhas = (await db.QueryAsync(sql, new
            {
                f.EmpresaId,
                DataInicio = f.DataInicio,
                DataFimMais1 = f.DataFim.AddDays(1)
            })).ToList();

            // The first argument of each column must equal a key written into the row dictionaries
            // below; produto_nome is the only column given no width argument.
            var info = new ResultadoRelatorio
            {
                Titulo = "Movimentações de Estoque",
                Subtitulo = $"Período: {f.DataInicio:dd/MM/yyyy} a {f.DataFim:dd/MM/yyyy}",
                Colunas = new List<ColunaRelatorio>
                {
                    new("data_movimento","Data",TipoColuna.DataHora,110),
                    new("numero","Nº",TipoColuna.Inteiro,60),
                    new("tipo","Tipo",TipoColuna.Texto,80),
                    new("produto_nome","Produto",TipoColuna.Texto),
                    new("quantidade","Qtd.",TipoColuna.Numero,80),
                    new("custo_unitario","Custo Un.",TipoColuna.Moeda,100),
                    new("custo_total","Custo Tot",TipoColuna.Moeda,110),
                    new("documento_numero","Documento",TipoColuna.Texto,100)
                }
            };

            decimal totalCustoMov = 0m;
            foreach (var l in linhas)
            {
                // Dapper's dynamic rows implement IDictionary<string, object>, which allows lookup
                // by column alias.
                var r = (IDictionary<string, object>)l;
                // A null custo_total adds zero to the total, but the row below still carries the
                // original null.
                totalCustoMov += System.Convert.ToDecimal(r["custo_total"] ?? 0m);
                // Values are copied unformatted; rendering is driven by each column's TipoColuna.
                info.Linhas.Add(new Dictionary<string, object?>
                {
                    ["data_movimento"] = r["data_movimento"],
                    ["numero"] = r["numero"],
                    ["tipo"] = r["tipo"],
                    ["produto_nome"] = r["produto_nome"],
                    ["quantidade"] = r["quantidade"],
                    ["custo_unitario"] = r["custo_unitario"],
                    ["custo_total"] = r["custo_total"],
                    ["documento_numero"] = r["documento_numero"]
                });
            }

            // The count is the number of rows returned, one per movement. The true flag appears
            // only on each report's last totalizer.
            info.Totalizadores.Add(new TotalizadorRelatorio("Movimentações", linhas.Count.ToString()));
            info.Totalizadores.Add(new TotalizadorRelatorio("Custo total movimentado",
                totalCustoMov.ToString("C2", FmtFin.PtBr), true));

            return info;
        }
    }

    /// <summary>Curva ABC — produtos ordenados por valor de venda no período.</summary>
    public class CurvaAbcRelatorio : IRelatorio
    {
        private readonly IDbConnectionFactory _dbf;
        public CurvaAbcRelatorio(IDbConnectionFactory dbf) { _dbf = dbf; }

        public DefinicaoRelatorio Definicao => new()
        {
            Codigo = "curva_abc",
            Nome = "Curva ABC de Produtos",
            Descricao = "Classifica produtos em A/B/C pelo valor de vendas no período (regra 80/15/5).",
            Categoria = CategoriaRelatorio.Estoque,
            Icone = "ChartArc",
            UsaPeriodo = true
        };

        public async Task<ResultadoRelatorio> GerarAsync(FiltroRelatorio f)
        {
            using IDbConnection db = _dbf.CreateConnection();

            // Sales items are summed per product code and name, skipping cancelled orders. A code
            // that appears under two names yields two rows. The descending order on total is
            // required, because the loop below classifies by running share.
            const string sql = @"
                SELECT i.produto_codigo, i.produto_nome,
                       SUM(i.quantidade)  AS qtd,
                       SUM(i.valor_total) AS total
                  FROM pedidos_venda_itens i
                  JOIN pedidos_venda p ON p.id = i.pedido_venda_id
                 WHERE p.empresa_id = @EmpresaId
                   AND p.data_emissao >= @DataInicio
                   AND p.data_emissao <  @DataFimMais1
                   AND p.status <> 'cancelado'
                 GROUP BY i.produto_codigo, i.produto_nome
                 ORDER BY total DESC";

            var linhas = (await db.QueryAsync(sql, new
            {
                f.EmpresaId,
                DataInicio = f.DataInicio,
                DataFimMais1 = f.DataFim.AddDays(1)
            })).ToList();

            // The grand total is computed in a first pass because every row's percentage divides
            // by it.
            decimal totalGeral = linhas.Sum(x => System.Convert.ToDecimal(((IDictionary<string, object>)x)["total"] ?? 0m));

            var info = new ResultadoRelatorio
            {
                Titulo = "Curva ABC de Produtos",
                Subtitulo = $"Período: {f.DataInicio:dd/MM/yyyy} a {f.DataFim:dd/MM/yyyy}",
                Colunas = new List<ColunaRelatorio>
                {
                    new("classe","Classe",TipoColuna.Texto,60),
                    new("produto_codigo","Código",TipoColuna.Texto,90),
                    new("produto_nome","Produto",TipoColuna.Texto),
                    new("qtd","Qtd.",TipoColuna.Numero,80),
                    new("total","Valor",TipoColuna.Moeda,110),
                    new("perc","% Indiv.",TipoColuna.Percentual,80),
                    new("perc_acum","% Acum.",TipoColuna.Percentual,80)
                }
            };

            // The running percentage and the per-class counters are updated row by row, so the
            // result depends on the SQL ordering.
            decimal acumulado = 0m;
            int qtdA = 0, qtdB = 0, qtdC = 0;

            foreach (var l in linhas)
            {
                var r = (IDictionary<string, object>)l;
                decimal total = System.Convert.ToDecimal(r["total"] ?? 0m);
                // If there are no sales or the totals sum to zero, every perc is 0, acumulado
                // stays 0 and every product is classed A.
                decimal perc = totalGeral > 0 ? total / totalGeral * 100m : 0m;
                // The unrounded percentage is accumulated, so display rounding never drifts the
                // running sum.
                acumulado += perc;

                // A product is classified by the cumulative share that includes itself, with
                // inclusive bounds. For example, totals 500, 300, 150 and 50 of 1000 give running
                // shares of 50, 80, 95 and 100, which classify as A, A, B and C. A single first
                // product holding 90% would be B.
                string classe = acumulado <= 80m ? "A" :
                                acumulado <= 95m ? "B" : "C";
                if (classe == "A") qtdA++;
                else if (classe == "B") qtdB++;
                else qtdC++;

                // total is stored as the converted decimal, while qtd is passed through as
                // returned by the query.
                info.Linhas.Add(new Dictionary<string, object?>
                {
                    ["classe"] = classe,
                    ["produto_codigo"] = r["produto_codigo"],
                    ["produto_nome"] = r["produto_nome"],
                    ["qtd"] = r["qtd"],
                    ["total"] = total,
                    ["perc"] = System.Math.Round(perc, 1),
                    ["perc_acum"] = System.Math.Round(acumulado, 1)
                });
            }

            // Every row increments exactly one counter, so the three counts add up to the number
            // of products.
            info.Totalizadores.Add(new TotalizadorRelatorio("Classe A (itens)", qtdA.ToString()));
            info.Totalizadores.Add(new TotalizadorRelatorio("Classe B (itens)", qtdB.ToString()));
            info.Totalizadores.Add(new TotalizadorRelatorio("Classe C (itens)", qtdC.ToString()));
            info.Totalizadores.Add(new TotalizadorRelatorio("Valor total",
                totalGeral.ToString("C2", FmtFin.PtBr), true));

            return info;
        }
    }

    /// <summary>Notas Fiscais (NF-e) emitidas no período.</summary>
    public class NotasFiscaisEmitidasRelatorio : IRelatorio
    {
        private readonly IDbConnectionFactory _dbf;
        public NotasFiscaisEmitidasRelatorio(IDbConnectionFactory dbf) { _dbf = dbf; }

        public DefinicaoRelatorio Definicao => new()
        {
            Codigo = "notas_emitidas",
            Nome = "Notas Fiscais Emitidas",
            Descricao = "Relação de NF-e emitidas no período, com valores e situação.",
            Categoria = CategoriaRelatorio.FiscalCompras,
            Icone = "FileDocumentOutline",
            UsaPeriodo = true,
            UsaStatus = true,
            OpcoesStatus = new List<string> { "Todos", "digitacao", "autorizada", "cancelada", "rejeitada" }
        };

        public async Task<ResultadoRelatorio> GerarAsync(FiltroRelatorio f)
        {
            using IDbConnection db = _dbf.CreateConnection();

            // This is a mutable string rather than a const because the status clause may be
            // appended before ORDER BY.
            string sql = @"
                SELECT data_emissao, numero, serie, destinatario_nome,
                       valor_produtos, valor_icms, valor_total, status
                  FROM notas_fiscais
                 WHERE empresa_id = @EmpresaId
                   AND data_emissao >= @DataInicio
                   AND data_emissao <  @DataFimMais1";

            if (!string.IsNullOrWhiteSpace(f.Status) && f.Status != "Todos")
                sql += " AND status = @Status";

            // ORDER BY must come after the optional AND clause, or the SQL would be invalid.
            sql += " ORDER BY data_emissao DESC, numero DESC";

            // The Status parameter is sent on every call; when the clause is absent the query
            // simply does not reference it.
            var linhas = (await db.QueryAsync(sql, new
            {
                f.EmpresaId,
                DataInicio = f.DataInicio,
                DataFimMais1 = f.DataFim.AddDays(1),
                Status = f.Status
            })).ToList();

            // Emissão uses TipoColuna.Data, while the stock movement report shows its timestamp
            // with DataHora.
            var info = new ResultadoRelatorio
            {
                Titulo = "Notas Fiscais Emitidas",
                Subtitulo = $"Período: {f.DataInicio:dd/MM/yyyy} a {f.DataFim:dd/MM/yyyy}",
                Colunas = new List<ColunaRelatorio>
                {
                    new("data_emissao","Emissão",TipoColuna.Data,80),
                    new("numero","Número",TipoColuna.Inteiro,70),
                    new("serie","Série",TipoColuna.Texto,50),
                    new("destinatario_nome","Destinatário",TipoColuna.Texto),
                    new("valor_produtos","Produtos",TipoColuna.Moeda,100),
                    new("valor_icms","ICMS",TipoColuna.Moeda,90),
                    new("valor_total","Total",TipoColuna.Moeda,110),
                    new("status","Situação",TipoColuna.Texto,90)
                }
            };

            // The three sums are kept separately, so Total geral is the sum of valor_total and not
            // of products plus ICMS.
            decimal totProd = 0m, totIcms = 0m, totTotal = 0m;
            foreach (var l in linhas)
            {
                var r = (IDictionary<string, object>)l;
                // Null amounts count as zero in each sum, while the displayed row keeps the
                // original null.
                totProd += System.Convert.ToDecimal(r["valor_produtos"] ?? 0m);
                totIcms += System.Convert.ToDecimal(r["valor_icms"] ?? 0m);
                totTotal += System.Convert.ToDecimal(r["valor_total"] ?? 0m);

                info.Linhas.Add(new Dictionary<string, object?>
                {
                    ["data_emissao"] = r["data_emissao"],
                    ["numero"] = r["numero"],
                    ["serie"] = r["serie"],
                    ["destinatario_nome"] = r["destinatario_nome"],
                    ["valor_produtos"] = r["valor_produtos"],
                    ["valor_icms"] = r["valor_icms"],
                    ["valor_total"] = r["valor_total"],
                    ["status"] = r["status"]
                });
            }

            // The count reflects the status filter as well as the period.
            info.Totalizadores.Add(new TotalizadorRelatorio("Notas", linhas.Count.ToString()));
            // Only the grand total below receives the true flag; the products and ICMS sums are
            // added without it.
            info.Totalizadores.Add(new TotalizadorRelatorio("Total produtos",
                totProd.ToString("C2", FmtFin.PtBr)));
            info.Totalizadores.Add(new TotalizadorRelatorio("Total ICMS",
                totIcms.ToString("C2", FmtFin.PtBr)));
            info.Totalizadores.Add(new TotalizadorRelatorio("Total geral",
                totTotal.ToString("C2", FmtFin.PtBr), true));

            return info;
        }
    }

    /// <summary>Pedidos de Compra por período / fornecedor.</summary>
    public class PedidosCompraRelatorio : IRelatorio
    {
        private readonly IDbConnectionFactory _dbf;
        public PedidosCompraRelatorio(IDbConnectionFactory dbf) { _dbf = dbf; }

        public DefinicaoRelatorio Definicao => new()
        {
            Codigo = "pedidos_compra",
            Nome = "Pedidos de Compra",
            Descricao = "Relação de pedidos de compra emitidos no período, por fornecedor.",
            Categoria = CategoriaRelatorio.FiscalCompras,
            Icone = "CartArrowDown",
            UsaPeriodo = true,
            UsaStatus = true,
            OpcoesStatus = new List<string> { "Todos", "rascunho", "aberto", "aprovado", "recebido", "cancelado" }
        };

        public async Task<ResultadoRelatorio> GerarAsync(FiltroRelatorio f)
        {
            using IDbConnection db = _dbf.CreateConnection();

            // Supplier and buyer come straight from pedidos_compra columns, with no join.
            string sql = @"
                SELECT data_emissao, numero, fornecedor_nome, comprador,
                       data_entrega, status, valor_total
                  FROM pedidos_compra
                 WHERE empresa_id = @EmpresaId
                   AND data_emissao >= @DataInicio
                   AND data_emissao <  @DataFimMais1";

            if (!string.IsNullOrWhiteSpace(f.Status) && f.Status != "Todos")
                sql += " AND status = @Status";

            // The ORDER BY is appended last, after any optional status clause.
            sql += " ORDER BY data_emissao DESC, numero DESC";

            // The exclusive end bound is DataFim plus one day, so orders issued at any time on the
            // last day are kept.
            var linhas = (await db.QueryAsync(sql, new
            {
                f.EmpresaId,
                DataInicio = f.DataInicio,
                DataFimMais1 = f.DataFim.AddDays(1),
                Status = f.Status
            })).ToList();

            var info = new ResultadoRelatorio
            {
                Titulo = "Pedidos de Compra",
                Subtitulo = $"Período: {f.DataInicio:dd/MM/yyyy} a {f.DataFim:dd/MM/yyyy}",
                Colunas = new List<ColunaRelatorio>
                {
                    new("data_emissao","Emissão",TipoColuna.Data,80),
                    new("numero","Pedido",TipoColuna.Inteiro,60),
                    new("fornecedor_nome","Fornecedor",TipoColuna.Texto),
                    new("comprador","Comprador",TipoColuna.Texto,110),
                    new("data_entrega","Entrega",TipoColuna.Data,80),
                    new("status","Status",TipoColuna.Texto,90),
                    new("valor_total","Valor",TipoColuna.Moeda,110)
                }
            };

            // A null valor_total adds zero to the sum.
            decimal totalGeral = 0m;
            foreach (var l in linhas)
            {
                var r = (IDictionary<string, object>)l;
                totalGeral += System.Convert.ToDecimal(r["valor_total"] ?? 0m);
                // data_entrega is copied as returned, so a null date reaches the Entrega column
                // unchanged.
                info.Linhas.Add(new Dictionary<string, object?>
                {
                    ["data_emissao"] = r["data_emissao"],
                    ["numero"] = r["numero"],
                    ["fornecedor_nome"] = r["fornecedor_nome"],
                    ["comprador"] = r["comprador"],
                    ["data_entrega"] = r["data_entrega"],
                    ["status"] = r["status"],
                    ["valor_total"] = r["valor_total"]
                });
            }

            // The count covers the orders matched by period and status.
            info.Totalizadores.Add(new TotalizadorRelatorio("Pedidos", linhas.Count.ToString()));
            info.Totalizadores.Add(new TotalizadorRelatorio("Valor total",
                totalGeral.ToString("C2", FmtFin.PtBr), true));

            return info;
        }
    }

    /// <summary>
    /// Holds the shared currency formatting used by every report above.
    /// </summary>
    internal static class FmtFin
    {
        /// <summary>
        /// A single static pt-BR culture is reused by every report. With it, the "C2" format
        /// renders 1234.5m as "R$ 1.234,50", using a dot for thousands and a comma for decimals.
        /// </summary>
        public static readonly CultureInfo PtBr = new("pt-BR");
        /// <summary>
        /// Applies the same "C2" pt-BR format as the ToString calls in the reports.
        /// </summary>
        public static string Moeda(decimal v) => v.ToString("C2", PtBr);
    }
}
