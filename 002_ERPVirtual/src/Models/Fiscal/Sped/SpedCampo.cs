using System.Globalization;
using System.Linq;

namespace ERP.Virtual.Models.Fiscal.Sped;

/// <summary>
/// Formatação dos campos do leiaute EFD ICMS/IPI: linha "|REG|campo|...|", datas ddmmaaaa e
/// números com vírgula decimal e sem separador de milhar.
/// </summary>
internal static class SpedCampo
{
    /// <summary>
    /// A null field is written empty; a pipe inside a field would split it, so it becomes a space.
    /// </summary>
    public static string Linha(params string?[] campos)
        => "|" + string.Join("|", campos.Select(c => (c ?? string.Empty).Replace('|', ' ').Trim())) + "|";

    public static string Data(DateTime data) => data.ToString("ddMMyyyy", CultureInfo.InvariantCulture);

    /// <summary>1234.5 with two places gives "1234,50".</summary>
    public static string Valor(decimal valor, int casas = 2)
        => valor.ToString("F" + casas, CultureInfo.InvariantCulture).Replace('.', ',');

    /// <summary>Up to five places, trailing zeros dropped: 2.5 gives "2,5", 3 gives "3".</summary>
    public static string Quantidade(decimal valor)
        => valor.ToString("0.#####", CultureInfo.InvariantCulture).Replace('.', ',');
}
