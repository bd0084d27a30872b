/*
 * Records one e-mail send attempt for a company, with recipients, subject, success flag and error
 * text, plus an optional period and the paths of any generated ZIP and PDF.
 */
namespace ERP.Virtual.Models.Configuracoes;

public class EmailEnvioLog
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid EmpresaId { get; set; }
    /// <summary>
    /// DataHora defaults to local time at construction, not UTC.
    /// </summary>
    public DateTime DataHora { get; set; } = DateTime.Now;
    public string? Destinatarios { get; set; } = string.Empty;
    public string TipoEnvio { get; set; } = "geral"; // geral | automatico
    public string? Assunto { get; set; }
    public bool Sucesso { get; set; }
    public string? MensagemErro { get; set; }
    public string? CriadoPor { get; set; }
    public int? PeriodoAno { get; set; }
    public int? PeriodoMes { get; set; }
    public string? TiposIncluidos { get; set; }
    public string? CaminhoZip { get; set; }
    public string? CaminhoPdf { get; set; }
}
