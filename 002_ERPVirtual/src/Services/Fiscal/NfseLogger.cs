/*
 * Writes one plain-text log file per exchange with the national NFS-e API, holding the operation
 * name, timestamp, URL, HTTP status, the optional sent body and the response. Setting Enabled to
 * false makes every call return at once.
 */
using System;
using System.IO;
using System.Text;

namespace ERP.Virtual.Services.Fiscal
{
    public static class NfseLogger
    {
        public static bool Enabled { get; set; } = true;

        public static void Gravar(string operacao, string url, int httpStatus, string envio, string resposta)
        {
            if (!Enabled) return;
            try
            {
                string dir = ERP.Virtual.Helpers.AppFolders.Logs;
                var ts = DateTime.Now;
                // The name is nfse_, then date, time and milliseconds, then the operation. Two
                // calls for the same operation in the same millisecond share a name, and the later
                // write replaces the earlier file.
                string arquivo = $"nfse_{ts:yyyyMMdd_HHmmss_fff}_{operacao}.log";
                string caminho = Path.Combine(dir, arquivo);
                var sb = new StringBuilder();
                sb.AppendLine("═══════════════════════════════════════════════════════");
                sb.AppendLine("  ERP.Virtual — Log NFS-e Nacional");
                sb.AppendLine($"  Operação : {operacao}");
                sb.AppendLine($"  Data/Hora: {ts:yyyy-MM-dd HH:mm:ss.fff}");
                sb.AppendLine("═══════════════════════════════════════════════════════");
                sb.AppendLine($"URL    : {url}");
                sb.AppendLine($"HTTP   : {httpStatus}");
                // Callers that send nothing pass an empty string, so the sent section is left out
                // of their files.
                if (!string.IsNullOrWhiteSpace(envio))
                {
                    sb.AppendLine("── ENVIADO ─────────────────────────────────────────");
                    sb.AppendLine(envio);
                }
                sb.AppendLine("── RESPOSTA ────────────────────────────────────────");
                sb.AppendLine(resposta);
                // The encoding is UTF-8 without a byte-order mark. The empty catch swallows any
                // failure, so logging never throws into the calling fiscal operation.
                File.WriteAllText(caminho, sb.ToString(), new System.Text.UTF8Encoding(false));
            }
            catch { }
        }
    }
}
