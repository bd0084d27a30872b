using System.Globalization;
using System.Linq;
using System.Text;

namespace ERP.Virtual.Models.Fiscal.Sped;

/// <summary>
/// Código do país (tabela do Banco Central, 5 dígitos) para o campo COD_PAIS do registro 0150.
/// </summary>
public static class SpedCodigoPais
{
    public const string Brasil = "01058";

    private static readonly Dictionary<string, string> Tabela = new()
    {
        ["BRASIL"] = Brasil, ["BRAZIL"] = Brasil, ["BR"] = Brasil,
        ["ALEMANHA"] = "00230",
        ["ARGENTINA"] = "00639",
        ["BOLIVIA"] = "00973",
        ["CANADA"] = "01490",
        ["CHILE"] = "01589",
        ["CHINA"] = "01600",
        ["COLOMBIA"] = "01694",
        ["ESPANHA"] = "02453",
        ["ESTADOS UNIDOS"] = "02496", ["EUA"] = "02496",
        ["FRANCA"] = "02755",
        ["ITALIA"] = "03867",
        ["JAPAO"] = "03999",
        ["MEXICO"] = "04936",
        ["PARAGUAI"] = "05860",
        ["PERU"] = "05894",
        ["PORTUGAL"] = "06076",
        ["REINO UNIDO"] = "06289",
        ["URUGUAI"] = "08451"
    };

    /// <summary>
    /// Resolves the country name of the record (any case, with or without accents) or a numeric
    /// code, which is padded to five digits ("1058" gives "01058"). A blank or unknown name is
    /// taken as Brazil, the country of almost every participant.
    /// </summary>
    public static string Resolver(string? pais)
    {
        if (string.IsNullOrWhiteSpace(pais)) return Brasil;
        var texto = pais.Trim();
        if (texto.All(char.IsDigit)) return texto.PadLeft(5, '0');

        var semAcento = new string(texto.ToUpperInvariant().Normalize(NormalizationForm.FormD)
            .Where(c => CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark).ToArray());
        return Tabela.TryGetValue(semAcento, out var codigo) ? codigo : Brasil;
    }
}
