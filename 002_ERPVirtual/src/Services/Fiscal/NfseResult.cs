namespace ERP.Virtual.Services.Fiscal
{
    /// <summary>
    /// Resultado enriquecido do processo de emissão/cancelamento/consulta de NFS-e.
    /// </summary>
    public record NfseResult(
        bool    Sucesso,
        string  Mensagem,
        string  CodigoStatus,
        string? NumeroNfse        = null,
        string? ChaveAcesso       = null,
        string? CodigoVerificacao = null,
        string? XmlNfse           = null,
        string? QrCode            = null,
        string? UrlNfse           = null,
        string? RetornoRaw        = null,
        string? MotivoRejeicao    = null
    );
}
