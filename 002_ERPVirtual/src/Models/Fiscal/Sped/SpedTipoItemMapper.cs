namespace ERP.Virtual.Models.Fiscal.Sped;

/// <summary>
/// Converte o tipo do produto do cadastro (ProdutoHelper.TipoProdutoOptions) no TIPO_ITEM do
/// registro 0200.
/// </summary>
public static class SpedTipoItemMapper
{
    /// <summary>
    /// TIPO_ITEM: 00 revenda, 01 matéria-prima, 04 produto acabado, 06 produto intermediário,
    /// 07 uso e consumo, 08 ativo imobilizado, 09 serviços, 99 outras (também para tipo vazio ou
    /// desconhecido).
    /// </summary>
    public static string Mapear(string? tipoProduto) => tipoProduto?.Trim().ToUpperInvariant() switch
    {
        "ME" => "00",
        "MP" => "01",
        "PA" => "04",
        "PI" => "06",
        "MC" => "07",
        "AI" => "08",
        "SV" => "09",
        _ => "99"
    };
}
