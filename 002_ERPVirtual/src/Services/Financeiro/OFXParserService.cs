/*
 * Reads an OFX statement file, choosing its text encoding from a BOM or a declared CHARSET, and
 * cuts the text from the first <OFX> tag. From that text it pulls account data, balance and period
 * with ExtrairValor, then splits each STMTTRN block with ExtrairBlocos and turns it into an
 * unreconciled MovimentacaoBancaria through ParseTransacao. The same regex helpers handle
 * XML-style tags with closing tags and SGML tags without them. Parse reports failures through Erro
 * and leaves Sucesso false, while a transaction that cannot be read is dropped without any
 * message.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using ERP.Virtual.Models.Financeiro;

namespace ERP.Virtual.Services.Financeiro
{
    /// <summary>
    /// Parser de arquivos OFX (Open Financial Exchange).
    /// Suporta leiaute SGML (OFX 1.x — maioria dos bancos brasileiros)
    /// e XML (OFX 2.x — Nubank, Inter, Neon, etc.)
    /// </summary>
    public class OFXParserService
    {
        /// <summary>Lê um arquivo .ofx e retorna movimentos + metadados.</summary>
        public OFXResultado Parse(string caminhoArquivo, Guid empresaId, Guid bancoId)
        {
            var resultado = new OFXResultado();
            try
            {
                if (!File.Exists(caminhoArquivo))
                {
                    resultado.Erro = $"Arquivo não encontrado: {caminhoArquivo}";
                    return resultado;
                }

                // OFX pode ter BOM, ISO-8859-1 ou UTF-8
                var encoding = DetectarEncoding(caminhoArquivo);
                // DetectarEncoding has already opened the file (and may have read all of it as
                // Latin-1); this reads it again with the chosen encoding.
                var conteudo  = File.ReadAllText(caminhoArquivo, encoding);

                // Normaliza quebras de linha
                conteudo = conteudo.Replace("\r\n", "\n").Replace("\r", "\n");

                // Localiza o bloco <OFX> contendo os dados
                int inicioOfx = conteudo.IndexOf("<OFX>", StringComparison.OrdinalIgnoreCase);
                if (inicioOfx < 0)
                    inicioOfx = conteudo.IndexOf("<ofx>", StringComparison.OrdinalIgnoreCase);
                // A file with no <OFX> tag anywhere is rejected before any field is extracted.
                if (inicioOfx < 0)
                {
                    resultado.Erro = "Arquivo OFX inválido: tag <OFX> não encontrada.";
                    return resultado;
                }

                // Everything before the first <OFX> tag, such as the header block, is left out of
                // all later tag searches.
                string ofx = conteudo.Substring(inicioOfx);

                // Extrai informações da conta
                resultado.BancoId    = ExtrairValor(ofx, "FID") ?? ExtrairValor(ofx, "BANKID") ?? "";
                // ExtrairValor returns the first match in the whole document, so FID wins over
                // BANKID when both exist; an unknown or empty code gives "Banco " followed by the
                // code.
                resultado.BancoNome  = MapearNomeBanco(resultado.BancoId);
                // Agencia and Conta also take the first occurrence and fall back to "".
                resultado.Agencia    = ExtrairValor(ofx, "BRANCHID") ?? "";
                resultado.Conta      = ExtrairValor(ofx, "ACCTID") ?? "";

                // Saldo
                if (decimal.TryParse(ExtrairValor(ofx, "BALAMT"),
                    NumberStyles.Any, CultureInfo.InvariantCulture, out decimal saldo))
                    resultado.SaldoAtual = saldo;

                // BALAMT was taken from its first occurrence; SaldoAtual stays 0 when it is
                // missing or unreadable, and DataSaldo is null when DTASOF is.
                string? dtAsOf = ExtrairValor(ofx, "DTASOF");
                resultado.DataSaldo = ParseData(dtAsOf);

                // Período
                resultado.DataInicio = ParseData(ExtrairValor(ofx, "DTSTART"));
                resultado.DataFim    = ParseData(ExtrairValor(ofx, "DTEND"));

                // Transações
                var blocos = ExtrairBlocos(ofx, "STMTTRN");
                // Null results from ParseTransacao are skipped, so unreadable transactions only
                // shorten Movimentos.
                foreach (var bloco in blocos)
                {
                    var mov = ParseTransacao(bloco, empresaId, bancoId);
                    if (mov != null)
                        resultado.Movimentos.Add(mov);
                }

                resultado.Sucesso = true;
            }
            catch (Exception ex)
            {
                resultado.Erro = "Erro ao processar OFX: " + ex.Message;
            }
            return resultado;
        }

        // ── TRANSAÇÃO ────────────────────────────────────────────────────
        private MovimentacaoBancaria? ParseTransacao(string bloco, Guid empresaId, Guid bancoId)
        {
            try
            {
                // The default DEBIT only matters for a non-negative amount, because a negative
                // amount is always treated as a debit.
                string tipoRaw   = ExtrairValor(bloco, "TRNTYPE") ?? "DEBIT";
                string dataRaw   = ExtrairValor(bloco, "DTPOSTED") ?? ExtrairValor(bloco, "DTUSER") ?? "";
                string valorRaw  = ExtrairValor(bloco, "TRNAMT") ?? "0";
                // A missing FITID is replaced by a random GUID, so the same transaction gets a
                // different Documento and Observacoes on each import.
                string fitid     = ExtrairValor(bloco, "FITID") ?? Guid.NewGuid().ToString();
                // MEMO is preferred over NAME for the history text.
                string memo      = ExtrairValor(bloco, "MEMO") ?? ExtrairValor(bloco, "NAME") ?? "";
                string checkNum  = ExtrairValor(bloco, "CHECKNUM") ?? "";
                string refNum    = ExtrairValor(bloco, "REFNUM") ?? "";

                // The amount is parsed with invariant culture, so a dot is the decimal separator;
                // an unreadable amount drops the transaction.
                if (!decimal.TryParse(valorRaw, NumberStyles.Any, CultureInfo.InvariantCulture, out decimal valor))
                    return null;

                DateTime data = ParseData(dataRaw) ?? DateTime.Today;

                // Tipo de movimento: débito se valor negativo, senão pelo TRNTYPE
                string tipo = valor < 0 ? "D" : MapearTipoOFX(tipoRaw);
                // The type is chosen before the sign is dropped. For example, TRNAMT -150.00 gives
                // D with 150.00, and 200.00 with TRNTYPE FEE gives D with 200.00.
                valor = Math.Abs(valor);

                // Documento prefers CHECKNUM, then REFNUM, then the FITID cut to 20 characters.
                string doc = !string.IsNullOrWhiteSpace(checkNum) ? checkNum
                           : !string.IsNullOrWhiteSpace(refNum)  ? refNum
                           : fitid.Length > 20 ? fitid.Substring(0, 20) : fitid;

                return new MovimentacaoBancaria
                {
                    Id            = Guid.NewGuid(),
                    EmpresaId     = empresaId,
                    BancoId       = bancoId,
                    DataMovimento = data,
                    Tipo          = tipo,
                    Valor         = valor,
                    Origem        = "ofx",
                    Conciliado    = false,
                    Documento     = doc,
                    Historico     = LimparTexto(memo),
                    Observacoes   = "FITID: " + fitid,
                    UsuarioNome   = "Importação OFX"
                };
            }
            catch { return null; }
        }

        // ── PARSING DE TAGS ───────────────────────────────────────────────
        private static string? ExtrairValor(string texto, string tag)
        {
            // OFX SGML: "<TAG>valor" ou OFX XML: "<TAG>valor</TAG>"
            var match = Regex.Match(texto,
                $@"<{tag}>(.*?)</{tag}>",
                RegexOptions.IgnoreCase | RegexOptions.Singleline);
            // First tries a closed tag, matching lazily and across lines, and returns the trimmed
            // content. The tag name is placed in the pattern unescaped, so callers pass plain tag
            // names.
            if (match.Success) return match.Groups[1].Value.Trim();

            // SGML sem tag de fechamento
            match = Regex.Match(texto,
                $@"<{tag}>([^\r\n<]+)",
                RegexOptions.IgnoreCase);
            // The fallback reads from the opening tag up to the next newline or '<'. For example,
            // "<TRNAMT>-150.00\n" gives "-150.00", and "<MEMO>PIX<NAME>" gives "PIX".
            if (match.Success) return match.Groups[1].Value.Trim();

            // Callers turn this null into their own defaults with ??.
            return null;
        }

        /// <summary>
        /// Closed &lt;TAG&gt;...&lt;/TAG&gt; blocks are preferred; the SGML split runs only when
        /// none is found, so a file that closes at least one block is never split by position.
        /// </summary>
        private static List<string> ExtrairBlocos(string texto, string tag)
        {
            var blocos = new List<string>();
            // XML style: <TAG>...</TAG>
            var regex = new Regex(
                $@"<{tag}>(.*?)</{tag}>",
                RegexOptions.IgnoreCase | RegexOptions.Singleline);
            foreach (Match m in regex.Matches(texto))
                blocos.Add(m.Groups[1].Value);

            // SGML style: each <TAG> starts a block until next <TAG>
            if (blocos.Count == 0)
            {
                // Each stored position is just past an opening tag, which is where a block's
                // content starts.
                var posicoes = new List<int>();
                var regex2 = new Regex($@"<{tag}>", RegexOptions.IgnoreCase);
                foreach (Match m in regex2.Matches(texto))
                    posicoes.Add(m.Index + m.Length);

                for (int i = 0; i < posicoes.Count; i++)
                {
                    int inicio = posicoes[i];
                    // A block ends before the next opening tag and one more character, usually the
                    // newline. For STMTTRN ("<STMTTRN>" is 9 characters), if the next content
                    // starts at 109, its tag starts at 100 and the block ends at 109 - 9 - 1 = 99.
                    // The last block runs to the end of the text.
                    int fim    = i + 1 < posicoes.Count
                        ? posicoes[i + 1] - ($"<{tag}>").Length - 1
                        : texto.Length;
                    blocos.Add(texto.Substring(inicio, fim - inicio));
                }
            }
            return blocos;
        }

        /// <summary>
        /// Only the first eight consecutive digits are read, as yyyyMMdd, so any time or zone
        /// suffix is ignored. "20240229" gives a valid leap-day date, while "20241301" returns
        /// null.
        /// </summary>
        private static DateTime? ParseData(string? valor)
        {
            if (string.IsNullOrWhiteSpace(valor)) return null;
            // OFX datas: "20250315" ou "20250315120000" ou "20250315120000[-3:BRT]"
            var match = Regex.Match(valor, @"\d{8}");
            if (!match.Success) return null;
            if (DateTime.TryParseExact(match.Value, "yyyyMMdd",
                CultureInfo.InvariantCulture, DateTimeStyles.None, out var dt))
                return dt;
            return null;
        }

        /// <summary>
        /// Used only for non-negative amounts; XFER and any unlisted type count as credit.
        /// </summary>
        private static string MapearTipoOFX(string tipoOFX) => tipoOFX.ToUpperInvariant() switch
        {
            "CREDIT"   => "C",
            "DEP"      => "C",
            "INT"      => "C",
            "DIV"      => "C",
            "SRVCHG"   => "D",
            "DEBIT"    => "D",
            "CHECK"    => "D",
            "PAYMENT"  => "D",
            "ATM"      => "D",
            "POS"      => "D",
            "XFER"     => "C",
            "FEE"      => "D",
            "DIRECTDEP"=> "C",
            _          => "C"
        };

        /// <summary>
        /// Codes must match exactly, including leading zeros: "001" maps to a name, while "1" gives
        /// "Banco 1".
        /// </summary>
        private static string MapearNomeBanco(string? id) => id switch
        {
            "001" => "Banco do Brasil",
            "033" => "Santander",
            "041" => "Banrisul",
            "070" => "BRB",
            "077" => "Banco Inter",
            "104" => "Caixa Econômica Federal",
            "208" => "BTG Pactual",
            "212" => "Banco Original",
            "237" => "Bradesco",
            "260" => "Nu Pagamentos (Nubank)",
            "341" => "Itaú",
            "422" => "Safra",
            "655" => "Votorantim",
            "707" => "Daycoval",
            "735" => "Neon",
            "748" => "Sicredi",
            "756" => "Sicoob",
            _     => $"Banco {id}"
        };

        /// <summary>
        /// Control characters become spaces, whitespace runs collapse to one space, and the result
        /// is trimmed and capped at 500 characters. For example, "PIX\tRECEBIDO\n\nTARIFA" becomes
        /// "PIX RECEBIDO TARIFA".
        /// </summary>
        private static string LimparTexto(string? texto)
        {
            if (string.IsNullOrWhiteSpace(texto)) return "";
            // Substitui caracteres de controle por espaço
            texto = Regex.Replace(texto, @"[\x00-\x1F]", " ");
            texto = Regex.Replace(texto, @"\s+", " ").Trim();
            return texto.Length > 500 ? texto.Substring(0, 500) : texto;
        }

        /// <summary>
        /// A UTF-8 BOM or a UTF-16 little-endian BOM decides directly. Otherwise the whole file is
        /// read as Latin-1 and the first 500 characters are searched for CHARSET. Only a value
        /// containing "UTF" switches to UTF-8; every other case, including read errors, returns
        /// Latin-1.
        /// </summary>
        private static Encoding DetectarEncoding(string caminho)
        {
            // Lê os primeiros 4 bytes para detectar BOM
            var bytes = new byte[4];
            // A file shorter than four bytes leaves the remaining bytes at zero, which matches no
            // BOM.
            using (var fs = new FileStream(caminho, FileMode.Open, FileAccess.Read))
                fs.Read(bytes, 0, 4);

            if (bytes[0] == 0xEF && bytes[1] == 0xBB && bytes[2] == 0xBF)
                return Encoding.UTF8;
            if (bytes[0] == 0xFF && bytes[1] == 0xFE)
                return Encoding.Unicode;

            // Tenta ISO-8859-1 (Latin-1) — padrão da maioria dos bancos BR
            try
            {
                // Verifica o CHARSET declarado no header
                string texto = File.ReadAllText(caminho, Encoding.Latin1);
                string amostra = texto.Substring(0, Math.Min(500, texto.Length));

                var charset = Regex.Match(amostra, @"CHARSET\s*:\s*(\S+)", RegexOptions.IgnoreCase);
                if (charset.Success)
                {
                    string cs = charset.Groups[1].Value.Trim().ToUpperInvariant();
                    if (cs.Contains("UTF"))  return Encoding.UTF8;
                    if (cs == "1252")        return Encoding.Latin1;
                    if (cs == "8859-1" || cs == "ISO-8859-1") return Encoding.Latin1;
                }
            }
            catch { }

            return Encoding.Latin1;
        }

        // ── RESULTADO ─────────────────────────────────────────────────────
        public class OFXResultado
        {
            public bool   Sucesso      { get; set; }
            public string Erro         { get; set; } = string.Empty;
            public string BancoNome    { get; set; } = string.Empty;
            /// <summary>
            /// Holds the bank code text from the file, which is unrelated to the bancoId Guid
            /// passed to Parse.
            /// </summary>
            public string BancoId      { get; set; } = string.Empty;
            public string Agencia      { get; set; } = string.Empty;
            public string Conta        { get; set; } = string.Empty;
            public DateTime? DataInicio { get; set; }
            public DateTime? DataFim    { get; set; }
            /// <summary>
            /// Stays 0 when BALAMT is missing or unreadable.
            /// </summary>
            public decimal SaldoAtual  { get; set; }
            public DateTime? DataSaldo  { get; set; }
            public List<MovimentacaoBancaria> Movimentos { get; set; } = new();
        }
    }
}
