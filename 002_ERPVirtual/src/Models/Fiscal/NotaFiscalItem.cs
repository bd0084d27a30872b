namespace ERP.Virtual.Models.Fiscal;

/// <summary>
/// Item (det) da NF-e. Escolher a TES (TesId) avisa a tela, que copia CFOP, CST/CSOSN e
/// alíquotas da regra; esses campos também avisam para o grid mostrar o que foi aplicado.
/// </summary>
public class NotaFiscalItem : ModeloObservavel
{
    private int _item;
    private Guid? _tesId;
    private string? _cfop;
    private string? _cst;
    private string? _csosn;
    private string? _cstPis;
    private string? _cstCofins;
    private decimal _aliquotaIcms;
    private decimal _aliquotaIpi;
    private decimal _aliquotaPis;
    private decimal _aliquotaCofins;

    // ═══════════════════════════════════════
    // IDENTIFICAÇÃO
    // ═══════════════════════════════════════
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid NotaFiscalId { get; set; }
    public int Item { get => _item; set => SetProperty(ref _item, value); }
    public Guid? ProdutoId { get; set; }
    public string ProdutoCodigo { get; set; } = string.Empty;
    public string ProdutoNome { get; set; } = string.Empty;
    public string? Ncm { get; set; }
    public string? Cest { get; set; }
    /// <summary>Origem da mercadoria (0 a 8).</summary>
    public string? Origem { get; set; }
    public string Unidade { get; set; } = "UN";
    public Guid? PedidoItemId { get; set; }

    // ═══════════════════════════════════════
    // TRIBUTAÇÃO (TES)
    // ═══════════════════════════════════════
    public Guid? TesId { get => _tesId; set => SetProperty(ref _tesId, value); }
    public string? Cfop { get => _cfop; set => SetProperty(ref _cfop, value); }
    public string? Cst { get => _cst; set => SetProperty(ref _cst, value); }
    public string? Csosn { get => _csosn; set => SetProperty(ref _csosn, value); }
    public string? CstPis { get => _cstPis; set => SetProperty(ref _cstPis, value); }
    public string? CstCofins { get => _cstCofins; set => SetProperty(ref _cstCofins, value); }
    public string? CstIpi { get; set; }
    public string? EnquadramentoIpi { get; set; }

    // ═══════════════════════════════════════
    // VALORES
    // ═══════════════════════════════════════
    public decimal Quantidade { get; set; }
    public decimal ValorUnitario { get; set; }
    public decimal PercentualDesconto { get; set; }
    public decimal ValorDesconto { get; set; }
    public decimal ValorTotal { get; set; }

    // ICMS próprio
    public decimal BaseIcms { get; set; }
    public decimal AliquotaIcms { get => _aliquotaIcms; set => SetProperty(ref _aliquotaIcms, value); }
    public decimal ValorIcms { get; set; }
    public decimal ReducaoBaseIcms { get; set; }

    // ICMS ST
    public string? ModalidadeBcSt { get; set; }
    public decimal Mva { get; set; }
    public decimal ReducaoBaseSt { get; set; }
    public decimal BaseIcmsSt { get; set; }
    public decimal AliquotaIcmsSt { get; set; }
    public decimal ValorIcmsSt { get; set; }
    public decimal AliquotaFcpSt { get; set; }
    public decimal ValorFcpSt { get; set; }

    // Partilha do ICMS interestadual (grupo ICMSUFDest)
    public bool TemDifal { get; set; }
    public decimal AliquotaFcpUfDest { get; set; }
    public decimal AliquotaIcmsUfDest { get; set; }
    public decimal AliquotaIcmsInter { get; set; }
    public decimal PercentualPartilha { get; set; }
    public decimal ValorFcpUfDest { get; set; }
    public decimal ValorIcmsUfDest { get; set; }
    public decimal ValorIcmsUfRemet { get; set; }

    // IPI, PIS, COFINS
    public decimal BaseIpi { get; set; }
    public decimal AliquotaIpi { get => _aliquotaIpi; set => SetProperty(ref _aliquotaIpi, value); }
    public decimal ValorIpi { get; set; }
    public decimal BasePis { get; set; }
    public decimal AliquotaPis { get => _aliquotaPis; set => SetProperty(ref _aliquotaPis, value); }
    public decimal ValorPis { get; set; }
    public decimal BaseCofins { get; set; }
    public decimal AliquotaCofins { get => _aliquotaCofins; set => SetProperty(ref _aliquotaCofins, value); }
    public decimal ValorCofins { get; set; }
}
