namespace ERP.Virtual.Models.Fiscal;

/// <summary>
/// Linha de composição de uma NFS-e. O total é quantidade × valor unitário − desconto, refeito a
/// cada mudança desses três; um total lido do banco vale até a próxima mudança.
/// </summary>
public class ItemServico : ModeloObservavel
{
    private int _ordem;
    private string? _descricao;
    private decimal _quantidade = 1;
    private decimal _valorUnitario;
    private decimal _valorDesconto;
    private decimal _valorTotal;

    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid NfseId { get; set; }
    public int Ordem { get => _ordem; set => SetProperty(ref _ordem, value); }
    public string? Descricao { get => _descricao; set => SetProperty(ref _descricao, value); }

    public decimal Quantidade
    {
        get => _quantidade;
        set { if (SetProperty(ref _quantidade, value)) Recalcular(); }
    }

    public decimal ValorUnitario
    {
        get => _valorUnitario;
        set { if (SetProperty(ref _valorUnitario, value)) Recalcular(); }
    }

    public decimal ValorDesconto
    {
        get => _valorDesconto;
        set { if (SetProperty(ref _valorDesconto, value)) Recalcular(); }
    }

    public decimal ValorTotal { get => _valorTotal; set => SetProperty(ref _valorTotal, value); }

    /// <summary>
    /// Example: 2 × 150.00 − 20.00 gives 280.00.
    /// </summary>
    private void Recalcular() => ValorTotal = Math.Round(Quantidade * ValorUnitario - ValorDesconto, 2);
}
