/*
 * Models an NFS-e (DPS) for binding, on top of ModeloObservavel. Tomador fields, the three value
 * inputs, the six rates and the six tax amounts raise PropertyChanged. Identification, status,
 * service codes and Emissor Nacional return fields are plain. A change to ValorServico,
 * ValorDesconto, ValorDeducoes or any rate runs Recalcular, which reads ValorBaseCalculo once,
 * rewrites all six amounts and then notifies the base. PodeEnviar, PodeCancelar and IsHomologacao
 * derive permissions and environment from Status, ChaveAcesso and Ambiente.
 */
using System.Collections.Generic;

namespace ERP.Virtual.Models.Fiscal;

/// <summary>
/// NFS-e do padrão nacional (DPS). Status: digitacao, enviada, autorizada, rejeitada, cancelada.
/// Os valores de ISS e das retenções federais são refeitos a partir da base de cálculo e das
/// alíquotas (em percentual) sempre que uma delas muda; valores lidos do banco valem até lá.
/// </summary>
public class NotaFiscalServico : ModeloObservavel
{
    /// <summary>
    /// Backing fields for the notifying properties: tomador data, the three value inputs, the six
    /// rates and the six computed tax amounts.
    /// </summary>
    private Guid? _clienteId;
    private string _tomadorNome = string.Empty;
    private string? _tomadorCpfCnpj;
    private string? _tomadorIm;
    private string? _tomadorEmail;
    private string? _tomadorLogradouro;
    private string? _tomadorNumero;
    private string? _tomadorComplemento;
    private string? _tomadorBairro;
    private string? _tomadorCidade;
    private string? _tomadorUf;
    private string? _tomadorCep;
    private string? _tomadorCodigoIbge;
    private string? _tomadorFone;
    private decimal _valorServico;
    private decimal _valorDesconto;
    private decimal _valorDeducoes;
    private decimal _aliquotaIss;
    private decimal _aliquotaPis;
    private decimal _aliquotaCofins;
    private decimal _aliquotaCsll;
    private decimal _aliquotaIrrf;
    private decimal _aliquotaInss;
    private decimal _valorIss;
    private decimal _valorPis;
    private decimal _valorCofins;
    private decimal _valorCsll;
    private decimal _valorIrrf;
    private decimal _valorInss;

    // ═══════════════════════════════════════
    // IDENTIFICAÇÃO
    // ═══════════════════════════════════════
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid EmpresaId { get; set; }
    /// <summary>
    /// Numero and NumeroDps are separate values; NumeroFormatado pads Numero only.
    /// </summary>
    public int Numero { get; set; }
    public string Serie { get; set; } = "1";
    public long NumeroDps { get; set; }
    /// <summary>"1" produção, "2" homologação.</summary>
    public string? Ambiente { get; set; } = "2";
    /// <summary>
    /// A plain property, so assigning it raises no event. PodeEnviar and PodeCancelar, which read
    /// it, are worked out again only when read.
    /// </summary>
    public string Status { get; set; } = "digitacao";
    public DateTime DataEmissao { get; set; } = DateTime.Now;
    public DateTime DataCompetencia { get; set; } = DateTime.Today;
    public DateTime? DataCancelamento { get; set; }
    public Guid? OrdemServicoId { get; set; }

