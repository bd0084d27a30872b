using System.Globalization;
using System.IO;
using System.Text;
using ERP.Virtual.Models.Logistica;

namespace ERP.Virtual.Services;

/// <summary>
/// Plans delivery routes over the city coordinates in Dados/cidades.csv (cidade;uf;latitude;longitude),
/// which ships with the program. Distances are straight-line (haversine) kilometres, times follow
/// from them at a fixed average speed, and every route leaves from and returns to the base city.
/// City names match without regard to case or accents; an unknown city has no reference point.
/// </summary>
public class RotaOtimizacaoService : IRotaOtimizacaoService
{
    private const string CidadeBase = "Votuporanga";
    private const double VelocidadeMediaKmH = 60;
    private const double RaioTerraKm = 6371;

    private static readonly string[] Corredores = { "Norte", "Nordeste", "Leste", "Sudeste", "Sul", "Sudoeste", "Oeste", "Noroeste" };

    private readonly Dictionary<string, PontoReferencia> _cidades = new();
    private readonly PontoReferencia _base;

    public RotaOtimizacaoService()
    {
        var arquivo = Path.Combine(AppContext.BaseDirectory, "Dados", "cidades.csv");
        // A primeira linha é o cabeçalho
        foreach (var linha in File.ReadLines(arquivo, Encoding.UTF8).Skip(1))
        {
            var campos = linha.Split(';');
            if (campos.Length < 4) continue;
            _cidades[Chave(campos[0])] = new PontoReferencia
            {
                Cidade = campos[0].Trim(),
                Uf = campos[1].Trim(),
                Latitude = double.Parse(campos[2], CultureInfo.InvariantCulture),
                Longitude = double.Parse(campos[3], CultureInfo.InvariantCulture)
            };
        }

        _base = _cidades[Chave(CidadeBase)];
        foreach (var ponto in _cidades.Values)
        {
            ponto.DistanciaBaseKm = Arredondar(DistanciaKm(_base.Latitude, _base.Longitude, ponto.Latitude, ponto.Longitude));
            ponto.TempoBaseMin = TempoMin(ponto.DistanciaBaseKm);
        }
    }

    /// <summary>
    /// Nearest next stop from the base, then 2-opt reversals while they shorten the round trip.
    /// Stops are placed by their own Latitude/Longitude; stops without location (0, 0) go last,
    /// in their given order, with no distance or time. Sequencia, DistanciaAnteriorKm and
    /// TempoAnteriorMin are rewritten in the new order; the first stop is measured from the base.
    /// </summary>
    public List<EntregaItem> OtimizarRota(List<EntregaItem> entregas)
    {
        // Vizinho mais próximo
        var semLocalizacao = entregas.Where(SemLocalizacao).ToList();
        var restantes = entregas.Where(e => !SemLocalizacao(e)).ToList();
        var rota = new List<EntregaItem>();
        double lat = _base.Latitude, lon = _base.Longitude;
        while (restantes.Count > 0)
        {
            var proxima = restantes.MinBy(e => DistanciaKm(lat, lon, e.Latitude, e.Longitude))!;
            rota.Add(proxima);
            restantes.Remove(proxima);
            (lat, lon) = (proxima.Latitude, proxima.Longitude);
        }

        // 2-opt
        var melhorou = true;
        while (melhorou)
        {
            melhorou = false;
            for (int i = 0; i < rota.Count - 1; i++)
                for (int j = i + 1; j < rota.Count; j++)
                {
                    var candidata = new List<EntregaItem>(rota);
                    candidata.Reverse(i, j - i + 1);
                    if (DistanciaPercurso(candidata) < DistanciaPercurso(rota) - 1e-9)
                    {
                        rota = candidata;
                        melhorou = true;
                    }
                }
        }

        rota.AddRange(semLocalizacao);
        (lat, lon) = (_base.Latitude, _base.Longitude);
        for (int i = 0; i < rota.Count; i++)
        {
            var entrega = rota[i];
            entrega.Sequencia = i + 1;
            if (SemLocalizacao(entrega)) { entrega.DistanciaAnteriorKm = 0; entrega.TempoAnteriorMin = 0; continue; }
            entrega.DistanciaAnteriorKm = Arredondar(DistanciaKm(lat, lon, entrega.Latitude, entrega.Longitude));
            entrega.TempoAnteriorMin = TempoMin(entrega.DistanciaAnteriorKm);
            (lat, lon) = (entrega.Latitude, entrega.Longitude);
        }
        return rota;
    }

