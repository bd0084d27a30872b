using System;
using System.IO;
using System.Text;
using System.Xml;

namespace ERP.Virtual.Services.Fiscal
{
    /// <summary>
    /// Grava logs de TODA comunicação com SEFAZ em formato legível
    /// na pasta de dados locais do usuário: ERP.Virtual/logs/
    ///
    /// Cada comunicação gera 1 arquivo .log com:
    /// - URL de destino
    /// - Envelope SOAP enviado (formatado, indentado)
    /// - HTTP Status + headers da response
    /// - Corpo da response (formatado)
    /// - Timestamp
    ///
    /// Filtros: pode habilitar/desabilitar via SefazLogger.Enabled = false/true
    /// </summary>
    public static class SefazLogger
    {
        public static bool Enabled { get; set; } = true;

        private static readonly string LogDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "ERP.Virtual", "logs");

        /// <summary>
        /// Grava log completo de uma operação SEFAZ (sucesso ou falha).
        /// </summary>
        public static void GravarCiclo(
            string operacao,       // "envio", "cancelamento", "substituicao", "evento"
            string url,            // endpoint usado
            string contentType,    // application/soap+xml; charset=utf-8
            string envelopeEnviado,// XML request SOAP
            int httpStatus,        // status HTTP da resposta
            string headersResposta,// headers HTTP da resposta (se capturados)
            string corpoResposta)  // XML da response
        {
            // When disabled, nothing is written and the log folder is not created.
            if (!Enabled) return;

            try
            {
                // Creating the folder is a no-op if it already exists, so this is repeated on
                // every call.
                Directory.CreateDirectory(LogDir);

                var agora = DateTime.Now;
                // Millisecond timestamp plus sanitized operation name, e.g. operation "envio" at
                // 14:03:07.123 on 2024-05-02 gives "sefaz_20240502_140307_123_envio.log". Two
                // calls in the same millisecond with the same operation map to the same file, and
                // the later write replaces the earlier one.
                var nomeArquivo = $"sefaz_{agora:yyyyMMdd_HHmmss_fff}_{Sanitize(operacao)}.log";
                var caminho = Path.Combine(LogDir, nomeArquivo);

                var sb = new StringBuilder();
                sb.AppendLine("═══════════════════════════════════════════════════════════════");
                sb.AppendLine($"  ERP.Virtual — Log SEFAZ");
                sb.AppendLine($"  Operação : {operacao}");
                sb.AppendLine($"  Data/Hora: {agora:yyyy-MM-dd HH:mm:ss.fff}");
                sb.AppendLine("═══════════════════════════════════════════════════════════════");
                sb.AppendLine();

                // ── REQUEST ──────────────────────────────────────────────
                sb.AppendLine("── REQUEST ─────────────────────────────────────────────────");
                sb.AppendLine($"URL          : {url}");
                sb.AppendLine($"Content-Type : {contentType}");
                // Byte count is of the UTF-8 encoding, not the character count; a null envelope
                // throws, and the outer catch then skips the whole log.
                sb.AppendLine($"Tamanho body : {Encoding.UTF8.GetByteCount(envelopeEnviado)} bytes");
                sb.AppendLine();
                sb.AppendLine("── ENVELOPE ENVIADO ────────────────────────────────────────");
                sb.AppendLine(PrettyXml(envelopeEnviado));
                sb.AppendLine();

                // ── RESPONSE ─────────────────────────────────────────────
                sb.AppendLine("── RESPONSE ────────────────────────────────────────────────");
                sb.AppendLine($"HTTP Status  : {httpStatus}");
                // The header section is left out when no headers were captured.
                if (!string.IsNullOrWhiteSpace(headersResposta))
                {
                    sb.AppendLine("Headers      :");
                    sb.AppendLine(headersResposta);
                }
                sb.AppendLine();
                sb.AppendLine("── CORPO DA RESPOSTA ───────────────────────────────────────");
                sb.AppendLine(PrettyXml(corpoResposta));
                sb.AppendLine();
                sb.AppendLine("════════════════════════════════════════════════════════════");

                // UTF-8 without a BOM.
                File.WriteAllText(caminho, sb.ToString(), new UTF8Encoding(false));
            }
            catch (Exception)
            {
                // nunca deixar falha de log interromper o fluxo SEFAZ
            }
        }

