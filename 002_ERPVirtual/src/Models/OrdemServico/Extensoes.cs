/*
 * Converts the three work-order enums (type, status and priority) to and from the text stored in
 * the database and to display labels, and holds the table of allowed status changes. ParaBanco and
 * Parse form pairs meant to round-trip: status and priority use lowercase snake_case strings, and
 * type uses the enum member name. Parse never throws, because null, blank or unknown text falls
 * back to AssistenciaTecnica, Aberta or Normal, while ParaBanco and Descricao throw
 * ArgumentOutOfRangeException for any value outside their listed cases. PodeTransicionarPara and
 * ProximosStatusValidos both read the same private transition table.
 */
namespace ERP.Virtual.Models.OrdemServico;

/// <summary>Conversões de <see cref="TipoOrdemServico"/> entre o enum e o texto do banco.</summary>
public static class TipoOrdemServicoExtensions
{
    /// <summary>
    /// Writes the enum member name itself, so renaming ServicoExterno would make Parse read the
    /// stored rows back as AssistenciaTecnica.
    /// </summary>
    public static string ParaBanco(this TipoOrdemServico tipo) => tipo.ToString(); // "AssistenciaTecnica" / "ServicoExterno"

    /// <summary>
    /// Only surrounding spaces are trimmed and the comparison is case-sensitive: " ServicoExterno "
    /// gives ServicoExterno, while "servicoexterno", null or any other text gives
    /// AssistenciaTecnica.
    /// </summary>
    public static TipoOrdemServico Parse(string? valor) => valor?.Trim() == "ServicoExterno"
        ? TipoOrdemServico.ServicoExterno
        : TipoOrdemServico.AssistenciaTecnica;

    public static string Descricao(this TipoOrdemServico tipo) => tipo switch
    {
        TipoOrdemServico.AssistenciaTecnica => "Assistência Técnica",
        TipoOrdemServico.ServicoExterno => "Serviço Externo",
        _ => throw new ArgumentOutOfRangeException(nameof(tipo))
    };
}

/// <summary>Conversões de <see cref="StatusOrdemServico"/> entre o enum, o texto do banco e o
/// nome amigável exibido na grade — mais a validação de transição de status no fluxo.</summary>
public static class StatusOrdemServicoExtensions
{
    /// <summary>
    /// Each string here needs a matching case in Parse below, otherwise a saved status reads back
    /// as Aberta.
    /// </summary>
    public static string ParaBanco(this StatusOrdemServico status) => status switch
    {
        StatusOrdemServico.Aberta => "aberta",
        StatusOrdemServico.EmAnalise => "em_analise",
        StatusOrdemServico.AguardandoAprovacao => "aguardando_aprovacao",
        StatusOrdemServico.Aprovada => "aprovada",
        StatusOrdemServico.EmExecucao => "em_execucao",
        StatusOrdemServico.AguardandoPeca => "aguardando_peca",
        StatusOrdemServico.Concluida => "concluida",
        StatusOrdemServico.Entregue => "entregue",
        StatusOrdemServico.Faturada => "faturada",
        StatusOrdemServico.Cancelada => "cancelada",
        _ => throw new ArgumentOutOfRangeException(nameof(status))
    };

    /// <summary>
    /// Trims and lowercases before matching, so "  EM_ANALISE " yields EmAnalise; null passes
    /// through the null-conditional and, like unknown text, lands on Aberta instead of throwing.
    /// </summary>
    public static StatusOrdemServico Parse(string? valor) => valor?.Trim().ToLowerInvariant() switch
    {
        "aberta" => StatusOrdemServico.Aberta,
        "em_analise" => StatusOrdemServico.EmAnalise,
        "aguardando_aprovacao" => StatusOrdemServico.AguardandoAprovacao,
        "aprovada" => StatusOrdemServico.Aprovada,
        "em_execucao" => StatusOrdemServico.EmExecucao,
        "aguardando_peca" => StatusOrdemServico.AguardandoPeca,
        "concluida" => StatusOrdemServico.Concluida,
        "entregue" => StatusOrdemServico.Entregue,
        "faturada" => StatusOrdemServico.Faturada,
        "cancelada" => StatusOrdemServico.Cancelada,
        _ => StatusOrdemServico.Aberta
    };

