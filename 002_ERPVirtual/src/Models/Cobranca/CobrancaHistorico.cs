/*
 * Records one collection contact with a client unit: channel, contact time, note, optional
 * attachment and optional receivable link. CanalExibicao maps channel codes to labels and falls
 * back to "Outro". TemAnexo is true only for a non-blank attachment.
 */
namespace ERP.Virtual.Models.Cobranca;

public class CobrancaHistorico
{
    public int Id { get; set; }
    public Guid EmpresaId { get; set; }
    public int ClienteUnidadeId { get; set; }
    /// <summary>
    /// Defaults to local now and to the "whatsapp" channel.
    /// </summary>
    public DateTime DataContato { get; set; } = DateTime.Now;
    public string Canal { get; set; } = "whatsapp";
    public string? Observacao { get; set; }
    public string? AnexoArquivo { get; set; }
    public Guid? ContaReceberId { get; set; }
    public DateTime CriadoEm { get; set; }
    public string? CriadoPor { get; set; }

    // ── View extras ──
    public string CanalExibicao => Canal switch
    {
        "whatsapp" => "WhatsApp",
        "email" => "E-mail",
        "telefone" => "Telefone",
        "presencial" => "Presencial",
        _ => "Outro"
    };

    public bool TemAnexo => !string.IsNullOrWhiteSpace(AnexoArquivo);
}
