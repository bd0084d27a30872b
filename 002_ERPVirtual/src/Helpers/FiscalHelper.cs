using System.Windows;
using System.Windows.Controls;
using Microsoft.Xaml.Behaviors;

namespace ERP.Virtual.Helpers;

/// <summary>
/// Listas de valores pré-definidos para os campos fiscais do produto.
/// Usadas como Suggestions no AutoSuggestBox e como referência de formato.
/// 
/// Regras oficiais utilizadas:
///   - CST ICMS  → Tabela da SEFAZ RS / Ato COTEPE ICMS 09/08
///   - CSOSN     → Tabela SEFAZ para empresas do Simples Nacional
///   - CST IPI   → SPED Fiscal — Guia Prático EFD-ICMS/IPI
///   - CST PIS/COFINS → Tabela oficial RFB
/// </summary>
public static class FiscalHelper
{
    /// <summary>CST ICMS — Operações com tributação integral do ICMS (Regime Normal).</summary>
    public static List<KeyValuePair<string, string>> CstIcmsOptions => new()
    {
        new("00", "00 - Tributada integralmente"),
        new("10", "10 - Tributada com cobrança do ICMS por ST"),
        new("20", "20 - Com redução de base de cálculo"),
        new("30", "30 - Isenta/não trib. com cobrança de ICMS por ST"),
        new("40", "40 - Isenta"),
        new("41", "41 - Não tributada"),
        new("50", "50 - Suspensão"),
        new("51", "51 - Diferimento"),
        new("60", "60 - ICMS cobrado anteriormente por ST"),
        new("70", "70 - Com redução de BC e cobrança de ICMS por ST"),
        new("90", "90 - Outros"),
    };

    /// <summary>
    /// CSOSN — Código de Situação da Operação no Simples Nacional.
    /// Substitui o CST de ICMS para empresas optantes pelo Simples Nacional.
    /// Usa códigos de 3 dígitos.
    /// </summary>
    public static List<KeyValuePair<string, string>> CsosnOptions => new()
    {
        new("101", "101 - Tributada com permissão de crédito"),
        new("102", "102 - Tributada sem permissão de crédito"),
        new("103", "103 - Isenção do ICMS para faixa de receita bruta"),
        new("201", "201 - Tributada com permissão de crédito e com cobrança do ICMS por ST"),
        new("202", "202 - Tributada sem permissão de crédito e com cobrança do ICMS por ST"),
        new("203", "203 - Isenção do ICMS para faixa de receita bruta e com cobrança do ICMS por ST"),
        new("300", "300 - Imune"),
        new("400", "400 - Não tributada pelo Simples Nacional"),
        new("500", "500 - ICMS cobrado anteriormente por ST (substituído)"),
        new("900", "900 - Outros"),
    };

    /// <summary>Tabela oficial CST PIS/COFINS (RFB — Instrução Normativa nº 1.009/2010).</summary>
    public static List<KeyValuePair<string, string>> CstPisCofinsOptions => new()
    {
        new("01", "01 - Operação tributável (alíquota normal)"),
        new("02", "02 - Operação tributável (alíquota diferenciada)"),
        new("03", "03 - Operação tributável (alíquota por unidade)"),
        new("04", "04 - Operação tributável monofásica (revenda a alíquota zero)"),
        new("05", "05 - Operação tributável por ST"),
        new("06", "06 - Operação tributável a alíquota zero"),
        new("07", "07 - Operação isenta da contribuição"),
        new("08", "08 - Operação sem incidência da contribuição"),
        new("09", "09 - Operação com suspensão da contribuição"),
        new("49", "49 - Outras operações de saída"),
        new("50", "50 - Operação com direito a crédito (alíquota normal)"),
        new("51", "51 - Operação com direito a crédito (alíquota diferenciada)"),
        new("60", "60 - Crédito presumido — operação de aquisição"),
        new("70", "70 - Operação de aquisição sem direito a crédito"),
        new("71", "71 - Operação de aquisição com isenção"),
        new("72", "72 - Operação de aquisição com suspensão"),
        new("73", "73 - Operação de aquisição a alíquota zero"),
        new("74", "74 - Operação de aquisição sem incidência"),
        new("75", "75 - Operação de aquisição por ST"),
        new("98", "98 - Outras operações de entrada"),
        new("99", "99 - Outras operações"),
    };

