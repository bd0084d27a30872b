/*
 * Runs each report of the hub against rows inserted with raw SQL under a fresh company id, so
 * results contain only this test's data. Every report goes through Gerar, which runs it with the
 * screen filter, exports it to PDF and Excel, and checks the title, totals, headers and cell
 * types. Expected values are traced from the seeded rows and the Ini–Fim window. Rows dated just
 * after Fim, or relative to CURRENT_DATE, show which filters apply.
 */
using ClosedXML.Excel;
using ERP.Virtual.Models.Relatorios;
using ERP.Virtual.Services.Relatorios;
using Xunit;
using static ERP.Virtual.Tests.Apoio;
using static ERP.Virtual.Tests.Contabil.ContabilDados;

namespace ERP.Virtual.Tests.Relatorios;

/// <summary>
/// O hub (RelatoriosHubViewModel, WPF) gera pelo IRelatorioHubService.ExecutarAsync com o filtro da tela
/// (empresa, período, status) e exporta pelo ExportarPdf / ExportarExcel: cada relatório aqui passa pelos três.
/// </summary>
[Collection("ERP")]
public class RelatoriosHubTests(ErpFixture erp)
{
    private readonly IRelatorioHubService _hub = erp.Obter<IRelatorioHubService>();
    /// <summary>
    /// New for every test instance, so each test's SQL rows and reports are isolated from the
    /// others.
    /// </summary>
    private readonly Guid _empresa = Guid.NewGuid();
    /// <summary>
    /// A one-month window; several seeded rows fall on its last day or just after it to test the
    /// edges.
    /// </summary>
    private static readonly DateTime Ini = new(2030, 6, 1), Fim = new(2030, 6, 30);

    /// <summary>Gera o relatório com o filtro da tela, exporta em PDF e Excel e confere os dois arquivos.</summary>
    private async Task<ResultadoRelatorio> Gerar(string codigo, string? status = null, DateTime? ini = null)
    {
        // When ini is omitted the window starts at Ini; the status is passed through unchanged and
        // may be null.
        var r = await _hub.ExecutarAsync(codigo, new FiltroRelatorio { EmpresaId = _empresa, DataInicio = ini ?? Ini, DataFim = Fim, Status = status });

        var pdf = TextoPdf(_hub.ExportarPdf(r));
        Assert.Contains(r.Titulo, pdf);
        // Each totalizer's formatted text must appear verbatim in the PDF.
        Assert.All(r.Totalizadores, t => Assert.Contains(t.Valor, pdf));
        using var wb = new XLWorkbook(_hub.ExportarExcel(r));
        var ws = wb.Worksheet(1);
        Assert.Equal(r.Titulo, ws.Cell(1, 1).GetString());
        // The header row is located by the first column's caption instead of a fixed row number,
        // since the title and other rows come before it.
        var cabecalho = ws.RowsUsed().First(l => l.Cell(1).GetString() == r.Colunas[0].Cabecalho).RowNumber();
        Assert.Equal(r.Colunas.Select(c => c.Cabecalho), ws.Row(cabecalho).Cells(1, r.Colunas.Count).Select(c => c.GetString()));
        for (var i = 0; i < r.Linhas.Count; i++)
            for (var c = 0; c < r.Colunas.Count; c++)
            {
                // Null values are skipped because an empty cell has no type or date to compare.
                if (r.Linhas[i][r.Colunas[c].Campo] is null) continue;
                var celula = ws.Cell(cabecalho + 1 + i, c + 1);
                var tipo = r.Colunas[c].Tipo;
                // Date cells are checked by finding their dd/MM/yyyy text in the PDF; any other
                // non-text column must be a numeric Excel cell.
                if (tipo is TipoColuna.Data or TipoColuna.DataHora)
                    Assert.Contains(celula.GetDateTime().ToString("dd/MM/yyyy"), pdf);
                else if (tipo != TipoColuna.Texto)
                    Assert.Equal(XLDataType.Number, celula.DataType);
            }
        return r;
    }

