namespace ERP.Virtual.Models.Fiscal.Sped.BlocoC;

/// <summary>
/// C001 — Abertura do bloco C; IND_MOV 0 = com dados, 1 = sem dados.
/// </summary>
public class RegistroC001
{
    public string IndMov { get; set; } = "0";

    public string ParaLinha() => SpedCampo.Linha("C001", IndMov);
}

/// <summary>
/// C100 — Nota fiscal (código 01), NF avulsa (1B), NF de produtor (04) e NF-e (55).
/// </summary>
public class RegistroC100
{
    /// <summary>0 = entrada, 1 = saída.</summary>
    public string IndOper { get; set; } = "1";
    /// <summary>0 = emissão própria, 1 = terceiros.</summary>
    public string IndEmit { get; set; } = "0";
    public string? CodParticipante { get; set; }
    public string CodModelo { get; set; } = "55";
    public string CodSituacao { get; set; } = "00";
    public string? Serie { get; set; }
    public string NumeroDocumento { get; set; } = string.Empty;
    public string? ChaveNfe { get; set; }
    public DateTime DataDocumento { get; set; }
    public DateTime DataEntradaSaida { get; set; }
    public decimal ValorDocumento { get; set; }
    /// <summary>0 = à vista, 1 = a prazo, 2 = outros.</summary>
    public string IndPagamento { get; set; } = "2";
    public decimal ValorDesconto { get; set; }
    public decimal ValorAbatimentoNaoTributado { get; set; }
    public decimal ValorMercadorias { get; set; }
    public string IndFrete { get; set; } = "9";
    public decimal ValorFrete { get; set; }
    public decimal ValorSeguro { get; set; }
    public decimal ValorOutrasDespesas { get; set; }
    public decimal ValorBaseIcms { get; set; }
    public decimal ValorIcms { get; set; }
    public decimal ValorBaseIcmsSt { get; set; }
    public decimal ValorIcmsSt { get; set; }
    public decimal ValorIpi { get; set; }
    public decimal ValorPis { get; set; }
    public decimal ValorCofins { get; set; }
    public decimal ValorPisSt { get; set; }
    public decimal ValorCofinsSt { get; set; }

    /// <summary>
    /// Cancelado (02, 03) ou denegado (04): só REG a CHV_NFE, sem COD_PART; inutilizado (05) também sem a
    /// chave. Os 20 campos seguintes vão vazios.
    /// </summary>
    public string ParaLinha() => CodSituacao is "02" or "03" or "04" or "05"
        ? SpedCampo.Linha(["C100", IndOper, IndEmit, null, CodModelo, CodSituacao, Serie, NumeroDocumento,
            CodSituacao == "05" ? null : ChaveNfe, .. new string?[20]])
        : SpedCampo.Linha("C100", IndOper, IndEmit, CodParticipante, CodModelo,
        CodSituacao, Serie, NumeroDocumento, ChaveNfe,
        SpedCampo.Data(DataDocumento), SpedCampo.Data(DataEntradaSaida),
        SpedCampo.Valor(ValorDocumento), IndPagamento, SpedCampo.Valor(ValorDesconto),
        SpedCampo.Valor(ValorAbatimentoNaoTributado), SpedCampo.Valor(ValorMercadorias), IndFrete,
        SpedCampo.Valor(ValorFrete), SpedCampo.Valor(ValorSeguro), SpedCampo.Valor(ValorOutrasDespesas),
        SpedCampo.Valor(ValorBaseIcms), SpedCampo.Valor(ValorIcms),
        SpedCampo.Valor(ValorBaseIcmsSt), SpedCampo.Valor(ValorIcmsSt), SpedCampo.Valor(ValorIpi),
        SpedCampo.Valor(ValorPis), SpedCampo.Valor(ValorCofins),
        SpedCampo.Valor(ValorPisSt), SpedCampo.Valor(ValorCofinsSt));
}

