/*
 * Holds one part line of a work order, whose ValorTotal follows Quantidade × ValorUnitario rounded
 * to two decimals and is recomputed whenever either is set. Each property with a backing field
 * raises PropertyChanged when its value changes. The order's own totals pick up a new line value
 * only when the order's RecalcularValorTotal runs.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.ComponentModel.DataAnnotations;

namespace ERP.Virtual.Models.OrdemServico;

/// <summary>
/// Peça/produto usada em uma Ordem de Serviço. <see cref="BaixaEstoque"/> indica se o item
/// movimenta o estoque; <see cref="MovimentacaoEstoqueId"/> guarda a movimentação gerada.
/// </summary>
public class OrdemServicoItem : INotifyPropertyChanged
{
    public Guid Id { get; set; }
    public Guid OrdemServicoId { get; set; }
    public int Sequencia { get; set; }

    [Required]
    public Guid ProdutoId { get; set; }

    /// <summary>Transiente — para exibição na grade/impressão.</summary>
    public string? ProdutoNome { get; set; }

    /// <summary>
    /// Defaults to true for every new line.
    /// </summary>
    public bool BaixaEstoque { get; set; } = true;

    /// <summary>
    /// Starts at 1, so setting only ValorUnitario already gives a total equal to the unit price.
    /// </summary>
    private decimal _quantidade = 1m;
    public decimal Quantidade
    {
        get => _quantidade;
        set
        {
            SetProperty(ref _quantidade, value);
            // The recompute runs even when SetProperty reports no change, which leaves the same
            // total.
            RecalcularValorTotal();
        }
    }

    private decimal _valorUnitario;
    public decimal ValorUnitario
    {
        get => _valorUnitario;
        set
        {
            SetProperty(ref _valorUnitario, value);
            RecalcularValorTotal();
        }
    }

    private decimal _valorTotal;
    public decimal ValorTotal
    {
        get => _valorTotal;
        set => SetProperty(ref _valorTotal, value);
    }

    public Guid? MovimentacaoEstoqueId { get; set; }
    public DateTime? CreatedAt { get; set; }

    /// <summary>
    /// Math.Round uses banker's rounding here: 3 × 0.335 = 1.005 becomes 1.00, not 1.01.
    /// </summary>
    private void RecalcularValorTotal()
        => ValorTotal = Math.Round(Quantidade * ValorUnitario, 2);

    public event PropertyChangedEventHandler? PropertyChanged;

    protected bool SetProperty<T>(ref T storage, T value, [CallerMemberName] string? propertyName = null)
    {
        if (Equals(storage, value)) return false;
        storage = value;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        return true;
    }
}