    /// <summary>
    /// Converts every numeric value to decimal so that ints, longs and doubles compare equal to m
    /// literals. Strings and DateTime are kept as they are, and null fails the pattern and stays
    /// null.
    /// </summary>
    private static List<object?[]> Valores(ResultadoRelatorio r, params string[] campos)
        => r.Linhas.Select(l => campos.Select(c => l[c] is IConvertible v and not string and not DateTime ? (object)Convert.ToDecimal(v) : l[c]).ToArray()).ToList();

    [Fact]
    public async Task Catalogo_TrezeRelatoriosEmQuatroCategorias_CodigoDesconhecidoRecusado()
    {
        Assert.Equal(13, _hub.ListarDefinicoes().Count);
        // Counts follow the enum order of CategoriaRelatorio: 3 + 5 + 3 + 2 = 13, matching the
        // total above.
        Assert.Equal([3, 5, 3, 2], Enum.GetValues<CategoriaRelatorio>().Select(c => _hub.ListarPorCategoria(c).Count));
        Assert.Equal(["baixas_titulos", "contas_pagar", "contas_receber", "fluxo_caixa", "inadimplencia"],
            _hub.ListarPorCategoria(CategoriaRelatorio.Financeiro).Select(d => d.Codigo).Order());
        var erro = await Assert.ThrowsAsync<InvalidOperationException>(() => _hub.ExecutarAsync("nao_existe", new FiltroRelatorio()));
        Assert.Contains("não encontrado", erro.Message);
    }

