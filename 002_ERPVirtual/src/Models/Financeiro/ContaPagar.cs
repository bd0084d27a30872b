/*
 * Represents an accounts-payable title built for data binding. Editable properties go through
 * SetProperty, which raises PropertyChanged only when the stored value actually changes. Each
 * amount that feeds the balance calls RecalcularSaldo on a real change; that method rewrites Saldo
 * and announces Saldo and ValorLiquido. Retention setters announce TotalRetencoes, and the
 * DataVencimento and Status setters announce the computed properties that read them. Several text
 * codes are upper-cased on assignment. Form validation comes from the IDataErrorInfo indexer,
 * which checks only Titulo and ValorOriginal.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;

namespace ERP.Virtual.Models.Financeiro;

/// <summary>
/// Conta a Pagar - Título de Contas a Pagar
/// </summary>
public class ContaPagar : INotifyPropertyChanged, IDataErrorInfo
{
    /// <summary>
    /// These initial values are what a new title starts with: prefix CMP, parcel A, type NF, boleto
    /// payment, status aberto, issued today and due 30 days after the day the object is
    /// constructed.
    /// </summary>
    private string _prefixo = "CMP";
    private string _titulo = string.Empty;
    private string _parcela = "A";
    private string _tipo = "NF";
    private Guid? _fornecedorId;
    private string? _fornecedorCodigo;
    private string? _fornecedorNome;
    private DateTime _dataEmissao = DateTime.Today;
    private DateTime _dataVencimento = DateTime.Today.AddDays(30);
    private DateTime? _dataVencimentoReal;
    private DateTime? _dataPagamento;
    private DateTime? _dataDebito;
    private DateTime? _dataCompetencia;
    private decimal _valorOriginal;
    private decimal _valorJuros;
    private decimal _valorMulta;
    private decimal _valorDesconto;
    private decimal _valorAbatimento;
    private decimal _valorAcrescimo;
    private decimal _valorPago;
    private decimal _saldo;
    private Guid? _naturezaId;
    private string? _naturezaCodigo;
    private Guid? _bancoId;
    private string? _bancoCodigo;
    private string? _documentoTipo;
    private Guid? _documentoId;
    private string? _documentoNumero;
    private Guid? _condpagId;
    private string? _condpagCodigo;
    private string _formaPagamento = "boleto";
    private string? _codigoBarras;
    private string? _linhaDigitavel;
    private string? _chavePix;
    private Guid? _borderoId;
    private string? _centroCusto;
    private string? _historico;
    private string? _observacoes;
    private decimal _valorIrrf;
    private decimal _valorPis;
    private decimal _valorCofins;
    private decimal _valorCsll;
    private decimal _valorInss;
    private decimal _valorIss;
    private string _status = "aberto";
    private string? _motivoCancelamento;
    private string? _usuarioBaixa;
    private string? _usuarioNome;

    // Identificacao
    public Guid Id { get; set; }
    /// <summary>
    /// Identification fields are plain auto-properties and raise no change notifications.
    /// </summary>
    public int Numero { get; set; }
    public Guid EmpresaId { get; set; }

    public string Prefixo
    {
        get => _prefixo;
        // Non-null values are upper-cased. A null assignment stores "VND", not the initial "CMP",
        // so clearing the prefix gives a different value than a fresh object has.
        set => SetProperty(ref _prefixo, value?.ToUpper() ?? "VND");
    }

    /// <summary>
    /// Besides this attribute, the IDataErrorInfo indexer at the end of the class reports the same
    /// message when Titulo is blank or whitespace.
    /// </summary>
    [System.ComponentModel.DataAnnotations.Required(ErrorMessage = "Título é obrigatório.")]
    public string Titulo
    {
        get => _titulo;
        // Null is stored as an empty string, which the indexer then reports as missing.
        set => SetProperty(ref _titulo, value?.ToUpper() ?? "");
    }

    public string Parcela
    {
        get => _parcela;
        // Upper-cased like the prefix; null falls back to parcel A.
        set => SetProperty(ref _parcela, value?.ToUpper() ?? "A");
    }

    public string Tipo
    {
        get => _tipo;
        // Unlike the other code fields, Tipo is not upper-cased; only null is replaced, by NF.
        set => SetProperty(ref _tipo, value ?? "NF");
    }

    // Cliente_Fornecedor
    public Guid? FornecedorId
    {
        get => _fornecedorId;
        set => SetProperty(ref _fornecedorId, value);
    }

    public string? FornecedorCodigo
    {
        get => _fornecedorCodigo;
        set => SetProperty(ref _fornecedorCodigo, value);
    }

    public string? FornecedorNome
    {
        get => _fornecedorNome;
        // Upper-cased, but null stays null instead of being replaced by a default.
        set => SetProperty(ref _fornecedorNome, value?.ToUpper());
    }

    // Valores
    [System.ComponentModel.DataAnnotations.Range(0.01, double.MaxValue)]
    public decimal ValorOriginal
    {
        get => _valorOriginal;
        // SetProperty returns false when the value is unchanged. The balance is therefore
        // recomputed, and its events sent, only on a real change. The same pattern holds for every
        // amount setter below.
        set { if (SetProperty(ref _valorOriginal, value)) RecalcularSaldo(); }
    }

    public decimal ValorJuros
    {
        get => _valorJuros;
        set { if (SetProperty(ref _valorJuros, value)) RecalcularSaldo(); }
    }

    public decimal ValorMulta
    {
        get => _valorMulta;
        set { if (SetProperty(ref _valorMulta, value)) RecalcularSaldo(); }
    }

    public decimal ValorDesconto
    {
        get => _valorDesconto;
        set { if (SetProperty(ref _valorDesconto, value)) RecalcularSaldo(); }
    }

    public decimal ValorAbatimento
    {
        get => _valorAbatimento;
        set { if (SetProperty(ref _valorAbatimento, value)) RecalcularSaldo(); }
    }

    public decimal ValorAcrescimo
    {
        get => _valorAcrescimo;
        set { if (SetProperty(ref _valorAcrescimo, value)) RecalcularSaldo(); }
    }

    public decimal ValorPago
    {
        get => _valorPago;
        set { if (SetProperty(ref _valorPago, value)) RecalcularSaldo(); }
    }

    public decimal Saldo
    {
        get => _saldo;
        // Saldo can be written directly, for example when loading a stored title. Any later change
        // to a balance-feeding amount overwrites it through RecalcularSaldo.
        set => SetProperty(ref _saldo, value);
    }

    /// <summary>
    /// Computed on every read and excludes ValorPago. Original 1000, interest 20 and discount 50
    /// give 970 however much has been paid, while Saldo also subtracts payments.
    /// </summary>
    public decimal ValorLiquido =>
        ValorOriginal + ValorJuros + ValorMulta + ValorAcrescimo - ValorDesconto - ValorAbatimento;

    /// <summary>
    /// Sum of the six withholding amounts. It is computed on read, is announced by each retention
    /// setter, and takes no part in Saldo or ValorLiquido.
    /// </summary>
    public decimal TotalRetencoes => ValorIrrf + ValorPis + ValorCofins + ValorCsll + ValorInss + ValorIss;

    /// <summary>
    /// For example, original 1000, fine 20, interest 10, discount 30 and paid 500 give Saldo 500.
    /// Saldo's setter raises its own event only when the value differs, while the explicit Saldo
    /// event here is raised every time. ValorLiquido has no backing field, so this call is the only
    /// place it is announced.
    /// </summary>
    private void RecalcularSaldo()
    {
        Saldo = ValorOriginal + ValorJuros + ValorMulta + ValorAcrescimo
                - ValorDesconto - ValorAbatimento - ValorPago;
        OnPropertyChanged(nameof(Saldo));
        OnPropertyChanged(nameof(ValorLiquido));
    }

    // Datas
    public DateTime DataEmissao
    {
        get => _dataEmissao;
        set => SetProperty(ref _dataEmissao, value);
    }

    public DateTime DataVencimento
    {
        get => _dataVencimento;
        // The two dependent events sit outside SetProperty's return check, so they fire even when
        // the date is unchanged. Only this setter announces DiasAtraso and IsVencido; setting
        // DataVencimentoReal or Status raises neither.
        set { SetProperty(ref _dataVencimento, value); OnPropertyChanged(nameof(DiasAtraso)); OnPropertyChanged(nameof(IsVencido)); }
    }

    public DateTime? DataVencimentoReal
    {
        get => _dataVencimentoReal;
        set => SetProperty(ref _dataVencimentoReal, value);
    }

    public DateTime? DataPagamento
    {
        get => _dataPagamento;
        set => SetProperty(ref _dataPagamento, value);
    }

    public DateTime? DataDebito
    {
        get => _dataDebito;
        set => SetProperty(ref _dataDebito, value);
    }

    public DateTime? DataCompetencia
    {
        get => _dataCompetencia;
        set => SetProperty(ref _dataCompetencia, value);
    }

    /// <summary>
    /// The real due date, when present, takes precedence over the nominal one for lateness.
    /// </summary>
    public DateTime VencimentoEfetivo => DataVencimentoReal ?? DataVencimento;

    /// <summary>
    /// Counts whole days only while Status is exactly "aberto". An effective due date ten days
    /// before today gives 10, while a baixado_parcial or cancelado title reports 0 however late it
    /// is. The count is evaluated against DateTime.Today on every read.
    /// </summary>
    public int DiasAtraso => Status == "aberto" && VencimentoEfetivo < DateTime.Today
        ? (DateTime.Today - VencimentoEfetivo).Days : 0;

    /// <summary>
    /// True exactly when DiasAtraso is positive, so it follows the same rule that only open titles
    /// count.
    /// </summary>
    public bool IsVencido => DiasAtraso > 0;

    // Natureza_Financeira
    public Guid? NaturezaId { get => _naturezaId; set => SetProperty(ref _naturezaId, value); }
    public string? NaturezaCodigo { get => _naturezaCodigo; set => SetProperty(ref _naturezaCodigo, value); }

    // Banco
    public Guid? BancoId { get => _bancoId; set => SetProperty(ref _bancoId, value); }
    public string? BancoCodigo { get => _bancoCodigo; set => SetProperty(ref _bancoCodigo, value); }

    // Origem
    public string? DocumentoTipo { get => _documentoTipo; set => SetProperty(ref _documentoTipo, value); }
    public Guid? DocumentoId { get => _documentoId; set => SetProperty(ref _documentoId, value); }
    public string? DocumentoNumero { get => _documentoNumero; set => SetProperty(ref _documentoNumero, value); }

    // Forma/Condição
    public Guid? CondpagId { get => _condpagId; set => SetProperty(ref _condpagId, value); }
    public string? CondpagCodigo { get => _condpagCodigo; set => SetProperty(ref _condpagCodigo, value); }

    public string FormaPagamento
    {
        get => _formaPagamento;
        // Stored as given, without upper-casing; the keys of the FormasPagamento dictionary are
        // lower case.
        set => SetProperty(ref _formaPagamento, value);
    }

    // Boleto
    public string? CodigoBarras { get => _codigoBarras; set => SetProperty(ref _codigoBarras, value); }
    public string? LinhaDigitavel { get => _linhaDigitavel; set => SetProperty(ref _linhaDigitavel, value); }
    public string? ChavePix { get => _chavePix; set => SetProperty(ref _chavePix, value); }

    // Bordero
    public Guid? BorderoId { get => _borderoId; set => SetProperty(ref _borderoId, value); }

    // Classificacao
    public string? CentroCusto { get => _centroCusto; set => SetProperty(ref _centroCusto, value); }

    // Historico
    public string? Historico
    {
        get => _historico;
        set => SetProperty(ref _historico, value);
    }
    public string? Observacoes
    {
        get => _observacoes;
        set => SetProperty(ref _observacoes, value);
    }

    // Retencoes
    public decimal ValorIrrf { get => _valorIrrf; set { if (SetProperty(ref _valorIrrf, value)) OnPropertyChanged(nameof(TotalRetencoes)); } }
    public decimal ValorPis { get => _valorPis; set { if (SetProperty(ref _valorPis, value)) OnPropertyChanged(nameof(TotalRetencoes)); } }
    public decimal ValorCofins { get => _valorCofins; set { if (SetProperty(ref _valorCofins, value)) OnPropertyChanged(nameof(TotalRetencoes)); } }
    public decimal ValorCsll { get => _valorCsll; set { if (SetProperty(ref _valorCsll, value)) OnPropertyChanged(nameof(TotalRetencoes)); } }
    public decimal ValorInss { get => _valorInss; set { if (SetProperty(ref _valorInss, value)) OnPropertyChanged(nameof(TotalRetencoes)); } }
    public decimal ValorIss { get => _valorIss; set { if (SetProperty(ref _valorIss, value)) OnPropertyChanged(nameof(TotalRetencoes)); } }

    // Status
    public string Status
    {
        get => _status;
        // StatusTexto is announced on every assignment, even when Status is unchanged.
        set { SetProperty(ref _status, value); OnPropertyChanged(nameof(StatusTexto)); }
    }
    public string? MotivoCancelamento { get => _motivoCancelamento; set => SetProperty(ref _motivoCancelamento, value); }

    // Baixa
    public string? UsuarioBaixa { get => _usuarioBaixa; set => SetProperty(ref _usuarioBaixa, value); }

    // Auditoria
    public string? UsuarioNome { get => _usuarioNome; set => SetProperty(ref _usuarioNome, value); }
    /// <summary>
    /// Audit timestamps and author fields are plain auto-properties and raise no change events.
    /// </summary>
    public DateTime? CreatedAt { get; set; }
    public DateTime? UpdatedAt { get; set; }
    public string? CriadoPor { get; set; }
    public string? AlteradoPor { get; set; }

    // Propriedades Calculadas
    public string TituloCompleto => $"{Prefixo} {Titulo}-{Parcela}";
    public string NumeroFormatado => Numero.ToString("000000");
    /// <summary>
    /// Maps the four known status codes to labels; any other code is shown unchanged.
    /// </summary>
    public string StatusTexto => Status switch
    {
        "aberto" => "Aberto",
        "baixado_parcial" => "Baixado Parcial",
        "baixado" => "Baixado",
        "cancelado" => "Cancelado",
        _ => Status
    };

    // Dictionaries
    public static Dictionary<string, string> TiposTitulo => new()
    {
        { "NF", "Nota Fiscal" },
        { "DP", "Duplicata" },
        { "RC", "Recibo" },
        { "BL", "Boleto" },
        { "CH", "Cheque" },
        { "PX", "PIX" },
        { "TB", "Transferência" },
        { "AD", "Adiantamento" },
        { "DV", "Diversos" },
        { "IMP", "Imposto" },
        { "AL", "Aluguel" },
        { "SL", "Salário" },
        { "EN", "Energia" },
        { "TL", "Telefone" },
        { "CM", "Comissão" }
    };

    /// <summary>
    /// Both lookup dictionaries are expression-bodied, so every read builds a new instance. A
    /// caller may change the returned copy without affecting later reads.
    /// </summary>
    public static Dictionary<string, string> FormasPagamento => new()
    {
        { "boleto", "Boleto" },
        { "pix", "PIX" },
        { "cartao", "Cartão" },
        { "cheque", "Cheque" },
        { "deposito", "Depósito" },
        { "dinheiro", "Dinheiro" },
        { "transferencia", "Transferência" },
        { "debito_auto", "Débito Automático" }
    };

    // INotifyPropertyChanged
    public event PropertyChangedEventHandler? PropertyChanged;
    /// <summary>
    /// CallerMemberName fills in the name of the calling property, so setters need not pass it.
    /// Computed properties are announced by passing nameof explicitly.
    /// </summary>
    protected void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? n = null) => PropertyChanged?.Invoke(this, new(n));
    /// <summary>
    /// Compares with object.Equals, which is by value for strings and decimals; 1.0m and 1.00m
    /// count as equal and raise no event. The returned flag lets setters chain dependent work only
    /// on a real change.
    /// </summary>
    protected bool SetProperty<T>(ref T storage, T value, [System.Runtime.CompilerServices.CallerMemberName] string? n = null)
    { if (Equals(storage, value)) return false; storage = value; OnPropertyChanged(n); return true; }
    
    /// <summary>
    /// The object-level error is always empty; only per-property messages are reported.
    /// </summary>
    public string Error => string.Empty;
    /// <summary>
    /// Titulo fails when blank or whitespace, and ValorOriginal when zero or negative. Any other
    /// property name returns an empty string, which means valid.
    /// </summary>
    public string this[string col] => col switch
    {
        nameof(Titulo) => string.IsNullOrWhiteSpace(Titulo) ? "Título é obrigatório." : string.Empty,
        nameof(ValorOriginal) => ValorOriginal <= 0 ? "Valor deve ser maior que zero." : string.Empty,
        _ => string.Empty
    };
}
