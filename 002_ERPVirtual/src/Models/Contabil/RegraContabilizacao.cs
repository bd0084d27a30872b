/*
 * Maps an accounting event to a debit and a credit account with a default history text. It also
 * carries account codes and descriptions that are filled by a join on load and shown in combined
 * labels.
 */
namespace ERP.Virtual.Models.Contabil;

public class RegraContabilizacao
{
    public Guid Id { get; set; }
    public Guid EmpresaId { get; set; }
    public string Evento { get; set; } = string.Empty;
    public string Descricao { get; set; } = string.Empty;
    public Guid? ContaDebitoId { get; set; }
    public Guid? ContaCreditoId { get; set; }
    public string? HistoricoPadrao { get; set; }
    public bool Ativo { get; set; } = true;
    public DateTime? CreatedAt { get; set; }
    public DateTime? UpdatedAt { get; set; }

    // Campos enriquecidos (vindos no JOIN do DAO)
    public string? ContaDebitoCodigo { get; set; }
    public string? ContaDebitoDescricao { get; set; }
    public string? ContaCreditoCodigo { get; set; }
    public string? ContaCreditoDescricao { get; set; }

    /// <summary>
    /// Only a null code shows "(não definida)". An empty code still formats as a dash followed by
    /// the description.
    /// </summary>
    public string ContaDebitoCompleta =>
        ContaDebitoCodigo is null ? "(não definida)" : $"{ContaDebitoCodigo} — {ContaDebitoDescricao}";

    public string ContaCreditoCompleta =>
        ContaCreditoCodigo is null ? "(não definida)" : $"{ContaCreditoCodigo} — {ContaCreditoDescricao}";

    /// <summary>
    /// The four known event codes get readable labels; unknown codes fall back to the raw Evento
    /// text.
    /// </summary>
    public string EventoDescricao => Evento switch
    {
        "BAIXA_RECEBER" => "Recebimento (CR)",
        "BAIXA_PAGAR" => "Pagamento (CP)",
        "FATURAMENTO_VENDA" => "Faturamento de Venda (PV)",
        "COMPRA" => "Compra de Mercadorias (PC)",
        _ => Evento
    };
}
