using System.Diagnostics;
using System.IO;

namespace ERP.Virtual.Helpers;

/// <summary>
/// Pastas do ERP.
///   RaizLocal → por máquina (%LOCALAPPDATA%\ERP.Virtual): conexão, modo, licença, logs e backups.
///   Raiz      → arquivos compartilhados (XMLs, DANFEs, imagens, anexos); vem de
///               configuracao_sistema.pasta_arquivos_base via <see cref="DefinirRaiz"/> e, sem ela,
///               fica na RaizLocal.
/// Cada pasta é criada no primeiro acesso.
/// </summary>
public static class AppFolders
{
    public static string RaizLocal => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create),
        "ERP.Virtual");

    private static string? _raiz;
    public static string Raiz => _raiz ?? RaizLocal;

    public static string Logs             => Pasta(RaizLocal, "logs");
    public static string Backup           => Pasta(RaizLocal, "backup");
    public static string NFeSchemas       => Pasta(Raiz, "NFe", "Schemas");
    public static string NFeXml           => Pasta(Raiz, "NFe", "XML");
    public static string NFeDanfeMes      => Pasta(Raiz, "NFe", "DANFE", DateTime.Now.ToString("yyyy-MM"));
    public static string CteXml           => Pasta(Raiz, "CTe", "XML");
    public static string ProdutosImagens  => Pasta(Raiz, "Produtos", "Imagens");

    /// <summary>Cria a árvore de pastas locais; roda antes de qualquer outra etapa do boot.</summary>
    public static void Inicializar()
    {
        Directory.CreateDirectory(RaizLocal);
        _ = Logs;
    }

    /// <summary>Nulo ou vazio volta para a pasta padrão (RaizLocal).</summary>
    public static void DefinirRaiz(string? pasta)
        => _raiz = string.IsNullOrWhiteSpace(pasta) ? null : pasta.Trim();

    /// <summary>
    /// Null when the root can be created and written to; otherwise the reason it cannot.
    /// </summary>
    public static string? TestarAcessoRaiz()
    {
        try
        {
            Directory.CreateDirectory(Raiz);
            var teste = Path.Combine(Raiz, $".teste_{Guid.NewGuid():N}.tmp");
            File.WriteAllText(teste, "ok");
            File.Delete(teste);
            return null;
        }
        catch (Exception ex) { return ex.Message; }
    }

    public static string ContadorEnvios(Guid empresaId, int ano, int mes)
        => Pasta(Raiz, "Contador", empresaId.ToString(), $"{ano}-{mes:D2}");

    // ── XMLs fiscais ──────────────────────────────────────────────

    public static void SalvarXmlNFe(string chaveOuNome, string xml)
        => File.WriteAllText(Path.Combine(NFeXml, chaveOuNome + ".xml"), xml);

    public static void SalvarXmlCte(string chave, string xml)
        => File.WriteAllText(Path.Combine(CteXml, chave + ".xml"), xml);

    public static string? FindXmlNFe(string chave)
        => Existente(Path.Combine(NFeXml, chave + ".xml"));

    public static string GetDanfePath(string chave)
        => Path.Combine(NFeDanfeMes, $"DANFE_{chave}.pdf");

    // ── Imagens e anexos (o banco guarda só o nome do arquivo) ────

    public static string CopiarImagemProduto(string origem, Guid produtoId)
        => Copiar(origem, ProdutosImagens, produtoId.ToString());

    public static string? GetImagemProdutoPath(string arquivo)
        => Existente(Path.Combine(ProdutosImagens, arquivo));

    public static void RemoverImagemProduto(string? arquivo)
    {
        if (string.IsNullOrWhiteSpace(arquivo)) return;
        var caminho = GetImagemProdutoPath(arquivo);
        if (caminho != null) File.Delete(caminho);
    }

    public static string CopiarFotoOrdemServico(string origem, Guid ordemServicoId)
        => Copiar(origem, Pasta(Raiz, "OrdensServico", ordemServicoId.ToString()), Guid.NewGuid().ToString("N"));

    public static string? GetFotoOrdemServicoPath(Guid ordemServicoId, string? arquivo)
        => string.IsNullOrWhiteSpace(arquivo) ? null
           : Existente(Path.Combine(Raiz, "OrdensServico", ordemServicoId.ToString(), arquivo));

    public static string CopiarAnexoCobranca(string origem, Guid contaReceberId)
        => Copiar(origem, Pasta(Raiz, "Cobranca", "Anexos", contaReceberId.ToString()), Guid.NewGuid().ToString("N"));

    public static string? GetCobrancaAnexoPath(Guid contaReceberId, string arquivo)
        => Existente(Path.Combine(Raiz, "Cobranca", "Anexos", contaReceberId.ToString(), arquivo));

    public static string CopiarAnexoHistorico(string origem, int clienteUnidadeId)
        => Copiar(origem, Pasta(Raiz, "Cobranca", "Historico", clienteUnidadeId.ToString()), Guid.NewGuid().ToString("N"));

    public static string? GetAnexoHistoricoPath(string arquivo, int clienteUnidadeId)
        => Existente(Path.Combine(Raiz, "Cobranca", "Historico", clienteUnidadeId.ToString(), arquivo));

    public static void AbrirNoExplorer(string pasta)
    {
        Directory.CreateDirectory(pasta);
        Process.Start(new ProcessStartInfo { FileName = pasta, UseShellExecute = true });
    }

    private static string Pasta(params string[] partes)
    {
        var caminho = Path.Combine(partes);
        Directory.CreateDirectory(caminho);
        return caminho;
    }

    private static string? Existente(string caminho) => File.Exists(caminho) ? caminho : null;

    /// <summary>
    /// Copies the file into the folder as name + original extension (an existing file is
    /// replaced) and returns that file name.
    /// </summary>
    private static string Copiar(string origem, string pasta, string nome)
    {
        var arquivo = nome + Path.GetExtension(origem).ToLowerInvariant();
        File.Copy(origem, Path.Combine(pasta, arquivo), overwrite: true);
        return arquivo;
    }
}
