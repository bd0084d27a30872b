/*
 * Ranks products by value sold in a date range. The query joins order items to their orders so the
 * company, date and status rules kept on the order apply, and it groups the items by product. The
 * loop numbers the rows and sums the grand total. Only EmpresaId and the dates of the filter are
 * read.
 */
using System.Globalization;
using System.Linq;
using Dapper;
using ERP.Virtual.Data;
using ERP.Virtual.Models.Relatorios;

namespace ERP.Virtual.Services.Relatorios;

/// <summary>
/// Relatório: produtos mais vendidos no período (quantidade e valor).
/// </summary>
public class VendasPorProdutoRelatorio : IRelatorio
{
    private readonly IDbConnectionFactory _dbf;

    public VendasPorProdutoRelatorio(IDbConnectionFactory dbf) => _dbf = dbf;

    public DefinicaoRelatorio Definicao => new()
    {
        Codigo      = "vendas_produto",
        Nome        = "Vendas por Produto",
        Descricao   = "Ranking dos produtos mais vendidos no período (quantidade e valor).",
        Categoria   = CategoriaRelatorio.Comercial,
        Icone       = "PackageVariant",
        UsaPeriodo  = true,
    };

    public async Task<ResultadoRelatorio> GerarAsync(FiltroRelatorio f)
    {
        using var db = _dbf.CreateConnection();

        // Grouping is by code and name together, so if a product's name differs between orders,
        // the same code yields separate rows. Cancelled orders are left out. Orders whose status
        // is NULL are also left out, since the <> test is not true for NULL.
        var linhas = (await db.QueryAsync(@"
                SELECT i.produto_codigo,
                       i.produto_nome,
                       SUM(i.quantidade)   AS qtd,
                       SUM(i.valor_total)  AS total
                  FROM pedidos_venda_itens i
                  JOIN pedidos_venda p ON p.id = i.pedido_venda_id
                 WHERE p.empresa_id = @EmpresaId
                   AND p.data_emissao >= @DataInicio
                   AND p.data_emissao <  @DataFimMais1
                   AND p.status <> 'cancelado'
                 GROUP BY i.produto_codigo, i.produto_nome
                 ORDER BY total DESC",
            new { f.EmpresaId, f.DataInicio, DataFimMais1 = f.DataFim.AddDays(1) })).ToList();

        var resultado = new ResultadoRelatorio
        {
            Titulo    = "Vendas por Produto",
            Subtitulo = $"Período: {f.DataInicio:dd/MM/yyyy} a {f.DataFim:dd/MM/yyyy}",
            Colunas = new List<ColunaRelatorio>
            {
                new("posicao",        "#",       TipoColuna.Inteiro, 40),
                new("produto_codigo", "Código",  TipoColuna.Texto,   90),
                new("produto_nome",   "Produto", TipoColuna.Texto,   0),
                new("qtd",            "Qtd.",    TipoColuna.Numero,  90),
                new("total",          "Valor",   TipoColuna.Moeda,   120),
            },
        };

        decimal totalGeral = 0;
        // Positions follow the value ranking, not quantity. A product with many cheap units can
        // rank below one with a few costly units.
        int posicao = 1;
        foreach (var l in linhas)
        {
            var d = (IDictionary<string, object>)l;
            totalGeral += Convert.ToDecimal(d["total"] ?? 0m);
            resultado.Linhas.Add(new Dictionary<string, object>
            {
                ["posicao"]      = posicao++,
                ["produto_codigo"]= d["produto_codigo"],
                ["produto_nome"] = d["produto_nome"],
                ["qtd"]          = d["qtd"],
                ["total"]        = d["total"],
            });
        }

        // Counts the code and name pairs returned, which equals the number of ranked rows.
        resultado.Totalizadores.Add(new TotalizadorRelatorio("Produtos distintos", linhas.Count.ToString()));
        resultado.Totalizadores.Add(new TotalizadorRelatorio("Total geral", totalGeral.ToString("C2", new CultureInfo("pt-BR")), true));
        return resultado;
    }
}