    /// <summary>CST IPI de entrada (crédito).</summary>
    public static List<KeyValuePair<string, string>> CstIpiEntradaOptions => new()
    {
        new("00", "00 - Entrada com recuperação de crédito"),
        new("01", "01 - Entrada tributável com alíquota zero"),
        new("02", "02 - Entrada isenta"),
        new("03", "03 - Entrada não tributada"),
        new("04", "04 - Entrada imune"),
        new("05", "05 - Entrada com suspensão"),
        new("49", "49 - Outras entradas"),
    };

    /// <summary>CST IPI de saída (débito).</summary>
    public static List<KeyValuePair<string, string>> CstIpiSaidaOptions => new()
    {
        new("50", "50 - Saída tributada"),
        new("51", "51 - Saída tributável com alíquota zero"),
        new("52", "52 - Saída isenta"),
        new("53", "53 - Saída não tributada"),
        new("54", "54 - Saída imune"),
        new("55", "55 - Saída com suspensão"),
        new("99", "99 - Outras saídas"),
    };

    /// <summary>Código de Enquadramento Legal do IPI (RIPI — Decreto 7.212/2010).</summary>
    public static List<KeyValuePair<string, string>> EnquadramentoIpiOptions => new()
    {
        new("999", "999 - Tributação normal IPI"),
        new("001", "001 - Imunidade — Livros, jornais, periódicos"),
        new("002", "002 - Imunidade — Produtos industrializados destinados ao exterior"),
        new("003", "003 - Imunidade — Ouro, quando ativo financeiro"),
        new("004", "004 - Imunidade — Energia elétrica, combustíveis e minerais do país"),
        new("301", "301 - Isenção — Amostra grátis (Art. 54, RIPI)"),
        new("302", "302 - Isenção — Produtos p/ pesquisa (Art. 55)"),
        new("309", "309 - Isenção — Bagagem de passageiros"),
        new("390", "390 - Isenção — Demais"),
        new("601", "601 - Suspensão — Matéria-prima p/ industrialização"),
        new("602", "602 - Suspensão — Produto intermediário p/ industrialização"),
        new("603", "603 - Suspensão — Material de embalagem p/ industrialização"),
    };

    /// <summary>Origem da mercadoria — Tabela oficial (RFB).</summary>
    public static List<KeyValuePair<string, string>> OrigemMercadoriaOptions => new()
    {
        new("0", "0 - Nacional, exceto as indicadas nos códigos 3, 4, 5 e 8"),
        new("1", "1 - Estrangeira (importação direta)"),
        new("2", "2 - Estrangeira (adquirida no mercado interno)"),
        new("3", "3 - Nacional, conteúdo de importação > 40%"),
        new("4", "4 - Nacional, produção conforme processos básicos"),
        new("5", "5 - Nacional, conteúdo de importação ≤ 40%"),
        new("6", "6 - Estrangeira (importação direta, sem similar nacional)"),
        new("7", "7 - Estrangeira (adquirida merc. interno, sem similar nacional)"),
        new("8", "8 - Nacional, conteúdo de importação > 70%"),
    };

    /// <summary>IND-ESCALA — Indicador de Escala de Produção (apenas CST 1 e 2 — industrializadores).</summary>
    public static List<KeyValuePair<string, string>> IndEscalaOptions => new()
    {
        new("",  "— Nenhum"),
        new("S", "S - Produção em escala relevante"),
        new("N", "N - Produção em escala NÃO relevante"),
    };

    /// <summary>IND-PROP — Indicador de Propriedade/Detenção das Mercadorias (SPED Bloco H).
    /// T = Terceiros (mercadoria detida por terceiro), P = Própria.
    /// </summary>
    public static List<KeyValuePair<string, string>> IpptOptions => new()
    {
        new("T", "T - Terceiros"),
        new("P", "P - Própria"),
    };

    /// <summary>Tipo de Operação CFOP — Entrada ou Saída.</summary>
    public static List<KeyValuePair<string, string>> TipoOperacaoCfopOptions => new()
    {
        new("E", "E - Entrada"),
        new("S", "S - Saída"),
    };

    /// <summary>Finalidade de uso da TES (catálogo de negócio).</summary>
    public static List<KeyValuePair<string, string>> FinalidadeTesOptions => new()
    {
        new("normal",         "Normal"),
        new("devolucao",      "Devolução"),
        new("remessa",        "Remessa"),
        new("transferencia",  "Transferência"),
        new("bonificacao",    "Bonificação"),
        new("complementar",   "Complementar"),
    };
}
