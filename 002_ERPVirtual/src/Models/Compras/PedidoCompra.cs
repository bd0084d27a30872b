/*
 * Holds a purchase order header with supplier, carrier, dates, charges, status and line items, for
 * binding to a UI. Item values reach the header only through RecalcularTotais. That method sums
 * the items that are not cancelled and rewrites the stored product, discount, IPI and grand
 * totals, so callers need to run it after editing Itens or their prices. Changing
 * PercentualDesconto triggers that recalculation. The freight, insurance, other-charges and
 * discount-amount setters only announce ValorTotal, which keeps its stored value until
 * RecalcularTotais runs. Validar and the IDataErrorInfo indexer report supplier and item errors,
 * and the option dictionaries map stored codes to labels.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace ERP.Virtual.Models.Compras;

public class PedidoCompra : INotifyPropertyChanged, IDataErrorInfo
{
    // ==================== IDENTIFICAÇÃO ====================
    public Guid Id { get; set; }
    public int Numero { get; set; }
    public Guid EmpresaId { get; set; }
    /// <summary>
    /// Pads to six digits, so 42 reads "000042"; numbers with more digits are shown in full.
    /// </summary>
    public string NumeroFormatado => Numero.ToString("000000");

    // ==================== FORNECEDOR ====================
    private Guid _fornecedorId;
    public Guid FornecedorId
    {
        get => _fornecedorId;
        set => SetProperty(ref _fornecedorId, value);
    }

    private int _fornecedorCodigo;
    public int FornecedorCodigo
    {
        get => _fornecedorCodigo;
        set => SetProperty(ref _fornecedorCodigo, value);
    }

    private string _fornecedorNome = string.Empty;
    public string FornecedorNome
    {
        get => _fornecedorNome;
        set => SetProperty(ref _fornecedorNome, value);
    }

    private string _fornecedorCpfCnpj = null!;
    public string FornecedorCpfCnpj
    {
        get => _fornecedorCpfCnpj;
        set => SetProperty(ref _fornecedorCpfCnpj, value);
    }

    // ==================== COMPRADOR ====================
    private string _comprador = null!;
    public string Comprador
    {
        get => _comprador;
        // Names that are not blank are stored upper-cased with invariant rules; null, empty or
        // whitespace-only input is stored exactly as given.
        set => SetProperty(ref _comprador, string.IsNullOrWhiteSpace(value) ? value : value.ToUpperInvariant());
    }

    // ==================== TRANSPORTADORA ====================
    private Guid? _transportadoraId;
    public Guid? TransportadoraId
    {
        get => _transportadoraId;
        set => SetProperty(ref _transportadoraId, value);
    }

    private string? _transportadoraNome;
    public string? TransportadoraNome
    {
        get => _transportadoraNome;
        set => SetProperty(ref _transportadoraNome, value);
    }

    // ==================== TIPO / NATUREZA ====================
    private string _tipoPedido = "N";
    public string TipoPedido
    {
        get => _tipoPedido;
        set => SetProperty(ref _tipoPedido, value);
    }

    private string _tipoFrete = "CIF";
    public string TipoFrete
    {
        get => _tipoFrete;
        set => SetProperty(ref _tipoFrete, value);
    }

    private string? _condicaoPagamento;
    public string? CondicaoPagamento
    {
        get => _condicaoPagamento;
        set => SetProperty(ref _condicaoPagamento, value);
    }

    private string _moeda = "BRL";
    public string Moeda
    {
        get => _moeda;
        set => SetProperty(ref _moeda, value);
    }

    // ==================== DATAS ====================
    private DateTime _dataEmissao = DateTime.Today;
    /// <summary>
    /// Defaults to the construction date, taken from DateTime.Today with no time part.
    /// </summary>
    public DateTime DataEmissao
    {
        get => _dataEmissao;
        set => SetProperty(ref _dataEmissao, value);
    }

    private DateTime? _dataEntrega;
    public DateTime? DataEntrega
    {
        get => _dataEntrega;
        set => SetProperty(ref _dataEntrega, value);
    }

    private DateTime? _dataNecessidade;
    public DateTime? DataNecessidade
    {
        get => _dataNecessidade;
        set => SetProperty(ref _dataNecessidade, value);
    }

    public DateTime? DataAprovacao { get; set; }
    public DateTime? DataRecebimento { get; set; }
    public DateTime? DataCancelamento { get; set; }

    // ==================== VALORES ====================
    public decimal ValorProdutos { get; set; }

    private decimal _percentualDesconto;
    public decimal PercentualDesconto
    {
        get => _percentualDesconto;
        // A new percentage recomputes ValorDesconto from ValorProdutos inside RecalcularTotais; a
        // zero percentage leaves the current ValorDesconto in place, so an amount typed directly
        // survives.
        set { if (SetProperty(ref _percentualDesconto, value)) RecalcularTotais(); }
    }

    private decimal _valorDesconto;
    public decimal ValorDesconto
    {
        get => _valorDesconto;
        set { if (SetProperty(ref _valorDesconto, value)) OnPropertyChanged(nameof(ValorTotal)); }
    }

    private decimal _valorFrete;
    public decimal ValorFrete
    {
        get => _valorFrete;
        set { if (SetProperty(ref _valorFrete, value)) OnPropertyChanged(nameof(ValorTotal)); }
    }

    private decimal _valorSeguro;
    public decimal ValorSeguro
    {
        get => _valorSeguro;
        set { if (SetProperty(ref _valorSeguro, value)) OnPropertyChanged(nameof(ValorTotal)); }
    }

    private decimal _valorOutras;
    public decimal ValorOutras
    {
        get => _valorOutras;
        set { if (SetProperty(ref _valorOutras, value)) OnPropertyChanged(nameof(ValorTotal)); }
    }

    public decimal ValorIpi { get; set; }
    public decimal ValorIcmsSt { get; set; }
    /// <summary>
    /// Written by RecalcularTotais; a direct assignment raises no notification and is overwritten
    /// on the next recalculation.
    /// </summary>
    public decimal ValorTotal { get; set; }

    // ==================== STATUS ====================
    private string _status = "aberto";
    public string Status
    {
        get => _status;
        // StatusTexto is announced on every assignment, even when SetProperty found no change.
        set { SetProperty(ref _status, value); OnPropertyChanged(nameof(StatusTexto)); }
    }

    private string? _motivoBloqueio;
    public string? MotivoBloqueio
    {
        get => _motivoBloqueio;
        set => SetProperty(ref _motivoBloqueio, value);
    }

    private string? _motivoCancelamento;
    public string? MotivoCancelamento
    {
        get => _motivoCancelamento;
        set => SetProperty(ref _motivoCancelamento, value);
    }

    public string? NumeroNf { get; set; }
    public bool GeradoFinanceiro { get; set; }
    public bool GeradoEstoque { get; set; }
    public string? AprovadoPor { get; set; }

    // ==================== OBSERVAÇÕES ====================
    private string? _observacoes;
    public string? Observacoes
    {
        get => _observacoes;
        set => SetProperty(ref _observacoes, value);
    }

    private string? _observacoesInternas;
    public string? ObservacoesInternas
    {
        get => _observacoesInternas;
        set => SetProperty(ref _observacoesInternas, value);
    }

    // ==================== AUDITORIA ====================
    public DateTime? CreatedAt { get; set; }
    public DateTime? UpdatedAt { get; set; }
    public string? CriadoPor { get; set; }
    public string? AlteradoPor { get; set; }

    // ==================== ITENS ====================
    private ObservableCollection<PedidoCompraItem> _itens = new();
    public ObservableCollection<PedidoCompraItem> Itens
    {
        get => _itens;
        set => SetProperty(ref _itens, value);
    }

    // ==================== COMPUTED ====================
    public string StatusTexto => Status switch
    {
        "aberto" => "Aberto",
        "aprovado" => "Aprovado",
        "recebido_parcial" => "Rec. Parcial",
        "recebido" => "Recebido",
        "cancelado" => "Cancelado",
        "bloqueado" => "Bloqueado",
        _ => Status
    };

    public string TipoPedidoTexto => TipoPedido switch
    {
        "N" => "Normal",
        "D" => "Devolução",
        "I" => "Importação",
        "C" => "Consignação",
        _ => TipoPedido
    };

    /// <summary>
    /// Each options property builds a new dictionary on every read, so callers can modify the
    /// result without affecting other readers.
    /// </summary>
    public static Dictionary<string, string> TipoPedidoOptions => new()
    {
        ["N"] = "Normal",
        ["D"] = "Devolução",
        ["I"] = "Importação",
        ["C"] = "Consignação"
    };

    public static Dictionary<string, string> TipoFreteOptions => new()
    {
        ["CIF"] = "CIF (Remetente)",
        ["FOB"] = "FOB (Destinatário)",
        ["TER"] = "Terceiros",
        ["SEM"] = "Sem Frete"
    };

    public static Dictionary<string, string> StatusOptions => new()
    {
        ["aberto"] = "Aberto",
        ["aprovado"] = "Aprovado",
        ["recebido_parcial"] = "Rec. Parcial",
        ["recebido"] = "Recebido",
        ["cancelado"] = "Cancelado",
        ["bloqueado"] = "Bloqueado"
    };

    // ==================== MÉTODOS ====================
    public void RecalcularTotais()
    {
        // Items whose StatusItem is "cancelado" contribute nothing to any total; items with any
        // other status count.
        var itensAtivos = Itens.Where(i => i.StatusItem != "cancelado").ToList();
        // Item IPI is already inside each item's ValorTotal and is added once in ValorTotal below.
        ValorProdutos = itensAtivos.Sum(i => i.ValorTotal - i.ValorIpi);
        ValorIpi = itensAtivos.Sum(i => i.ValorIpi);

        if (PercentualDesconto > 0)
            ValorDesconto = Math.Round(ValorProdutos * PercentualDesconto / 100m, 2);

        // Example: one item of 1,100 including 100 of IPI gives 1,000 of products; with a 5%
        // discount (50) and 20 of freight the total is 1,000 - 50 + 20 + 100 = 1,070.
        ValorTotal = ValorProdutos - ValorDesconto + ValorFrete + ValorSeguro + ValorOutras + ValorIpi + ValorIcmsSt;

        // The auto-properties raise nothing themselves, and the discount notice above came before
        // the final total, so these re-announce all four values once they are settled.
        OnPropertyChanged(nameof(ValorProdutos));
        OnPropertyChanged(nameof(ValorDesconto));
        OnPropertyChanged(nameof(ValorIpi));
        OnPropertyChanged(nameof(ValorTotal));
    }

    /// <summary>
    /// Returns null when valid, otherwise the first failing rule's message; cancelled items are
    /// ignored both for the at-least-one-item rule and for the positive-quantity rule.
    /// </summary>
    public string? Validar()
    {
        if (FornecedorId == Guid.Empty)
            return "Fornecedor é obrigatório.";
        if (!Itens.Any(i => i.StatusItem != "cancelado"))
            return "Adicione pelo menos um item.";
        if (Itens.Any(i => i.StatusItem != "cancelado" && i.Quantidade <= 0))
            return "Todos os itens devem ter quantidade maior que zero.";
        return null;
    }

    public event PropertyChangedEventHandler? PropertyChanged;
    protected void OnPropertyChanged([CallerMemberName] string? n = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));

    protected bool SetProperty<T>(ref T storage, T value, [CallerMemberName] string? n = null)
    {
        // Uses object.Equals, so value types are boxed and two nulls count as equal; returns false
        // with no notification when unchanged.
        if (Equals(storage, value)) return false;
        storage = value;
        OnPropertyChanged(n);
        return true;
    }

    public string Error => string.Empty;

    /// <summary>
    /// Only FornecedorId is checked per column; every other column name, and Error, report no
    /// error.
    /// </summary>
    public string this[string col]
    {
        get
        {
            if (col == nameof(FornecedorId) && FornecedorId == Guid.Empty)
                return "Fornecedor é obrigatório.";
            return string.Empty;
        }
    }
}
