using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace ERP.Virtual.Models.Comercial;

/// <summary>
/// Item de um documento comercial.
/// Pode estar em um OrcamentoItem, PedidoVendaItem ou NotaFiscalItem.
/// Guarda snapshot do produto no momento da negociação.
/// </summary>
public class OrcamentoItem : INotifyPropertyChanged
{
    /// <summary>
    /// These fields are written directly by the recalculation methods so that a derived value can
    /// be stored without re-entering its own setter's recalculation.
    /// </summary>
    private decimal _quantidade;
    private decimal _precoUnitario;
    private decimal _precoTabela;
    private decimal _percentualDesconto;
    private decimal _valorDesconto;
    private decimal _valorTotal;
    private string _cfop;
    private string _ncm;
    private string _cstIcms;
    private decimal _aliquotaIcms;
    private decimal _valorIcms;
    private decimal _aliquotaIpi;
    private decimal _valorIpi;
    /// <summary>
    /// New items default to warehouse "01" and item status "pendente" until set.
    /// </summary>
    private string _armazem = "01";
    private DateTime? _dataEntrega;
    private string _statusItem = "pendente";
    private string _observacao;

    public Guid Id { get; set; }
    public Guid OrcamentoId { get; set; }

    /// <summary>Número sequencial do item no documento (01, 02, 03...)</summary>
    private string _item = "01";
    public string Item
    {
        get => _item;
        set => SetProperty(ref _item, value);
    }

    /// <summary>FK → Produto.Id</summary>
    public Guid ProdutoId { get; set; }

    /// <summary>Snapshot do código do produto (denormalizado)</summary>
    public string ProdutoCodigo { get; set; } = string.Empty;

    /// <summary>Snapshot da descrição do produto (denormalizado)</summary>
    public string ProdutoNome { get; set; } = string.Empty;

    /// <summary>Snapshot da unidade de medida (UN, KG, CX, MT...)</summary>
    public string Unidade { get; set; } = "UN";

    public decimal Quantidade
    {
        get => _quantidade;
        set
        {
            // Recalculates only when the value really changed, since SetProperty returns false for
            // an equal value.
            if (SetProperty(ref _quantidade, value))
                RecalcularItem();
        }
    }

    /// <summary>Preço unitário negociado (ou COALESCE(preco_venda, preco_custo, 0) do produto)</summary>
    public decimal PrecoUnitario
    {
        get => _precoUnitario;
        set
        {
            if (SetProperty(ref _precoUnitario, value))
                RecalcularItem();
        }
    }

    /// <summary>Preço original da tabela de preços (referência para atendentes)</summary>
    public decimal PrecoTabela
    {
        get => _precoTabela;
        set => SetProperty(ref _precoTabela, value);
    }

    /// <summary>Percentual de desconto aplicado neste item (0–100)</summary>
    public decimal PercentualDesconto
    {
        get => _percentualDesconto;
        set
        {
            // While the percentage is being derived from ValorDesconto, writes from bindings are
            // ignored so the two discount fields do not keep resetting each other.
            if (_recalcPorValor) return; // Origem = ValorDesconto, evita ciclo
            if (SetProperty(ref _percentualDesconto, value))
                RecalcularItem();
        }
    }

    /// <summary>
    /// These guards mark which discount field started the current recalculation. Each recalculation
    /// clears its guard in a finally block, so an exception cannot leave the item stuck ignoring
    /// edits.
    /// </summary>
    private bool _recalcPorPerc = false;
    private bool _recalcPorValor = false;

    /// <summary>Valor monetário do desconto neste item</summary>
    public decimal ValorDesconto
    {
        get => _valorDesconto;
        set
        {
            // While ValorDesconto is being derived from the percentage, writes from bindings are
            // ignored so the derived amount is not fed back as a new input.
            if (_recalcPorPerc) return; // Origem = PercentualDesconto, evita ciclo
            if (SetProperty(ref _valorDesconto, value))
                RecalcularPorValorDesconto();
        }
    }

    /// <summary>Total do item = Qtd × PrecoUnitario - ValorDesconto</summary>
    public decimal ValorTotal
    {
        get => _valorTotal;
        set => SetProperty(ref _valorTotal, value);
    }

    /// <summary>CFOP aplicado a este item (denormalizado da operação)</summary>
    public string Cfop
    {
        get => _cfop;
        set => SetProperty(ref _cfop, value);
    }

    /// <summary>NCM do produto</summary>
    public string Ncm
    {
        get => _ncm;
        set => SetProperty(ref _ncm, value);
    }

    /// <summary>CST/CSOSN do ICMS</summary>
    public string CstIcms
    {
        get => _cstIcms;
        set => SetProperty(ref _cstIcms, value);
    }

    /// <summary>Alíquota de ICMS (%)</summary>
    public decimal AliquotaIcms
    {
        get => _aliquotaIcms;
        set => SetProperty(ref _aliquotaIcms, value);
    }

    /// <summary>Valor do ICMS calculado</summary>
    public decimal ValorIcms
    {
        get => _valorIcms;
        set => SetProperty(ref _valorIcms, value);
    }

    /// <summary>Alíquota de IPI (%)</summary>
    public decimal AliquotaIpi
    {
        get => _aliquotaIpi;
        set => SetProperty(ref _aliquotaIpi, value);
    }

    /// <summary>Valor do IPI calculado</summary>
    public decimal ValorIpi
    {
        get => _valorIpi;
        set => SetProperty(ref _valorIpi, value);
    }

    /// <summary>Código do armazém/depósito de origem</summary>
    public string Armazem
    {
        get => _armazem;
        set => SetProperty(ref _armazem, value);
    }

