using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using ERP.Virtual.Services.Fiscal;

namespace ERP.Virtual.Services.Fiscal;

/// <summary>
/// Gerencia certificados digitais A1 (arquivo PFX) e A3 (SmartCard/Token).
/// Para A3: localiza o certificado no repositório do Windows pelo Thumbprint.
/// O driver do token (BIT4ID, Safenet, etc.) deve estar instalado na máquina.
/// </summary>
public static class CertificadoService
{
    /// <summary>
    /// Obtém o certificado digital conforme o tipo configurado na empresa.
    /// Se o tipo for A3, busca no repositório do Windows; caso contrário, carrega o A1 armazenado na empresa.
    /// </summary>
    public static X509Certificate2 ObterCertificado(Virtual.Models.Cadastros.Empresa empresa)
    {
        // The type comparison ignores case; anything other than "A3", including null, is treated
        // as A1.
        if (string.Equals(empresa.CertificadoDigitalTipo, "A3", StringComparison.OrdinalIgnoreCase))
            return ObterCertificadoA3(empresa);

        return ObterCertificadoA1(empresa);
    }

    /// <summary>
    /// Verifica se a empresa tem algum certificado configurado (A1 ou A3).
    /// </summary>
    public static bool TemCertificadoConfigurado(Virtual.Models.Cadastros.Empresa empresa)
    {
        if (string.Equals(empresa.CertificadoDigitalTipo, "A3", StringComparison.OrdinalIgnoreCase))
            return !string.IsNullOrWhiteSpace(empresa.CertificadoDigitalThumbprint);

        // A1 counts as configured only when PFX bytes are present; the password is not checked
        // here.
        return empresa.CertificadoDigitalConteudo?.Length > 0;
    }

    /// <summary>
    /// Busca o certificado A3 pelo thumbprint no repositório pessoal do Windows.
    /// O token/SmartCard deve estar conectado e o driver instalado.
    /// </summary>
    public static X509Certificate2 LocalizarA3PorThumbprint(string thumbprint)
    {
        // Searches only the current user's personal store, so a token registered under the machine
        // store is not found.
        using var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
        store.Open(OpenFlags.ReadOnly);

        var certs = store.Certificates.Find(
            X509FindType.FindByThumbprint,
            thumbprint.Replace(" ", "").ToUpperInvariant(),
            validOnly: false);

        if (certs.Count == 0)
            throw new InvalidOperationException(
                "Certificado A3 não encontrado no repositório do Windows. " +
                "Verifique se o token/cartão está conectado e o driver da leitora está instalado.");

        // Certificates are not filtered for validity, so an expired match is still returned; with
        // several matches the first wins.
        return certs[0];
    }

    // ─── Implementações privadas ───────────────────────────────────────────────

    private static X509Certificate2 ObterCertificadoA3(Virtual.Models.Cadastros.Empresa empresa)
    {
        if (string.IsNullOrWhiteSpace(empresa.CertificadoDigitalThumbprint))
            throw new InvalidOperationException(
                "Thumbprint do certificado A3 não configurado. " +
                "Acesse Cadastros → Empresa → aba Fiscal/NF-e e selecione o certificado do token.");

        return LocalizarA3PorThumbprint(empresa.CertificadoDigitalThumbprint);
    }

    private static X509Certificate2 ObterCertificadoA1(Virtual.Models.Cadastros.Empresa empresa)
    {
        if (empresa.CertificadoDigitalConteudo == null || empresa.CertificadoDigitalConteudo.Length == 0)
            throw new InvalidOperationException(
                "Certificado digital A1 não configurado. " +
                "Acesse Cadastros → Empresa → aba Fiscal/NF-e e carregue o arquivo .pfx.");

        // A missing password is tried as an empty one; the key goes into the user key set and is
        // marked exportable.
        return new X509Certificate2(
            empresa.CertificadoDigitalConteudo,
            empresa.CertificadoDigitalSenha ?? "",
            X509KeyStorageFlags.UserKeySet | X509KeyStorageFlags.Exportable);
    }
}
