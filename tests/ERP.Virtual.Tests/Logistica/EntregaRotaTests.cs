/*
 * Tests delivery routes by making the same repository and optimization-service calls the route
 * screen makes. Pending sales orders are inserted straight into the database under a company Id
 * unique to each test instance. Those orders are listed as pending, grouped by region, turned into
 * stops, reordered by the optimizer, and saved as a route with its stops. Route and stop status
 * changes are then checked, along with which orders return to the pending list.
 */
using Dapper;
using ERP.Virtual.Data;
using ERP.Virtual.Models.Logistica;
using ERP.Virtual.Repositories.Logistica;
using ERP.Virtual.Services;
using Xunit;

namespace ERP.Virtual.Tests.Logistica;

/// <summary>
/// Rotas de entrega. A montagem da rota (AdicionarPedidosSelecionados, ExecutarOtimizacao, SalvarRota) e as
/// mudanças de status vivem no EntregaRotaViewModel: os testes fazem as mesmas chamadas ao repositório e ao
/// serviço de otimização, numa empresa própria para que a lista de pedidos pendentes seja só a deles.
/// </summary>
[Collection("ERP")]
public class EntregaRotaTests(ErpFixture erp)
{
    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets its own _empresaId and sees
    /// only the orders it inserted.
    /// </summary>
    private readonly IEntregaRotaRepository _rotas = erp.Obter<IEntregaRotaRepository>();
    private readonly IRotaOtimizacaoService _otimizacao = erp.Obter<IRotaOtimizacaoService>();
    private readonly Guid _empresaId = Guid.NewGuid();

