/*
 * Holds a sales order header, its delivery address and an observable list of items, and keeps the
 * header totals in step with those items. Changes flow upward: adding or removing items, or
 * changing an item's value fields, reaches Itens_CollectionChanged or Item_PropertyChanged, which
 * call RecalcularTotais. The freight, insurance, other-costs, ICMS-ST and header discount
 * percentage setters call it too. RecalcularTotais writes each total through its setter, so bound
 * views are notified. Validar returns the first rule the order breaks as a message, and the
 * indexer gives per-field errors for IDataErrorInfo bindings.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace ERP.Virtual.Models.Comercial;

/// <summary>
/// Representa um Pedido de Venda no sistema ERP.
/// Gerado a partir de um Orçamento aprovado ou criado diretamente.
/// </summary>
public class PedidoVenda : INotifyPropertyChanged, IDataErrorInfo
{
    /// <summary>
    /// Field defaults give a new order type "N", freight "CIF", currency "BRL", status "aberto" and
    /// today's date, so an empty order already has valid codes for the lookups further down.
    /// </summary>
    private string _tipoPedido = "N";
    private string _tipoFrete = "CIF";
    private string _condicaoPagamento;
    private string _tabelaPreco;
    private string _moeda = "BRL";
    private DateTime _dataEmissao = DateTime.Today;
    private DateTime? _dataEntrega;
    private decimal _valorProdutos;
    private decimal _percentualDesconto;
    private decimal _valorDesconto;
    private decimal _valorFrete;
    private decimal _valorSeguro;
    private decimal _valorOutras;
    private decimal _valorIpi;
    private decimal _valorIcmsSt;
    private decimal _valorTotal;
    private string _status = "aberto";
    private string _observacao;
    private string _observacaoInterna;
    private string _motivoBloqueio;
    private string _motivoCancelamento;
    private string _numeroNf;
    private bool _geradoFinanceiro;
    private string _entregaCep;
    private string _entregaLogradouro;
    private string _entregaNumero;
    private string _entregaComplemento;
    private string _entregaBairro;
    private string _entregaCidade;
    private string _entregaUf;

    public Guid Id { get; set; }
    public int Numero { get; set; }
    public Guid EmpresaId { get; set; }
    public Guid ClienteId { get; set; }
    public int ClienteCodigo { get; set; }
    public string ClienteNome { get; set; } = string.Empty;
    public string ClienteCpfCnpj { get; set; }
    public Guid? VendedorId { get; set; }
    public string VendedorNome { get; set; }
    public Guid? TransportadoraId { get; set; }
    public string TransportadoraNome { get; set; }

    public string TipoPedido
    {
        get => _tipoPedido;
        set => SetProperty(ref _tipoPedido, value);
    }

    public string TipoFrete
    {
        get => _tipoFrete;
        set => SetProperty(ref _tipoFrete, value);
    }

    public string CondicaoPagamento
    {
        get => _condicaoPagamento;
        set => SetProperty(ref _condicaoPagamento, value);
    }

    public Guid? CondicaoPagamentoId { get; set; }

    public string TabelaPreco
    {
        get => _tabelaPreco;
        set => SetProperty(ref _tabelaPreco, value);
    }

    public string Moeda
    {
        get => _moeda;
        set => SetProperty(ref _moeda, value);
    }

    public DateTime DataEmissao
    {
        get => _dataEmissao;
        set => SetProperty(ref _dataEmissao, value);
    }

    public DateTime? DataEntrega
    {
        get => _dataEntrega;
        set => SetProperty(ref _dataEntrega, value);
    }

    public DateTime? DataAprovacao { get; set; }
    public DateTime? DataFaturamento { get; set; }
    public DateTime? DataCancelamento { get; set; }

    /// <summary>
    /// Written by RecalcularTotais, so this setter does not call it back; doing so would recurse.
    /// </summary>
    public decimal ValorProdutos
    {
        get => _valorProdutos;
        set => SetProperty(ref _valorProdutos, value);
    }

    /// <summary>
    /// A header-level percentage; when above zero it replaces the sum of item discounts in
    /// RecalcularTotais.
    /// </summary>
    public decimal PercentualDesconto
    {
        get => _percentualDesconto;
        set { if (SetProperty(ref _percentualDesconto, value)) RecalcularTotais(); }
    }
    /// <summary>
    /// Plain setter because RecalcularTotais assigns it; an amount set here by hand is overwritten
    /// on the next recalculation.
    /// </summary>
    public decimal ValorDesconto
    {
        get => _valorDesconto;
        set => SetProperty(ref _valorDesconto, value);
    }

    public decimal ValorFrete
    {
        get => _valorFrete;
        set { if (SetProperty(ref _valorFrete, value)) RecalcularTotais(); }
    }

    public decimal ValorSeguro
    {
        get => _valorSeguro;
        set { if (SetProperty(ref _valorSeguro, value)) RecalcularTotais(); }
    }

    public decimal ValorOutras
    {
        get => _valorOutras;
        set { if (SetProperty(ref _valorOutras, value)) RecalcularTotais(); }
    }

    /// <summary>
    /// Taken from the sum of the active items' IPI on every recalculation, so direct edits do not
    /// last.
    /// </summary>
    public decimal ValorIpi
    {
        get => _valorIpi;
        set => SetProperty(ref _valorIpi, value);
    }

    public decimal ValorIcmsSt
    {
        get => _valorIcmsSt;
        set { if (SetProperty(ref _valorIcmsSt, value)) RecalcularTotais(); }
    }

    public decimal ValorTotal
    {
        get => _valorTotal;
        set => SetProperty(ref _valorTotal, value);
    }

    // Endereço de Entrega
    public string EntregaCep
    {
        get => _entregaCep;
        set => SetProperty(ref _entregaCep, value);
    }
    public string EntregaLogradouro
    {
        get => _entregaLogradouro;
        set => SetProperty(ref _entregaLogradouro, value);
    }
    public string EntregaNumero
    {
        get => _entregaNumero;
        set => SetProperty(ref _entregaNumero, value);
    }
    public string EntregaComplemento
    {
        get => _entregaComplemento;
        set => SetProperty(ref _entregaComplemento, value);
    }
    public string EntregaBairro
    {
        get => _entregaBairro;
        set => SetProperty(ref _entregaBairro, value);
    }
    public string EntregaCidade
    {
        get => _entregaCidade;
        set => SetProperty(ref _entregaCidade, value);
    }
    public string EntregaUf
    {
        get => _entregaUf;
        set => SetProperty(ref _entregaUf, value);
    }

    public string Status
    {
        get => _status;
        set => SetProperty(ref _status, value);
    }

    public string MotivoBloqueio
    {
        get => _motivoBloqueio;
        set => SetProperty(ref _motivoBloqueio, value);
    }

    public string MotivoCancelamento
    {
        get => _motivoCancelamento;
        set => SetProperty(ref _motivoCancelamento, value);
    }

    /// <summary>
    /// Also raises NumeroNfDisplay, even when the value is unchanged, so the "—" placeholder is
    /// swapped for the number.
    /// </summary>
    public string NumeroNf
    {
        get => _numeroNf;
        set { SetProperty(ref _numeroNf, value); OnPropertyChanged(nameof(NumeroNfDisplay)); }
    }
    public bool GeradoFinanceiro
    {
        get => _geradoFinanceiro;
        set => SetProperty(ref _geradoFinanceiro, value);
    }

    public string AprovadoPor { get; set; }

    public string NumeroNfDisplay =>
        !string.IsNullOrWhiteSpace(NumeroNf) ? NumeroNf : "—";
    public string Observacao
    {
        get => _observacao;
        set => SetProperty(ref _observacao, value);
    }
    public string ObservacaoInterna
    {
        get => _observacaoInterna;
        set => SetProperty(ref _observacaoInterna, value);
    }

    public DateTime? CreatedAt { get; set; }
    public DateTime? UpdatedAt { get; set; }
    public string CriadoPor { get; set; }
    public string AlteradoPor { get; set; }

    private ObservableCollection<PedidoVendaItem> _itens = new();
    /// <summary>
    /// The initial collection is empty, so hooking only CollectionChanged is enough; item handlers
    /// attach as items are added.
    /// </summary>
    public PedidoVenda() => _itens.CollectionChanged += Itens_CollectionChanged;
    public ObservableCollection<PedidoVendaItem> Itens
    {
        get => _itens;
        // Handlers are moved from the old collection and its items to the new one before
        // recalculating, so items of a replaced list no longer drive this order's totals.
        // Assigning null is allowed and yields zero totals.
        set
        {
            if (ReferenceEquals(_itens, value)) return;
            if (_itens != null)
            {
                _itens.CollectionChanged -= Itens_CollectionChanged;
                foreach (var old in _itens) old.PropertyChanged -= Item_PropertyChanged;
            }
            if (SetProperty(ref _itens, value))
            {
                if (_itens != null)
                {
                    _itens.CollectionChanged += Itens_CollectionChanged;
                    foreach (var item in _itens) item.PropertyChanged += Item_PropertyChanged;
                }
                RecalcularTotais();
            }
        }
    }

    /// <summary>
    /// Attaches to added items and detaches from removed ones, then recalculates, keeping one
    /// subscription per item in the list.
    /// </summary>
    private void Itens_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
    {
        if (e.NewItems != null)
            foreach (PedidoVendaItem item in e.NewItems)
                item.PropertyChanged += Item_PropertyChanged;
        if (e.OldItems != null)
            foreach (PedidoVendaItem item in e.OldItems)
                item.PropertyChanged -= Item_PropertyChanged;
        RecalcularTotais();
    }

    /// <summary>
    /// Only value-bearing property names trigger a recalculation; names are compared as strings, so
    /// any item type raising these names is handled.
    /// </summary>
    private void Item_PropertyChanged(object sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(OrcamentoItem.ValorTotal)
         || e.PropertyName == nameof(OrcamentoItem.ValorDesconto)
         || e.PropertyName == nameof(OrcamentoItem.ValorIpi)
         || e.PropertyName == nameof(OrcamentoItem.Quantidade)
         || e.PropertyName == nameof(OrcamentoItem.PrecoUnitario)
         || e.PropertyName == nameof(OrcamentoItem.PercentualDesconto))
            RecalcularTotais();
    }

    /// <summary>
    /// Pads to six digits, e.g. 42 becomes "000042".
    /// </summary>
    public string NumeroFormatado => Numero.ToString("000000");

    /// <summary>
    /// Unknown codes fall back to the raw status string so nothing shows blank.
    /// </summary>
    public string StatusTexto => Status switch
    {
        "aberto" => "Aberto",
        "aprovado" => "Aprovado",
        "faturado_parcial" => "Fat. Parcial",
        "faturado_aguardando" => "Ag. SEFAZ",
        "faturado" => "Faturado",
        "cancelado" => "Cancelado",
        "bloqueado" => "Bloqueado",
        _ => Status
    };

    public string TipoPedidoTexto => TipoPedido switch
    {
        "N" => "Normal",
        "D" => "Devolução",
        "B" => "Bonificação",
        "C" => "Complemento",
        _ => TipoPedido
    };

    public string ValorTotalFormatado => ValorTotal.ToString("N2");

    public int QuantidadeItens => Itens?.Count ?? 0;

    /// <summary>
    /// Each access builds a new dictionary, so callers can modify the result without affecting
    /// others.
    /// </summary>
    public static Dictionary<string, string> TipoPedidoOptions => new()
    {
        { "N", "Normal" },
        { "D", "Devolução" },
        { "B", "Bonificação" },
        { "C", "Complemento" }
    };
    public static Dictionary<string, string> TipoFreteOptions => new()
    {
        { "CIF", "CIF (Remetente)" },
        { "FOB", "FOB (Destinatário)" },
        { "TER", "Terceiros" },
        { "SEM", "Sem Frete" }
    };
    public static Dictionary<string, string> StatusOptions => new()
    {
        { "aberto", "Aberto" },
        { "aprovado", "Aprovado" },
        { "faturado_parcial", "Fat. Parcial" },
        { "faturado_aguardando", "Ag. SEFAZ" },
        { "faturado", "Faturado" },
        { "cancelado", "Cancelado" },
        { "bloqueado", "Bloqueado" },
    };


    /// <summary>
    /// Recomputes header totals from items whose StatusItem is not "cancelado". Example: active
    /// items 2×30.00 and 4×10.00 give ValorProdutos 100.00; with PercentualDesconto 10,
    /// ValorDesconto is 10.00; adding freight 15.00 and item IPI 5.00 gives ValorTotal 110.00.
    /// </summary>
    public void RecalcularTotais()
    {
        // With no items the method resets products, discount and total and returns before the item
        // sums.
        if (Itens == null || Itens.Count == 0)
        {
            ValorProdutos = 0;
            ValorDesconto = 0;
            ValorTotal = 0;
            return;
        }
        var itensAtivos = Itens.Where(i => i.StatusItem != "cancelado").ToList();
        // Each line is rounded to two places before summing, so the header matches the per-line
        // amounts shown.
        ValorProdutos = itensAtivos.Sum(i => Math.Round(i.Quantidade * i.PrecoUnitario, 2));
        ValorIpi = itensAtivos.Sum(i => i.ValorIpi);
        // Either the header percentage on ValorProdutos or the summed item discounts is used,
        // never both.
        ValorDesconto = PercentualDesconto > 0
            ? Math.Round(ValorProdutos * PercentualDesconto / 100, 2)
            : itensAtivos.Sum(i => i.ValorDesconto);
        // ICMS-ST, freight, insurance and other costs come from the header, not from the items.
        ValorTotal = ValorProdutos - ValorDesconto + ValorFrete + ValorSeguro + ValorOutras + ValorIpi + ValorIcmsSt;
        OnPropertyChanged(nameof(ValorTotalFormatado));
        OnPropertyChanged(nameof(QuantidadeItens));
    }

    /// <summary>
    /// Returns the next two-digit item number after the highest numeric one, e.g. "01", "02", "05"
    /// give "06"; non-numeric numbers count as zero, and an empty list gives "01".
    /// </summary>
    public string ProximoItem()
    {
        if (Itens == null || Itens.Count == 0) return "01";
        int maxItem = Itens.Max(i => int.TryParse(i.Item, out var n) ? n : 0);
        return (maxItem + 1).ToString("00");
    }

    /// <summary>
    /// Checks run in order and stop at the first failure; cancelled items are exempt from the
    /// quantity and price checks.
    /// </summary>
    public (bool Valido, string Mensagem) Validar()
    {
        if (ClienteId == Guid.Empty)
            return (false, "Selecione um cliente para o pedido.");
        if (DataEmissao == default)
            return (false, "A data de emissão é obrigatória.");
        if (Itens == null || Itens.Count == 0)
            return (false, "O pedido deve ter pelo menos um item.");
        if (Itens.Any(i => i.StatusItem != "cancelado" && i.Quantidade <= 0))
            return (false, "Todos os itens devem ter quantidade maior que zero.");
        if (Itens.Any(i => i.StatusItem != "cancelado" && i.PrecoUnitario <= 0))
            return (false, "Todos os itens devem ter preço unitário maior que zero.");
        if (ValorTotal < 0)
            return (false, "O valor total do pedido não pode ser negativo.");
        return (true, string.Empty);
    }

    public event PropertyChangedEventHandler PropertyChanged;
    protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    /// <summary>
    /// Returns false and raises nothing when the value is unchanged, which lets setters skip
    /// RecalcularTotais on no-op assignments.
    /// </summary>
    protected bool SetProperty<T>(ref T storage, T value, [CallerMemberName] string propertyName = null)
    {
        if (EqualityComparer<T>.Default.Equals(storage, value)) return false;
        storage = value;
        OnPropertyChanged(propertyName);
        return true;
    }
    public string Error => string.Empty;
    /// <summary>
    /// Only ClienteId has a field-level rule; every other column reports no error.
    /// </summary>
    public string this[string columnName]
    {
        get
        {
            if (columnName == nameof(ClienteId) && ClienteId == Guid.Empty)
                return "Selecione um cliente.";
            return string.Empty;
        }
    }
}
