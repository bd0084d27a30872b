/*
 * Reads a bank return file as code page 1252, picks the CNAB 400 or CNAB 240 layout from the width
 * of its first line, and fills one CNABResultado with header data and credit movements. Parse is
 * the public entry; it hands the lines to ParseCNAB400 or ParseCNAB240, which write straight into
 * the shared result object and rely on the same slicing, cleaning, number and date helpers. A
 * detail becomes an unreconciled credit MovimentacaoBancaria only when its occurrence code is in
 * that layout's liquidation list and its value is nonzero; other records are skipped without any
 * message. Failures are reported through Erro rather than thrown.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using ERP.Virtual.Models.Financeiro;

namespace ERP.Virtual.Services.Financeiro
{
    /// <summary>
    /// Parser de arquivos de retorno CNAB 240 e CNAB 400.
    /// Extrai os movimentos de CRÉDITO (liquidação de títulos) para conciliação bancária.
    /// </summary>
    public class CNABParserService
    {
        /// <summary>
        /// Returns a result instead of throwing: a missing file, an empty file, an unknown width or
        /// any exception sets Erro and leaves Sucesso false, and Sucesso becomes true only after
        /// one of the two layout parsers finishes.
        /// </summary>
        public CNABResultado Parse(string caminhoArquivo, Guid empresaId, Guid bancoId)
        {
            var resultado = new CNABResultado();
            try
            {
                if (!File.Exists(caminhoArquivo))
                { resultado.Erro = $"Arquivo não encontrado: {caminhoArquivo}"; return resultado; }

                // Read as code page 1252, which .NET serves only once the CodePages provider is registered.
                Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
                var linhas = File.ReadAllLines(caminhoArquivo, Encoding.GetEncoding(1252));
                if (linhas.Length == 0)
                { resultado.Erro = "Arquivo CNAB vazio."; return resultado; }

                // Only the first line decides the layout, and widths 399 and 239 are accepted as
                // well as 400 and 240, so a first line one character short still selects its
                // layout; later lines are not checked against this width.
                int larguraLinha = linhas[0].Length;
                if (larguraLinha == 400 || larguraLinha == 399)
                { resultado.Formato = "CNAB400"; ParseCNAB400(linhas, empresaId, bancoId, resultado); }
                else if (larguraLinha == 240 || larguraLinha == 239)
                { resultado.Formato = "CNAB240"; ParseCNAB240(linhas, empresaId, bancoId, resultado); }
                else
                {
                    resultado.Erro = $"Formato CNAB não reconhecido. " +
                                     $"Largura da linha: {larguraLinha} " +
                                     $"(esperado: 240 ou 400 caracteres).";
                    return resultado;
                }

                resultado.Sucesso = true;
            }
            catch (Exception ex)
            {
                // Movimentos and totals already filled before the exception stay in the result, so
                // callers should check Sucesso before using them.
                resultado.Erro = "Erro ao processar CNAB: " + ex.Message;
            }
            return resultado;
        }

        // ── CNAB 400 ─────────────────────────────────────────────────────
        private void ParseCNAB400(string[] linhas, Guid empresaId, Guid bancoId,
                                   CNABResultado resultado)
        {
            // Each record is dispatched on its first character; types other than 0, 1 and 9 are
            // ignored, and if several header or trailer lines appear, the last one wins.
            foreach (var linha in linhas)
            {
                // Lines shorter than 394 characters are dropped whatever their record type.
                if (linha.Length < 394) continue;
                char tipo = linha[0];
                switch (tipo)
                {
                    case '0': // Header
                        // Fatiar takes a zero-based start and an exclusive end, so the slice
                        // 46..76 covers characters 47 to 76 when counted from 1.
                        resultado.NomeEmpresa = Limpar(Fatiar(linha, 46, 76));
                        resultado.CodigoBanco = Fatiar(linha, 76, 79);
                        // An unreadable or non-six-digit date leaves DataGeracao null.
                        resultado.DataGeracao = ParseDataDDMMYY(Fatiar(linha, 94, 100));
                        break;
                    case '1': // Detail
                        var mov = ParseDetalhe400(linha, empresaId, bancoId);
                        if (mov != null)
                        {
                            resultado.Movimentos.Add(mov);
                            // TotalValor sums only the movements that were accepted.
                            resultado.TotalValor += mov.Valor;
                        }
                        break;
                    case '9': // Trailer
                        // Here TotalRegistros comes from the trailer's characters 2 to 7 (0 if not
                        // numeric), not from counting Movimentos as the CNAB 240 path does.
                        resultado.TotalRegistros = ParseInt(Fatiar(linha, 1, 7));
                        break;
                }
            }
        }

        /// <summary>
        /// Returns null for a non-liquidation occurrence, a zero value or any exception; the caller
        /// treats null as "skip this line".
        /// </summary>
        private MovimentacaoBancaria? ParseDetalhe400(string linha, Guid empresaId, Guid bancoId)
        {
            try
            {
                string codigoOcorrencia = Fatiar(linha, 108, 110);
                string dataOcorrencia   = Fatiar(linha, 110, 116);
                string nossoNumero      = Fatiar(linha, 62, 70);
                string seuNumero        = Fatiar(linha, 116, 126);
                string valorThin        = Fatiar(linha, 253, 266);
                string valorJuros       = Fatiar(linha, 152, 165);

                // The occurrence check comes before any date or value parsing, so non-liquidation
                // lines cost no further work.
                if (!EhOcorrenciaLiquidacao(codigoOcorrencia)) return null;

                // A missing or invalid occurrence date falls back to today's date.
                DateTime data = ParseDataDDMMYY(dataOcorrencia) ?? DateTime.Today;
                decimal valor = ParseDecimal(valorThin);
                // ParseDecimal returns 0 on failure, so the second field is used both when the
                // first is zero and when it cannot be read; if both give 0 the line is dropped.
                if (valor == 0) valor = ParseDecimal(valorJuros);
                if (valor == 0) return null;

                // Seu número is used unless it is blank or all zeros: "0000000000" trims to empty
                // and nosso número is used, while "0000012345" keeps its leading zeros because
                // only whitespace is trimmed.
                string docNum = !string.IsNullOrWhiteSpace(seuNumero.Trim('0'))
                    ? seuNumero.Trim() : nossoNumero.Trim();

                // Documento is limited to 30 characters, and both Historico and Observacoes carry
                // the occurrence code and nosso número.
                return new MovimentacaoBancaria
                {
                    Id            = Guid.NewGuid(),
                    EmpresaId     = empresaId,
                    BancoId       = bancoId,
                    DataMovimento = data,
                    Tipo          = "C",
                    Valor         = valor,
                    Origem        = "cnab",
                    Conciliado    = false,
                    Documento     = Limpar(docNum).Substring(0, Math.Min(docNum.Trim().Length, 30)),
                    Historico     = "CNAB Retorno — Ocorr. " + codigoOcorrencia + " — Nosso Nº " + nossoNumero.Trim(),
                    Observacoes   = "Ocorrência: " + codigoOcorrencia +
                                    " | Nosso Nº: " + nossoNumero.Trim(),
                    UsuarioNome   = "Importação CNAB"
                };
            }
            catch { return null; }
        }

        // ── CNAB 240 ─────────────────────────────────────────────────────
        private void ParseCNAB240(string[] linhas, Guid empresaId, Guid bancoId,
                                   CNABResultado resultado)
        {
            // This notice is added on every CNAB 240 run, even when no segment is accepted.
            resultado.Avisos.Add("CNAB 240: processando segmentos T/U (liquidação de cobrança).");

            // Only detail records (index 7 is '3') are considered, and of those only segment T
            // (index 13) starts a movement; a U segment is read only through the look-ahead below.
            for (int i = 0; i < linhas.Length; i++)
            {
                string linha = linhas[i];
                // Lines shorter than 230 characters are skipped before any index access, which
                // keeps linha[7] and linha[13] in range.
                if (linha.Length < 230) continue;
                if (linha[7] != '3') continue;
                char seg = linha[13];

                if (seg == 'T')
                {
                    var mov = ParseSegmentoT240(linha, empresaId, bancoId);
                    if (mov != null)
                    {
                        // Look-ahead para segmento U com valor realmente recebido
                        if (i + 1 < linhas.Length && linhas[i + 1].Length >= 230
                            && linhas[i + 1][13] == 'U')
                        {
                            // A U segment directly after an accepted T replaces its value with the
                            // received amount when that amount is positive, and i++ moves past the
                            // U. A U after a rejected T is never read.
                            ComplementarComSegmentoU(mov, linhas[i + 1]);
                            i++; // pula o U
                        }
                        resultado.Movimentos.Add(mov);
                        // The total adds the value after the U override, so it reflects the
                        // received amount.
                        resultado.TotalValor += mov.Valor;
                    }
                }
            }

            // Header de arquivo (linha 0)
            if (linhas.Length > 0 && linhas[0].Length >= 230)
            {
                // The file header is read after the loop and only when the first line has at least
                // 230 characters; its date uses the eight-digit DDMMYYYY form.
                resultado.NomeEmpresa  = Limpar(Fatiar(linhas[0], 72, 102));
                resultado.CodigoBanco  = Fatiar(linhas[0], 0, 3);
                resultado.DataGeracao  = ParseDataDDMMYYYY(Fatiar(linhas[0], 143, 151));
            }
            // For CNAB 240 this is the number of accepted movements, not a count taken from the
            // file.
            resultado.TotalRegistros = resultado.Movimentos.Count;
        }

        /// <summary>
        /// Returns null for a non-liquidation code, a zero value or any exception, just like the
        /// CNAB 400 detail parser.
        /// </summary>
        private MovimentacaoBancaria? ParseSegmentoT240(string linha, Guid empresaId,
                                                          Guid bancoId)
        {
            try
            {
                string codOc    = Fatiar(linha, 15, 17);
                string nossoNum = Fatiar(linha, 37, 57);
                string venc     = Fatiar(linha, 73, 81);
                // Fifteen digits with two implied decimals, read by ParseDecimalCNAB.
                string valor    = Fatiar(linha, 81, 96);
                string seuNum   = Fatiar(linha, 105, 130);

                if (!EhOcorrenciaLiquidacao240(codOc)) return null;

                // The movement date comes from characters 74 to 81 and falls back to today when
                // unreadable.
                DateTime data = ParseDataDDMMYYYY(venc) ?? DateTime.Today;
                decimal val   = ParseDecimalCNAB(valor);
                if (val == 0) return null;

                // Seu número wins unless it is blank after cleaning; the result is capped at 30
                // characters below.
                string doc = Limpar(seuNum);
                if (string.IsNullOrWhiteSpace(doc)) doc = Limpar(nossoNum);

                return new MovimentacaoBancaria
                {
                    Id            = Guid.NewGuid(),
                    EmpresaId     = empresaId,
                    BancoId       = bancoId,
                    DataMovimento = data,
                    Tipo          = "C",
                    Valor         = val,
                    Origem        = "cnab",
                    Conciliado    = false,
                    Documento     = doc.Length > 30 ? doc.Substring(0, 30) : doc,
                    Historico     = "CNAB 240 Retorno — Ocorr. " + codOc + " — " + Limpar(nossoNum),
                    Observacoes   = "Ocorrência: " + codOc + " | Nosso Nº: " + Limpar(nossoNum),
                    UsuarioNome   = "Importação CNAB"
                };
            }
            catch { return null; }
        }

        /// <summary>
        /// Reads the amount in characters 78 to 92; a zero or unreadable value leaves the T value
        /// in place, and any exception is swallowed.
        /// </summary>
        private static void ComplementarComSegmentoU(MovimentacaoBancaria mov, string linhaU)
        {
            try
            {
                decimal recebido = ParseDecimalCNAB(Fatiar(linhaU, 77, 92));
                if (recebido > 0) mov.Valor = recebido;
            }
            catch { }
        }

        // ── HELPERS ───────────────────────────────────────────────────────
        private static bool EhOcorrenciaLiquidacao(string cod)
            => cod.Trim() switch { "06" or "15" or "16" or "17" or "57" or "68" or "69" => true, _ => false };

        /// <summary>
        /// The CNAB 240 code list differs from the CNAB 400 one; both compare the trimmed
        /// two-character code exactly.
        /// </summary>
        private static bool EhOcorrenciaLiquidacao240(string cod)
            => cod.Trim() switch { "06" or "09" or "17" or "22" => true, _ => false };

        /// <summary>
        /// Clips the end to the line length and returns "" when the start lies past the end, so
        /// short lines give short or empty fields instead of throwing. For example, on a
        /// 100-character line Fatiar(94, 110) returns 6 characters.
        /// </summary>
        private static string Fatiar(string linha, int inicio, int fim)
        {
            if (inicio >= linha.Length) return "";
            fim = Math.Min(fim, linha.Length);
            return linha[inicio..fim];
        }

        /// <summary>
        /// Null becomes ""; surrounding whitespace is trimmed first, then NUL characters.
        /// </summary>
        private static string Limpar(string? s) => s?.Trim().Trim('\0') ?? "";

        /// <summary>
        /// Non-numeric or empty text yields 0 rather than an error.
        /// </summary>
        private static int ParseInt(string s)
        {
            s = Limpar(s);
            return int.TryParse(s, out int v) ? v : 0;
        }

        /// <summary>
        /// Digits carry two implied decimals: "000000000012345" becomes "12345" and then 123.45. An
        /// all-zero or blank field returns 0.
        /// </summary>
        private static decimal ParseDecimalCNAB(string s)
        {
            s = Limpar(s).TrimStart('0');
            if (string.IsNullOrWhiteSpace(s)) return 0;
            return decimal.TryParse(s, out decimal v) ? v / 100m : 0;
        }

        private static decimal ParseDecimal(string s)
        {
            s = Limpar(s);
            if (string.IsNullOrWhiteSpace(s)) return 0;
            // A value written with a separator is parsed plainly, keeping the absolute value; digits
            // alone carry implied cents.
            if (s.IndexOfAny(new[] { '.', ',' }) >= 0 && decimal.TryParse(s, NumberStyles.Any, CultureInfo.InvariantCulture, out decimal v))
                return Math.Abs(v);
            // Digit-only text ends up here, so "0000000015000" gives 150.00.
            return ParseDecimalCNAB(s);
        }

        /// <summary>
        /// Returns null unless the cleaned text is exactly six characters and a valid ddMMyy date.
        /// </summary>
        private static DateTime? ParseDataDDMMYY(string s)
        {
            s = Limpar(s);
            if (s.Length != 6) return null;
            if (!DateTime.TryParseExact(s, "ddMMyy", CultureInfo.InvariantCulture,
                DateTimeStyles.None, out DateTime d)) return null;
            // Any year the framework maps below 1970 is moved forward one century, so a date read
            // as 1965 becomes 2065.
            if (d.Year < 1970) d = d.AddYears(100);
            return d;
        }

        /// <summary>
        /// Returns null unless the cleaned text is exactly eight characters and a valid ddMMyyyy
        /// date.
        /// </summary>
        private static DateTime? ParseDataDDMMYYYY(string s)
        {
            s = Limpar(s);
            if (s.Length != 8) return null;
            DateTime.TryParseExact(s, "ddMMyyyy", CultureInfo.InvariantCulture,
                DateTimeStyles.None, out DateTime d);
            // The TryParseExact result is not checked; a failed parse leaves d at
            // DateTime.MinValue, which maps to null. For example, "00000000" returns null.
            return d == DateTime.MinValue ? null : d;
        }

        // ── RESULTADO ─────────────────────────────────────────────────────
        public class CNABResultado
        {
            public bool   Sucesso        { get; set; }
            /// <summary>
            /// Stays empty on success; it holds the only explanation when Sucesso is false.
            /// </summary>
            public string Erro           { get; set; } = string.Empty;
            public string Formato        { get; set; } = string.Empty;
            public string NomeEmpresa    { get; set; } = string.Empty;
            public string CodigoBanco    { get; set; } = string.Empty;
            public DateTime? DataGeracao { get; set; }
            public List<MovimentacaoBancaria> Movimentos { get; set; } = new();
            /// <summary>
            /// Only the CNAB 240 path adds notices.
            /// </summary>
            public List<string> Avisos   { get; set; } = new List<string>();
            /// <summary>
            /// This comes from the trailer for CNAB 400 and from counting Movimentos for CNAB 240.
            /// </summary>
            public int TotalRegistros    { get; set; }
            public decimal TotalValor    { get; set; }
        }
    }
}
