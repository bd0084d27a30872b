/*
 * One debit or credit line of a journal entry, with bindable properties. Changing the account id,
 * code or description also notifies ContaDescricaoCompleta, so the combined account label
 * refreshes in bound views. Changes to Valor or Tipo raise only their own notice and do nothing to
 * the parent entry's totals. The parent must call its own recalculation for those.
 */
using System.ComponentModel;

namespace ERP.Virtual.Models.Contabil;

public class LancamentoPartida : INotifyPropertyChanged
{
    public Guid Id { get; set; }
    public Guid LancamentoId { get; set; }

    private Guid _contaId;
    /// <summary>
    /// The extra notice fires only when SetProperty returns true, that is, on a real change.
    /// </summary>
    public Guid ContaId { get => _contaId; set { if (SetProperty(ref _contaId, value)) OnPropertyChanged(nameof(ContaDescricaoCompleta)); } }

    private string _contaCodigo = string.Empty;
    public  string ContaCodigo   { get => _contaCodigo;   set { if (SetProperty(ref _contaCodigo,   value)) OnPropertyChanged(nameof(ContaDescricaoCompleta)); } }
    private string _contaDescricao = string.Empty;
    public  string ContaDescricao { get => _contaDescricao; set { if (SetProperty(ref _contaDescricao, value)) OnPropertyChanged(nameof(ContaDescricaoCompleta)); } }

    private string _tipo = "D";
    public  string Tipo { get => _tipo; set => SetProperty(ref _tipo, value); }

    private decimal _valor;
    public  decimal Valor { get => _valor; set => SetProperty(ref _valor, value); }

    private string? _historicoComplementar;
    public  string? HistoricoComplementar { get => _historicoComplementar; set => SetProperty(ref _historicoComplementar, value); }

    /// <summary>
    /// CentroCustoId is a plain auto-property and raises no change notice.
    /// </summary>
    public Guid? CentroCustoId { get; set; }

    private int _ordem;
    public  int  Ordem { get => _ordem; set => SetProperty(ref _ordem, value); }

    public DateTime? CreatedAt { get; set; }

    public string ContaDescricaoCompleta =>
        string.IsNullOrWhiteSpace(ContaCodigo) ? ContaDescricao : $"{ContaCodigo} - {ContaDescricao}";

    /// <summary>
    /// Any Tipo other than "D" reads as "Crédito".
    /// </summary>
    public string TipoTexto => Tipo == "D" ? "Débito" : "Crédito";

    public event PropertyChangedEventHandler? PropertyChanged;
    protected void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? n = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));
    protected bool SetProperty<T>(ref T storage, T value,
        [System.Runtime.CompilerServices.CallerMemberName] string? n = null)
    {
        if (object.Equals(storage, value)) return false;
        storage = value; OnPropertyChanged(n); return true;
    }
}