    // ═══════════════════════════════════════
    // TOMADOR
    // ═══════════════════════════════════════
    public Guid? ClienteId { get => _clienteId; set => SetProperty(ref _clienteId, value); }
    /// <summary>
    /// Tomador setters only notify; assigning ClienteId does not fill the name or address here.
    /// </summary>
    public string TomadorNome { get => _tomadorNome; set => SetProperty(ref _tomadorNome, value); }
    public string? TomadorCpfCnpj { get => _tomadorCpfCnpj; set => SetProperty(ref _tomadorCpfCnpj, value); }
    public string? TomadorIm { get => _tomadorIm; set => SetProperty(ref _tomadorIm, value); }
    public string? TomadorEmail { get => _tomadorEmail; set => SetProperty(ref _tomadorEmail, value); }
    public string? TomadorLogradouro { get => _tomadorLogradouro; set => SetProperty(ref _tomadorLogradouro, value); }
    public string? TomadorNumero { get => _tomadorNumero; set => SetProperty(ref _tomadorNumero, value); }
    public string? TomadorComplemento { get => _tomadorComplemento; set => SetProperty(ref _tomadorComplemento, value); }
    public string? TomadorBairro { get => _tomadorBairro; set => SetProperty(ref _tomadorBairro, value); }
    public string? TomadorCidade { get => _tomadorCidade; set => SetProperty(ref _tomadorCidade, value); }
    public string? TomadorUf { get => _tomadorUf; set => SetProperty(ref _tomadorUf, value); }
    public string? TomadorCep { get => _tomadorCep; set => SetProperty(ref _tomadorCep, value); }
    public string? TomadorCodigoIbge { get => _tomadorCodigoIbge; set => SetProperty(ref _tomadorCodigoIbge, value); }
    public string? TomadorFone { get => _tomadorFone; set => SetProperty(ref _tomadorFone, value); }

    // ═══════════════════════════════════════
    // SERVIÇO
    // ═══════════════════════════════════════
    /// <summary>Código de tributação nacional (LC 116), por exemplo "01.07.00".</summary>
    public string? CodigoTributacaoNacional { get; set; }
    public string? CodigoTributacaoMunicipal { get; set; }
    public string? Cnae { get; set; }
    public string? DescricaoServico { get; set; }
    public string? CodigoIbgeLocalPrestacao { get; set; }
    public string? CidadeLocalPrestacao { get; set; }
    public string? InformacoesComplementares { get; set; }
    /// <summary>
    /// Each ItemServico keeps its own total, but nothing in this class sums Itens into
    /// ValorServico.
    /// </summary>
    public List<ItemServico> Itens { get; set; } = new();

    // ═══════════════════════════════════════
    // VALORES E TRIBUTOS
    // ═══════════════════════════════════════
    public decimal ValorServico { get => _valorServico; set { if (SetProperty(ref _valorServico, value)) Recalcular(); } }
    /// <summary>
    /// Like ValorServico above and ValorDeducoes below, this setter runs Recalcular only when the
    /// value actually changes, since SetProperty returns false for an equal value.
    /// </summary>
    public decimal ValorDesconto { get => _valorDesconto; set { if (SetProperty(ref _valorDesconto, value)) Recalcular(); } }
    public decimal ValorDeducoes { get => _valorDeducoes; set { if (SetProperty(ref _valorDeducoes, value)) Recalcular(); } }

    /// <summary>Serviço menos desconto e deduções; 1000 − 50 − 150 dá 800.</summary>
    public decimal ValorBaseCalculo => ValorServico - ValorDesconto - ValorDeducoes;

    /// <summary>
    /// A plain flag with no effect on Recalcular: ValorIss is computed the same whether it is set
    /// or not.
    /// </summary>
    public bool IssRetido { get; set; }
    /// <summary>
    /// Rates are percentages, so 5 means 5%. Setting any one reruns Recalcular and rewrites all six
    /// amounts, not only its own.
    /// </summary>
    public decimal AliquotaIss { get => _aliquotaIss; set { if (SetProperty(ref _aliquotaIss, value)) Recalcular(); } }
    public decimal AliquotaPis { get => _aliquotaPis; set { if (SetProperty(ref _aliquotaPis, value)) Recalcular(); } }
    public decimal AliquotaCofins { get => _aliquotaCofins; set { if (SetProperty(ref _aliquotaCofins, value)) Recalcular(); } }
    public decimal AliquotaCsll { get => _aliquotaCsll; set { if (SetProperty(ref _aliquotaCsll, value)) Recalcular(); } }
    public decimal AliquotaIrrf { get => _aliquotaIrrf; set { if (SetProperty(ref _aliquotaIrrf, value)) Recalcular(); } }
    public decimal AliquotaInss { get => _aliquotaInss; set { if (SetProperty(ref _aliquotaInss, value)) Recalcular(); } }