    [Fact]
    public async Task Financeiro_TitulosBaixasInadimplenciaEFluxo_ComFiltrosDePeriodoEStatus()
    {
        var cr2 = Guid.NewGuid();
        // A random primary key makes a collision with an existing cliente_unidade row unlikely,
        // since that table is not scoped by company.
        var unidade = Random.Shared.Next(1_000_000, int.MaxValue);
        await Sql(erp, @"
            INSERT INTO cliente_unidade (id, nome_morador) VALUES (@Unidade, 'Morador 12');
            INSERT INTO contas_receber (id, empresa_id, titulo, parcela, cliente_nome, data_vencimento, valor_original, valor_pago, saldo, status, cliente_unidade_id) VALUES
              (gen_random_uuid(), @E, 'CR-1', 1, 'Ana',   '2030-06-10', 1000, 0,   1000, 'aberto', NULL),
              (@Cr2,              @E, 'CR-2', 1, 'Bruno', '2030-06-10', 500,  200, 300,  'baixado_parcial', @Unidade),
              (@Cr3,              @E, 'CR-3', 1, 'Ana',   '2030-06-20', 400,  400, 0,    'baixado', NULL),
              (gen_random_uuid(), @E, 'CR-4', 1, 'Carla', '2030-07-01', 100,  0,   100,  'aberto', NULL),
              (gen_random_uuid(), @E, 'CR-5', 2, 'Davi',  CURRENT_DATE - 10, 250, 0, 250, 'aberto', NULL),
              (gen_random_uuid(), @E, 'CR-6', 1, 'Eva',   CURRENT_DATE - 5,  80, 80, 0,   'baixado', NULL),
              (gen_random_uuid(), @E, 'CR-7', 1, 'Eva',   CURRENT_DATE - 3,  90, 50, 40,  'baixado_parcial', NULL);
            INSERT INTO contas_pagar (id, empresa_id, titulo, parcela, fornecedor_nome, data_vencimento, valor_original, valor_pago, saldo, status) VALUES
              (gen_random_uuid(), @E, 'CP-1', '1', 'Fornecedor X', '2030-06-15', 700, 0,   700, 'aberto'),
              (gen_random_uuid(), @E, 'CP-2', '1', 'Fornecedor Y', '2030-06-15', 300, 300, 0,   'baixado');
            INSERT INTO baixas_financeiras (id, empresa_id, titulo_id, tipo_titulo, data_baixa, valor_baixa, valor_juros, valor_multa, valor_desconto, valor_acrescimo, valor_total, forma_pagamento, estornada) VALUES
              (gen_random_uuid(), @E, @Cr2, 'CR', '2030-06-12', 200, 5, 2, 1, 0, 206, 'PIX', FALSE),
              (gen_random_uuid(), @E, @Cr2, 'CR', '2030-06-13', 50,  0, 0, 0, 0, 50,  'PIX', TRUE),
              (gen_random_uuid(), @E, @Cr3, 'CR', '2030-06-18', 250, 0, 0, 0, 0, 250, 'PIX', FALSE),
              (gen_random_uuid(), @E, @Cr3, 'CR', '2030-06-20', 150, 0, 0, 0, 0, 150, 'PIX', FALSE);",
            new { E = _empresa, Cr2 = cr2, Cr3 = Guid.NewGuid(), Unidade = unidade });

        // Only CR-1..CR-3 fall inside the window. The totals are count 3, original 1000 + 500 +
        // 400 = 1900, paid 0 + 200 + 400 = 600 and balance 1000 + 300 + 0 = 1300.
        var receber = await Gerar("contas_receber", "Todos");
        Assert.Equal(["CR-1", "CR-2", "CR-3"], receber.Linhas.Select(l => l["titulo"]));
        Assert.Equal(["3", "R$ 1.900,00", "R$ 600,00", "R$ 1.300,00"], receber.Totalizadores.Select(t => t.Valor));
        // Cada status que a tela oferece (depois de "Todos") acha os títulos gravados com ele.
        async Task<List<string>> PorStatus(string codigo)
        {
            var titulos = new List<string>();
            foreach (var s in _hub.ListarDefinicoes().Single(d => d.Codigo == codigo).OpcoesStatus.Skip(1))
            {
                var r = await _hub.ExecutarAsync(codigo, new FiltroRelatorio { EmpresaId = _empresa, DataInicio = Ini, DataFim = Fim, Status = s });
                titulos.Add(string.Join(",", r.Linhas.Select(l => l["titulo"])));
            }
            return titulos;
        }
        // Options in their listed order find CR-1 (aberto), CR-2 (baixado_parcial) and CR-3
        // (baixado); the fourth option matches no seeded title and yields "".
        Assert.Equal(["CR-1", "CR-2", "CR-3", ""], await PorStatus("contas_receber"));
        Assert.Equal(["CP-1", "", "CP-2", ""], await PorStatus("contas_pagar"));
        // The last totalizer is the open balance: CP-1 700 + CP-2 0 = 700.
        Assert.Equal("R$ 700,00", (await Gerar("contas_pagar", "Todos")).Totalizadores[^1].Valor);

        var inadimplencia = await Gerar("inadimplencia");
        // Only titles due before today with a balance appear, even though their dates lie outside
        // Ini–Fim. CR-6 has balance 0 and is left out. Days overdue come from CURRENT_DATE − 10
        // and − 3.
        Assert.Equal([["Davi", "CR-5", 10m, 250m], ["Eva", "CR-7", 3m, 40m]], Valores(inadimplencia, "cliente_nome", "titulo", "dias_atraso", "saldo"));

        var baixas = await Gerar("baixas_titulos");
        // The reversed 50 payment is excluded. CR-2 is linked to a unit and shows its resident
        // name, while CR-3 falls back to the client name.
        Assert.Equal([["CR-2", "Morador 12", 200m, 5m, 2m, 1m, 206m, "PIX"], ["CR-3", "Ana", 250m, 0m, 0m, 0m, 250m, "PIX"], ["CR-3", "Ana", 150m, 0m, 0m, 0m, 150m, "PIX"]],
            Valores(baixas, "titulo", "cliente_morador", "valor_baixa", "valor_juros", "valor_multa", "valor_desconto", "valor_total", "forma_pagamento"));
        // The first and third totals are the row count 3 and valor_total 206 + 250 + 150 = 606.
        Assert.Equal(["3", "R$ 900,00", "R$ 606,00"], baixas.Totalizadores.Take(3).Select(t => t.Valor));

        var fluxo = await Gerar("fluxo_caixa");
        // Each day sums the open balances: CR-1 1000 + CR-2 300 = 1300 in, then CP-1 700 out, for
        // a running total of 1300 − 700 = 600. CR-3 and CP-2 have balance 0 and add nothing.
        Assert.Equal([[new DateTime(2030, 6, 10), 1300m, 0m, 1300m], [new DateTime(2030, 6, 15), 0m, 700m, 600m]],
            Valores(fluxo, "dia", "entrada", "saida", "acumulado"));
        Assert.Equal(["R$ 1.300,00", "R$ 700,00", "R$ 600,00"], fluxo.Totalizadores.Select(t => t.Valor));
    }