/// <summary>
/// C170 — Itens do documento (código 01, 1B, 04 e 55).
/// </summary>
public class RegistroC170
{
    public int NumeroItem { get; set; }
    public string CodItem { get; set; } = string.Empty;
    public string? DescricaoComplementar { get; set; }
    public decimal Quantidade { get; set; }
    public string? Unidade { get; set; }
    public decimal ValorItem { get; set; }
    public decimal ValorDesconto { get; set; }
    /// <summary>0 = sim, 1 = não.</summary>
    public string IndMovimentoFisico { get; set; } = "0";
    public string? CstIcms { get; set; }
    public string? Cfop { get; set; }
    public decimal BaseIcms { get; set; }
    public decimal AliquotaIcms { get; set; }
    public decimal ValorIcms { get; set; }
    public decimal BaseIcmsSt { get; set; }
    public decimal AliquotaIcmsSt { get; set; }
    public decimal ValorIcmsSt { get; set; }
    public string? CstIpi { get; set; }
    public decimal BaseIpi { get; set; }
    public decimal AliquotaIpi { get; set; }
    public decimal ValorIpi { get; set; }
    public string? CstPis { get; set; }
    public decimal BasePis { get; set; }
    public decimal AliquotaPis { get; set; }
    public decimal ValorPis { get; set; }
    public string? CstCofins { get; set; }
    public decimal BaseCofins { get; set; }
    public decimal AliquotaCofins { get; set; }
    public decimal ValorCofins { get; set; }

    /// <summary>
    /// COD_NAT, IND_APUR, COD_ENQ, the PIS/COFINS quantity fields, COD_CTA and VL_ABAT_NT are left
    /// empty. ALIQ_PIS and ALIQ_COFINS carry four places, as the layout gives them.
    /// </summary>
    public string ParaLinha() => SpedCampo.Linha("C170", NumeroItem.ToString(), CodItem,
        DescricaoComplementar, SpedCampo.Quantidade(Quantidade), Unidade?.Trim().ToUpperInvariant(),
        SpedCampo.Valor(ValorItem), SpedCampo.Valor(ValorDesconto), IndMovimentoFisico, CstIcms, Cfop, null,
        SpedCampo.Valor(BaseIcms), SpedCampo.Valor(AliquotaIcms), SpedCampo.Valor(ValorIcms),
        SpedCampo.Valor(BaseIcmsSt), SpedCampo.Valor(AliquotaIcmsSt), SpedCampo.Valor(ValorIcmsSt), null,
        CstIpi, null, SpedCampo.Valor(BaseIpi), SpedCampo.Valor(AliquotaIpi), SpedCampo.Valor(ValorIpi),
        CstPis, SpedCampo.Valor(BasePis), SpedCampo.Valor(AliquotaPis, 4), null, null, SpedCampo.Valor(ValorPis),
        CstCofins, SpedCampo.Valor(BaseCofins), SpedCampo.Valor(AliquotaCofins, 4), null, null, SpedCampo.Valor(ValorCofins),
        null, null);
}

/// <summary>
/// C190 — Registro analítico do documento: totais por CST, CFOP e alíquota de ICMS.
/// </summary>
public class RegistroC190
{
    public string? CstIcms { get; set; }
    public string? Cfop { get; set; }
    public decimal AliquotaIcms { get; set; }
    public decimal ValorOperacao { get; set; }
    public decimal BaseIcms { get; set; }
    public decimal ValorIcms { get; set; }
    public decimal BaseIcmsSt { get; set; }
    public decimal ValorIcmsSt { get; set; }
    public decimal ValorIpi { get; set; }

    /// <summary>
    /// VL_RED_BC goes as zero and COD_OBS empty.
    /// </summary>
    public string ParaLinha() => SpedCampo.Linha("C190", CstIcms, Cfop, SpedCampo.Valor(AliquotaIcms),
        SpedCampo.Valor(ValorOperacao), SpedCampo.Valor(BaseIcms), SpedCampo.Valor(ValorIcms),
        SpedCampo.Valor(BaseIcmsSt), SpedCampo.Valor(ValorIcmsSt), SpedCampo.Valor(0m),
        SpedCampo.Valor(ValorIpi), null);
}

/// <summary>
/// C990 — Encerramento do bloco C, com a quantidade de linhas do bloco (ele incluído).
/// </summary>
public class RegistroC990
{
    public int QtdLinhasC { get; set; }

    public string ParaLinha() => SpedCampo.Linha("C990", QtdLinhasC.ToString());
}

/// <summary>
/// Uma linha de C190 de uma nota, com o lado da apuração (crédito para CFOP de entrada), de que
/// sai o E110.
/// </summary>
public class ComposicaoIcmsC190
{
    public string NumeroNota { get; set; } = string.Empty;
    public string Serie { get; set; } = string.Empty;
    public string? Cfop { get; set; }
    public string? CstIcms { get; set; }
    public decimal AliquotaIcms { get; set; }
    public decimal ValorIcms { get; set; }
    public bool EhCredito { get; set; }
}
