/*
 * One entry in a charge's history, linked through CobrancaId, recording the event type, its origin
 * (default "sistema"), optional raw JSON payload, and a UTC timestamp set when the object is
 * created.
 */
namespace ERP.Virtual.Models.Cobranca;

public class CobrancaEvento
{
    public Guid   Id          { get; set; }
    public Guid   CobrancaId  { get; set; }
    public string Tipo        { get; set; } = string.Empty;
    public string Origem      { get; set; } = "sistema";
    public string? Descricao  { get; set; }
    public string? PayloadJson { get; set; }
    public DateTime CriadoEm  { get; set; } = DateTime.UtcNow;
    public string? Usuario    { get; set; }
}
