using System.Security.Cryptography;
using System.Text;

namespace ERP.Virtual.Services;

/// <summary>
/// Resultado de validacao de licenca
/// </summary>
public record LicencaValidacaoResult(
    bool Bloqueado,
    string Resultado,
    string? Mensagem,
    DateTime? DataVencimento,
    List<string> Modulos,
    string? Aviso,
    bool ForceRecheck = false,
    int? MaxUsuarios = null
);

public record DadosTrialRequest(
    string Cnpj,
    string RazaoSocial,
    string NomeFantasia,
    string Email,
    string Telefone,
    string ContatoNome,
    string Cnae,
    string Endereco,
    string Numero,
    string Complemento,
    string Bairro,
    string Cidade,
    string Uf,
    string Cep,
    string QtdFuncionarios,
    string SistemaAtual,
    string ComoConheceu
);

public record TrialCriacaoResult(
    bool Sucesso,
    string? Mensagem,
    string? Serial,
    DateTime? DataVencimento,
    int? DiasTrial,
    List<string> Modulos
);
/// <summary>
/// Verificador offline da assinatura ECDSA (P-256) da licenca.
///
/// Canonico (string exata, sem newline):
///   {serial}|{bloqueado}|{dataVencimento}|{modulosConcatenados}|{maxUsuarios}|{assinadoEmUnix}
///   - bloqueado:          "true" ou "false" (lowercase)
///   - dataVencimento:     ISO ou "" quando null
///   - modulosConcatenados: ordenados ordinalmente e joinados por ","
///   - maxUsuarios:        numero em string OU "" quando null
///   - assinadoEmUnix:     segundos UTC
/// </summary>
public static class LicencaAssinaturaVerificador
{
    // Chave publica ECDSA P-256, SPKI Base64.
    private const string ChavePublicaSpkiBase64 =
        "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEpJSYipZVtUC/CJDSEGm9nxIHPqSi0WiWmp/Jo9BFlVaxTgfRyqtuLz6UkUB2AiEdPP1Jhrbfj6071R6yc0DRoQ==";

    // Janela de validade da assinatura (relogio do cliente)
    public const int JanelaValidadeDiasAssinatura = 40;

    public static string MontarCanonico(
        string serial,
        bool bloqueado,
        string? dataVencimentoIso,
        IEnumerable<string> modulos,
        int? maxUsuarios,
        long assinadoEmUnix)
    {
        // Ordinal sort makes the signed text independent of the order the modules arrive in;
        // culture-aware sorting could order them differently from the signer. An empty list gives
        // an empty field.
        var modulosConcat = string.Join(",", modulos.OrderBy(m => m, StringComparer.Ordinal));
        // Invariant culture keeps the number free of culture-specific formatting; null becomes an
        // empty field, so null and no limit sign identically.
        var maxUsuariosStr = maxUsuarios?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? "";
        // Field order and the lowercase "true"/"false" must match the signer byte for byte, or
        // every signature fails. A null expiry date interpolates as an empty field.
        return $"{serial}|{(bloqueado ? "true" : "false")}|{dataVencimentoIso}|{modulosConcat}|{maxUsuariosStr}|{assinadoEmUnix}";
    }

    public static bool Verificar(
        string serial,
        bool bloqueado,
        string? dataVencimentoIso,
        IEnumerable<string> modulos,
        int? maxUsuarios,
        long assinadoEmUnix,
        string assinaturaBase64)
    {
        // Empty serial or signature is rejected before any crypto work.
        if (string.IsNullOrWhiteSpace(serial) || string.IsNullOrWhiteSpace(assinaturaBase64))
            return false;

        try
        {
            // Janela de validade contra o relogio do cliente
            var assinadoEm = DateTimeOffset.FromUnixTimeSeconds(assinadoEmUnix);
            var diffDias = (DateTimeOffset.UtcNow - assinadoEm).TotalDays;
            // Rejects signatures older than 40 days and tolerates up to one day of client clock
            // running behind the signing time; e.g. signed 41 days ago gives diffDias 41 and fails.
            if (diffDias > JanelaValidadeDiasAssinatura || diffDias < -1)
                return false;

            using var ecdsa = ECDsa.Create();
            ecdsa.ImportSubjectPublicKeyInfo(
                Convert.FromBase64String(ChavePublicaSpkiBase64),
                out _);

            var canonico = MontarCanonico(serial, bloqueado, dataVencimentoIso, modulos, maxUsuarios, assinadoEmUnix);
            var payload = Encoding.UTF8.GetBytes(canonico);
            var signature = Convert.FromBase64String(assinaturaBase64);

            // P-1363: 32 bytes R + 32 bytes S (formato nativo do .NET)
            return ecdsa.VerifyData(
                payload,
                signature,
                HashAlgorithmName.SHA256,
                DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
        }
        catch
        {
            // Bad Base64, key import errors, malformed signatures or an out-of-range signing time
            // all count as invalid instead of throwing to the caller.
            return false;
        }
    }
}
