// Stands in for the public certificate authorities behind the HTTPS hosts the ERP calls: a CA made at start,
// whose certificate is written to the file given for SSL_CERT_FILE, signs a leaf for each host name a client
// asks for by SNI (so every hard-coded host, whatever SefazEndpoints names, is served with a trusted leaf).
using System.Collections.Concurrent;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace ServidoresExternos;

public sealed class AutoridadeCertificadora
{
    private readonly X509Certificate2 _ca;
    private readonly ConcurrentDictionary<string, X509Certificate2> _folhas = new(StringComparer.OrdinalIgnoreCase);

    public AutoridadeCertificadora()
    {
        var chave = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var pedido = new CertificateRequest("CN=ServidoresExternos CA de teste, O=ERP.Virtual testes", chave, HashAlgorithmName.SHA256);
        pedido.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
        pedido.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.KeyCertSign | X509KeyUsageFlags.CrlSign, true));
        pedido.CertificateExtensions.Add(new X509SubjectKeyIdentifierExtension(pedido.PublicKey, false));
        _ca = pedido.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(5));
    }

    public void GravarPem(string caminho)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(caminho)!);
        File.WriteAllText(caminho, _ca.ExportCertificatePem() + "\n");
    }

    public X509Certificate2 CertificadoPara(string nome) => _folhas.GetOrAdd(nome, n =>
    {
        var chave = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var pedido = new CertificateRequest("CN=" + n, chave, HashAlgorithmName.SHA256);
        var nomes = new SubjectAlternativeNameBuilder();
        if (IPAddress.TryParse(n, out var ip)) nomes.AddIpAddress(ip); else nomes.AddDnsName(n);
        pedido.CertificateExtensions.Add(nomes.Build());
        pedido.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, false));
        pedido.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.DigitalSignature, true));
        pedido.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(
            new OidCollection { new Oid("1.3.6.1.5.5.7.3.1") }, false));
        pedido.CertificateExtensions.Add(X509AuthorityKeyIdentifierExtension.CreateFromCertificate(_ca, true, false));

        var serie = RandomNumberGenerator.GetBytes(16);
        serie[0] &= 0x7F;
        using var publico = pedido.Create(_ca, DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1), serie);
        return publico.CopyWithPrivateKey(chave);
    });
}