    [Fact]
    public async Task Comercial_VendasPorClienteProdutoEPeriodo_SemCanceladosEComFiltroDeStatus()
    {
        await Sql(erp, @"
            INSERT INTO pedidos_venda (id, empresa_id, numero, cliente_nome, vendedor_nome, status, valor_total, data_emissao) VALUES
              (gen_random_uuid(), @E, 1, 'Ana', 'Vic', 'faturado', 800, '2030-06-05'),
              (gen_random_uuid(), @E, 2, 'Ana', 'Vic', 'aberto', 50, '2030-06-30 23:00'),
              (gen_random_uuid(), @E, 3, 'Bruno', 'Leo', 'aprovado', 150, '2030-06-15'),
              (gen_random_uuid(), @E, 4, 'Carla', 'Leo', 'cancelado', 1000, '2030-06-16'),
              (gen_random_uuid(), @E, 5, 'Davi', 'Leo', 'faturado', 70, '2030-07-01');
            INSERT INTO pedidos_venda_itens (id, pedido_venda_id, produto_codigo, produto_nome, quantidade, valor_total)
              SELECT gen_random_uuid(), p.id, i.cod, 'Produto ' || i.cod, i.qtd, i.total
                FROM pedidos_venda p
                JOIN (VALUES (1, 'A', 2, 800), (2, 'C', 4, 50), (3, 'B', 1, 150), (4, 'A', 5, 1000), (5, 'C', 1, 70)) AS i(num, cod, qtd, total) ON i.num = p.numero
               WHERE p.empresa_id = @E;",
            new { E = _empresa });

        // Ana has 800 + 50 = 850 over 2 orders, a ticket of 425. Order 2 at 23:00 on the last day
        // counts, so the end date covers the whole day. The cancelled order and the one after Fim
        // are dropped.
        Assert.Equal([[1m, "Ana", 2m, 425m, 850m], [2m, "Bruno", 1m, 150m, 150m]],
            Valores(await Gerar("vendas_cliente"), "posicao", "cliente_nome", "qtd_pedidos", "ticket_medio", "total"));
        // Product A shows 2 units / 800 because the cancelled order's 5 / 1000 is excluded; C
        // counts only order 2, since order 5 is after Fim.
        Assert.Equal([["A", 2m, 800m], ["B", 1m, 150m], ["C", 4m, 50m]],
            Valores(await Gerar("vendas_produto"), "produto_codigo", "qtd", "total"));
        Assert.Equal([2, 4, 3, 1], (await Gerar("vendas_periodo", "Todos")).Linhas.Select(l => l["numero"]));
        Assert.Equal([2], (await Gerar("vendas_periodo", "aberto")).Linhas.Select(l => l["numero"]));
    }

