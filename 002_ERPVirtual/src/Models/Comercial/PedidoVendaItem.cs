/*
 * Holds one sales-order line that raises PropertyChanged for bound views and keeps its discount,
 * total and tax amounts in step. Setting Quantidade, PrecoUnitario or PercentualDesconto runs
 * RecalcularItem, which derives ValorDesconto from the percentage. Setting ValorDesconto runs
 * RecalcularPorValorDesconto, which derives the percentage from the amount. The two methods share
 * the _recalcPorPerc and _recalcPorValor flags, so writes made during one recalculation never
 * start the other. The table limits DescontoMaximoPermitido and PrecoMinimoPermitido are assigned
 * from outside and only drive warning flags, texts and ValidarLimitesTabela; they never alter
 * prices or discounts.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace ERP.Virtual.Models.Comercial;

public class PedidoVendaItem : INotifyPropertyChanged
{
    // ═══════════════════════════════════════
    // IDENTIFICAÇÃO
    // ═══════════════════════════════════════
    public Guid Id { get; set; }
    public Guid PedidoVendaId { get; set; }

    /// <summary>
    /// The sequence label defaults to "01" and is not renumbered here.
    /// </summary>
    private string _item = "01";
    public string Item
    {
        get => _item;
        set => SetProperty(ref _item, value);
    }

    public Guid ProdutoId { get; set; }
    public string ProdutoCodigo { get; set; } = string.Empty;
    public string ProdutoNome { get; set; } = string.Empty;
    public string Unidade { get; set; } = "UN";

    // ═══════════════════════════════════════
    // QUANTIDADES
    // ═══════════════════════════════════════
    private decimal _quantidade;
    public decimal Quantidade
    {
        get => _quantidade;
        set
        {
            // SetProperty returns false for an equal value, so re-assigning the same quantity does
            // not trigger a recalculation.
            if (SetProperty(ref _quantidade, value))
                RecalcularItem();
        }
    }

    private decimal _quantidadeEntregue;
    public decimal QuantidadeEntregue
    {
        get => _quantidadeEntregue;
        set => SetProperty(ref _quantidadeEntregue, value);
    }

    private decimal _quantidadeCancelada;
    public decimal QuantidadeCancelada
    {
        get => _quantidadeCancelada;
        set => SetProperty(ref _quantidadeCancelada, value);
    }

    /// <summary>Quantidade ainda não atendida (pendente de entrega).</summary>
    public decimal QuantidadePendente => Quantidade - QuantidadeEntregue - QuantidadeCancelada;

    // ═══════════════════════════════════════
    // PREÇOS
    // ═══════════════════════════════════════
    private decimal _precoUnitario;
    public decimal PrecoUnitario
    {
        get => _precoUnitario;
        set
        {
            if (SetProperty(ref _precoUnitario, value))
                RecalcularItem();
        }
    }

    private decimal _precoTabela;
    public decimal PrecoTabela
    {
        get => _precoTabela;
        set => SetProperty(ref _precoTabela, value);
    }

    private decimal _percentualDesconto;
    public decimal PercentualDesconto
    {
        get => _percentualDesconto;
        set
        {
            // While RecalcularPorValorDesconto runs, any write arriving here is dropped, such as a
            // bound control echoing the PercentualDesconto change that method raised. This keeps
            // the percentage it computed and avoids starting a percentage-based recalculation
            // midway.
            if (_recalcPorValor) return;
            if (SetProperty(ref _percentualDesconto, value))
            {
                RecalcularItem();
                // DescontoExcedido and its text depend on the percentage, so views are told to
                // re-read them. RecalcularItem raises them again, which is harmless.
                OnPropertyChanged(nameof(DescontoExcedido));
                OnPropertyChanged(nameof(DescontoExcedidoTexto));
            }
        }
    }

    private decimal _valorDesconto;
    public decimal ValorDesconto
    {
        get => _valorDesconto;
        set
        {
            // This mirrors the percentage guard: writes arriving while RecalcularItem is updating
            // the amount are ignored.
            if (_recalcPorPerc) return;
            if (SetProperty(ref _valorDesconto, value))
            {
                // An amount change goes to the amount-based recalculation rather than
                // RecalcularItem. The typed value is kept (unless capped) and the percentage
                // follows from it.
                RecalcularPorValorDesconto();
                OnPropertyChanged(nameof(DescontoExcedido));
                OnPropertyChanged(nameof(DescontoExcedidoTexto));
            }
        }
    }

    private decimal _valorTotal;
    public decimal ValorTotal
    {
        get => _valorTotal;
        // The public setter only stores and notifies. Taxes are not recomputed from a value
        // assigned directly here, only inside the two recalculation methods.
        set => SetProperty(ref _valorTotal, value);
    }

    private decimal _descontoMaximoPermitido;
    /// <summary>Desconto máximo permitido pela tabela de preço vigente (%). ZERO = sem limite.</summary>
    public decimal DescontoMaximoPermitido
    {
        get => _descontoMaximoPermitido;
        set
        {
            // Changing a limit only refreshes the warning flags and texts; the current discount is
            // left as is.
            if (SetProperty(ref _descontoMaximoPermitido, value))
            {
                OnPropertyChanged(nameof(DescontoExcedido));
                OnPropertyChanged(nameof(DescontoExcedidoTexto));
                OnPropertyChanged(nameof(DescontoMaximoTexto));
            }
        }
    }

    private decimal _precoMinimoPermitido;
    /// <summary>Preço efetivo mínimo permitido pela tabela de preço vigente (R$). ZERO = sem limite.</summary>
    public decimal PrecoMinimoPermitido
    {
        get => _precoMinimoPermitido;
        set
        {
            if (SetProperty(ref _precoMinimoPermitido, value))
            {
                OnPropertyChanged(nameof(PrecoAbaixoMinimo));
                OnPropertyChanged(nameof(PrecoMinimoTexto));
            }
        }
    }

    /// <summary>True quando o desconto aplicado excede o máximo permitido pela tabela</summary>
    public bool DescontoExcedido => DescontoMaximoPermitido > 0 && PercentualDesconto > DescontoMaximoPermitido;

    /// <summary>True quando o preço efetivo (após desconto) é menor que o mínimo permitido</summary>
    public bool PrecoAbaixoMinimo
    {
        get
        {
            // Zero or a negative value means no minimum, so the check is skipped.
            if (PrecoMinimoPermitido <= 0) return false;
            // Worked example: PrecoUnitario 10 with PercentualDesconto 15 gives an effective price
            // of 8.50, which against a PrecoMinimoPermitido of 9 returns true.
            var precoEfetivo = PrecoUnitario * (1 - (PercentualDesconto / 100m));
            return precoEfetivo < PrecoMinimoPermitido;
        }
    }

    /// <summary>
    /// The N2 and N4 formats follow the current culture's number formatting.
    /// </summary>
    public string DescontoMaximoTexto => DescontoMaximoPermitido > 0
        ? $"Máx: {DescontoMaximoPermitido:N2}%"
        : "Sem limite";

    public string PrecoMinimoTexto => PrecoMinimoPermitido > 0
        ? $"Mín: R$ {PrecoMinimoPermitido:N4}"
        : "Sem limite";

    public string DescontoExcedidoTexto => DescontoExcedido
        ? $"⚠ Desconto {PercentualDesconto:N2}% excede o máximo de {DescontoMaximoPermitido:N2}% da tabela"
        : string.Empty;

    /// <summary>Valida limites de desconto/preço contra a tabela de preço vigente</summary>
    public List<string> ValidarLimitesTabela()
    {
        // Returns an empty list when the line is within limits, otherwise one message per breached
        // limit, so both can appear together.
        var erros = new List<string>();
        if (DescontoExcedido)
            erros.Add($"Item {Item} ({ProdutoCodigo}): Desconto {PercentualDesconto:N2}% excede máximo de {DescontoMaximoPermitido:N2}%");
        if (PrecoAbaixoMinimo)
        {
            // Uses the same effective-price formula as PrecoAbaixoMinimo so the message shows the
            // value that failed.
            var precoEfetivo = PrecoUnitario * (1 - (PercentualDesconto / 100m));
            erros.Add($"Item {Item} ({ProdutoCodigo}): Preço efetivo R$ {precoEfetivo:N4} abaixo do mínimo R$ {PrecoMinimoPermitido:N4}");
        }
        return erros;
    }

    // ═══════════════════════════════════════
    // FISCAL
    // ═══════════════════════════════════════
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

    private Guid? _tesId;
    public Guid? TesId
    {
        get => _tesId;
        set => SetProperty(ref _tesId, value);
    }

    /// <summary>
    /// Rates are percentages. Changing a rate does not recompute ValorIcms or ValorIpi until the
    /// next recalculation runs.
    /// </summary>
    private decimal _aliquotaIcms;
    public decimal AliquotaIcms
    {
        get => _aliquotaIcms;
        set => SetProperty(ref _aliquotaIcms, value);
    }

    private decimal _valorIcms;
    public decimal ValorIcms
    {
        get => _valorIcms;
        set => SetProperty(ref _valorIcms, value);
    }

    private decimal _aliquotaIpi;
    public decimal AliquotaIpi
    {
        get => _aliquotaIpi;
        set => SetProperty(ref _aliquotaIpi, value);
    }

    private decimal _valorIpi;
    public decimal ValorIpi
    {
        get => _valorIpi;
        set => SetProperty(ref _valorIpi, value);
    }

    // ═══════════════════════════════════════
    // ENTREGA
    // ═══════════════════════════════════════
    private string _armazem = "01";
    public string Armazem
    {
        get => _armazem;
        set => SetProperty(ref _armazem, value);
    }

    private DateTime? _dataEntrega;
    public DateTime? DataEntrega
    {
        get => _dataEntrega;
        set => SetProperty(ref _dataEntrega, value);
    }

    // ═══════════════════════════════════════
    // STATUS / OBS
    // ═══════════════════════════════════════
    private string _statusItem = "pendente";
    public string StatusItem
    {
        get => _statusItem;
        set => SetProperty(ref _statusItem, value);
    }

    private string? _observacao;
    public string? Observacao
    {
        get => _observacao;
        set => SetProperty(ref _observacao, value);
    }

    public DateTime? CreatedAt { get; set; }

    // ═══════════════════════════════════════
    // PROPRIEDADES CALCULADAS
    // ═══════════════════════════════════════
    public string StatusItemTexto => StatusItem switch
    {
        "pendente" => "Pendente",
        "parcial" => "Parcial",
        "atendido" => "Atendido",
        "cancelado" => "Cancelado",
        _ => StatusItem
    };

    /// <summary>
    /// These read-only strings have no setter, so the recalculation methods raise their change
    /// notifications.
    /// </summary>
    public string PrecoUnitarioFormatado => PrecoUnitario.ToString("N4");
    public string ValorTotalFormatado => ValorTotal.ToString("N2");
    public string QuantidadeFormatada => Quantidade.ToString("N4");

    // ── Seleção (UI only) ──
    public bool IsSelected { get; set; }

    // ═══════════════════════════════════════
    // RECÁLCULO
    // ═══════════════════════════════════════
    /// <summary>Guarda anti-loop: impede que RecalcularItem e RecalcularPorValorDesconto se chamem mutuamente</summary>
    private bool _recalcPorPerc;
    /// <summary>Guarda para RecalcularPorValorDesconto</summary>
    private bool _recalcPorValor;

    /// <summary>Recalcula a partir de Quantidade, PrecoUnitario, PercentualDesconto → ValorDesconto, ValorTotal</summary>
    public void RecalcularItem()
    {
        // If either recalculation is already running this call does nothing, which blocks re-entry
        // from setters fired during the update.
        if (_recalcPorPerc || _recalcPorValor) return;
        _recalcPorPerc = true;
        try
        {
            // Worked example: Quantidade 3, PrecoUnitario 10.00 and PercentualDesconto 10 give
            // subtotal 30, discount 3.00 and ValorTotal 27.00. With AliquotaIpi 5, ValorIpi is
            // 1.35.
            var subtotal = Quantidade * PrecoUnitario;
            var valorDesc = PercentualDesconto > 0
                ? Math.Round(subtotal * PercentualDesconto / 100m, 2)
                : 0;
            // Writing the field directly skips the ValorDesconto setter's guard and reverse
            // recalculation, but still raises ValorDesconto's change notification.
            SetProperty(ref _valorDesconto, valorDesc, nameof(ValorDesconto));
            // The total is rounded to 2 places and is the base for both taxes below.
            ValorTotal = Math.Round(subtotal - valorDesc, 2);

            // Taxes are recomputed from the rate; a zero rate clears ValorIpi/ValorIcms.
            ValorIpi = AliquotaIpi > 0
                ? Math.Round(ValorTotal * AliquotaIpi / 100m, 2) : 0;
            ValorIcms = AliquotaIcms > 0
                ? Math.Round(ValorTotal * AliquotaIcms / 100m, 2) : 0;

            // These computed members have no setters of their own, so views are told to re-read
            // them here.
            OnPropertyChanged(nameof(ValorTotalFormatado));
            OnPropertyChanged(nameof(PrecoUnitarioFormatado));
            OnPropertyChanged(nameof(QuantidadeFormatada));
            OnPropertyChanged(nameof(QuantidadePendente));
            OnPropertyChanged(nameof(DescontoExcedido));
            OnPropertyChanged(nameof(DescontoExcedidoTexto));
            OnPropertyChanged(nameof(PrecoAbaixoMinimo));
        }
        finally
        {
            // The flag is cleared even if the update throws, so later edits can still recalculate.
            _recalcPorPerc = false;
        }
    }

    /// <summary>Recalcula a partir de ValorDesconto → PercentualDesconto, ValorTotal</summary>
    private void RecalcularPorValorDesconto()
    {
        // Applies the same re-entry guard as RecalcularItem.
        if (_recalcPorPerc || _recalcPorValor) return;
        _recalcPorValor = true;
        try
        {
            var subtotal = Quantidade * PrecoUnitario;
            // A discount larger than the subtotal is capped to it, so the total never drops below
            // zero. For example, subtotal 30 with 40 typed stores 30, which gives 100% and a total
            // of 0.
            if (_valorDesconto > subtotal)
                SetProperty(ref _valorDesconto, subtotal, nameof(ValorDesconto));

            // The percentage keeps 4 decimals; 2.50 off a subtotal of 30 gives 8.3333. A zero
            // subtotal gives 0 and avoids dividing by zero.
            var percDesc = subtotal > 0
                ? Math.Round(_valorDesconto / subtotal * 100m, 4)
                : 0;
            // Writing the field bypasses the PercentualDesconto setter, so RecalcularItem does not
            // run and rebuild the amount from a rounded percentage.
            SetProperty(ref _percentualDesconto, percDesc, nameof(PercentualDesconto));

            // The total is built from the possibly capped amount, not from the percentage.
            ValorTotal = Math.Round(subtotal - _valorDesconto, 2);

            ValorIpi = AliquotaIpi > 0
                ? Math.Round(ValorTotal * AliquotaIpi / 100m, 2) : 0;
            ValorIcms = AliquotaIcms > 0
                ? Math.Round(ValorTotal * AliquotaIcms / 100m, 2) : 0;

            OnPropertyChanged(nameof(ValorTotalFormatado));
            OnPropertyChanged(nameof(PrecoUnitarioFormatado));
            OnPropertyChanged(nameof(QuantidadeFormatada));
            OnPropertyChanged(nameof(QuantidadePendente));
            OnPropertyChanged(nameof(DescontoExcedido));
            OnPropertyChanged(nameof(DescontoExcedidoTexto));
            OnPropertyChanged(nameof(PrecoAbaixoMinimo));
        }
        finally
        {
            _recalcPorValor = false;
        }
    }

    // ═══════════════════════════════════════
    // INotifyPropertyChanged
    // ═══════════════════════════════════════
    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// CallerMemberName supplies the property name when this is called from a setter. Other callers
    /// pass the name explicitly.
    /// </summary>
    protected void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

    /// <summary>
    /// Returns false and raises nothing when the value is equal. Setters use that result to skip
    /// recalculation and follow-up notifications.
    /// </summary>
    protected bool SetProperty<T>(ref T storage, T value, [CallerMemberName] string? propertyName = null)
    {
        if (EqualityComparer<T>.Default.Equals(storage, value)) return false;
        storage = value;
        OnPropertyChanged(propertyName);
        return true;
    }
}
