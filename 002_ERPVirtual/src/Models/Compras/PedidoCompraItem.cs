/*
 * Represents one purchase order line whose quantity, unit price, discount percentage and IPI
 * percentage setters recompute the discount, IPI and total amounts through RecalcularTotal.
 * ValorTotal includes IPI, and PedidoCompra.RecalcularTotais subtracts it back out when summing
 * products. Changes here do not reach the order header until that method runs.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace ERP.Virtual.Models.Compras;

public class PedidoCompraItem : INotifyPropertyChanged
{
    // ==================== IDENTIFICAÇÃO ====================
    public Guid Id { get; set; }
    public Guid PedidoCompraId { get; set; }
    public int Item { get; set; }

    // ==================== PRODUTO ====================
    public Guid ProdutoId { get; set; }
    public string ProdutoCodigo { get; set; } = string.Empty;
    public string ProdutoNome { get; set; } = string.Empty;
    public string Unidade { get; set; } = "UN";

    // ==================== QUANTIDADES ====================
    private decimal _quantidade;
    public decimal Quantidade
    {
        get => _quantidade;
        set { if (SetProperty(ref _quantidade, value)) RecalcularTotal(); }
    }

    private decimal _quantidadeRecebida;
    public decimal QuantidadeRecebida
    {
        get => _quantidadeRecebida;
        set => SetProperty(ref _quantidadeRecebida, value);
    }

    private decimal _quantidadeCancelada;
    public decimal QuantidadeCancelada
    {
        get => _quantidadeCancelada;
        set => SetProperty(ref _quantidadeCancelada, value);
    }

    /// <summary>
    /// Computed on each read and not clamped: 10 ordered, 4 received and 1 cancelled gives 5, and
    /// receiving more than was ordered yields a negative value.
    /// </summary>
    public decimal QuantidadePendente => Quantidade - QuantidadeRecebida - QuantidadeCancelada;

    // ==================== PREÇOS ====================
    private decimal _precoUnitario;
    public decimal PrecoUnitario
    {
        get => _precoUnitario;
        set { if (SetProperty(ref _precoUnitario, value)) RecalcularTotal(); }
    }

    private decimal _percentualDesconto;
    public decimal PercentualDesconto
    {
        get => _percentualDesconto;
        set { if (SetProperty(ref _percentualDesconto, value)) RecalcularTotal(); }
    }

    private decimal _valorDesconto;
    /// <summary>
    /// The public setters of ValorDesconto, ValorIpi and ValorTotal trigger no recalculation, and
    /// RecalcularTotal overwrites them the next time one of its inputs changes.
    /// </summary>
    public decimal ValorDesconto
    {
        get => _valorDesconto;
        set => SetProperty(ref _valorDesconto, value);
    }

    private decimal _percentualIpi;
    public decimal PercentualIpi
    {
        get => _percentualIpi;
        set { if (SetProperty(ref _percentualIpi, value)) RecalcularTotal(); }
    }

    private decimal _valorIpi;
    public decimal ValorIpi
    {
        get => _valorIpi;
        set => SetProperty(ref _valorIpi, value);
    }

    private decimal _valorTotal;
    public decimal ValorTotal
    {
        get => _valorTotal;
        set => SetProperty(ref _valorTotal, value);
    }

    // ==================== FISCAL ====================
    private Guid? _tesId;
    public Guid? TesId
    {
        get => _tesId;
        set => SetProperty(ref _tesId, value);
    }

    private string? _cfop;
    public string? Cfop
    {
        get => _cfop;
        set => SetProperty(ref _cfop, value);
    }

    private string? _ncm;
    public string? Ncm
    {
        get => _ncm;
        set => SetProperty(ref _ncm, value);
    }

    private string? _cstIcms;
    public string? CstIcms
    {
        get => _cstIcms;
        set => SetProperty(ref _cstIcms, value);
    }

    // ==================== DESTINO ====================
    private string _armazemDestino = "01";
    public string ArmazemDestino
    {
        get => _armazemDestino;
        set => SetProperty(ref _armazemDestino, value);
    }

    // ==================== STATUS ====================
    private string _statusItem = "aberto";
    public string StatusItem
    {
        get => _statusItem;
        // A "cancelado" value removes this line from the header's totals and validation;
        // StatusItemTexto is announced on every assignment.
        set { SetProperty(ref _statusItem, value); OnPropertyChanged(nameof(StatusItemTexto)); }
    }

    private DateTime? _dataEntregaPrevista;
    public DateTime? DataEntregaPrevista
    {
        get => _dataEntregaPrevista;
        set => SetProperty(ref _dataEntregaPrevista, value);
    }

    private string? _observacoes;
    public string? Observacoes
    {
        get => _observacoes;
        set => SetProperty(ref _observacoes, value);
    }

    public DateTime? CreatedAt { get; set; }
    public DateTime? UpdatedAt { get; set; }

    // ==================== UI ====================
    public bool IsSelected { get; set; }

    public string StatusItemTexto => StatusItem switch
    {
        "aberto" => "Aberto",
        "recebido_parcial" => "Rec. Parcial",
        "recebido" => "Recebido",
        "cancelado" => "Cancelado",
        _ => StatusItem
    };

    /// <summary>
    /// Always shows four decimals, for example 12.5 becomes 12.5000 with the current culture's
    /// separators.
    /// </summary>
    public string PrecoUnitarioFormatado => PrecoUnitario.ToString("N4");

    // ==================== MÉTODOS ====================
    private void RecalcularTotal()
    {
        // Example: 10 × 12.50 = 125; a 10% discount gives 12.50, leaving 112.50; 5% IPI is 5.625,
        // rounded to-even to 5.62, so ValorTotal is 118.12.
        var subtotal = Quantidade * PrecoUnitario;
        // Here the amount is derived only from the percentage: a zero or negative percentage
        // resets it to 0.
        ValorDesconto = PercentualDesconto > 0 ? Math.Round(subtotal * PercentualDesconto / 100m, 2) : 0;
        var totalAposDesconto = subtotal - ValorDesconto;
        // IPI is charged on the amount after the discount, not on the gross subtotal.
        ValorIpi = PercentualIpi > 0 ? Math.Round(totalAposDesconto * PercentualIpi / 100m, 2) : 0;
        ValorTotal = totalAposDesconto + ValorIpi;

        // The assignments above already notify when values change, and these calls repeat the
        // notices unconditionally. QuantidadePendente is included because it depends on
        // Quantidade.
        OnPropertyChanged(nameof(ValorDesconto));
        OnPropertyChanged(nameof(ValorIpi));
        OnPropertyChanged(nameof(ValorTotal));
        OnPropertyChanged(nameof(QuantidadePendente));
    }

    public event PropertyChangedEventHandler? PropertyChanged;
    protected void OnPropertyChanged([CallerMemberName] string? n = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));

    protected bool SetProperty<T>(ref T storage, T value, [CallerMemberName] string? n = null)
    {
        // Uses object.Equals, so value types are boxed; returns false with no notification when
        // the value is unchanged, which stops RecalcularTotal from running on repeated
        // assignments.
        if (Equals(storage, value)) return false;
        storage = value;
        OnPropertyChanged(n);
        return true;
    }
}