    /// <summary>
    /// Inserts an order row directly, with state SP, gross weight 12.5 and total 100. It defaults
    /// to status "aprovado", which is eligible for a route, while "orcamento" is not, as the first
    /// test shows.
    /// </summary>
    private async Task<Guid> PedidoVenda(int numero, string cidade, string status = "aprovado")
    {
        var id = Guid.NewGuid();
        using var conn = erp.Obter<IDbConnectionFactory>().CreateConnection();
        await conn.ExecuteAsync(@"INSERT INTO pedidos_venda (id, numero, empresa_id, cliente_nome, entrega_cidade, entrega_uf,
                entrega_logradouro, status, valor_total, data_emissao, peso_bruto)
            VALUES (@id, @numero, @empresaId, @cliente, @cidade, 'SP', 'Rua A, 10', @status, 100, NOW(), 12.5)",
            new { id, numero, empresaId = _empresaId, cliente = "Cliente " + cidade, cidade, status });
        return id;
    }

    /// <summary>O que AdicionarPedidosSelecionados e ExecutarOtimizacao fazem, seguido do SalvarRota de uma rota nova.</summary>
    private async Task<(RotaEntrega rota, List<EntregaItem> entregas)> SalvarRota(IEnumerable<PedidoPendenteEntrega> pedidos)
    {
        // The route number is the next one for this company, so consecutive routes differ by 1.
        var rota = new RotaEntrega
        {
            Numero = await _rotas.ObterProximoNumero(_empresaId), EmpresaId = _empresaId,
            Motorista = "João", Veiculo = "Caminhão", Placa = "ABC1D23"
        };
        // Stops take sequence i+1 in input order. A city with no reference point gets coordinates
        // 0, 0.
        var entregas = pedidos.Select((p, i) =>
        {
            var ponto = _otimizacao.ObterPontoReferencia(p.Cidade);
            return new EntregaItem
            {
                RotaId = rota.Id, PedidoVendaId = p.PedidoId, PedidoNumero = p.PedidoNumero, ClienteNome = p.ClienteNome,
                Sequencia = i + 1, Cidade = p.Cidade, Uf = p.Uf, Endereco = p.Endereco,
                Latitude = ponto?.Latitude ?? 0, Longitude = ponto?.Longitude ?? 0, PesoKg = p.PesoKg
            };
        }).ToList();
        // The optimizer returns the stops reordered, and the metrics are computed on that new
        // order.
        entregas = _otimizacao.OtimizarRota(entregas);
        (rota.DistanciaTotalKm, rota.TempoEstimadoMin) = _otimizacao.CalcularMetricasRota(entregas);
        rota.TotalParadas = entregas.Count;
        // Each order weighs 12.5, so four stops make 50 kg.
        rota.PesoTotalKg = entregas.Sum(e => e.PesoKg);
        rota.IsOtimizada = true;

        // The route header is inserted before its stops.
        Assert.True(await _rotas.Inserir(rota));
        foreach (var e in entregas) Assert.True(await _rotas.InserirItem(e));
        return (rota, entregas);
    }

    [Fact]
    public async Task PedidosPendentes_AgrupadosPorRegiao_RotaOtimizadaSalvaELida()
    {
        await PedidoVenda(1, "Santa Fé do Sul");
        await PedidoVenda(2, "Mirassol");
        await PedidoVenda(3, "Fernandópolis");
        await PedidoVenda(4, "São José do Rio Preto");
        await PedidoVenda(5, "Votuporanga");
        await PedidoVenda(6, "Cidade Inexistente");
        // A quote is not listed as pending, so Jales (7) is missing from the list below.
        await PedidoVenda(7, "Jales", status: "orcamento");

        var pendentes = (await _rotas.ListarPedidosPendentesEntrega(_empresaId)).ToList();
        Assert.Equal([1, 2, 3, 4, 5, 6], pendentes.Select(p => p.PedidoNumero).Order());

        // Groups are keyed by region name, and each group's order numbers are sorted so the checks
        // do not depend on grouping order.
        var regioes = _otimizacao.AgruparPorRegiao(pendentes)
            .ToDictionary(g => g.Key, g => g.Value.Select(p => p.PedidoNumero).Order().ToList());
        Assert.Equal([1], regioes["Corredor Oeste"]);
        Assert.Equal([3], regioes["Corredor Noroeste"]);
        Assert.Equal([2, 4], regioes["Corredor Sudeste"]);
        Assert.Equal([5], regioes["Local"]);
        Assert.Equal([6], regioes["Sem localização"]);

        // Orders 1 to 4 in number order are the unoptimized input.
        var naOrdemDaLista = pendentes.Where(p => p.PedidoNumero <= 4).OrderBy(p => p.PedidoNumero).ToList();
        var (rota, _) = await SalvarRota(naOrdemDaLista);

        var lida = Assert.Single(await _rotas.ListarPorEmpresa(_empresaId));
        Assert.Equal(("pendente", 4, 50m, true), (lida.Status, lida.TotalParadas, lida.PesoTotalKg, lida.IsOtimizada));
        var paradas = (await _rotas.ListarItensPorRota(rota.Id)).ToList();
        // After optimization, sequence numbers still run 1 to 4 in the new order.
        Assert.Equal([1, 2, 3, 4], paradas.Select(p => p.Sequencia));
        // Vizinho mais próximo sai de Votuporanga para Fernandópolis; a volta completa fica mais curta que a ordem da lista
        Assert.Equal("Fernandópolis", paradas[0].Cidade);
        // The first stop's distance is measured from Votuporanga, the starting point.
        Assert.Equal(_otimizacao.ObterDistanciaKm("Votuporanga", "Fernandópolis"), paradas[0].DistanciaAnteriorKm);
        Assert.Equal(lida.DistanciaTotalKm, _otimizacao.CalcularMetricasRota(paradas).distanciaTotal);
        // Rebuilds the list order from the saved stops, so it reuses their coordinates, for
        // comparison with the optimized distance.
        var semOtimizar = naOrdemDaLista.Select(p => paradas.Single(e => e.PedidoNumero == p.PedidoNumero)).ToList();
        Assert.True(lida.DistanciaTotalKm < _otimizacao.CalcularMetricasRota(semOtimizar).distanciaTotal);

        // Pedidos numa rota ativa saem da lista de pendentes
        Assert.Equal([5, 6], (await _rotas.ListarPedidosPendentesEntrega(_empresaId)).Select(p => p.PedidoNumero).Order());

        // A cidade sem ponto de referência vai por último, sem distância, e fica fora da volta
        var (local, entregasLocais) = await SalvarRota(pendentes.Where(p => p.PedidoNumero >= 5).OrderByDescending(p => p.PedidoNumero));
        // The input order was 6 then 5, but the unknown city ends up second, with distance 0 and a
        // route total of 0.
        Assert.Equal(("Cidade Inexistente", 0m, 0m), (entregasLocais[1].Cidade, entregasLocais[1].DistanciaAnteriorKm, local.DistanciaTotalKm));
    }

    [Fact]
    public async Task Rota_IniciarEntregarEConcluir_GravaStatusEHorarios()
    {
        await PedidoVenda(1, "Jales");
        await PedidoVenda(2, "Mirassol");
        // Both pending orders, Jales and Mirassol, form one route.
        var (rota, entregas) = await SalvarRota(await _rotas.ListarPedidosPendentesEntrega(_empresaId));

        // Moving to "em_rota" is expected to stamp DataInicioReal but not DataFimReal.
        Assert.True(await _rotas.AlterarStatus(rota.Id, "em_rota", null, "Operador"));
        // A fixed time lets the stored HoraEntrega be compared exactly.
        var hora = new DateTime(2026, 3, 10, 14, 30, 0);
        Assert.True(await _rotas.AtualizarStatusEntrega(entregas[0].Id, "entregue", "Maria", hora));
        // A failed delivery is saved with no delivery time.
        Assert.True(await _rotas.AtualizarStatusEntrega(entregas[1].Id, "nao_entregue", "Operador", null));

        var emRota = await _rotas.BuscarPorId(rota.Id);
        Assert.Equal("em_rota", emRota!.Status);
        Assert.NotNull(emRota.DataInicioReal);
        Assert.Null(emRota.DataFimReal);
        var paradas = (await _rotas.ListarItensPorRota(rota.Id)).ToDictionary(p => p.Id);
        // StatusDescricao is the display text for the stored status, for example "entregue"
        // becomes "Entregue".
        Assert.Equal(("Entregue", "Maria", (DateTime?)hora), (paradas[entregas[0].Id].StatusDescricao, paradas[entregas[0].Id].RecebidoPor, paradas[entregas[0].Id].HoraEntrega));
        Assert.Equal(("Não Entregue", (DateTime?)null), (paradas[entregas[1].Id].StatusDescricao, paradas[entregas[1].Id].HoraEntrega));

        // Concluding stamps DataFimReal and records the operator as AlteradoPor.
        Assert.True(await _rotas.AlterarStatus(rota.Id, "concluida", null, "Operador"));
        // The date range and status filter both cover today's concluded route.
        var concluida = Assert.Single(await _rotas.ListarPorEmpresa(_empresaId, DateTime.Today, DateTime.Today, "concluida"));
        Assert.NotNull(concluida.DataFimReal);
        Assert.Equal("Operador", concluida.AlteradoPor);
        Assert.Empty(await _rotas.ListarPorEmpresa(_empresaId, status: "em_rota"));
    }

    [Fact]
    public async Task Rota_CanceladaDevolvePedidosEExclusaoSoDaPendente()
    {
        await PedidoVenda(1, "Jales");
        var (pendente, _) = await SalvarRota(await _rotas.ListarPedidosPendentesEntrega(_empresaId));
        await PedidoVenda(2, "Mirassol");
        var (outra, entregas) = await SalvarRota(await _rotas.ListarPedidosPendentesEntrega(_empresaId));
        // The second route's number follows the first.
        Assert.Equal(pendente.Numero + 1, outra.Numero);
        // Both orders are on active routes, so none are pending.
        Assert.Empty(await _rotas.ListarPedidosPendentesEntrega(_empresaId));

        // Cancelling stores the reason and releases the route's orders.
        Assert.True(await _rotas.AlterarStatus(outra.Id, "cancelada", "Cancelamento solicitado pelo usuário", "Operador"));
        var cancelada = await _rotas.BuscarPorId(outra.Id);
        Assert.Equal(("Cancelada", "Cancelamento solicitado pelo usuário"), (cancelada!.StatusDescricao, cancelada.MotivoCancelamento));
        // Only order 2, from the cancelled route, becomes pending again.
        Assert.Equal([2], (await _rotas.ListarPedidosPendentesEntrega(_empresaId)).Select(p => p.PedidoNumero));

        // Só rota pendente é excluída; a recusa não leva as entregas embora
        Assert.False(await _rotas.Excluir(outra.Id));
        // The refused delete on the cancelled route leaves all its stops in place.
        Assert.Equal(entregas.Count, (await _rotas.ListarItensPorRota(outra.Id)).Count());
        Assert.True(await _rotas.Excluir(pendente.Id));
        Assert.Null(await _rotas.BuscarPorId(pendente.Id));
        // Deleting the pending route removes its stops as well.
        Assert.Empty(await _rotas.ListarItensPorRota(pendente.Id));
        // With the pending route deleted, order 1 is pending again alongside order 2.
        Assert.Equal([1, 2], (await _rotas.ListarPedidosPendentesEntrega(_empresaId)).Select(p => p.PedidoNumero).Order());
    }
}