    /// <summary>
    /// These setters notify but trigger nothing. Recalcular overwrites all six whenever an input
    /// changes. A loader that assigns stored amounts after the inputs keeps them, while one that
    /// assigns them first sees them replaced.
    /// </summary>
    public decimal ValorIss { get => _valorIss; set => SetProperty(ref _valorIss, value); }
    public decimal ValorPis { get => _valorPis; set => SetProperty(ref _valorPis, value); }
    public decimal ValorCofins { get => _valorCofins; set => SetProperty(ref _valorCofins, value); }
    public decimal ValorCsll { get => _valorCsll; set => SetProperty(ref _valorCsll, value); }
    public decimal ValorIrrf { get => _valorIrrf; set => SetProperty(ref _valorIrrf, value); }
    public decimal ValorInss { get => _valorInss; set => SetProperty(ref _valorInss, value); }

    /// <summary>
    /// Each value is the base times its rate in percent, rounded to two places: base 800 at 5%
    /// ISS gives 40.00.
    /// </summary>
    private void Recalcular()
    {
        // The base is read once, so all six taxes use the same value: ValorServico 1000, desconto
        // 0 and deduções 200 give 800.
        var baseCalculo = ValorBaseCalculo;
        // Math.Round with two places rounds halves to even: a base of 2.50 at 5% gives 0.125,
        // stored as 0.12.
        ValorIss    = Math.Round(baseCalculo * AliquotaIss    / 100m, 2);
        // A base of 800 at 0.65% PIS gives 5.20, and at 3% COFINS it gives 24.00.
        ValorPis    = Math.Round(baseCalculo * AliquotaPis    / 100m, 2);
        ValorCofins = Math.Round(baseCalculo * AliquotaCofins / 100m, 2);
        ValorCsll   = Math.Round(baseCalculo * AliquotaCsll   / 100m, 2);
        // A base of 800 at 1.5% IRRF gives 12.00; INSS follows the same rule.
        ValorIrrf   = Math.Round(baseCalculo * AliquotaIrrf   / 100m, 2);
        ValorInss   = Math.Round(baseCalculo * AliquotaInss   / 100m, 2);
        // ValorBaseCalculo has no storage, so this event is what refreshes a bound base display.
        // It also fires after a rate change, when the base itself is unchanged.
        OnPropertyChanged(nameof(ValorBaseCalculo));
    }

    // ═══════════════════════════════════════
    // RETORNO DO EMISSOR NACIONAL
    // ═══════════════════════════════════════
    public string? ChaveAcesso { get; set; }
    public string? CodigoVerificacao { get; set; }
    public string? NumeroNfse { get; set; }
    public string? XmlDps { get; set; }
    public string? XmlNfse { get; set; }
    public string? QrCode { get; set; }
    public string? UrlNfse { get; set; }
    public string? CodigoRetorno { get; set; }
    public string? RetornoEmissor { get; set; }
    public string? MotivoCancelamento { get; set; }
    public string? MotivoRejeicao { get; set; }

    // ═══════════════════════════════════════
    // AUDITORIA
    // ═══════════════════════════════════════
    public DateTime? CriadoEm { get; set; }
    public string? CriadoPor { get; set; }
    public DateTime? AlteradoEm { get; set; }
    public string? AlteradoPor { get; set; }

    /// <summary>Só rascunhos e rejeitadas vão (ou voltam) ao Emissor Nacional.</summary>
    public bool PodeEnviar => Status == "digitacao" || Status == "rejeitada";

    /// <summary>Cancelamento exige a nota autorizada e a chave devolvida pelo emissor.</summary>
    public bool PodeCancelar => Status == "autorizada" && !string.IsNullOrWhiteSpace(ChaveAcesso);

    /// <summary>Only an explicit "1" is production, as in the company setting.</summary>
    public bool IsHomologacao => Ambiente != "1";

    /// <summary>
    /// Pads to nine digits: invoice 42 shows as "000000042".
    /// </summary>
    public string NumeroFormatado => Numero.ToString("D9");
}
