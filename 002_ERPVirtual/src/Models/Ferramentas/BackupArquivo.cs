/*
 * Describes one backup file by name, full path, creation time and size in bytes, and turns the
 * size into a short readable string with one decimal place.
 */
using System;

namespace ERP.Virtual.Models.Ferramentas;

public class BackupArquivo
{
    public string NomeArquivo { get; set; } = string.Empty;
    public string CaminhoCompleto { get; set; } = string.Empty;
    public DateTime DataCriacao { get; set; }
    public long TamanhoBytes { get; set; }

    public string TamanhoFormatado => FormatarTamanho(TamanhoBytes);

    /// <summary>
    /// Thresholds use powers of 1024, so 1,572,864 bytes passes the MB check and prints 1.5 MB,
    /// with the decimal mark following the current culture. Anything under 1024 prints as whole
    /// bytes.
    /// </summary>
    private static string FormatarTamanho(long bytes)
    {
        if (bytes >= 1024*1024*1024) return $"{bytes / (1024.0*1024*1024):F1} GB";
        if (bytes >= 1024*1024) return $"{bytes / (1024.0*1024):F1} MB";
        if (bytes >= 1024) return $"{bytes / 1024.0:F1} KB";
        return $"{bytes} B";
    }
}
