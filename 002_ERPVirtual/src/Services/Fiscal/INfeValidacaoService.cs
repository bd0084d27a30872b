namespace ERP.Virtual.Services.Fiscal;

/// <summary>
/// Valida XML de NF-e contra XSD oficial antes do envio SEFAZ.
/// </summary>
public interface INfeValidacaoService
{
    /// <summary>Valida XML contra o schema da NF-e. Retorna erros coletados.</summary>
    ValidacaoXsdResult Validar(string xmlNfe);

    /// <summary>Re-carrega schemas do disco — chamar após atualização de .xsd.</summary>
    void RecarregarSchemas();
}
