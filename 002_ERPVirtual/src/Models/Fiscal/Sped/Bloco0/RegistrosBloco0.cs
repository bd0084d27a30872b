namespace ERP.Virtual.Models.Fiscal.Sped.Bloco0;

/// <summary>
/// 0000 — Abertura do arquivo digital e identificação da entidade.
/// </summary>
public class Registro0000
{
    public string CodVer { get; set; } = string.Empty;
    /// <summary>0 = remessa original, 1 = substituto.</summary>
    public string CodFin { get; set; } = "0";
    public DateTime DataInicial { get; set; }
    public DateTime DataFinal { get; set; }
    public string? Nome { get; set; }
    public string? Cnpj { get; set; }
    public string? Cpf { get; set; }
    public string? Uf { get; set; }
    public string? Ie { get; set; }
    public string? CodMunicipio { get; set; }
    public string? Im { get; set; }
    public string? Suframa { get; set; }
    public string? Perfil { get; set; }
    /// <summary>0 = industrial ou equiparado, 1 = outros.</summary>
    public string? IndAtividade { get; set; }

    public string ParaLinha() => SpedCampo.Linha("0000", CodVer, CodFin,
        SpedCampo.Data(DataInicial), SpedCampo.Data(DataFinal), Nome, Cnpj, Cpf, Uf, Ie,
        CodMunicipio, Im, Suframa, Perfil, IndAtividade);
}

/// <summary>
/// 0001 — Abertura do bloco 0; IND_MOV 0 = com dados, 1 = sem dados.
/// </summary>
public class Registro0001
{
    public string IndMov { get; set; } = "0";

    public string ParaLinha() => SpedCampo.Linha("0001", IndMov);
}

/// <summary>
/// 0150 — Tabela de cadastro do participante.
/// </summary>
public class Registro0150
{
    public string CodParticipante { get; set; } = string.Empty;
    public string? Nome { get; set; }
    public string CodPais { get; set; } = SpedCodigoPais.Brasil;
    public string? Cnpj { get; set; }
    public string? Cpf { get; set; }
    public string? Ie { get; set; }
    public string? CodMunicipio { get; set; }
    public string? Suframa { get; set; }
    public string? Endereco { get; set; }
    public string? Numero { get; set; }
    public string? Complemento { get; set; }
    public string? Bairro { get; set; }

    public string ParaLinha() => SpedCampo.Linha("0150", CodParticipante, Nome, CodPais, Cnpj, Cpf,
        Ie, CodMunicipio, Suframa, Endereco, Numero, Complemento, Bairro);
}

/// <summary>
/// 0190 — Identificação das unidades de medida.
/// </summary>
public class Registro0190
{
    public string Unidade { get; set; } = string.Empty;
    public string Descricao { get; set; } = string.Empty;

    /// <summary>
    /// Description of the unit codes offered in the product form; any other code describes
    /// itself, since DESCR cannot be empty.
    /// </summary>
    public static string DescreverUnidade(string unidade) => unidade.Trim().ToUpperInvariant() switch
    {
        "UN" => "Unidade",
        "PC" => "Peça",
        "CX" => "Caixa",
        "KG" => "Quilograma",
        "G" => "Grama",
        "L" or "LT" => "Litro",
        "ML" => "Mililitro",
        "MT" => "Metro",
        "M2" => "Metro quadrado",
        "M3" => "Metro cúbico",
        "DZ" => "Dúzia",
        "PR" => "Par",
        "RL" => "Rolo",
        "SC" => "Saco",
        "FD" => "Fardo",
        "PT" => "Pacote",
        "TB" => "Tubo",
        "VD" => "Vidro",
        var outra => outra
    };

    public string ParaLinha() => SpedCampo.Linha("0190", Unidade, Descricao);
}

/// <summary>
/// 0200 — Tabela de identificação do item (produtos e serviços).
/// </summary>
public class Registro0200
{
    public string CodItem { get; set; } = string.Empty;
    public string? DescrItem { get; set; }
    public string? CodBarra { get; set; }
    public string? UnidadeInventario { get; set; }
    public string TipoItem { get; set; } = "99";
    public string? CodNcm { get; set; }
    public string? CodGenero { get; set; }
    public decimal AliquotaIcms { get; set; }

    /// <summary>
    /// UNID_INV is trimmed and uppercased as the 0190 codes are, so it points at one of them.
    /// COD_ANT_ITEM, EX_IPI, COD_LST and CEST are left empty.
    /// </summary>
    public string ParaLinha() => SpedCampo.Linha("0200", CodItem, DescrItem, CodBarra, null,
        UnidadeInventario?.Trim().ToUpperInvariant(), TipoItem, CodNcm, null, CodGenero, null,
        SpedCampo.Valor(AliquotaIcms), null);
}

/// <summary>
/// 0990 — Encerramento do bloco 0, com a quantidade de linhas do bloco (ele incluído).
/// </summary>
public class Registro0990
{
    public int QtdLinhas0 { get; set; }

    public string ParaLinha() => SpedCampo.Linha("0990", QtdLinhas0.ToString());
}
