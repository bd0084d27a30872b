/*
 * A journal entry with bindable header fields and an observable list of debit and credit lines.
 * Each setter goes through SetProperty, which raises PropertyChanged only when the value actually
 * changes. TotalDebito, TotalCredito and Balanceado are recomputed from Partidas on every read but
 * never announce themselves. Code that adds, removes or edits lines must therefore call
 * RecalcularTotais, or bound views keep showing stale totals.
 */
using System.ComponentModel;
using System.Collections.ObjectModel;

namespace ERP.Virtual.Models.Contabil;

public class LancamentoContabil : INotifyPropertyChanged
{
    public Guid Id { get; set; }
    public Guid EmpresaId { get; set; }

    private int _numero;
    public int Numero        { get => _numero;        set => SetProperty(ref _numero,        value); }

    private DateTime _dataLancamento    = DateTime.Today;
    public  DateTime DataLancamento     { get => _dataLancamento;    set => SetProperty(ref _dataLancamento,    value); }

    private DateTime _dataCompetencia   = DateTime.Today;
    public  DateTime DataCompetencia    { get => _dataCompetencia;   set => SetProperty(ref _dataCompetencia,   value); }

    private string _historico = string.Empty;
    public  string Historico     { get => _historico;  set => SetProperty(ref _historico,  value); }

    private string _origem = "MANUAL";
    public  string Origem        { get => _origem;     set => SetProperty(ref _origem,     value); }

    private string? _documentoTipo;
    public  string? DocumentoTipo   { get => _documentoTipo;   set => SetProperty(ref _documentoTipo,   value); }

    private string? _documentoNumero;
    public  string? DocumentoNumero { get => _documentoNumero; set => SetProperty(ref _documentoNumero, value); }

    private decimal _valorTotal;
    public  decimal ValorTotal   { get => _valorTotal; set => SetProperty(ref _valorTotal, value); }

    private bool _conferido;
    public  bool   Conferido     { get => _conferido;  set => SetProperty(ref _conferido,  value); }

    /// <summary>
    /// StatusTexto shows "Ativo" only for exactly "ativo"; any other value, not just a cancel code,
    /// shows as "Cancelado".
    /// </summary>
    private string _status = "ativo";
    public  string Status        { get => _status;     set => SetProperty(ref _status,     value); }

    private string? _observacoes;
    public  string? Observacoes  { get => _observacoes; set => SetProperty(ref _observacoes, value); }

    public DateTime? CreatedAt    { get; set; }
    public DateTime? UpdatedAt    { get; set; }
    public string?   CriadoPor    { get; set; }
    public string?   AlteradoPor  { get; set; }
    public Guid?     BaixaId      { get; set; }
    public Guid?     OrigemId     { get; set; }

    private ObservableCollection<LancamentoPartida> _partidas = new();
    /// <summary>
    /// Assigning a new collection notifies Partidas, but adding or removing items raises only the
    /// collection's own events, not the computed totals.
    /// </summary>
    public ObservableCollection<LancamentoPartida> Partidas
    {
        get => _partidas;
        set => SetProperty(ref _partidas, value);
    }

    // Computados
    public decimal TotalDebito  => Partidas.Where(p => p.Tipo == "D").Sum(p => p.Valor);
    /// <summary>
    /// Tipo is compared case-sensitively, so a line with "d" or any value other than "D" or "C"
    /// counts toward neither total.
    /// </summary>
    public decimal TotalCredito => Partidas.Where(p => p.Tipo == "C").Sum(p => p.Valor);
    /// <summary>
    /// An entry with no lines or zero debits is never balanced. For example, debits 100 and credits
    /// 100 give true, while debits 0 and credits 0 give false.
    /// </summary>
    public bool    Balanceado   => TotalDebito > 0 && TotalDebito == TotalCredito;
    public string  StatusTexto  => Status == "ativo" ? "Ativo" : "Cancelado";

    /// <summary>
    /// These three values have no backing field to trigger a notice, so this must be called after
    /// any change to the lines or their amounts.
    /// </summary>
    public void RecalcularTotais()
    {
        OnPropertyChanged(nameof(TotalDebito));
        OnPropertyChanged(nameof(TotalCredito));
        OnPropertyChanged(nameof(Balanceado));
    }

    public event PropertyChangedEventHandler? PropertyChanged;
    protected void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? n = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));
    protected bool SetProperty<T>(ref T storage, T value,
        [System.Runtime.CompilerServices.CallerMemberName] string? n = null)
    {
        // object.Equals handles null on either side and suppresses the notice when nothing
        // changed.
        if (object.Equals(storage, value)) return false;
        storage = value;
        // n is filled by CallerMemberName with the calling property's name, so each setter needs
        // no string literal.
        OnPropertyChanged(n);
        return true;
    }
}
