/*
 * Builds the receivables settlement report. One SQL query fetches the company's non-reversed 'CR'
 * settlements dated inside the filter period, joined to the receivable and, when one is linked, to
 * its client unit. GerarAsync copies each row into a dictionary keyed by the declared column names
 * and sums seven amounts along the way. It then appends the totals as Totalizadores: the row count
 * as plain text and every amount through FmtFin.Moeda. Each Colunas key must match a key written
 * to the rows, because the Excel exporter looks up cells by Campo.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Dapper;
using ERP.Virtual.Data;
using ERP.Virtual.Models.Relatorios;

namespace ERP.Virtual.Services.Relatorios;

/// <summary>
/// Relatório de baixas de títulos com detalhamento de juros, multa,
/// descontos e acréscimos aplicados em cada liquidação.
/// </summary>
public class BaixasTitulosRelatorio : IRelatorio
{
    private readonly IDbConnectionFactory _dbf;
    public BaixasTitulosRelatorio(IDbConnectionFactory dbf) { _dbf = dbf; }

    /// <summary>
    /// A new definition object is built on every read. UsaPeriodo is true because the query filters
    /// on DataInicio and DataFim.
    /// </summary>
    public DefinicaoRelatorio Definicao => new()
    {
        Codigo = "baixas_titulos",
        Nome = "Baixas de Títulos (Juros e Multa)",
        Descricao = "Histórico de baixas do período com detalhamento de juros, multa, descontos e acréscimos.",
        Categoria = CategoriaRelatorio.Financeiro,
        Icone = "CashCheck",
        UsaPeriodo = true,
    };

    public async Task<ResultadoRelatorio> GerarAsync(FiltroRelatorio f)
    {
        // The connection is disposed when the method returns; ToList has already materialized
        // every row by then.
        using var db = _dbf.CreateConnection();
        // Dapper binds @EmpresaId, @DataInicio and @DataFim to the anonymous object's properties
        // of the same names. BETWEEN includes both boundary values. COALESCE falls back to
        // cr.cliente_nome when the LEFT JOIN finds no client unit or that unit's name is NULL. The
        // ORDER BY clause sets the order the rows appear in the report.
        var rows = (await db.QueryAsync(@"
                SELECT b.data_baixa,
                       b.titulo_id,
                       cr.titulo,
                       cr.parcela,
                       COALESCE(cu.nome_morador, cr.cliente_nome) AS cliente_morador,
                       cr.valor_original,
                       b.valor_baixa,
                       b.valor_juros,
                       b.valor_multa,
                       b.valor_desconto,
                       b.valor_acrescimo,
                       b.valor_total,
                       b.forma_pagamento
                  FROM baixas_financeiras b
                  INNER JOIN contas_receber cr ON cr.id = b.titulo_id
                  LEFT  JOIN cliente_unidade cu ON cu.id = cr.cliente_unidade_id
                 WHERE b.empresa_id = @EmpresaId
                   AND b.tipo_titulo = 'CR'
                   AND b.data_baixa BETWEEN @DataInicio AND @DataFim
                   AND b.estornada = FALSE
                 ORDER BY b.data_baixa, cr.titulo, cr.parcela",
            new { f.EmpresaId, f.DataInicio, f.DataFim })).ToList();

        // The subtitle prints both period limits as day/month/year.
        var r = new ResultadoRelatorio
        {
            Titulo = "Baixas de Títulos",
            Subtitulo = $"Período: {f.DataInicio:dd/MM/yyyy} a {f.DataFim:dd/MM/yyyy}",
            Colunas = new()
            {
                new("data_baixa","Data Baixa", TipoColuna.Data,90),
                new("titulo","Título", TipoColuna.Texto,80),
                new("parcela","Parc.", TipoColuna.Texto,50),
                new("cliente_morador","Cliente/Morador", TipoColuna.Texto,120),
                new("valor_original","Original", TipoColuna.Moeda,100),
                new("valor_baixa","Baixa", TipoColuna.Moeda,100),
                new("valor_juros","Juros", TipoColuna.Moeda,90),
                new("valor_multa","Multa", TipoColuna.Moeda,90),
                new("valor_desconto","Desconto", TipoColuna.Moeda,90),
                new("valor_acrescimo","Acréscimo", TipoColuna.Moeda,90),
                new("valor_total","Total Recebido", TipoColuna.Moeda,110),
                new("forma_pagamento","Forma Pagto.", TipoColuna.Texto,90),
            },
        };

        // All seven totals start at zero, so an empty period still yields a full set of totalizers
        // showing zero amounts.
        decimal tOrig = 0, tBaixa = 0, tJuros = 0, tMulta = 0, tDesconto = 0, tAcrescimo = 0, tReceb = 0;
        // Title ids are boxed, so the set matches them by value through Equals. For example, a
        // title with original 500 settled in two payments of 250 gives tOrig 500 and tBaixa 500.
        var titulosSomados = new HashSet<object>();
        foreach (var raw in rows)
        {
            // Dapper's dynamic rows can be read as IDictionary<string, object?>, which lets the
            // loop index columns by their SQL alias.
            IDictionary<string, object?> d = raw;
            // A NULL amount adds zero to the total, but the row keeps the null, so the exporter
            // leaves that cell empty.
            // A title settled in several parts adds its original value only once.
            if (titulosSomados.Add(d["titulo_id"]!)) tOrig += System.Convert.ToDecimal(d["valor_original"] ?? 0m);
            // Convert.ToDecimal accepts whichever numeric type the provider returns for the
            // column.
            tBaixa += System.Convert.ToDecimal(d["valor_baixa"] ?? 0m);
            tJuros += System.Convert.ToDecimal(d["valor_juros"] ?? 0m);
            tMulta += System.Convert.ToDecimal(d["valor_multa"] ?? 0m);
            tDesconto += System.Convert.ToDecimal(d["valor_desconto"] ?? 0m);
            tAcrescimo += System.Convert.ToDecimal(d["valor_acrescimo"] ?? 0m);
            tReceb += System.Convert.ToDecimal(d["valor_total"] ?? 0m);

            // Only the displayed keys are copied, so titulo_id is used for deduplication but never
            // reaches the export.
            r.Linhas.Add(new Dictionary<string, object?>
            {
                ["data_baixa"] = d["data_baixa"],
                ["titulo"] = d["titulo"],
                ["parcela"] = d["parcela"],
                ["cliente_morador"] = d["cliente_morador"],
                ["valor_original"] = d["valor_original"],
                ["valor_baixa"] = d["valor_baixa"],
                ["valor_juros"] = d["valor_juros"],
                ["valor_multa"] = d["valor_multa"],
                ["valor_desconto"] = d["valor_desconto"],
                ["valor_acrescimo"] = d["valor_acrescimo"],
                ["valor_total"] = d["valor_total"],
                ["forma_pagamento"] = d["forma_pagamento"],
            });
        }

        // The count is the number of settlements, not of distinct titles. Of all the totalizers,
        // only "Total recebido" passes true as its third argument.
        r.Totalizadores.Add(new("Baixas", rows.Count.ToString(), false));
        r.Totalizadores.Add(new("Total original", FmtFin.Moeda(tOrig), false));
        r.Totalizadores.Add(new("Total recebido", FmtFin.Moeda(tReceb), true));
        r.Totalizadores.Add(new("Total juros", FmtFin.Moeda(tJuros), false));
        r.Totalizadores.Add(new("Total multa", FmtFin.Moeda(tMulta), false));
        r.Totalizadores.Add(new("Total descontos", FmtFin.Moeda(tDesconto), false));
        r.Totalizadores.Add(new("Total acréscimos", FmtFin.Moeda(tAcrescimo), false));
        return r;
    }
}
