using System;
using System.IO;
using ERP.Virtual.Helpers;

namespace ERP.Virtual.Models.Financeiro;

/// <summary>
/// Imagem (comprovante / print) anexada a um título de Contas a Receber
/// </summary>
public class CobrancaAnexo
{
    public int Id { get; set; }
    public Guid ContaReceberId { get; set; }
    /// <summary>
    /// Name of the stored copy in the attachments folder; NomeOriginal is the file the user picked.
    /// </summary>
    public string NomeArquivo { get; set; } = string.Empty;
    public string NomeOriginal { get; set; } = string.Empty;
    public string? Descricao { get; set; }
    public DateTime CriadoEm { get; set; }
    public string? CriadoPor { get; set; }

    /// <summary>
    /// Null when the attachments folder cannot be resolved.
    /// </summary>
    public string? CaminhoCompleto => AppFolders.GetCobrancaAnexoPath(ContaReceberId, NomeArquivo);

    /// <summary>
    /// Image bytes for the thumbnail (an Image bound to a byte[] decodes it); null when the file is missing.
    /// </summary>
    public byte[]? Miniatura { get; private set; }

    public void CarregarMiniatura()
    {
        var caminho = CaminhoCompleto;
        Miniatura = caminho != null && File.Exists(caminho) ? File.ReadAllBytes(caminho) : null;
    }
}
