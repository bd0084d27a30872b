/*
 * Models a payment condition and the installment schedule it produces, for binding to a UI.
 * Changing the installment count, the interval or the days to the first installment rebuilds
 * Parcelas through GerarParcelas. That method splits 100% evenly and leaves the rounding remainder
 * on the last installment. Both classes raise PropertyChanged through a SetProperty helper that
 * reports whether the value changed, and the schedule setters use that result to skip rebuilding
 * on repeated assignments.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.ComponentModel.DataAnnotations;

namespace ERP.Virtual.Models.Comercial;

/// <summary>
/// Condição de pagamento comercial (A Receber) com parcelas.
/// </summary>
public class CondicaoPagamento : INotifyPropertyChanged, IDataErrorInfo
{
    #region Fields

    private string _codigo = string.Empty;
    private string _descricao = string.Empty;
    private string _tipo = "R";
    private int _quantidadeParcelas = 1;
    private int _diasEntreParcelas = 30;
    private int _diasPrimeiraParcela;
    private decimal _percentualEntrada;
    private decimal _percentualAcrescimo;
    private decimal _percentualDesconto;
    private string _formaPagamento = "boleto";
    private string _status = "ativo";
    private string? _observacao;
    /// <summary>
    /// Starts empty, and no schedule exists until GerarParcelas runs, either directly or through
    /// one of the three schedule setters; until then ResumoParcelamento builds its text from the
    /// count and day fields.
    /// </summary>
    private ObservableCollection<CondicaoPagamentoParcela> _parcelas = new();

    #endregion
    #region Properties

    public Guid Id { get; set; }
    public Guid EmpresaId { get; set; }

    [Required(ErrorMessage = "O código é obrigatório.")]
    [StringLength(10)]
    public string Codigo
    {
        get => _codigo;
        // Null becomes an empty string, and other values are trimmed and upper-cased with the
        // current culture before the equality check, so " ab " and "AB" store the same value and
        // raise no change.
        set => SetProperty(ref _codigo, value?.Trim().ToUpper() ?? "");
    }

    [Required(ErrorMessage = "A descrição é obrigatória.")]
    [StringLength(100)]
    public string Descricao
    {
        get => _descricao;
        set => SetProperty(ref _descricao, value);
    }

    public string Tipo // R=A Receber, P=A Pagar, A=Ambos
    {
        get => _tipo;
        set => SetProperty(ref _tipo, value);
    }

    public int QuantidadeParcelas
    {
        get => _quantidadeParcelas;
        set
        {
            // Zero and negative counts are stored as 1, so this setter never hands GerarParcelas
            // an empty schedule.
            if (value < 1) value = 1;
            if (SetProperty(ref _quantidadeParcelas, value))
                GerarParcelas();
        }
    }

    public int DiasEntreParcelas
    {
        get => _diasEntreParcelas;
        set
        {
            if (SetProperty(ref _diasEntreParcelas, value))
                GerarParcelas();
        }
    }

    public int DiasPrimeiraParcela
    {
        get => _diasPrimeiraParcela;
        set
        {
            if (SetProperty(ref _diasPrimeiraParcela, value))
                GerarParcelas();
        }
    }

    public decimal PercentualEntrada
    {
        get => _percentualEntrada;
        set => SetProperty(ref _percentualEntrada, value);
    }

    public decimal PercentualAcrescimo
    {
        get => _percentualAcrescimo;
        set => SetProperty(ref _percentualAcrescimo, value);
    }

    public decimal PercentualDesconto
    {
        get => _percentualDesconto;
        set => SetProperty(ref _percentualDesconto, value);
    }

    public string FormaPagamento
    {
        get => _formaPagamento;
        set => SetProperty(ref _formaPagamento, value);
    }

    public string Status
    {
        get => _status;
        set => SetProperty(ref _status, value);
    }

    public string? Observacao
    {
        get => _observacao;
        set => SetProperty(ref _observacao, value);
    }

    public ObservableCollection<CondicaoPagamentoParcela> Parcelas
    {
        get => _parcelas;
        set => SetProperty(ref _parcelas, value);
    }

    /// <summary>
    /// Recalcula as parcelas com base nos valores atuais
    /// </summary>
    public void GerarParcelas()
    {
        if (QuantidadeParcelas <= 0) return;

        var novasParcelas = new ObservableCollection<CondicaoPagamentoParcela>();
        // Every installment but the last gets 100 divided by the count, rounded to two decimals
        // with the default to-even midpoint rule; for 3 installments that is 33.33.
        var percentualPorParcela = Math.Round(100m / QuantidadeParcelas, 2);

        for (int i = 0; i < QuantidadeParcelas; i++)
        {
            // Due days grow linearly from the first installment: with 30 days to the first and 30
            // between, three installments fall at 30, 60 and 90 days.
            var dias = DiasPrimeiraParcela + (i * DiasEntreParcelas);
            // The last installment takes what is left so the shares sum to exactly 100: with 3
            // installments it gets 100 - 66.66 = 33.34, with 7 it gets 100 - 85.74 = 14.26, and
            // with 1 it gets the full 100.
            var percentual = (i < QuantidadeParcelas - 1) 
                ? percentualPorParcela 
                : 100m - (percentualPorParcela * (QuantidadeParcelas - 1));

            // Each rebuild creates fresh Guids and copies the condition's Id as it is at this
            // moment; changing Id later does not update installments already built.
            novasParcelas.Add(new CondicaoPagamentoParcela
            {
                Id = Guid.NewGuid(),
                CondicaoPagamentoId = Id,
                NumeroParcela = i + 1,
                Dias = dias,
                Percentual = percentual
            });
        }

        // The collection is replaced as a whole instead of being edited in place, so bindings see
        // a single Parcelas change through the setter.
        Parcelas = novasParcelas;
        // ResumoParcelamento is computed from Parcelas and has no setter of its own, so its change
        // is raised explicitly here.
        OnPropertyChanged(nameof(ResumoParcelamento));
    }
    public DateTime? CreatedAt { get; set; }
    public DateTime? UpdatedAt { get; set; }
    public string? CriadoPor { get; set; }
    public string? AlteradoPor { get; set; }

    #endregion
    #region Computed Properties

    public string StatusTexto => Status switch
    {
        "ativo" => "Ativo",
        "inativo" => "Inativo",
        _ => Status
    };

    public string TipoTexto => Tipo switch
    {
        "R" => "A Receber",
        "P" => "A Pagar",
        "A" => "Ambos",
        _ => Tipo
    };

    public string FormaPagamentoTexto => FormaPagamento switch
    {
        "boleto" => "Boleto",
        "pix" => "PIX",
        "cartao_credito" => "Cartão de Crédito",
        "cartao_debito" => "Cartão de Débito",
        "cheque" => "Cheque",
        "dinheiro" => "Dinheiro",
        "transferencia" => "Transferência",
        "deposito" => "Depósito",
        _ => FormaPagamento
    };

    public string ResumoParcelamento
    {
        get
        {
            // Without installments the summary comes from the fields: the defaults (one
            // installment, first at day 0) read "À Vista", while 3 installments 30 days apart read
            // "3x de 30 dias".
            if (Parcelas == null || Parcelas.Count == 0)
            {
                if (DiasPrimeiraParcela == 0 && QuantidadeParcelas == 1)
                    return "À Vista";
                
                return $"{QuantidadeParcelas}x de {DiasEntreParcelas} dias";
            }

            // With installments present, their due days are listed in installment order and joined
            // by slashes, for example "30/60/90 dias".
            var dias = Parcelas.OrderBy(p => p.NumeroParcela).Select(p => p.Dias.ToString());
            return string.Join("/", dias) + " dias";
        }
    }

    #endregion
    #region Options

    public static Dictionary<string, string> TipoOptions => new()
    {
        ["R"] = "A Receber",
        ["P"] = "A Pagar",
        ["A"] = "Ambos"
    };

    public static Dictionary<string, string> FormaPagamentoOptions => new()
    {
        ["boleto"] = "Boleto Bancário",
        ["pix"] = "PIX",
        ["cartao_credito"] = "Cartão de Crédito",
        ["cartao_debito"] = "Cartão de Débito",
        ["cheque"] = "Cheque",
        ["dinheiro"] = "Dinheiro",
        ["transferencia"] = "Transferência Bancária",
        ["deposito"] = "Depósito Bancário"
    };

    public static Dictionary<string, string> StatusOptions => new()
    {
        ["ativo"] = "Ativo",
        ["inativo"] = "Inativo"
    };

    #endregion
    #region Validation

    /// <summary>
    /// Checks run in a fixed order and only the first failing rule's message is returned; a valid
    /// condition yields true with an empty message.
    /// </summary>
    public (bool valido, string mensagem) Validar()
    {
        if (string.IsNullOrWhiteSpace(Codigo))
            return (false, "O código da condição é obrigatório.");

        if (string.IsNullOrWhiteSpace(Descricao))
            return (false, "A descrição é obrigatória.");

        if (QuantidadeParcelas < 1)
            return (false, "A quantidade de parcelas deve ser pelo menos 1.");

        if (DiasEntreParcelas < 0)
            return (false, "O intervalo entre parcelas não pode ser negativo.");

        return (true, string.Empty);
    }

    #endregion
    #region INotify & IDataError

    public event PropertyChangedEventHandler? PropertyChanged;

    protected void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    /// <summary>
    /// Returns false without notifying when the new value equals the stored one under the type's
    /// default equality, and the schedule setters use that result to decide whether to rebuild;
    /// CallerMemberName supplies the property name.
    /// </summary>
    protected bool SetProperty<T>(ref T storage, T value, [CallerMemberName] string? propertyName = null)
    {
        if (EqualityComparer<T>.Default.Equals(storage, value)) return false;
        storage = value;
        OnPropertyChanged(propertyName);
        return true;
    }

    public string Error => string.Empty;

    public string this[string columnName]
    {
        get
        {
            return columnName switch
            {
                nameof(Codigo) when string.IsNullOrWhiteSpace(Codigo) => "Código é obrigatório.",
                nameof(Descricao) when string.IsNullOrWhiteSpace(Descricao) => "Descrição é obrigatória.",
                _ => string.Empty
            };
        }
    }

    #endregion
}

/// <summary>
/// Parcela da condição de pagamento comercial (A Receber)
/// </summary>
public class CondicaoPagamentoParcela : INotifyPropertyChanged
{
    #region Fields

    private int _numeroParcela;
    private int _dias;
    private decimal _percentual;

    #endregion
    #region Properties

    public Guid Id { get; set; }
    public Guid CondicaoPagamentoId { get; set; }

    public int NumeroParcela
    {
        get => _numeroParcela;
        set => SetProperty(ref _numeroParcela, value);
    }

    public int Dias
    {
        get => _dias;
        set => SetProperty(ref _dias, value);
    }

    public decimal Percentual
    {
        get => _percentual;
        set => SetProperty(ref _percentual, value);
    }

    /// <summary>
    /// For installment 2 at 60 days with 33.33 this reads "2ª parcela — 60 dias (33.33%)", with the
    /// number's separators following the current culture.
    /// </summary>
    public string ParcelaTexto => $"{NumeroParcela}ª parcela — {Dias} dias ({Percentual:N2}%)";

    #endregion
    #region INotify

    public event PropertyChangedEventHandler? PropertyChanged;

    protected void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    protected bool SetProperty<T>(ref T storage, T value, [CallerMemberName] string? propertyName = null)
    {
        if (EqualityComparer<T>.Default.Equals(storage, value)) return false;
        storage = value;
        OnPropertyChanged(propertyName);
        return true;
    }

    #endregion
}