    [Fact]
    public async Task Estoque_PosicaoMovimentacoesECurvaAbc_ComTotaisEClasses()
    {
        await Sql(erp, @"
            INSERT INTO produtos (id, empresa_id, codigo, nome) VALUES (@P1, @E, 'PAR', 'Parafuso'), (gen_random_uuid(), @E, 'ARR', 'Arruela');
            INSERT INTO estoque_saldos (id, produto_id, quantidade, reservado, custo_medio) VALUES
              (gen_random_uuid(), @P1, 10, 2, 1.50), (gen_random_uuid(), @P1, 5, 0, 1.50);
            INSERT INTO estoque_movimentos (id, empresa_id, produto_id, tipo, quantidade, custo_unitario, custo_total, documento_numero, data_movimento) VALUES
              (gen_random_uuid(), @E, @P1, 'entrada', 10, 1.5, 15, 'NF-1', '2030-06-01 08:00'),
              (gen_random_uuid(), @E, @P1, 'saida',    2, 1.5,  3, 'PV-1', '2030-06-30 17:00'),
              (gen_random_uuid(), @E, @P1, 'saida',    1, 1.5,  1.5, 'PV-2', '2030-07-01 09:00');
            INSERT INTO pedidos_venda (id, empresa_id, numero, status, valor_total, data_emissao) VALUES (@Pv, @E, 1, 'faturado', 1000, '2030-06-05');
            INSERT INTO pedidos_venda_itens (id, pedido_venda_id, produto_codigo, produto_nome, quantidade, valor_total) VALUES
              (gen_random_uuid(), @Pv, 'A', 'Produto A', 8, 800), (gen_random_uuid(), @Pv, 'B', 'Produto B', 3, 150),
              (gen_random_uuid(), @Pv, 'C', 'Produto C', 1, 50);",
            new { E = _empresa, P1 = Guid.NewGuid(), Pv = Guid.NewGuid() });

        var posicao = await Gerar("posicao_estoque");
        // Arruela has no balance rows and reads as zeros with a null average cost. Parafuso's two
        // balance rows add up to 15, minus 2 reserved = 13 available, and 15 × 1.5 = 22.5.
        Assert.Equal([["Arruela", 0m, 0m, 0m, null, 0m], ["Parafuso", 15m, 2m, 13m, 1.5m, 22.5m]],
            Valores(posicao, "nome", "quantidade", "reservado", "disponivel", "custo_medio", "custo_total"));
        Assert.Equal("R$ 22,50", posicao.Totalizadores[^1].Valor);

        var movimentos = await Gerar("movimentacoes_estoque");
        // Newest movement first; PV-2 after Fim is excluded, so the total is 15 + 3 = 18.
        Assert.Equal([["PV-1", "saida", 3m], ["NF-1", "entrada", 15m]], Valores(movimentos, "documento_numero", "tipo", "custo_total"));
        Assert.Equal("R$ 18,00", movimentos.Totalizadores[^1].Valor);

        var abc = await Gerar("curva_abc");
        // Shares of the 1000 sold are 800 → 80%, 150 → 15% and 50 → 5%, with cumulative 80, 95 and
        // 100.
        Assert.Equal([["A", "A", 80m, 80m], ["B", "B", 15m, 95m], ["C", "C", 5m, 100m]], Valores(abc, "classe", "produto_codigo", "perc", "perc_acum"));
    }

    [Fact]
    public async Task FiscalCompras_NotasEmitidasEPedidosDeCompra_ComFiltroDeStatus()
    {
        await Sql(erp, @"
            INSERT INTO notas_fiscais (id, empresa_id, numero, serie, destinatario_nome, valor_produtos, valor_icms, valor_total, status, data_emissao) VALUES
              (gen_random_uuid(), @E, 201, '1', 'Ana', 900, 162, 1000, 'autorizada', '2030-06-05'),
              (gen_random_uuid(), @E, 202, '1', 'Bruno', 100, 18, 120, 'cancelada', '2030-06-06'),
              (gen_random_uuid(), @E, 203, '1', 'Carla', 50, 9, 60, 'autorizada', '2030-07-01');
            INSERT INTO pedidos_compra (id, empresa_id, numero, fornecedor_nome, comprador, data_entrega, status, valor_total, data_emissao) VALUES
              (gen_random_uuid(), @E, 11, 'Fornecedor X', 'Caio', '2030-06-20', 'aprovado', 1200, '2030-06-03'),
              (gen_random_uuid(), @E, 12, 'Fornecedor Y', 'Caio', NULL, 'cancelado', 50, '2030-06-04');",
            new { E = _empresa });

        var notas = await Gerar("notas_emitidas", "Todos");
        Assert.Equal([202, 201], notas.Linhas.Select(l => l["numero"]));
        // Count 2, products 900 + 100 = 1000, ICMS 162 + 18 = 180, total 1000 + 120 = 1120.
        Assert.Equal(["2", "R$ 1.000,00", "R$ 180,00", "R$ 1.120,00"], notas.Totalizadores.Select(t => t.Valor));
        Assert.Equal([201], (await Gerar("notas_emitidas", "autorizada")).Linhas.Select(l => l["numero"]));

        Assert.Equal([12, 11], (await Gerar("pedidos_compra", "Todos")).Linhas.Select(l => l["numero"]));
        var aprovados = await Gerar("pedidos_compra", "aprovado");
        // data_entrega comes back as a DateTime, so Valores leaves it unconverted.
        Assert.Equal([["Fornecedor X", new DateTime(2030, 6, 20), 1200m]], Valores(aprovados, "fornecedor_nome", "data_entrega", "valor_total"));
    }
}