    /// <summary>
    /// Labels for display only; EmExecucao is shown as "Em Andamento" although its stored text is
    /// "em_execucao".
    /// </summary>
    public static string Descricao(this StatusOrdemServico status) => status switch
    {
        StatusOrdemServico.Aberta => "Aberta",
        StatusOrdemServico.EmAnalise => "Em Análise",
        StatusOrdemServico.AguardandoAprovacao => "Aguardando Aprovação",
        StatusOrdemServico.Aprovada => "Aprovada",
        StatusOrdemServico.EmExecucao => "Em Andamento",
        StatusOrdemServico.AguardandoPeca => "Aguardando Peça",
        StatusOrdemServico.Concluida => "Concluída",
        StatusOrdemServico.Entregue => "Entregue",
        StatusOrdemServico.Faturada => "Faturada",
        StatusOrdemServico.Cancelada => "Cancelada",
        _ => throw new ArgumentOutOfRangeException(nameof(status))
    };

    /// <summary>Quais mudanças de status são permitidas a partir do status atual.</summary>
    private static readonly Dictionary<StatusOrdemServico, StatusOrdemServico[]> TransicoesValidas = new()
    {
        [StatusOrdemServico.Aberta] =
            [StatusOrdemServico.EmAnalise, StatusOrdemServico.EmExecucao, StatusOrdemServico.Cancelada],
        [StatusOrdemServico.EmAnalise] =
            [StatusOrdemServico.AguardandoAprovacao, StatusOrdemServico.EmExecucao, StatusOrdemServico.Cancelada],
        [StatusOrdemServico.AguardandoAprovacao] =
            [StatusOrdemServico.Aprovada, StatusOrdemServico.Cancelada],
        [StatusOrdemServico.Aprovada] =
            [StatusOrdemServico.EmExecucao, StatusOrdemServico.Cancelada],
        [StatusOrdemServico.EmExecucao] =
            [StatusOrdemServico.AguardandoPeca, StatusOrdemServico.Concluida, StatusOrdemServico.Cancelada],
        [StatusOrdemServico.AguardandoPeca] =
            [StatusOrdemServico.EmExecucao, StatusOrdemServico.Cancelada],
        [StatusOrdemServico.Concluida] =
            [StatusOrdemServico.Entregue, StatusOrdemServico.Cancelada],
        [StatusOrdemServico.Entregue] =
            [StatusOrdemServico.Faturada, StatusOrdemServico.Cancelada],
        [StatusOrdemServico.Faturada] = Array.Empty<StatusOrdemServico>(),
        [StatusOrdemServico.Cancelada] = Array.Empty<StatusOrdemServico>()
    };

    /// <summary>
    /// True only when the current status has an entry and that entry lists the target. Aberta to
    /// EmExecucao is true, skipping analysis, while Aberta to Concluida is false. Faturada and
    /// Cancelada map to empty arrays, so nothing leaves them, and no array lists its own key, so
    /// "changing" to the same status is always refused.
    /// </summary>
    public static bool PodeTransicionarPara(this StatusOrdemServico atual, StatusOrdemServico novo)
        => TransicoesValidas.TryGetValue(atual, out var validos) && validos.Contains(novo);

    /// <summary>Próximos status válidos a partir do status atual.</summary>
    public static IReadOnlyList<StatusOrdemServico> ProximosStatusValidos(this StatusOrdemServico atual)
        => TransicoesValidas.TryGetValue(atual, out var validos) ? validos : Array.Empty<StatusOrdemServico>();
}

/// <summary>Conversões de <see cref="PrioridadeOs"/> entre o enum, o texto do banco e o nome amigável.</summary>
public static class PrioridadeOsExtensions
{
    /// <summary>
    /// Same lowercase scheme as status; every string here must be recognised by Parse.
    /// </summary>
    public static string ParaBanco(this PrioridadeOs prioridade) => prioridade switch
    {
        PrioridadeOs.Baixa => "baixa",
        PrioridadeOs.Normal => "normal",
        PrioridadeOs.Alta => "alta",
        PrioridadeOs.Urgente => "urgente",
        _ => throw new ArgumentOutOfRangeException(nameof(prioridade))
    };

    /// <summary>
    /// There is no "normal" case: "normal", null, blank and unknown text all fall to the default
    /// Normal after trimming and lowercasing.
    /// </summary>
    public static PrioridadeOs Parse(string? valor) => valor?.Trim().ToLowerInvariant() switch
    {
        "baixa" => PrioridadeOs.Baixa,
        "alta" => PrioridadeOs.Alta,
        "urgente" => PrioridadeOs.Urgente,
        _ => PrioridadeOs.Normal
    };

    public static string Descricao(this PrioridadeOs prioridade) => prioridade switch
    {
        PrioridadeOs.Baixa => "Baixa",
        PrioridadeOs.Normal => "Normal",
        PrioridadeOs.Alta => "Alta",
        PrioridadeOs.Urgente => "Urgente",
        _ => throw new ArgumentOutOfRangeException(nameof(prioridade))
    };
}
