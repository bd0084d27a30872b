/*
 * Holds one CEST record read from JSON (code, NCM, segment and description) and formats the code
 * with dots for display.
 */
using System.Linq;
using Newtonsoft.Json;

namespace ERP.Virtual.Models.Fiscal
{
    public class CestItem
    {
        [JsonProperty("cest")]
        public string Cest { get; set; } = string.Empty;

        [JsonProperty("ncm")]
        public string Ncm { get; set; } = string.Empty;

        [JsonProperty("segmento")]
        public string Segmento { get; set; }

        [JsonProperty("descricao")]
        public string Descricao { get; set; } = string.Empty;

        public string CestFormatado
        {
            get
            {
                string c = new(Cest.Where(char.IsDigit).ToArray());
                // Only digits are kept, so "1234567" and "12.345.67" both give "12.345.67"; any
                // digit count other than seven returns Cest unchanged.
                if (c.Length != 7) return Cest;
                return $"{c[..2]}.{c.Substring(2, 3)}.{c[5..7]}";
            }
        }

        public override string ToString() => $"{CestFormatado} — {Descricao}";
    }
}
