namespace ERP.Virtual.Models.Fiscal.Sped.BlocoE;

/// <summary>
/// E001 — Abertura do bloco E; IND_MOV 0 = com dados, 1 = sem dados.
/// </summary>
public class RegistroE001
{
    public string IndMov { get; set; } = "0";

    public string ParaLinha() => SpedCampo.Linha("E001", IndMov);
}

/// <summary>
/// E100 — Período da apuração do ICMS.
/// </summary>
public class RegistroE100
{
    public DateTime DataInicial { get; set; }
    public DateTime DataFinal { get; set; }

    public string ParaLinha() => SpedCampo.Linha("E100", SpedCampo.Data(DataInicial), SpedCampo.Data(DataFinal));
}

/// <summary>
/// E110 — Apuração do ICMS, operações próprias.
/// </summary>
public class RegistroE110
{
    public decimal ValorTotalDebitos { get; set; }
    public decimal ValorTotalCreditos { get; set; }
    public decimal SaldoApurado { get; set; }
    public decimal ValorIcmsRecolher { get; set; }
    public decimal SaldoCredorTransportar { get; set; }

    /// <summary>
    /// Field order: VL_TOT_DEBITOS, VL_AJ_DEBITOS, VL_TOT_AJ_DEBITOS, VL_ESTORNOS_CRED,
    /// VL_TOT_CREDITOS, VL_AJ_CREDITOS, VL_TOT_AJ_CREDITOS, VL_ESTORNOS_DEB, VL_SLD_CREDOR_ANT,
    /// VL_SLD_APURADO, VL_TOT_DED, VL_ICMS_RECOLHER, VL_SLD_CREDOR_TRANSPORTAR, DEB_ESP. Adjustments,
    /// reversals, previous balance, deductions and special debits go as zero. VL_SLD_APURADO is
    /// never negative in the layout: a credit balance goes to VL_SLD_CREDOR_TRANSPORTAR instead.
    /// </summary>
    public string ParaLinha()
    {
        var zero = SpedCampo.Valor(0m);
        return SpedCampo.Linha("E110", SpedCampo.Valor(ValorTotalDebitos), zero, zero, zero,
            SpedCampo.Valor(ValorTotalCreditos), zero, zero, zero, zero,
            SpedCampo.Valor(Math.Max(SaldoApurado, 0m)), zero, SpedCampo.Valor(ValorIcmsRecolher),
            SpedCampo.Valor(SaldoCredorTransportar), zero);
    }
}

/// <summary>
/// E990 — Encerramento do bloco E, com a quantidade de linhas do bloco (ele incluído).
/// </summary>
public class RegistroE990
{
    public int QtdLinhasE { get; set; }

    public string ParaLinha() => SpedCampo.Linha("E990", QtdLinhasE.ToString());
}