    /// <summary>
    /// Zero when either city is unknown.
    /// </summary>
    public decimal ObterDistanciaKm(string cidadeOrigem, string cidadeDestino)
    {
        var origem = ObterPontoReferencia(cidadeOrigem);
        var destino = ObterPontoReferencia(cidadeDestino);
        if (origem == null || destino == null) return 0;
        return Arredondar(DistanciaKm(origem.Latitude, origem.Longitude, destino.Latitude, destino.Longitude));
    }

    public int ObterTempoMin(string cidadeOrigem, string cidadeDestino)
        => TempoMin(ObterDistanciaKm(cidadeOrigem, cidadeDestino));

    /// <summary>
    /// Null when the city is not in the file. DistanciaBaseKm and TempoBaseMin are measured from the
    /// base city.
    /// </summary>
    public PontoReferencia? ObterPontoReferencia(string cidade)
        => _cidades.GetValueOrDefault(Chave(cidade));

    /// <summary>
    /// The region is the corridor leaving the base toward the city: one of eight 45-degree sectors
    /// ("Corredor Norte", "Corredor Nordeste", ...). Orders in the base city go to "Local", orders
    /// whose city is unknown to "Sem localização".
    /// </summary>
    public Dictionary<string, List<PedidoPendenteEntrega>> AgruparPorRegiao(List<PedidoPendenteEntrega> pedidos)
    {
        var grupos = new Dictionary<string, List<PedidoPendenteEntrega>>();
        foreach (var pedido in pedidos)
        {
            var ponto = ObterPontoReferencia(pedido.Cidade);
            var regiao = ponto == null ? "Sem localização"
                : ponto == _base ? "Local"
                : "Corredor " + Corredores[(int)Math.Round(Rumo(_base, ponto) / 45) % 8];
            if (!grupos.TryGetValue(regiao, out var lista))
                grupos[regiao] = lista = new List<PedidoPendenteEntrega>();
            lista.Add(pedido);
        }
        return grupos;
    }

    /// <summary>
    /// Whole trip in the given order: base, every stop with location, back to the base.
    /// </summary>
    public (decimal distanciaTotal, int tempoTotal) CalcularMetricasRota(List<EntregaItem> entregasOrdenadas)
    {
        var distancia = Arredondar(DistanciaPercurso(entregasOrdenadas.Where(e => !SemLocalizacao(e)).ToList()));
        return (distancia, TempoMin(distancia));
    }

    private double DistanciaPercurso(List<EntregaItem> entregas)
    {
        double total = 0, lat = _base.Latitude, lon = _base.Longitude;
        foreach (var e in entregas)
        {
            total += DistanciaKm(lat, lon, e.Latitude, e.Longitude);
            (lat, lon) = (e.Latitude, e.Longitude);
        }
        return entregas.Count == 0 ? 0 : total + DistanciaKm(lat, lon, _base.Latitude, _base.Longitude);
    }

    private static double DistanciaKm(double lat1, double lon1, double lat2, double lon2)
    {
        var dLat = Radianos(lat2 - lat1);
        var dLon = Radianos(lon2 - lon1);
        var a = Math.Sin(dLat / 2) * Math.Sin(dLat / 2) +
                Math.Cos(Radianos(lat1)) * Math.Cos(Radianos(lat2)) * Math.Sin(dLon / 2) * Math.Sin(dLon / 2);
        return 2 * RaioTerraKm * Math.Asin(Math.Sqrt(a));
    }

    // Rumo inicial de "de" para "para", em graus de 0 (norte) a 360, no sentido horário
    private static double Rumo(PontoReferencia de, PontoReferencia para)
    {
        var dLon = Radianos(para.Longitude - de.Longitude);
        var y = Math.Sin(dLon) * Math.Cos(Radianos(para.Latitude));
        var x = Math.Cos(Radianos(de.Latitude)) * Math.Sin(Radianos(para.Latitude)) -
                Math.Sin(Radianos(de.Latitude)) * Math.Cos(Radianos(para.Latitude)) * Math.Cos(dLon);
        return (Math.Atan2(y, x) * 180 / Math.PI + 360) % 360;
    }

    // Sem ponto de referência a entrega fica em latitude e longitude 0
    private static bool SemLocalizacao(EntregaItem e) => e.Latitude == 0 && e.Longitude == 0;

    private static double Radianos(double graus) => graus * Math.PI / 180;

    private static decimal Arredondar(double km) => Math.Round((decimal)km, 2);

    private static int TempoMin(decimal km) => (int)Math.Round((double)km / VelocidadeMediaKmH * 60);

    // Nome sem acentos, em maiúsculas
    private static string Chave(string? cidade)
    {
        var texto = new StringBuilder();
        foreach (var c in (cidade ?? "").Trim().Normalize(NormalizationForm.FormD))
            if (CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark)
                texto.Append(c);
        return texto.ToString().ToUpperInvariant();
    }
}
