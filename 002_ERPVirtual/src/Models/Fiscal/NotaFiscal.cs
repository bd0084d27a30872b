/*
 * Models an NF-e header for binding. Totals, Status, SEFAZ return fields and IsSelected are stored
 * through the SetProperty of ModeloObservavel and raise PropertyChanged only on a real change.
 * Identification, recipient, origin, transport and the freight, insurance and other-charge totals
 * are plain auto-properties. The class never sums its Itens, so every header total holds whatever
 * the caller assigns. Status changes also refresh StatusTexto, and NumeroFormatado pads the number
 * for printing.
 */
using System.Collections.Generic;

namespace ERP.Virtual.Models.Fiscal;

/// <summary>
/// Nota Fiscal eletrônica (NF-e modelo 55) com destinatário, totais, vínculo com o documento de
/// origem e o retorno da SEFAZ. Status: digitacao, validada, transmitida, autorizada, rejeitada,
/// denegada, cancelada.
/// </summary>
public class NotaFiscal : ModeloObservavel
{
    /// <summary>
    /// A new note starts in "digitacao"; the field is private, so it changes only through the
    /// Status setter.
    /// </summary>
    private string _status = "digitacao";
    private bool _isSelected;
    private decimal _valorProdutos;
    private decimal _valorDesconto;
    private decimal _valorIcms;
    private decimal _valorIcmsSt;
    private decimal _valorIpi;
    private decimal _valorPis;
    private decimal _valorCofins;
    private decimal _valorTotal;
    private decimal _valorFcpUfDest;
    private decimal _valorIcmsUfDest;
    private decimal _valorIcmsUfRemet;
    private string? _chaveAcesso;
    private string? _protocolo;
    private string? _motivoRejeicao;
    private string? _retornoSefaz;
    private string? _codigoRetorno;
    private DateTime? _dataAutorizacao;
    private string? _motivoCancelamento;

    // ═══════════════════════════════════════
    // IDENTIFICAÇÃO
    // ═══════════════════════════════════════
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid EmpresaId { get; set; }
    public int Numero { get; set; }
    public string Serie { get; set; } = "1";
    public string Modelo { get; set; } = "55";
    /// <summary>
    /// Both read DateTime.Now at construction, so they carry the time of day. They start out equal
    /// but are independent values afterwards.
    /// </summary>
    public DateTime DataEmissao { get; set; } = DateTime.Now;
    public DateTime DataSaida { get; set; } = DateTime.Now;
    /// <summary>tpNF: 0 = entrada, 1 = saída.</summary>
    public string TipoOperacao { get; set; } = "1";
    public string NaturezaOperacao { get; set; } = string.Empty;
    /// <summary>finNFe: 1 = normal, 2 = complementar, 3 = ajuste, 4 = devolução.</summary>
    public string FinalidadeEmissao { get; set; } = "1";

    // ═══════════════════════════════════════
    // DESTINATÁRIO
    // ═══════════════════════════════════════
    public Guid? ClienteId { get; set; }
    /// <summary>
    /// ClienteId and FornecedorId are both optional, and nothing here requires exactly one of them.
    /// The name and address fields below are separate text, not looked up from either id.
    /// </summary>
    public Guid? FornecedorId { get; set; }
    public string DestinatarioNome { get; set; } = string.Empty;
    public string? DestinatarioCpfCnpj { get; set; }
    public string? DestinatarioIe { get; set; }
    public string? DestinatarioEndereco { get; set; }
    public string? DestinatarioNumero { get; set; }
    public string? DestinatarioBairro { get; set; }
    public string? DestinatarioFone { get; set; }
    public string? DestinatarioCidade { get; set; }
    public string? DestinatarioUf { get; set; }
    public string? DestinatarioCep { get; set; }
    public string? DestinatarioCodigoIbge { get; set; }

