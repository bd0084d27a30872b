/*
 * A chart-of-accounts entry that normalises its text on input and reports validation messages to
 * data-bound forms. Code is trimmed, and description is trimmed and upper-cased, before
 * SetProperty compares them. Retyping the same text with different spacing or case therefore
 * raises no change. IDataErrorInfo flags only an empty code or description. Tipos and Naturezas
 * list values for pickers, but the setters do not check input against them.
 */
using System.ComponentModel;

namespace ERP.Virtual.Models.Contabil;

public class PlanoConta : INotifyPropertyChanged, IDataErrorInfo
{
    public Guid     Id               { get; set; }
    public Guid     EmpresaId        { get; set; }

    private string _codigo = string.Empty;
    /// <summary>
    /// Null becomes an empty string, which the indexer then reports as missing.
    /// </summary>
    public string Codigo { get => _codigo; set => SetProperty(ref _codigo, value?.Trim() ?? ""); }

    private string _descricao = string.Empty;
    /// <summary>
    /// ToUpper uses the current culture, e.g. " caixa " is stored as "CAIXA".
    /// </summary>
    public string Descricao { get => _descricao; set => SetProperty(ref _descricao, value?.Trim().ToUpper() ?? ""); }

    private string _tipo = "ATIVO";
    public string Tipo { get => _tipo; set => SetProperty(ref _tipo, value); }

    private string _natureza = "DEVEDORA";
    public string Natureza { get => _natureza; set => SetProperty(ref _natureza, value); }

    private int _nivel = 1;
    public int Nivel { get => _nivel; set => SetProperty(ref _nivel, value); }

    private Guid? _contaPaiId;
    public Guid? ContaPaiId { get => _contaPaiId; set => SetProperty(ref _contaPaiId, value); }

    private bool _analitica;
    public bool Analitica { get => _analitica; set => SetProperty(ref _analitica, value); }

    private string? _codigoReferencial;
    public string? CodigoReferencial { get => _codigoReferencial; set => SetProperty(ref _codigoReferencial, value); }

    private bool _ativo = true;
    public bool Ativo { get => _ativo; set => SetProperty(ref _ativo, value); }

    public DateTime? CreatedAt  { get; set; }
    public DateTime? UpdatedAt  { get; set; }
    public string?   CriadoPor  { get; set; }
    public string?   AlteradoPor{ get; set; }

    public static readonly string[] Tipos     = ["ATIVO", "PASSIVO", "PATRIMONIO", "RECEITA", "DESPESA", "RESULTADO"];
    public static readonly string[] Naturezas = ["DEVEDORA", "CREDORA"];

    public string TipoNaturezaTexto => $"{Tipo} · {Natureza}";
    public string CodigoDescricao   => $"{Codigo} - {Descricao}";

    public event PropertyChangedEventHandler? PropertyChanged;
    protected void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? n = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));
    protected bool SetProperty<T>(ref T storage, T value,
        [System.Runtime.CompilerServices.CallerMemberName] string? n = null)
    {
        if (object.Equals(storage, value)) return false;
        storage = value;
        OnPropertyChanged(n);
        return true;
    }

    /// <summary>
    /// Error is always empty; only per-column messages are reported.
    /// </summary>
    public string Error => string.Empty;
    /// <summary>
    /// Any column other than Codigo or Descricao, or one that is filled, returns an empty string,
    /// which binding treats as valid.
    /// </summary>
    public string this[string col] => col switch
    {
        nameof(Codigo)    when string.IsNullOrWhiteSpace(Codigo)    => "Código é obrigatório.",
        nameof(Descricao) when string.IsNullOrWhiteSpace(Descricao) => "Descrição é obrigatória.",
        _ => string.Empty
    };
}
