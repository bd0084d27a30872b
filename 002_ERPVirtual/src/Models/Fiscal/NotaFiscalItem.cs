namespace ERP.Virtual.Models.Fiscal;

/// <summary>
/// Item (det) da NF-e. Escolher a TES (TesId) avisa a tela, que copia CFOP, CST/CSOSN e
/// alíquotas da regra; esses campos também avisam para o grid mostrar o que foi aplicado.
/// O total é refeito de quantidade, preço e desconto, e as bases e valores de ICMS, IPI, PIS e
/// COFINS do total e das alíquotas, sempre que um deles muda; valores lidos do banco ou trazidos
/// do pedido valem até lá.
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
    private decimal _quantidade;
    private decimal _valorUnitario;
    private decimal _valorDesconto;
    private decimal _valorTotal;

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
    public decimal Quantidade { get => _quantidade; set { if (SetProperty(ref _quantidade, value)) RecalcularTotal(); } }
    public decimal ValorUnitario { get => _valorUnitario; set { if (SetProperty(ref _valorUnitario, value)) RecalcularTotal(); } }
    public decimal PercentualDesconto { get; set; }
    public decimal ValorDesconto { get => _valorDesconto; set { if (SetProperty(ref _valorDesconto, value)) RecalcularTotal(); } }
    public decimal ValorTotal { get => _valorTotal; set { if (SetProperty(ref _valorTotal, value)) Recalcular(); } }

    // ICMS próprio
    public decimal BaseIcms { get; set; }
    public decimal AliquotaIcms { get => _aliquotaIcms; set { if (SetProperty(ref _aliquotaIcms, value)) Recalcular(); } }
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
    public decimal AliquotaIpi { get => _aliquotaIpi; set { if (SetProperty(ref _aliquotaIpi, value)) Recalcular(); } }
    public decimal ValorIpi { get; set; }
    public decimal BasePis { get; set; }
    public decimal AliquotaPis { get => _aliquotaPis; set { if (SetProperty(ref _aliquotaPis, value)) Recalcular(); } }
    public decimal ValorPis { get; set; }
    public decimal BaseCofins { get; set; }
    public decimal AliquotaCofins { get => _aliquotaCofins; set { if (SetProperty(ref _aliquotaCofins, value)) Recalcular(); } }
    public decimal ValorCofins { get; set; }

    /// <summary>Quantidade vezes preço menos o desconto, em duas casas: 10 × 12,40 dá 124,00.</summary>
    private void RecalcularTotal() => ValorTotal = Math.Round(Quantidade * ValorUnitario - ValorDesconto, 2);

    /// <summary>
    /// Cada valor é o total do item vezes a alíquota em percentual, em duas casas: 124,00 a 19,5%
    /// de ICMS dá 24,18. ICMS e IPI ficam com base zero quando a alíquota não é positiva.
    /// </summary>
    private void Recalcular()
    {
        BaseIcms    = AliquotaIcms > 0 ? ValorTotal : 0;
        ValorIcms   = Math.Round(BaseIcms * AliquotaIcms / 100m, 2);
        BaseIpi     = AliquotaIpi > 0 ? ValorTotal : 0;
        ValorIpi    = Math.Round(BaseIpi * AliquotaIpi / 100m, 2);
        BasePis     = BaseCofins = ValorTotal;
        ValorPis    = Math.Round(BasePis * AliquotaPis / 100m, 2);
        ValorCofins = Math.Round(BaseCofins * AliquotaCofins / 100m, 2);
    }
}
