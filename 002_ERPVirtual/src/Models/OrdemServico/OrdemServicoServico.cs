/*
 * Holds one labor line of a work order and follows the same pattern as the part line: ValorTotal
 * is Quantidade × ValorUnitario rounded to two decimals, recomputed whenever either is set, and
 * changes raise PropertyChanged. The line has no product or stock link. The order's totals pick up
 * changes only through its RecalcularValorTotal.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.ComponentModel.DataAnnotations;

namespace ERP.Virtual.Models.OrdemServico;

/// <summary>Mão de obra/serviço prestado em uma Ordem de Serviço (sem estoque).</summary>
public class OrdemServicoServico : INotifyPropertyChanged
{
    public Guid Id { get; set; }
    public Guid OrdemServicoId { get; set; }
    public int Sequencia { get; set; }

    /// <summary>
    /// Nullable, so a line can exist with only a Descricao.
    /// </summary>
    public Guid? ServicoId { get; set; }

    /// <summary>
    /// These attributes take effect only where data-annotation validation is run on this object;
    /// this class has no IDataErrorInfo indexer of its own.
    /// </summary>
    [Required(ErrorMessage = "A descrição do serviço é obrigatória.")]
    [StringLength(200)]
    public string Descricao { get; set; } = string.Empty;

    private decimal _quantidade = 1m;
    public decimal Quantidade
    {
        get => _quantidade;
        set
        {
            SetProperty(ref _quantidade, value);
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

    public DateTime? CreatedAt { get; set; }

    /// <summary>
    /// Example: quantity 2 at 45.50 gives 91.00; midpoints use banker's rounding.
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
