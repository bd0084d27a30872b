/*
 * Declares delivery route helpers keyed by city names: reorder deliveries, get distance in km and
 * time in minutes, find a reference point, group pending orders by region, and total an ordered
 * route.
 */
using ERP.Virtual.Models.Logistica;

namespace ERP.Virtual.Services;

public interface IRotaOtimizacaoService
{
    List<EntregaItem> OtimizarRota(List<EntregaItem> entregas);
    decimal ObterDistanciaKm(string cidadeOrigem, string cidadeDestino);
    int ObterTempoMin(string cidadeOrigem, string cidadeDestino);
    PontoReferencia ObterPontoReferencia(string cidade);
    Dictionary<string, List<PedidoPendenteEntrega>> AgruparPorRegiao(List<PedidoPendenteEntrega> pedidos);
    (decimal distanciaTotal, int tempoTotal) CalcularMetricasRota(List<EntregaItem> entregasOrdenadas);
}
