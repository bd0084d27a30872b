namespace ERP.Virtual.Models.Fiscal.Sped.Bloco9;

/// <summary>
/// 9001 — Abertura do bloco 9; IND_MOV 0 = com dados, 1 = sem dados.
/// </summary>
public class Registro9001
{
    public string IndMov { get; set; } = "0";

    public string ParaLinha() => SpedCampo.Linha("9001", IndMov);
}

/// <summary>
/// 9900 — Quantidade de linhas de um tipo de registro no arquivo.
/// </summary>
public class Registro9900
{
    public string RegistroBloco { get; set; } = string.Empty;
    public int QuantidadeRegistros { get; set; }

    public string ParaLinha() => SpedCampo.Linha("9900", RegistroBloco, QuantidadeRegistros.ToString());
}

/// <summary>
/// 9990 — Encerramento do bloco 9, com a quantidade de linhas do bloco (ele incluído).
/// </summary>
public class Registro9990
{
    public int QtdLinhas9 { get; set; }

    public string ParaLinha() => SpedCampo.Linha("9990", QtdLinhas9.ToString());
}

/// <summary>
/// 9999 — Encerramento do arquivo, com o total de linhas (ele incluído).
/// </summary>
public class Registro9999
{
    public int QtdLinhasArquivo { get; set; }

    public string ParaLinha() => SpedCampo.Linha("9999", QtdLinhasArquivo.ToString());
}
