/*
 * Checks CPF/CNPJ check digits with the modulo-11 scheme and tests e-mail shape; null or blank
 * input is false.
 */
using System.Text.RegularExpressions;

namespace ERP.Virtual.Helpers;

public static class Validators
{
    /// <summary>
    /// CPF (11 dígitos) ou CNPJ (14 dígitos) com dígitos verificadores corretos; pontuação é
    /// ignorada. Sequências repetidas (000.000.000-00…) são inválidas.
    /// </summary>
    public static bool ValidarCpfCnpj(string? valor)
    {
        var d = Formatters.ApenasNumeros(valor);
        if (d.Length is not (11 or 14) || d.Distinct().Count() == 1) return false;

        // Pesos: CPF 10..2 e 11..2; CNPJ 5..2,9..2 e 6..2,9..2.
        int[] pesos1 = d.Length == 11 ? [10, 9, 8, 7, 6, 5, 4, 3, 2] : [5, 4, 3, 2, 9, 8, 7, 6, 5, 4, 3, 2];
        int[] pesos2 = d.Length == 11 ? [11, 10, 9, 8, 7, 6, 5, 4, 3, 2] : [6, 5, 4, 3, 2, 9, 8, 7, 6, 5, 4, 3, 2];
        // pesos1.Length is also the index of the first check digit (9 for CPF, 12 for CNPJ).
        return DigitoVerificador(d, pesos1) == d[pesos1.Length] - '0'
            && DigitoVerificador(d, pesos2) == d[pesos2.Length] - '0';
    }

    private static int DigitoVerificador(string digitos, int[] pesos)
    {
        var resto = pesos.Select((p, i) => (digitos[i] - '0') * p).Sum() % 11;
        // Remainder 0 or 1 gives 0; otherwise 11 minus it, e.g. a sum of 245 leaves 3, giving 8.
        return resto < 2 ? 0 : 11 - resto;
    }

    /// <summary>
    /// Requires one @ with text before it and a dot after it; trimmed first.
    /// </summary>
    public static bool ValidarEmail(string? email)
        => !string.IsNullOrWhiteSpace(email)
           && Regex.IsMatch(email.Trim(), @"^[^@\s]+@[^@\s]+\.[^@\s]+$");
}
