namespace ERP.Virtual.Helpers;

/// <summary>
/// Formatação de documentos e contatos para exibição. Entrada com quantidade de dígitos
/// inesperada volta como veio (nulo vira vazio).
/// </summary>
public static class Formatters
{
    public static string ApenasNumeros(string? valor)
        => string.IsNullOrEmpty(valor) ? string.Empty : new string(valor.Where(char.IsDigit).ToArray());

    /// <summary>11 dígitos → 000.000.000-00; 14 dígitos → 00.000.000/0000-00.</summary>
    public static string FormatarCpfCnpj(string? valor)
    {
        var d = ApenasNumeros(valor);
        return d.Length switch
        {
            11 => $"{d[..3]}.{d[3..6]}.{d[6..9]}-{d[9..]}",
            14 => $"{d[..2]}.{d[2..5]}.{d[5..8]}/{d[8..12]}-{d[12..]}",
            _ => valor ?? string.Empty
        };
    }

    /// <summary>8 dígitos → 00000-000.</summary>
    public static string FormatarCep(string? valor)
    {
        var d = ApenasNumeros(valor);
        return d.Length == 8 ? $"{d[..5]}-{d[5..]}" : valor ?? string.Empty;
    }

    /// <summary>10 dígitos → (00) 0000-0000; 11 dígitos → (00) 00000-0000.</summary>
    public static string FormatarTelefone(string? valor)
    {
        var d = ApenasNumeros(valor);
        return d.Length switch
        {
            10 => $"({d[..2]}) {d[2..6]}-{d[6..]}",
            11 => $"({d[..2]}) {d[2..7]}-{d[7..]}",
            _ => valor ?? string.Empty
        };
    }

    /// <summary>Celular com DDD tem 11 dígitos; números antigos de 10 seguem o fixo.</summary>
    public static string FormatarCelular(string? valor) => FormatarTelefone(valor);
}