    /// <summary>Data de entrega específica deste item</summary>
    public DateTime? DataEntrega
    {
        get => _dataEntrega;
        set => SetProperty(ref _dataEntrega, value);
    }

    /// <summary>Status do item: pendente, parcial, atendido, cancelado</summary>
    public string StatusItem
    {
        get => _statusItem;
        set => SetProperty(ref _statusItem, value);
    }

    /// <summary>Observação específica do item</summary>
    public string Observacao
    {
        get => _observacao;
        set => SetProperty(ref _observacao, value);
    }

    /// <summary>Quantidade entregue/atendida (controle de atendimento parcial)</summary>
    public decimal QuantidadeEntregue { get; set; }

    /// <summary>Quantidade cancelada</summary>
    public decimal QuantidadeCancelada { get; set; }

    public DateTime? CreatedAt { get; set; }

    // ==============================================
    // PROPRIEDADES CALCULADAS (somente leitura)
    // ==============================================

    /// <summary>PrecoUnitario formatado para exibição</summary>
    public string PrecoUnitarioFormatado => PrecoUnitario.ToString("N2");

    /// <summary>ValorTotal formatado para exibição</summary>
    public string ValorTotalFormatado => ValorTotal.ToString("N2");

    /// <summary>Quantidade formatada para exibição</summary>
    public string QuantidadeFormatada => Quantidade.ToString("N3");

    /// <summary>Flag de seleção para UI (checkbox na grid de itens)</summary>
    public bool IsSelected { get; set; }

    // ==============================================
    // MÉTODOS
    // ==============================================

    /// <summary>
    /// Recalcula o valor total do item:
    /// ValorTotal = Quantidade × PrecoUnitario - ValorDesconto
    /// ValorDesconto = Qtd × PrecoUnit × PercentualDesconto / 100
    /// </summary>
    public void RecalcularItem()
    {
        // Returns at once if any recalculation is already running. The percentage is the input
        // here, so the _recalcPorPerc guard is set.
        if (_recalcPorPerc || _recalcPorValor) return; // evita loop circular
        _recalcPorPerc = true;
        try
        {
            decimal bruto = Quantidade * PrecoUnitario;
            // Example: 3 × 10.00 = 30.00 gross at 15% gives a discount of 4.50 and a total of
            // 25.50. A zero or negative percentage gives no discount at all.
            decimal desconto = PercentualDesconto > 0
                ? Math.Round(bruto * PercentualDesconto / 100, 2)
                : 0;
            // Writes the backing field directly so the ValorDesconto setter does not treat this as
            // a user entry. Change notification is still raised.
            SetProperty(ref _valorDesconto, desconto, nameof(ValorDesconto));
            ValorTotal = Math.Round(bruto - desconto, 2);

            // Recalcular IPI sobre o valor total do item
            ValorIpi = AliquotaIpi > 0
                ? Math.Round(ValorTotal * AliquotaIpi / 100, 2) : 0;

            // Recalcular ICMS sobre o valor total do item
            ValorIcms = AliquotaIcms > 0
                ? Math.Round(ValorTotal * AliquotaIcms / 100, 2) : 0;

            // The formatted properties have no setters, so the UI refreshes them only through
            // these explicit notifications.
            OnPropertyChanged(nameof(ValorTotalFormatado));
            OnPropertyChanged(nameof(PrecoUnitarioFormatado));
            OnPropertyChanged(nameof(QuantidadeFormatada));
        }
        finally
        {
            _recalcPorPerc = false;
        }
    }

    /// <summary>
    /// Recalcula o percentual a partir do valor de desconto informado
    /// (limitado ao valor bruto do item).
    /// </summary>
    private void RecalcularPorValorDesconto()
    {
        // The amount is the input here, so the _recalcPorValor guard is set. This blocks
        // percentage writes until the finally block clears it.
        if (_recalcPorPerc || _recalcPorValor) return;
        _recalcPorValor = true;
        try
        {
            decimal bruto = Quantidade * PrecoUnitario;
            // The discount is capped at the gross value. On a gross of 30.00, an entry of 40.00
            // becomes 30.00, which gives 100% and a total of 0.
            if (_valorDesconto > bruto)
                SetProperty(ref _valorDesconto, bruto, nameof(ValorDesconto));
            // The percentage keeps 4 decimals so that it reproduces the entered amount closely.
            // 4.50 on 30.00 gives 15.0000. A zero gross gives 0% and avoids dividing by zero.
            decimal perc = bruto > 0
                ? Math.Round(_valorDesconto / bruto * 100, 4)
                : 0;
            SetProperty(ref _percentualDesconto, perc, nameof(PercentualDesconto));
            ValorTotal = Math.Round(bruto - _valorDesconto, 2);

            ValorIpi = AliquotaIpi > 0
                ? Math.Round(ValorTotal * AliquotaIpi / 100, 2) : 0;
            ValorIcms = AliquotaIcms > 0
                ? Math.Round(ValorTotal * AliquotaIcms / 100, 2) : 0;

            OnPropertyChanged(nameof(ValorTotalFormatado));
            OnPropertyChanged(nameof(PrecoUnitarioFormatado));
            OnPropertyChanged(nameof(QuantidadeFormatada));
        }
        finally
        {
            _recalcPorValor = false;
        }
    }

    public event PropertyChangedEventHandler PropertyChanged;
    protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    protected bool SetProperty<T>(ref T storage, T value, [CallerMemberName] string propertyName = null)
    {
        // Equal values raise no notification and return false. Callers rely on this to skip
        // recalculation.
        if (EqualityComparer<T>.Default.Equals(storage, value)) return false;
        storage = value;
        OnPropertyChanged(propertyName);
        return true;
    }
}
