/*
 * Builds the stock position report for one company. A single query totals each product's balance
 * rows. The loop copies each row into the result and sums the stock value, and two totals close
 * the report. The connection lives only for the GerarAsync call. Only EmpresaId is read from the
 * filter; period and status are ignored.
 */
using System.Globalization;
using System.Linq;
using Dapper;
using ERP.Virtual.Data;
using ERP.Virtual.Models.Relatorios;

namespace ERP.Virtual.Services.Relatorios;

/// <summary>
/// Relatório: saldo atual por produto, custo médio e valor total em estoque.
/// </summary>
public class PosicaoEstoqueRelatorio : IRelatorio
{
    private readonly IDbConnectionFactory _dbf;

    public PosicaoEstoqueRelatorio(IDbConnectionFactory dbf) => _dbf = dbf;

    /// <summary>
    /// Built anew on each read. UsaPeriodo is false because GerarAsync reads no dates from the
    /// filter.
    /// </summary>
    public DefinicaoRelatorio Definicao => new()
    {
        Codigo      = "posicao_estoque",
        Nome        = "Posição de Estoque",
        Descricao   = "Saldo atual de cada produto, com custo e valor total em estoque.",
        Categoria   = CategoriaRelatorio.Estoque,
        Icone       = "Warehouse",
        UsaPeriodo  = false,
    };

    public async Task<ResultadoRelatorio> GerarAsync(FiltroRelatorio f)
    {
        using var db = _dbf.CreateConnection();

        // The LEFT JOIN keeps products that have no balance rows. COALESCE turns their sums into
        // 0, but custo_medio stays null because MAX has no COALESCE. When a product has several
        // balance rows, quantities and values add up, while custo_medio takes the highest one:
        // 3.50 and 4.00 give 4.00.
        var linhas = (await db.QueryAsync(@"
                SELECT p.codigo, p.nome,
                       COALESCE(SUM(s.quantidade), 0)  AS quantidade,
                       COALESCE(SUM(s.reservado), 0)   AS reservado,
                       COALESCE(SUM(s.disponivel), 0)  AS disponivel,
                       MAX(s.custo_medio)              AS custo_medio,
                       COALESCE(SUM(s.custo_total), 0) AS custo_total
                  FROM produtos p
                  LEFT JOIN estoque_saldos s ON s.produto_id = p.id
                 WHERE p.empresa_id = @EmpresaId
                 GROUP BY p.codigo, p.nome
                 ORDER BY p.nome",
            new { f.EmpresaId })).ToList();

        var resultado = new ResultadoRelatorio
        {
            Titulo    = "Posição de Estoque",
            Subtitulo = $"Posição em {DateTime.Today:dd/MM/yyyy}",
            Colunas = new List<ColunaRelatorio>
            {
                new("codigo",      "Código",     TipoColuna.Texto,  90),
                new("nome",        "Produto",    TipoColuna.Texto,  0),
                new("quantidade",  "Qtd. Total", TipoColuna.Numero, 90),
                new("reservado",   "Reservado",  TipoColuna.Numero, 90),
                new("disponivel",  "Disponível", TipoColuna.Numero, 90),
                new("custo_medio", "Custo Méd.", TipoColuna.Moeda,  100),
                new("custo_total", "Valor Tot.", TipoColuna.Moeda,  110),
            },
        };

        decimal valorTotal = 0;
        foreach (var l in linhas)
        {
            // Dapper's dynamic rows can be read as a dictionary keyed by the SQL column aliases.
            var d = (IDictionary<string, object>)l;
            valorTotal += Convert.ToDecimal(d["custo_total"] ?? 0m);
            resultado.Linhas.Add(new Dictionary<string, object>
            {
                ["codigo"]      = d["codigo"],
                ["nome"]        = d["nome"],
                ["quantidade"]  = d["quantidade"],
                ["reservado"]   = d["reservado"],
                ["disponivel"]  = d["disponivel"],
                ["custo_medio"] = d["custo_medio"],
                ["custo_total"] = d["custo_total"],
            });
        }

        // Counts every company product, including those with zero balance, because of the LEFT
        // JOIN.
        resultado.Totalizadores.Add(new TotalizadorRelatorio("Produtos", linhas.Count.ToString()));
        // Formatted as Brazilian currency, so 1234.5 becomes R$ 1.234,50.
        resultado.Totalizadores.Add(new TotalizadorRelatorio("Valor total em estoque", valorTotal.ToString("C2", new CultureInfo("pt-BR")), true));
        return resultado;
    }
}
