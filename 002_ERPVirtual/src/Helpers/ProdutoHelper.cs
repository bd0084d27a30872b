namespace ERP.Virtual.Helpers;

/// <summary>
/// Listas estáticas de valores pré-definidos para os campos fiscais do produto.
/// Usadas como Suggestions no AutoSuggestBox (editável) do XAML.
/// </summary>
public static class ProdutoHelper
{
    /// <summary>
    /// Tipos de produto válidos conforme regras fiscais brasileiras.
    /// ME = Mercadoria para Revenda | PA = Produto Acabado | MP = Matéria-Prima
    /// PI = Produto Intermediário | MC = Material de Consumo | SV = Serviço
    /// BN = Beneficiamento | AI = Ativo Imobilizado
    /// </summary>
    public static List<KeyValuePair<string, string>> TipoProdutoOptions => new()
    {
        new("ME", "ME - Mercadoria para Revenda"),
        new("PA", "PA - Produto Acabado"),
        new("MP", "MP - Matéria-Prima"),
        new("PI", "PI - Produto Intermediário"),
        new("MC", "MC - Material de Consumo"),
        new("SV", "SV - Serviço"),
        new("BN", "BN - Beneficiamento"),
        new("AI", "AI - Ativo Imobilizado"),
    };

    /// <summary>
    /// Origem da mercadoria — Tabela oficial.
    /// </summary>
    public static List<KeyValuePair<string, string>> OrigemMercadoriaOptions => new()
    {
        new("0", "0 - Nacional"),
        new("1", "1 - Estrangeiro (importação direta)"),
        new("2", "2 - Estrangeiro (mercado interno)"),
        new("3", "3 - Nacional c/ > 40% conteúdo importado"),
        new("4", "4 - Nacional - PPB/BEFIEX"),
        new("5", "5 - Nacional c/ ≤ 40% conteúdo importado"),
        new("6", "6 - Estrangeiro s/ similar nacional (direto)"),
        new("7", "7 - Estrangeiro s/ similar nacional (mercado)"),
        new("8", "8 - Nacional - Produção básica"),
    };

    /// <summary>Unidades de medida mais comuns.</summary>
    public static List<string> UnidadeMedidaOptions => new()
    {
        "UN", "PC", "CX", "KG", "G", "L", "ML", "MT", "M2", "M3",
        "DZ", "PR", "RL", "SC", "FD", "PT", "TB", "VD", "LT", "BS",
    };
}
