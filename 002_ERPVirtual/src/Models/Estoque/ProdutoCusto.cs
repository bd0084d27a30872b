/*
 * Holds a product's standard, average and last cost, with change notices on the three cost values
 * for bound editors. It also builds display text for product pickers: ProdutoDisplay pads the code
 * to six digits, e.g. 42 and "Parafuso" give "000042 - Parafuso".
 */
using System.ComponentModel;

namespace ERP.Virtual.Models.Estoque;

public class ProdutoCusto : INotifyPropertyChanged
{
    public Guid Id { get; set; }
    public Guid EmpresaId { get; set; }
    public Guid ProdutoId { get; set; }

    private decimal _custoPadrao, _custoMedio, _ultimoCusto;

    public decimal CustoPadrao
    {
        get => _custoPadrao;
        set => SetProperty(ref _custoPadrao, value);
    }

    public decimal CustoMedio
    {
        get => _custoMedio;
        set => SetProperty(ref _custoMedio, value);
    }

    public decimal UltimoCusto
    {
        get => _ultimoCusto;
        set => SetProperty(ref _ultimoCusto, value);
    }

    /// <summary>
    /// This and the other plain properties raise no change notice, so DataUltimoCustoDisplay does
    /// not refresh on its own.
    /// </summary>
    public DateTime? DataUltimoCusto { get; set; }
    public DateTime? AtualizadoEm { get; set; }

    public string ProdutoNome { get; set; } = string.Empty;
    public int ProdutoCodigo { get; set; }
    public string? ProdutoUnidade { get; set; }

    // Para exibição no ComboBox
    public string ProdutoDisplay => $"{ProdutoCodigo:D6} - {ProdutoNome}";

    /// <summary>
    /// Uses dd/MM/yyyy; a missing date shows an em dash.
    /// </summary>
    public string DataUltimoCustoDisplay =>
        DataUltimoCusto.HasValue ? DataUltimoCusto.Value.ToString("dd/MM/yyyy") : "—";

    public event PropertyChangedEventHandler? PropertyChanged;
    protected void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? name = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    protected bool SetProperty<T>(ref T field, T value, [System.Runtime.CompilerServices.CallerMemberName] string? name = null)
    {
        // Unchanged values raise no notice, so rebinding the same cost does not trigger handlers.
        if (Equals(field, value)) return false;
        field = value;
        OnPropertyChanged(name);
        return true;
    }
}
