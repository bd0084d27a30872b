// Check digits the stand-ins verify or compute as the real services do: access keys (NF-e, CT-e, NFS-e),
// CNPJ and CPF.
namespace ServidoresExternos;

internal static class Documentos
{
    /// <summary>Modulo 11 with weights 2..pesoMaximo from the right (cycling); remainders 0 and 1 give 0.</summary>
    public static int DigitoMod11(string corpo, int pesoMaximo = 9)
    {
        int soma = 0, peso = 2;
        for (int i = corpo.Length - 1; i >= 0; i--)
        {
            soma += (corpo[i] - '0') * peso;
            peso = peso == pesoMaximo ? 2 : peso + 1;
        }
        var resto = soma % 11;
        return resto < 2 ? 0 : 11 - resto;
    }

    /// <summary>A CPF (11 digits, weights up to 11) or CNPJ (14 digits, weights cycling 2..9) with both check digits right.</summary>
    public static bool CpfCnpjValido(string d)
    {
        if (d.Length is not (11 or 14) || !d.All(char.IsAsciiDigit) || d.Distinct().Count() == 1) return false;
        var pesoMaximo = d.Length == 14 ? 9 : 11;
        return DigitoMod11(d[..^2], pesoMaximo) == d[^2] - '0' && DigitoMod11(d[..^1], pesoMaximo) == d[^1] - '0';
    }
}
