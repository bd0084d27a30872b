/*
 * Data carriers for the monthly package sent to the accountant: sales aggregates by CFOP with
 * cancellations and returns, the result of compiling XML files into a ZIP, and the outcome of
 * sending or previewing that package. ResultadoPreviewContador pairs one compilation with one
 * report, and ResultadoEnvioContador holds the paths of the produced ZIP and PDF. ValorTotalGeral,
 * TemCancelamentosOuDevolucoes and TamanhoAlerta are the only derived values; everything else is
 * filled by callers.
 */
using ERP.Virtual.Models.Cadastros;

namespace ERP.Virtual.Models.Contador;

/// <summary>
/// Agregados do mês para resumo por CFOP e relação de cancelamentos/devoluções.
/// </summary>
public class RelatorioVendasContadorDto
{
    /// <summary>
    /// null! only silences nullability warnings; Empresa starts null and must be assigned before
    /// use.
    /// </summary>
    public Empresa Empresa { get; set; } = null!;
    public int Ano { get; set; }
    public int Mes { get; set; }
    public DateTime GeradoEm { get; set; } = DateTime.Now;

    public List<ResumoCfopItem> ResumoPorCfop { get; set; } = new();
    public List<DocumentoCanceladoItem> Cancelamentos { get; set; } = new();
    public List<DocumentoDevolucaoItem> Devolucoes { get; set; } = new();

    public int QtdNFe { get; set; }
    public decimal ValorProdutosNFe { get; set; }
    public decimal ValorTotalNFe { get; set; }
    public int QtdNFSe { get; set; }
    public decimal ValorServicoNFSe { get; set; }
    public decimal ValorIssNFSe { get; set; }
    public int QtdOsFaturadas { get; set; }

    /// <summary>OS concluídas sem registro confiável em fiscal_documento (relatório operacional).</summary>
    public decimal ValorPecasNaoFiscalizado { get; set; }
    /// <summary>
    /// Adds the NF-e total to the NFS-e service value, e.g. 1000 plus 250 gives 1250. ISS and
    /// ValorPecasNaoFiscalizado are not included.
    /// </summary>
    public decimal ValorTotalGeral => ValorTotalNFe + ValorServicoNFSe;

    /// <summary>
    /// True as soon as either list has at least one item.
    /// </summary>
    public bool TemCancelamentosOuDevolucoes => Cancelamentos.Count > 0 || Devolucoes.Count > 0;
}

public class ResumoCfopItem
{
    public string Cfop { get; set; } = string.Empty;
    public string CstOuCsosn { get; set; } = string.Empty;
    public int QuantidadeItens { get; set; }
    public decimal ValorTotal { get; set; }
}

public class DocumentoCanceladoItem
{
    public string Tipo { get; set; } = string.Empty;
    public string Numero { get; set; } = string.Empty;
    public DateTime? DataCancelamento { get; set; }
    public string? Motivo { get; set; }
    public decimal ValorTotal { get; set; }
}

public class DocumentoDevolucaoItem
{
    public string Numero { get; set; } = string.Empty;
    public DateTime DataEmissao { get; set; }
    public string Cliente { get; set; } = string.Empty;
    public decimal ValorTotal { get; set; }
}

// ── Compilação de arquivos XML para contador ───────────────────────────────

public class ItemCompilacaoTipo
{
    public TipoDocumentoContador Tipo { get; set; }
    public int QuantidadeEncontrada { get; set; }
    public int QuantidadeXmlAusente { get; set; }

    /// <summary>Aviso amigável quando não há XML em disco (registros antigos).</summary>
    public string? Aviso { get; set; }
}

public class ResultadoCompilacaoXml
{
    public string CaminhoZip { get; set; } = string.Empty;
    public List<ItemCompilacaoTipo> PorTipo { get; set; } = new();
    public long TamanhoBytes { get; set; }
    /// <summary>
    /// Flags archives above 20 MiB, that is 20,971,520 bytes; a file of exactly that size does not
    /// trigger it.
    /// </summary>
    public bool TamanhoAlerta => TamanhoBytes > 20 * 1024 * 1024;
}

// ── Envio por e-mail ───────────────────────────────────────────────────────

public class ResultadoEnvioContador
{
    public string PastaArtefatos { get; set; } = string.Empty;
    public string CaminhoZip { get; set; } = string.Empty;
    public string CaminhoPdf { get; set; } = string.Empty;
    public bool Sucesso { get; set; }
    public string? MensagemErro { get; set; }
}

public class ResultadoPreviewContador
{
    /// <summary>
    /// Both members start null despite the non-null declaration and must be set before reading.
    /// </summary>
    public ResultadoCompilacaoXml Xml { get; set; } = null!;
    public RelatorioVendasContadorDto Relatorio { get; set; } = null!;
}

public static class TipoDocumentoContadorExtensions
{
    /// <summary>
    /// Gives display names for three document types; any other enum value shows its enum name.
    /// </summary>
    public static string Descricao(this TipoDocumentoContador tipo) => tipo switch
    {
        TipoDocumentoContador.NFe => "NF-e",
        TipoDocumentoContador.NFSe => "NFS-e",
        TipoDocumentoContador.CupomFiscal => "Cupom Fiscal (NFC-e)",
        _ => tipo.ToString()
    };
}
