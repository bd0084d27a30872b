namespace ERP.Virtual.Models.Contador;

/// <summary>
/// Tipo de documento emitido que alimenta o dashboard do contador.
/// </summary>
public enum TipoDocumentoContador
{
    /// <summary>
    /// Explicit values keep each document type's number stable.
    /// </summary>
    NFe = 0,
    NFSe = 1,
    CupomFiscal = 2,
}
