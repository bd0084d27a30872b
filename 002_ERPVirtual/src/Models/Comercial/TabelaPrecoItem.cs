/*
 * Holds one product's prices within a price table, with product code, name and unit kept alongside
 * for display. PrecoVenda, PrecoMinimo and PercentualDescMax raise PropertyChanged when they
 * change. Nothing here enforces the minimum price or the discount cap against each other.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace ERP.Virtual.Models.Comercial;

public class TabelaPrecoItem : INotifyPropertyChanged
{
    public Guid Id { get; set; }
    public Guid TabelaPrecoId { get; set; }
    public Guid ProdutoId { get; set; }

    // ── Dados do produto (JOIN) ──
    public string ProdutoCodigo { get; set; } = string.Empty;
    public string ProdutoNome { get; set; } = string.Empty;
    public string Unidade { get; set; } = "UN";

    private decimal _precoVenda;
    public decimal PrecoVenda
    {
        get => _precoVenda;
        set => SetProperty(ref _precoVenda, value);
    }

    private decimal _precoMinimo;
    public decimal PrecoMinimo
    {
        get => _precoMinimo;
        set => SetProperty(ref _precoMinimo, value);
    }

    private decimal _percentualDescMax;
    public decimal PercentualDescMax
    {
        get => _percentualDescMax;
        set => SetProperty(ref _percentualDescMax, value);
    }

    public DateTime? CreatedAt { get; set; }

    // ═══════════════════════════════════════
    // PROPRIEDADES CALCULADAS
    // ═══════════════════════════════════════
    public string PrecoVendaFormatado => PrecoVenda.ToString("N4");
    /// <summary>
    /// A minimum of zero or below shows a dash. The PrecoVenda and PrecoMinimo setters notify only
    /// their own names, not these formatted texts.
    /// </summary>
    public string PrecoMinimoFormatado => PrecoMinimo > 0 ? PrecoMinimo.ToString("N4") : "—";

    // ═══════════════════════════════════════
    // INotifyPropertyChanged
    // ═══════════════════════════════════════
    public event PropertyChangedEventHandler? PropertyChanged;

    protected void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

    /// <summary>
    /// Returns false without notifying when the value is unchanged.
    /// </summary>
    protected bool SetProperty<T>(ref T storage, T value, [CallerMemberName] string? propertyName = null)
    {
        if (EqualityComparer<T>.Default.Equals(storage, value)) return false;
        storage = value;
        OnPropertyChanged(propertyName);
        return true;
    }
}
