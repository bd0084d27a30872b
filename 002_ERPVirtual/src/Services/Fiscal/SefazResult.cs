namespace ERP.Virtual.Services.Fiscal
{
    /// <summary>
    /// Result of one SEFAZ operation. Only MotivoRejeicao and RespostaRaw are optional; the other
    /// fields must be supplied.
    /// </summary>
    public record SefazResult(
        bool Sucesso,
        string? Protocolo,
        string? ChaveAcesso,
        string? XmlAutorizado,
        string Mensagem,
        string CodigoStatus,
        string? MotivoRejeicao = null,
        // Resposta bruta da SEFAZ para diagnóstico/log
        string? RespostaRaw    = null  // XML completo retornado (autorização / evento / cancelamento)
    );
}
