namespace ERP.Virtual.Models.Fiscal.Sped;

/// <summary>
/// Item de NF-e de saída cujo CST/CSOSN gravado difere do esperado pela regra da TES
/// (CfopTributo) para o contexto do cliente (Revenda ou ConsumidorFinal).
/// </summary>
public class SpedDivergenciaCst
{
    public string NumeroNota { get; set; } = string.Empty;
    public string Serie { get; set; } = string.Empty;
    public string? ChaveAcesso { get; set; }
    public int NumeroItem { get; set; }
    public string ProdutoCodigo { get; set; } = string.Empty;
    public string ProdutoNome { get; set; } = string.Empty;
    public string? Cfop { get; set; }
    public string CstGravado { get; set; } = string.Empty;
    public string CstEsperado { get; set; } = string.Empty;
    public string Contexto { get; set; } = string.Empty;

    public override string ToString() =>
        $"NF {NumeroNota}/{Serie} item {NumeroItem} ({ProdutoCodigo} - {ProdutoNome}), CFOP {Cfop}: " +
        $"CST gravado {CstGravado}, esperado {CstEsperado} ({Contexto})";
}
