/*
 * Holds the header of a price table that is edited through bound views. It raises PropertyChanged,
 * reports per-field errors through IDataErrorInfo and keeps its items in an ObservableCollection.
 * Codigo is trimmed and upper-cased on every set. Validar checks the required fields and date
 * order, returning the first failure. Display texts, the vigency check and the combo options are
 * derived from the stored codes "V"/"C"/"P" and "ativo"/"inativo".
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Runtime.CompilerServices;

namespace ERP.Virtual.Models.Comercial;

public class TabelaPreco : INotifyPropertyChanged, IDataErrorInfo
{
    public Guid Id { get; set; }
    public Guid EmpresaId { get; set; }

    private string _codigo = string.Empty;
    /// <summary>
    /// Validar and the indexer do not read these attributes; they check the same required rules in
    /// code.
    /// </summary>
    [Required(ErrorMessage = "O código é obrigatório.")]
    [StringLength(10)]
    public string Codigo
    {
        get => _codigo;
        // Null becomes an empty string, so Codigo is never null; for example, "  ab1 " is stored
        // as "AB1".
        set => SetProperty(ref _codigo, value?.Trim().ToUpper() ?? "");
    }

    private string _descricao = string.Empty;
    [Required(ErrorMessage = "A descrição é obrigatória.")]
    [StringLength(100)]
    public string Descricao
    {
        get => _descricao;
        set => SetProperty(ref _descricao, value);
    }

    private DateTime _dataInicio = DateTime.Today;
    public DateTime DataInicio
    {
        get => _dataInicio;
        set => SetProperty(ref _dataInicio, value);
    }

    private DateTime? _dataFim;
    public DateTime? DataFim
    {
        get => _dataFim;
        set => SetProperty(ref _dataFim, value);
    }

    private string _tipo = "V";
    public string Tipo
    {
        get => _tipo;
        set => SetProperty(ref _tipo, value);
    }

    private decimal _percentualMarkup;
    public decimal PercentualMarkup
    {
        get => _percentualMarkup;
        set => SetProperty(ref _percentualMarkup, value);
    }

    private string _status = "ativo";
    public string Status
    {
        get => _status;
        set => SetProperty(ref _status, value);
    }

    private string? _observacao;
    public string? Observacao
    {
        get => _observacao;
        set => SetProperty(ref _observacao, value);
    }

    /// <summary>
    /// Replacing the collection raises a notification for Itens but not for QuantidadeItens.
    /// </summary>
    private ObservableCollection<TabelaPrecoItem> _itens = new();
    public ObservableCollection<TabelaPrecoItem> Itens
    {
        get => _itens;
        set => SetProperty(ref _itens, value);
    }

    public DateTime? CreatedAt { get; set; }
    public DateTime? UpdatedAt { get; set; }
    public string? CriadoPor { get; set; }
    public string? AlteradoPor { get; set; }

    // ═══════════════════════════════════════
    // PROPRIEDADES CALCULADAS
    // ═══════════════════════════════════════
    public string StatusTexto => Status switch
    {
        "ativo" => "Ativo",
        "inativo" => "Inativo",
        _ => Status
    };

    public string TipoTexto => Tipo switch
    {
        "V" => "Venda",
        "C" => "Custo",
        "P" => "Promocional",
        _ => Tipo
    };

    public string VigenciaTexto =>
        DataFim.HasValue
            ? $"{DataInicio:dd/MM/yyyy} até {DataFim:dd/MM/yyyy}"
            : $"A partir de {DataInicio:dd/MM/yyyy}";

    /// <summary>
    /// The table is current only when today falls between DataInicio and DataFim inclusive and the
    /// status is "ativo". A null DataFim means it has no end.
    /// </summary>
    public bool IsVigente => DataInicio <= DateTime.Today
        && (DataFim == null || DataFim >= DateTime.Today)
        && Status == "ativo";

    /// <summary>
    /// Returns 0 if Itens has been set to null.
    /// </summary>
    public int QuantidadeItens => Itens?.Count ?? 0;

    // ── Opções combo ──
    public static Dictionary<string, string> TipoOptions => new()
    {
        { "V", "Venda" }, { "C", "Custo" }, { "P", "Promocional" }
    };

    /// <summary>
    /// Like TipoOptions, this builds a new dictionary on every access.
    /// </summary>
    public static Dictionary<string, string> StatusOptions => new()
    {
        { "ativo", "Ativo" }, { "inativo", "Inativo" }
    };

    // ═══════════════════════════════════════
    // VALIDAÇÃO
    // ═══════════════════════════════════════
    public (bool isValid, string error) Validar()
    {
        // Checks run in order and the first failure is returned. A DataFim equal to DataInicio
        // passes.
        if (string.IsNullOrWhiteSpace(Codigo))
            return (false, "O código da tabela é obrigatório.");
        if (string.IsNullOrWhiteSpace(Descricao))
            return (false, "A descrição da tabela é obrigatória.");
        if (DataFim.HasValue && DataFim.Value < DataInicio)
            return (false, "A data final deve ser posterior à data inicial.");
        return (true, string.Empty);
    }

    // ═══════════════════════════════════════
    // INotifyPropertyChanged + IDataErrorInfo
    // ═══════════════════════════════════════
    public event PropertyChangedEventHandler? PropertyChanged;

    protected void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

    /// <summary>
    /// Equal values are ignored without a notification; otherwise the field is stored and its
    /// change raised.
    /// </summary>
    protected bool SetProperty<T>(ref T storage, T value, [CallerMemberName] string? propertyName = null)
    {
        if (EqualityComparer<T>.Default.Equals(storage, value)) return false;
        storage = value;
        OnPropertyChanged(propertyName);
        return true;
    }

    public string Error => string.Empty;
    /// <summary>
    /// An empty string means no error. Only Codigo and Descricao are checked, and Error always
    /// reports nothing.
    /// </summary>
    public string this[string columnName] => columnName switch
    {
        nameof(Codigo) when string.IsNullOrWhiteSpace(Codigo) => "Código é obrigatório.",
        nameof(Descricao) when string.IsNullOrWhiteSpace(Descricao) => "Descrição é obrigatória.",
        _ => string.Empty
    };
}
