using System.Diagnostics;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Dapper;
using ERP.Virtual.Data;
using Xunit;

namespace ERP.Virtual.Tests;

/// <summary>
/// Apoio comum aos testes de todos os módulos: SQL direto no banco do programa, o texto de um PDF, um certificado
/// autoassinado e as mensagens que chegaram ao SMTP de teste.
/// </summary>
internal static class Apoio
{
    /// <summary>Executa SQL no banco do programa (para montar o que outros módulos gravam).</summary>
    public static async Task Sql(ErpFixture erp, string sql, object? param = null)
    {
        using var conn = erp.Obter<IDbConnectionFactory>().CreateConnection();
        await conn.ExecuteAsync(sql, param);
    }

    public static async Task<T> Valor<T>(ErpFixture erp, string sql, object? param = null)
    {
        using var conn = erp.Obter<IDbConnectionFactory>().CreateConnection();
        return await conn.ExecuteScalarAsync<T>(sql, param)!;
    }

    /// <summary>O texto do PDF como o usuário o lê (pdftotext -layout; -raw dá a ordem do desenho).</summary>
    public static string TextoPdf(string caminho, string modo = "-layout")
    {
        using var p = Process.Start(new ProcessStartInfo("pdftotext", [modo, caminho, "-"]) { RedirectStandardOutput = true })!;
        var texto = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        Assert.Equal(0, p.ExitCode);
        return texto;
    }

    /// <summary>Certificado autoassinado (RSA 2048), como um A1 ou o de um token A3.</summary>
    public static X509Certificate2 CertificadoAutoassinado(string titular)
    {
        using var rsa = RSA.Create(2048);
        return new CertificateRequest($"CN={titular}", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)
            .CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddYears(1));
    }

    /// <summary>As mensagens recebidas pelo SMTP de teste (cada uma um arquivo em ERP_TESTE_SMTP_PASTA/new).</summary>
    public static IEnumerable<string> Emails()
    {
        var pasta = Path.Combine(ErpFixture.Variavel("ERP_TESTE_SMTP_PASTA"), "new");
        return Directory.Exists(pasta) ? Directory.GetFiles(pasta).Select(File.ReadAllText) : [];
    }
}