    // ═══════════════════════════════════════
    // TOTAIS
    // ═══════════════════════════════════════
    public decimal ValorProdutos { get => _valorProdutos; set => SetProperty(ref _valorProdutos, value); }
    /// <summary>
    /// Freight, insurance and other charges have no backing field and raise no change event, unlike
    /// the neighbouring totals.
    /// </summary>
    public decimal ValorFrete { get; set; }
    public decimal ValorSeguro { get; set; }
    public decimal ValorDesconto { get => _valorDesconto; set => SetProperty(ref _valorDesconto, value); }
    public decimal ValorOutras { get; set; }
    public decimal ValorIpi { get => _valorIpi; set => SetProperty(ref _valorIpi, value); }
    public decimal ValorIcms { get => _valorIcms; set => SetProperty(ref _valorIcms, value); }
    public decimal ValorIcmsSt { get => _valorIcmsSt; set => SetProperty(ref _valorIcmsSt, value); }
    public decimal ValorPis { get => _valorPis; set => SetProperty(ref _valorPis, value); }
    public decimal ValorCofins { get => _valorCofins; set => SetProperty(ref _valorCofins, value); }
    /// <summary>
    /// Stored, not derived from the other totals in this class; setting a component such as
    /// ValorIcms leaves it unchanged.
    /// </summary>
    public decimal ValorTotal { get => _valorTotal; set => SetProperty(ref _valorTotal, value); }
    // Partilha do ICMS interestadual (DIFAL), somada dos itens para exibição.
    public decimal ValorFcpUfDest { get => _valorFcpUfDest; set => SetProperty(ref _valorFcpUfDest, value); }
    public decimal ValorIcmsUfDest { get => _valorIcmsUfDest; set => SetProperty(ref _valorIcmsUfDest, value); }
    public decimal ValorIcmsUfRemet { get => _valorIcmsUfRemet; set => SetProperty(ref _valorIcmsUfRemet, value); }

    // ═══════════════════════════════════════
    // SITUAÇÃO E RETORNO SEFAZ
    // ═══════════════════════════════════════
    public string Status
    {
        get => _status;
        // StatusTexto has no storage of its own, so this extra notification is what makes a bound
        // label follow Status. SetProperty returns false for an equal value, and then neither
        // event fires.
        set { if (SetProperty(ref _status, value)) OnPropertyChanged(nameof(StatusTexto)); }
    }

    /// <summary>
    /// Worked out again on each read. A code outside the seven listed, such as "pendente", is shown
    /// as the raw code.
    /// </summary>
    public string StatusTexto => Status switch
    {
        "digitacao" => "Em Digitação",
        "validada" => "Validada",
        "transmitida" => "Transmitida",
        "autorizada" => "Autorizada",
        "rejeitada" => "Rejeitada",
        "denegada" => "Denegada",
        "cancelada" => "Cancelada",
        _ => Status
    };

    /// <summary>
    /// These return fields notify, so a view already showing the note reflects values assigned to
    /// them while it is displayed.
    /// </summary>
    public string? ChaveAcesso { get => _chaveAcesso; set => SetProperty(ref _chaveAcesso, value); }
    public string? Protocolo { get => _protocolo; set => SetProperty(ref _protocolo, value); }
    public string? MotivoRejeicao { get => _motivoRejeicao; set => SetProperty(ref _motivoRejeicao, value); }
    public string? RetornoSefaz { get => _retornoSefaz; set => SetProperty(ref _retornoSefaz, value); }
    public string? CodigoRetorno { get => _codigoRetorno; set => SetProperty(ref _codigoRetorno, value); }
    public DateTime? DataAutorizacao { get => _dataAutorizacao; set => SetProperty(ref _dataAutorizacao, value); }
    public string? MotivoCancelamento { get => _motivoCancelamento; set => SetProperty(ref _motivoCancelamento, value); }

    // ═══════════════════════════════════════
    // DOCUMENTO DE ORIGEM E TRANSPORTE
    // ═══════════════════════════════════════
    /// <summary>"PV" quando a nota foi gerada de um Pedido de Venda.</summary>
    public string? DocumentoTipo { get; set; }
    public Guid? DocumentoId { get; set; }
    public string? DocumentoNumero { get; set; }
    /// <summary>modFrete: 0 emitente, 1 destinatário, 2 terceiros, 9 sem frete.</summary>
    public string? ModalidadeFrete { get; set; } = "9";
    public Guid? TransportadoraId { get; set; }
    public string? TransportadoraNome { get; set; }
    public string? InformacoesComplementares { get; set; }
    public string? Observacoes { get; set; }

    // ═══════════════════════════════════════
    // AUDITORIA
    // ═══════════════════════════════════════
    public DateTime CreatedAt { get; set; } = DateTime.Now;
    public string? CriadoPor { get; set; }
    public string? AlteradoPor { get; set; }

    /// <summary>
    /// A plain List. Adding or removing items raises no collection or property event, and replacing
    /// the list through the setter raises none either.
    /// </summary>
    public List<NotaFiscalItem> Itens { get; set; } = new();

    /// <summary>Marcação na lista para a transmissão em lote.</summary>
    public bool IsSelected { get => _isSelected; set => SetProperty(ref _isSelected, value); }

    /// <summary>
    /// Pads to nine digits, as the DANFE prints it: Numero 123 becomes "000000123".
    /// </summary>
    public string NumeroFormatado => Numero.ToString("D9");
}
