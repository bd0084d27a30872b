/*
 * Holds one correction-letter event for a fiscal note as stored in notas_fiscais_cce: its sequence
 * number, correction text, returned protocol, timestamp, status and optional signed XML.
 */
namespace ERP.Virtual.Services.Fiscal;

// ── Entidade Carta de Correção ────────────────────────────────────────────────
public class CartaCorrecaoEntity
{
    public Guid    Id               { get; set; }
    public Guid    NotaFiscalId     { get; set; }
    public int     NSeqEvento       { get; set; }
    public string  Correcao         { get; set; } = string.Empty;
    public string  ProtocoloEvento  { get; set; } = string.Empty;
    public DateTime DataEvento      { get; set; }
    public string  Status           { get; set; } = string.Empty;
    public string? XmlEvento        { get; set; }
}
