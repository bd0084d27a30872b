/*
 * Lists each order issued in a date range, newest first, optionally narrowed to one status, and
 * sums their values. The SQL text is built in steps: the fixed base, then an optional status
 * clause, then the ORDER BY, which must stay last. The status reaches the query as a parameter,
 * not pasted into the text.
 */
using System.Globalization;
using System.Linq;
using Dapper;
using ERP.Virtual.Data;
using ERP.Virtual.Models.Relatorios;

namespace ERP.Virtual.Services.Relatorios;

/// <summary>
/// Relatório: todos os pedidos de venda emitidos no período, com status e valor.
/// </summary>
public class VendasPorPeriodoRelatorio : IRelatorio
{
    private readonly IDbConnectionFactory _dbf;

    public VendasPorPeriodoRelatorio(IDbConnectionFactory dbf) => _dbf = dbf;

    public DefinicaoRelatorio Definicao => new()
    {
        Codigo      = "vendas_periodo",
        Nome        = "Vendas por Período",
        Descricao   = "Lista os pedidos de venda emitidos no período, com valores e status.",
        Categoria   = CategoriaRelatorio.Comercial,
        Icone       = "CalendarRange",
        UsaPeriodo  = true,
        UsaStatus   = true,
        OpcoesStatus = new List<string> { "Todos", "rascunho", "aberto", "aprovado", "faturado", "cancelado" },
    };

    public async Task<ResultadoRelatorio> GerarAsync(FiltroRelatorio f)
    {
        using var db = _dbf.CreateConnection();

        var sql = @"
                SELECT data_emissao, numero, cliente_nome, vendedor_nome,
                       status, valor_total
                  FROM pedidos_venda
                 WHERE empresa_id = @EmpresaId
                   AND data_emissao >= @DataInicio
                   AND data_emissao <  @DataFimMais1";

        if (!string.IsNullOrWhiteSpace(f.Status) && f.Status != "Todos")
            sql += " AND status = @Status";

        // Orders from the same day come out highest number first.
        sql += " ORDER BY data_emissao DESC, numero DESC";

        var linhas = (await db.QueryAsync(sql, new
        {
            f.EmpresaId,
            f.DataInicio,
            DataFimMais1 = f.DataFim.AddDays(1),
            f.Status,
        })).ToList();

        var resultado = new ResultadoRelatorio
        {
            Titulo    = "Vendas por Período",
            Subtitulo = $"Período: {f.DataInicio:dd/MM/yyyy} a {f.DataFim:dd/MM/yyyy}",
            Colunas = new List<ColunaRelatorio>
            {
                new("data_emissao", "Emissão",   TipoColuna.Data,   80),
                new("numero",       "Pedido",    TipoColuna.Inteiro,60),
                new("cliente_nome", "Cliente",   TipoColuna.Texto,  0),
                new("vendedor_nome","Vendedor",  TipoColuna.Texto,  0),
                new("status",       "Status",    TipoColuna.Texto,  90),
                new("valor_total",  "Valor",     TipoColuna.Moeda,  100),
            },
        };

        decimal total = 0;
        foreach (var l in linhas)
        {
            var d = (IDictionary<string, object>)l;
            // Sums every listed order, so the total follows the status filter. A null valor_total
            // adds 0.
            total += Convert.ToDecimal(d["valor_total"] ?? 0m);
            resultado.Linhas.Add(new Dictionary<string, object>
            {
                ["data_emissao"] = d["data_emissao"],
                ["numero"]       = d["numero"],
                ["cliente_nome"] = d["cliente_nome"],
                ["vendedor_nome"]= d["vendedor_nome"],
                ["status"]       = d["status"],
                ["valor_total"]  = d["valor_total"],
            });
        }

        resultado.Totalizadores.Add(new TotalizadorRelatorio("Qtd. de pedidos", linhas.Count.ToString()));
        resultado.Totalizadores.Add(new TotalizadorRelatorio("Valor total", total.ToString("C2", new CultureInfo("pt-BR")), true));
        return resultado;
    }
}