        /// <summary>
        /// Grava log somente do envelope quando há exceção de rede/timeout.
        /// </summary>
        public static void GravarErro(string operacao, string url, string envelopeEnviado, Exception ex)
        {
            if (!Enabled) return;

            try
            {
                Directory.CreateDirectory(LogDir);

                var agora   = DateTime.Now;
                var nome    = $"sefaz_{agora:yyyyMMdd_HHmmss_fff}_{Sanitize(operacao)}_ERRO.log";
                var caminho = Path.Combine(LogDir, nome);

                var sb = new StringBuilder();
                sb.AppendLine("═══════════════════════════════════════════════════════════════");
                sb.AppendLine("  ERP.Virtual — Log SEFAZ (ERRO DE EXCEÇÃO)");
                sb.AppendLine($"  Operação : {operacao}");
                sb.AppendLine($"  Data/Hora: {agora:yyyy-MM-dd HH:mm:ss.fff}");
                sb.AppendLine("═══════════════════════════════════════════════════════════════");
                sb.AppendLine();
                sb.AppendLine($"URL: {url}");
                sb.AppendLine();
                sb.AppendLine("── EXCEPTION ───────────────────────────────────────────────");
                // Walks the InnerException chain from outermost (depth 0) to innermost, so wrapped
                // network or timeout causes are kept.
                var current = ex;
                int depth = 0;
                while (current != null)
                {
                    sb.AppendLine($"[{depth}] {current.GetType().FullName}: {current.Message}");
                    if (!string.IsNullOrWhiteSpace(current.StackTrace))
                        sb.AppendLine(current.StackTrace);
                    current = current.InnerException;
                    depth++;
                }
                sb.AppendLine();
                sb.AppendLine("── ENVELOPE ENVIADO (para referência) ──────────────────────");
                sb.AppendLine(PrettyXml(envelopeEnviado));
                sb.AppendLine("════════════════════════════════════════════════════════════");

                File.WriteAllText(caminho, sb.ToString(), new UTF8Encoding(false));
            }
            catch { }
        }

        /// <summary>
        /// Retorna o caminho da pasta de logs para que a UI possa exibir.
        /// </summary>
        public static string GetLogDir() => LogDir;

        /// <summary>
        /// Abre a pasta de logs no Windows Explorer.
        /// </summary>
        public static void AbrirPastaLogs()
        {
            try
            {
                Directory.CreateDirectory(LogDir);
                // The folder is created first so Explorer always has a path to open; any failure
                // to start Explorer is ignored.
                System.Diagnostics.Process.Start("explorer.exe", LogDir);
            }
            catch { }
        }

        // ── helpers ───────────────────────────────────────────────────────────

        private static string PrettyXml(string xml)
        {
            // Null or whitespace-only XML is shown as "(vazio)" instead of an empty section.
            if (string.IsNullOrWhiteSpace(xml)) return "(vazio)";
            try
            {
                var doc = new XmlDocument();
                doc.LoadXml(xml);
                var sb  = new StringBuilder();
                var settings = new XmlWriterSettings
                {
                    Indent             = true,
                    IndentChars        = "  ",
                    OmitXmlDeclaration = true,
                    Encoding           = new UTF8Encoding(false),
                    NewLineHandling    = NewLineHandling.Replace
                };
                // The writer must be disposed before sb is read; with a using declaration it is
                // disposed only when the method returns, after ToString has already run.
                using var writer = XmlWriter.Create(sb, settings);
                doc.Save(writer);
                return sb.ToString();
            }
            catch
            {
                // Malformed XML, such as an HTML error page or a truncated body, is logged
                // unchanged rather than dropped.
                return xml; // retorna cru se não conseguir formatar
            }
        }

        /// <summary>
        /// Keeps only letters, digits and '_', so "cancelamento/1" becomes "cancelamento1"; a null
        /// operation throws here, and the caller's catch drops the log.
        /// </summary>
        private static string Sanitize(string s)
            => string.Concat(Array.FindAll(s.ToCharArray(), c => char.IsLetterOrDigit(c) || c == '_'));
    }
}
