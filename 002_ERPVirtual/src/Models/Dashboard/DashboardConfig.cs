/*
 * Stores a per-company dashboard layout as a JSON map from card key to visibility. The
 * "cobranca_financeiro" preset shows only the collection and portfolio cards. Any other preset
 * name, including the default "erp_completo", yields MapaCompleto, which shows the sales and stock
 * cards and hides the collection ones. ObterCards reads the saved JSON and falls back to the
 * preset map, and DefinirCards writes a map back.
 */
using System.Collections.Generic;
using System.Text.Json;

namespace ERP.Virtual.Models.Dashboard;

public static class DashboardCardChaves
{
    public const string NovaVenda = "nova_venda";
    public const string Orcamento = "orcamento";
    public const string AcessoEstoque = "acesso_estoque";
    public const string KpiPedidos = "kpi_pedidos";
    public const string KpiEvolucao = "kpi_evolucao";
    public const string KpiEstoque = "kpi_estoque";
    public const string DistPedidos = "dist_pedidos";
    public const string DistEstoque = "dist_estoque";
    public const string DistOrcamentos = "dist_orcamentos";
    public const string KpisCobranca = "kpis_cobranca";
    public const string SituacaoCarteira = "situacao_carteira";
    public const string Recebimentos6m = "recebimentos_6m";
    public const string AgingCarteira = "aging_carteira";
    public const string TopInadimplentes = "top_inadimplentes";

    /// <summary>
    /// Each call builds a new dictionary, so callers may change the result without affecting later
    /// calls.
    /// </summary>
    public static Dictionary<string, bool> MapaPreset(string preset) =>
        preset switch
        {
            "cobranca_financeiro" => new Dictionary<string, bool>
            {
                [NovaVenda] = false,
                [Orcamento] = false,
                [AcessoEstoque] = false,
                [KpiPedidos] = false,
                [KpiEvolucao] = false,
                [KpiEstoque] = false,
                [DistPedidos] = false,
                [DistEstoque] = false,
                [DistOrcamentos] = false,
                [KpisCobranca] = true,
                [SituacaoCarteira] = true,
                [Recebimentos6m] = true,
                [AgingCarteira] = true,
                [TopInadimplentes] = true
            },
            _ => MapaCompleto()
        };

    public static Dictionary<string, bool> MapaCompleto() => new()
    {
        [NovaVenda] = true,
        [Orcamento] = true,
        [AcessoEstoque] = true,
        [KpiPedidos] = true,
        [KpiEvolucao] = true,
        [KpiEstoque] = true,
        [DistPedidos] = true,
        [DistEstoque] = true,
        [DistOrcamentos] = true,
        [KpisCobranca] = false,
        [SituacaoCarteira] = false,
        [Recebimentos6m] = false,
        [AgingCarteira] = false,
        [TopInadimplentes] = false
    };
}

public class DashboardConfig
{
    public int Id { get; set; }
    public Guid EmpresaId { get; set; }
    public string CardsJson { get; set; } = null!;
    public DateTime AtualizadoEm { get; set; }
    public string? AtualizadoPor { get; set; }

    public string Preset { get; set; } = "erp_completo";

    public Dictionary<string, bool> ObterCards()
    {
        // Empty or whitespace JSON means nothing was saved, so the preset decides.
        if (string.IsNullOrWhiteSpace(CardsJson))
            return DashboardCardChaves.MapaPreset(Preset);

        try
        {
            // A JSON literal null deserialises to null and also falls back to the preset.
            return JsonSerializer.Deserialize<Dictionary<string, bool>>(CardsJson)
                ?? DashboardCardChaves.MapaPreset(Preset);
        }
        catch
        {
            // Malformed JSON is swallowed here, and the preset map is returned instead of an
            // error.
            return DashboardCardChaves.MapaPreset(Preset);
        }
    }

    public void DefinirCards(Dictionary<string, bool> cards)
    {
        // Replaces the whole stored map; keys missing from cards are not merged in from the
        // previous JSON or the preset.
        CardsJson = JsonSerializer.Serialize(cards);
    }
}
