/*
 * Builds a ranking of customers by sales value in a date range. The query groups the company's
 * non-cancelled orders by customer name. The loop numbers the rows from 1 in that order and sums
 * the grand total, then two totals are added at the end. The filter's status is not read.
 */
using System.Globalization;
using System.Linq;
using Dapper;
using ERP.Virtual.Data;
using ERP.Virtual.Models.Relatorios;

namespace ERP.Virtual.Services.Relatorios;

/// <summary>
/// Relatório: vendas agrupadas por cliente, com quantidade de pedidos e valor total.
/// </summary>
public class VendasPorClienteRelatorio : IRelatorio
{
    private readonly IDbConnectionFactory _dbf;

    public VendasPorClienteRelatorio(IDbConnectionFactory dbf) => _dbf = dbf;

    public DefinicaoRelatorio Definicao => new()
    {
        Codigo      = "vendas_cliente",
        Nome        = "Vendas por Cliente",
        Descricao   = "Ranking de clientes por valor total comprado no período.",
        Categoria   = CategoriaRelatorio.Comercial,
        Icone       = "AccountGroup",
        UsaPeriodo  = true,
    };

    public async Task<ResultadoRelatorio> GerarAsync(FiltroRelatorio f)
    {
        using var db = _dbf.CreateConnection();

        // Orders are grouped by cliente_nome, so two customers with the same name are merged into
        // one row. The end date is made inclusive by comparing below the next day: DataFim 31/03
        // gives < 01/04, which keeps an order at 31/03 23:59. Rows whose status is NULL are also
        // left out, since NULL <> 'cancelado' is not true in SQL.
        var linhas = (await db.QueryAsync(@"
                SELECT cliente_nome,
                       COUNT(*)            AS qtd_pedidos,
                       SUM(valor_total)    AS total,
                       AVG(valor_total)    AS ticket_medio
                  FROM pedidos_venda
                 WHERE empresa_id = @EmpresaId
                   AND data_emissao >= @DataInicio
                   AND data_emissao <  @DataFimMais1
                   AND status <> 'cancelado'
                 GROUP BY cliente_nome
                 ORDER BY total DESC",
            new { f.EmpresaId, f.DataInicio, DataFimMais1 = f.DataFim.AddDays(1) })).ToList();

        var resultado = new ResultadoRelatorio
        {
            Titulo    = "Vendas por Cliente",
            Subtitulo = $"Período: {f.DataInicio:dd/MM/yyyy} a {f.DataFim:dd/MM/yyyy}",
            Colunas = new List<ColunaRelatorio>
            {
                new("posicao",      "#",            TipoColuna.Inteiro, 40),
                new("cliente_nome", "Cliente",      TipoColuna.Texto,   0),
                new("qtd_pedidos",  "Pedidos",       TipoColuna.Inteiro, 70),
                new("ticket_medio", "Ticket Médio",  TipoColuna.Moeda,  110),
                new("total",        "Total",         TipoColuna.Moeda,  120),
            },
        };

        decimal totalGeral = 0;
        // The rank starts at 1 and follows the query's ORDER BY total DESC. Ties get consecutive
        // positions in whatever order the database returns them.
        int posicao = 1;
        foreach (var l in linhas)
        {
            var d = (IDictionary<string, object>)l;
            // The ?? covers a null SUM, which happens when all of a customer's valor_total values
            // are null.
            totalGeral += Convert.ToDecimal(d["total"] ?? 0m);
            resultado.Linhas.Add(new Dictionary<string, object>
            {
                ["posicao"]      = posicao++,
                ["cliente_nome"] = d["cliente_nome"],
                ["qtd_pedidos"]  = d["qtd_pedidos"],
                ["ticket_medio"] = d["ticket_medio"],
                ["total"]        = d["total"],
            });
        }

        resultado.Totalizadores.Add(new TotalizadorRelatorio("Clientes", linhas.Count.ToString()));
        resultado.Totalizadores.Add(new TotalizadorRelatorio("Total geral", totalGeral.ToString("C2", new CultureInfo("pt-BR")), true));
        return resultado;
    }
}
