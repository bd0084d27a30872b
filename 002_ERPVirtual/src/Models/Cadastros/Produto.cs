/*
 * Holds one product record for the ERP screens, with identification, Brazilian fiscal codes,
 * units, prices, stock, dimensions, production, e-commerce and ANVISA data. Nearly every property
 * stores through a private backing field and SetProperty, which skips unchanged values and
 * otherwise raises PropertyChanged so bound views refresh. Most text setters first pass through
 * Upper, so stored strings come back upper-cased. Changing PrecoVenda or PrecoCusto recomputes
 * MargemLucro, and changing IsAtivo also announces StatusTexto. The setters do not enforce the
 * validation attributes; they are checked only when a caller asks the IDataErrorInfo indexer about
 * one property by name.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Runtime.CompilerServices;

namespace ERP.Virtual.Models.Cadastros;

/// <summary>
/// Implements change notification and per-property error lookup itself, without a base class, so
/// one instance can be bound directly to edit forms and list rows.
/// </summary>
public class Produto : INotifyPropertyChanged, IDataErrorInfo
{
    // ── Backing fields para propriedades com lógica ──
    private string _nome = string.Empty;
    private string? _descricao;
    private string? _descricaoReduzida;
    private string? _descricaoDetalhada;
    private string? _unidadeMedida;
    private string? _grupo;
    private string? _subgrupo;
    private string? _marca;
    private string? _modelo;
    private string? _referencia;
    private string? _codigoBarras;
    private string? _codigoProduto;
    private string? _filial;
    private string? _tipoProduto;
    private string? _familia;
    private string? _fabricante;
    private string? _localizacao;
    private string? _armazemPadrao;

    // Fiscal
    private string? _ncm;
    private string? _cest;
    private string? _origemMercadoria;
    private string? _generoNcm;
    private string? _classificacaoFiscal;
    private string? _codigoServico;
    private string? _codigoAnp;
    private string? _descricaoAnp;
    private decimal _percentualGlp;
    private decimal _percentualGasNacional;
    private decimal _percentualGasImportado;
    private decimal _valorPartida;
    private decimal _basePisSt;
    private decimal _aliquotaPisSt;
    private decimal _baseCofinsSt;
    private decimal _aliquotaCofinsSt;
    private decimal _ipiValorFixo;
    private string? _cstIpiEntrada;
    private string? _cstIpiSaida;
    private string? _beneficioFiscalRedBc;
    private decimal _creditoPresumido;
    private string? _indEscala;
    private string? _cnpjFabricante;
    private decimal _precoMaximoConsumidor;
    private string? _motivoIsencao;
    private string? _numeroFci;

    // Unidades de Medida
    private string? _unidadeMedidaEntrada;
    private string? _unidadeMedidaTributavel;
    /// <summary>
    /// Taxable quantity and conversion factor start at 1 rather than 0, so a new product converts
    /// units one-to-one until edited; nothing in this class uses them in arithmetic.
    /// </summary>
    private decimal _qtdTributavel = 1;
    private decimal _fatorConversao = 1;

    // Preços
    private decimal _precoVenda;
    private decimal _precoCusto;
    private decimal _margemLucro;
    private decimal _ultimoCusto;
    private decimal _custoPadrao;
    private decimal _precoVenda2;
    private decimal _precoVenda3;
    private decimal _precoMaximo;
    private decimal _markup;
    private decimal _percentualComissao;
    private decimal _descontoMaximo;
    private string? _tabelaPreco;

    // Estoque
    private decimal _estoqueAtual;
    private decimal _estoqueMinimo;
    private decimal _estoqueMaximo;
    private decimal _estoqueSeguranca;
    private decimal _estoqueReservado;
    private decimal _estoqueTransito;
    private decimal _estoqueTerceiros;
    private decimal _estoqueEmPoder;
    private decimal _pontoPedido;
    private decimal _loteEconomico;
    private int _leadTime;
    /// <summary>
    /// Stock control and sale availability start enabled on a new instance, while lot, serial and
    /// expiry tracking start disabled.
    /// </summary>
    private bool _controlaEstoque = true;
    private bool _permiteVendaSemEstoque;
    private bool _produtoAtivoVenda = true;
    private bool _controlaLote;
    private bool _controlaSerie;
    private bool _controlaValidade;
    private int _diasValidade;
    private int _diasAlertaValidade;

    // Dimensões
    private decimal _peso;
    private decimal _largura;
    private decimal _altura;
    private decimal _profundidade;
    private decimal _pesoLiquido;
    private decimal _pesoBruto;
    private decimal _comprimento;
    private decimal _volume;
    /// <summary>
    /// Units per package also defaults to 1 instead of 0.
    /// </summary>
    private decimal _qtdPorEmbalagem = 1;
    private string? _tipoEmbalagem;

    // PCP / Produção
    private string? _tipoItemMrp;
    private bool _itemFantasma;
    private decimal _tempoPadraoProducao;
    private decimal _loteMinimoProducao;
    private decimal _loteMultiploProducao;
    private string? _centroCustoProducao;
    private string? _recursoPadrao;
    private string? _roteiroPadrao;

    // E-commerce
    private bool _disponivelEcommerce;
    private string? _skuEcommerce;
    private string? _palavrasChave;
    private string? _codigoIntegracao;

    // ANVISA
    private bool _produtoControlado;
    private string? _registroAnvisa;
    private DateTime? _validadeRegistroAnvisa;
    private string? _motivoIsencaoAnvisa;
    private string? _codigoSngpc;
    private string? _listaControlado;

    // Status
    public string Status { get; set; } = "ativo";
    /// <summary>
    /// The Status string above is a plain auto-property: it raises no change event and is not kept
    /// in step with _isAtivo, which starts true and drives StatusTexto.
    /// </summary>
    private bool _isAtivo = true;
    private bool _bloqueado;
    private string? _motivoBloqueio;

    // Auditoria
    private string? _observacoes;

    // Grupo / Subgrupo
    private string? _grupoCodigo;
    private string? _grupoDescricao;
    private string? _subgrupoCodigo;
    private string? _subgrupoDescricao;

    // UI
    private bool _isSelected;

    // ═══════════════════════════════════════════
    //  HELPERS
    // ═══════════════════════════════════════════
    private static string? Upper(string? v) => !string.IsNullOrWhiteSpace(v) ? v.ToUpperInvariant() : v;

    // ═══════════════════════════════════════════
    //  IDENTIFICAÇÃO
    // ═══════════════════════════════════════════
    public Guid Id { get; set; }
    /// <summary>
    /// Codigo is the numeric code used by CodigoDisplay and ToString; like Id and EmpresaId it is a
    /// plain auto-property with no change notification.
    /// </summary>
    public int Codigo { get; set; }
    public Guid EmpresaId { get; set; }

    /// <summary>
    /// Links to related records are nullable Guids where null means no link; they are stored
    /// independently of the text fields Grupo, Subgrupo and the group code and description pairs.
    /// </summary>
    public Guid? CategoriaId { get; set; }
    public Guid? FornecedorId { get; set; }
    public Guid? GrupoId { get; set; }
    public Guid? SubgrupoId { get; set; }

    /// <summary>
    /// The setter upper-cases the name and turns null into an empty string, so Nome is never null.
    /// An empty or blank name fails Required, and a name shorter than 2 or longer than 200
    /// characters fails StringLength, but only when the indexer is asked about Nome. Example:
    /// setting "parafuso m6" stores "PARAFUSO M6".
    /// </summary>
    [Required(ErrorMessage = "O Nome é obrigatório.")]
    [StringLength(200, MinimumLength = 2)]
    public string Nome { get => _nome; set => SetProperty(ref _nome, Upper(value) ?? string.Empty); }

    /// <summary>
    /// Upper returns null, empty and whitespace-only input unchanged and upper-cases anything else
    /// with the invariant culture, so "  " is stored as "  " while "caixa" becomes "CAIXA".
    /// SetProperty compares the upper-cased value, so re-entering the same text in a different case
    /// raises no change event.
    /// </summary>
    public string? Descricao { get => _descricao; set => SetProperty(ref _descricao, Upper(value)); }
    /// <summary>
    /// The StringLength limits here and below are metadata only: a setter accepts text of any
    /// length, and a limit only surfaces as an error message through the indexer.
    /// </summary>
    [StringLength(100)] public string? DescricaoReduzida { get => _descricaoReduzida; set => SetProperty(ref _descricaoReduzida, Upper(value)); }
    public string? DescricaoDetalhada { get => _descricaoDetalhada; set => SetProperty(ref _descricaoDetalhada, Upper(value)); }
    [StringLength(2)] public string? TipoProduto { get => _tipoProduto; set => SetProperty(ref _tipoProduto, Upper(value)); }
    [StringLength(6)] public string? UnidadeMedida { get => _unidadeMedida; set => SetProperty(ref _unidadeMedida, Upper(value)); }
    [StringLength(20)] public string? Grupo { get => _grupo; set => SetProperty(ref _grupo, Upper(value)); }
    [StringLength(20)] public string? Subgrupo { get => _subgrupo; set => SetProperty(ref _subgrupo, Upper(value)); }
    [StringLength(100)] public string? Marca { get => _marca; set => SetProperty(ref _marca, Upper(value)); }
    [StringLength(100)] public string? Modelo { get => _modelo; set => SetProperty(ref _modelo, Upper(value)); }
    [StringLength(50)] public string? Referencia { get => _referencia; set => SetProperty(ref _referencia, Upper(value)); }
    [StringLength(50)] public string? CodigoBarras { get => _codigoBarras; set => SetProperty(ref _codigoBarras, Upper(value)); }
    [StringLength(30)] public string? CodigoProduto { get => _codigoProduto; set => SetProperty(ref _codigoProduto, Upper(value)); }
    [StringLength(4)] public string? Filial { get => _filial; set => SetProperty(ref _filial, Upper(value)); }
    [StringLength(20)] public string? Familia { get => _familia; set => SetProperty(ref _familia, Upper(value)); }
    [StringLength(100)] public string? Fabricante { get => _fabricante; set => SetProperty(ref _fabricante, Upper(value)); }
    [StringLength(50)] public string? Localizacao { get => _localizacao; set => SetProperty(ref _localizacao, Upper(value)); }
    [StringLength(10)] public string? ArmazemPadrao { get => _armazemPadrao; set => SetProperty(ref _armazemPadrao, Upper(value)); }

    // Grupo / Subgrupo
    public string? GrupoCodigo { get => _grupoCodigo; set => SetProperty(ref _grupoCodigo, Upper(value)); }
    /// <summary>
    /// These code and description pairs are stored separately from Grupo, Subgrupo, GrupoId and
    /// SubgrupoId; setting one does not update the others.
    /// </summary>
    public string? GrupoDescricao { get => _grupoDescricao; set => SetProperty(ref _grupoDescricao, Upper(value)); }
    public string? SubgrupoCodigo { get => _subgrupoCodigo; set => SetProperty(ref _subgrupoCodigo, Upper(value)); }
    public string? SubgrupoDescricao { get => _subgrupoDescricao; set => SetProperty(ref _subgrupoDescricao, Upper(value)); }

    /// <summary>
    /// ImagemUrl is stored exactly as given, without upper-casing or change notification, so its
    /// case is preserved.
    /// </summary>
    public string? ImagemUrl { get; set; }

    // ═══════════════════════════════════════════
    //  FISCAL (Brasil)
    // ═══════════════════════════════════════════
    [Required(ErrorMessage = "NCM obrigatório (8 dígitos).")]
    [StringLength(12)]
    public string? Ncm { get => _ncm; set => SetProperty(ref _ncm, Upper(value)); }
    /// <summary>
    /// Ncm above is validated only by Required and a 12-character limit, with no digit-pattern
    /// check declared; Cest and the other fiscal codes are likewise upper-cased text checked only
    /// for length.
    /// </summary>
    [StringLength(10)] public string? Cest { get => _cest; set => SetProperty(ref _cest, Upper(value)); }
    /// <summary>
    /// Required fails for null, empty or whitespace-only origin codes. The expected values are the
    /// single-character keys in OrigemMercadoriaOptions, but no attribute limits the property to
    /// those keys.
    /// </summary>
    [Required(ErrorMessage = "Origem da Mercadoria obrigatória.")]
    [StringLength(1)]
    public string? OrigemMercadoria { get => _origemMercadoria; set => SetProperty(ref _origemMercadoria, Upper(value)); }
    [StringLength(4)] public string? GeneroNcm { get => _generoNcm; set => SetProperty(ref _generoNcm, Upper(value)); }
    [StringLength(10)] public string? ClassificacaoFiscal { get => _classificacaoFiscal; set => SetProperty(ref _classificacaoFiscal, Upper(value)); }
    [StringLength(10)] public string? CodigoServico { get => _codigoServico; set => SetProperty(ref _codigoServico, Upper(value)); }
    [StringLength(15)] public string? CodigoAnp { get => _codigoAnp; set => SetProperty(ref _codigoAnp, Upper(value)); }
    [StringLength(200)] public string? DescricaoAnp { get => _descricaoAnp; set => SetProperty(ref _descricaoAnp, Upper(value)); }
    /// <summary>
    /// The decimal fiscal percentages, bases and rates are stored as entered with no range check,
    /// so negative values or percentages above 100 are accepted.
    /// </summary>
    public decimal PercentualGlp { get => _percentualGlp; set => SetProperty(ref _percentualGlp, value); }
    public decimal PercentualGasNacional { get => _percentualGasNacional; set => SetProperty(ref _percentualGasNacional, value); }
    public decimal PercentualGasImportado { get => _percentualGasImportado; set => SetProperty(ref _percentualGasImportado, value); }
    public decimal ValorPartida { get => _valorPartida; set => SetProperty(ref _valorPartida, value); }
    public decimal BasePisSt { get => _basePisSt; set => SetProperty(ref _basePisSt, value); }
    public decimal AliquotaPisSt { get => _aliquotaPisSt; set => SetProperty(ref _aliquotaPisSt, value); }
    public decimal BaseCofinsSt { get => _baseCofinsSt; set => SetProperty(ref _baseCofinsSt, value); }
    public decimal AliquotaCofinsSt { get => _aliquotaCofinsSt; set => SetProperty(ref _aliquotaCofinsSt, value); }
    public decimal IpiValorFixo { get => _ipiValorFixo; set => SetProperty(ref _ipiValorFixo, value); }
    [StringLength(5)] public string? CstIpiEntrada { get => _cstIpiEntrada; set => SetProperty(ref _cstIpiEntrada, Upper(value)); }
    [StringLength(5)] public string? CstIpiSaida { get => _cstIpiSaida; set => SetProperty(ref _cstIpiSaida, Upper(value)); }
    [StringLength(10)] public string? BeneficioFiscalRedBc { get => _beneficioFiscalRedBc; set => SetProperty(ref _beneficioFiscalRedBc, Upper(value)); }
    public decimal CreditoPresumido { get => _creditoPresumido; set => SetProperty(ref _creditoPresumido, value); }
    [StringLength(1)] public string? IndEscala { get => _indEscala; set => SetProperty(ref _indEscala, Upper(value)); }
    /// <summary>
    /// CnpjFabricante is the one fiscal text field whose setter skips Upper and keeps the value
    /// exactly as typed; 18 characters fit a CNPJ formatted with its punctuation.
    /// </summary>
    [StringLength(18)] public string? CnpjFabricante { get => _cnpjFabricante; set => SetProperty(ref _cnpjFabricante, value); }
    public decimal PrecoMaximoConsumidor { get => _precoMaximoConsumidor; set => SetProperty(ref _precoMaximoConsumidor, value); }
    [StringLength(200)] public string? MotivoIsencao { get => _motivoIsencao; set => SetProperty(ref _motivoIsencao, Upper(value)); }
    [StringLength(40)] public string? NumeroFci { get => _numeroFci; set => SetProperty(ref _numeroFci, Upper(value)); }

    /// <summary>
    /// Each read builds a new list, so callers can change the result without affecting later reads;
    /// the keys are the single-character values meant for OrigemMercadoria.
    /// </summary>
    public static List<KeyValuePair<string, string>> OrigemMercadoriaOptions => new()
    {
        new("0", "0 - Nacional"),
        new("1", "1 - Estrangeiro (importação direta)"),
        new("2", "2 - Estrangeiro (mercado interno)"),
        new("3", "3 - Nacional c/ > 40% conteúdo importado"),
        new("4", "4 - Nacional - PPB/BEFIEX"),
        new("5", "5 - Nacional c/ ≤ 40% conteúdo importado"),
        new("6", "6 - Estrangeiro s/ similar nacional (direto)"),
        new("7", "7 - Estrangeiro s/ similar nacional (mercado)"),
        new("8", "8 - Nacional - Produção básica")
    };

    // ═══════════════════════════════════════════
    //  UNIDADES DE MEDIDA
    // ═══════════════════════════════════════════
    [StringLength(6)] public string? UnidadeMedidaEntrada { get => _unidadeMedidaEntrada; set => SetProperty(ref _unidadeMedidaEntrada, Upper(value)); }
    /// <summary>
    /// Entry and taxable units share the 6-character limit of UnidadeMedida and are upper-cased the
    /// same way.
    /// </summary>
    [StringLength(6)] public string? UnidadeMedidaTributavel { get => _unidadeMedidaTributavel; set => SetProperty(ref _unidadeMedidaTributavel, Upper(value)); }
    public decimal QtdTributavel { get => _qtdTributavel; set => SetProperty(ref _qtdTributavel, value); }
    public decimal FatorConversao { get => _fatorConversao; set => SetProperty(ref _fatorConversao, value); }

    // ═══════════════════════════════════════════
    //  PREÇOS
    // ═══════════════════════════════════════════
    public decimal PrecoVenda { get => _precoVenda; set { if (SetProperty(ref _precoVenda, value)) RecalcularMargem(); } }
    /// <summary>
    /// PrecoVenda above and PrecoCusto call RecalcularMargem only when SetProperty reports a real
    /// change, so setting the same price again leaves MargemLucro alone. The recalculation reads
    /// the fields after they are written, so it uses the value just stored.
    /// </summary>
    public decimal PrecoCusto { get => _precoCusto; set { if (SetProperty(ref _precoCusto, value)) RecalcularMargem(); } }
    /// <summary>
    /// MargemLucro can be set directly, but the next change to PrecoVenda or PrecoCusto overwrites
    /// it; Markup is not touched by that recalculation.
    /// </summary>
    public decimal MargemLucro { get => _margemLucro; set => SetProperty(ref _margemLucro, value); }
    public decimal UltimoCusto { get => _ultimoCusto; set => SetProperty(ref _ultimoCusto, value); }
    public decimal CustoPadrao { get => _custoPadrao; set => SetProperty(ref _custoPadrao, value); }
    public decimal PrecoVenda2 { get => _precoVenda2; set => SetProperty(ref _precoVenda2, value); }
    public decimal PrecoVenda3 { get => _precoVenda3; set => SetProperty(ref _precoVenda3, value); }
    public decimal PrecoMaximo { get => _precoMaximo; set => SetProperty(ref _precoMaximo, value); }
    public decimal Markup { get => _markup; set => SetProperty(ref _markup, value); }
    public decimal PercentualComissao { get => _percentualComissao; set => SetProperty(ref _percentualComissao, value); }
    public decimal DescontoMaximo { get => _descontoMaximo; set => SetProperty(ref _descontoMaximo, value); }
    [StringLength(10)] public string? TabelaPreco { get => _tabelaPreco; set => SetProperty(ref _tabelaPreco, Upper(value)); }

    /// <summary>
    /// Computes the margin on cost as a percentage rounded to two decimal places and assigns it
    /// through the MargemLucro setter, so PropertyChanged fires for MargemLucro when the value
    /// differs. Example: cost 50 and sale 80 give (80 - 50) / 50 * 100 = 60.00, cost 3 and sale 4
    /// give 33.33, and cost 10 and sale 8 give -20.00.
    /// </summary>
    private void RecalcularMargem()
    {
        // Division happens only for a positive cost, which rules out dividing by zero. Otherwise a
        // positive sale price yields 100 and anything else yields 0, so cost 0 with sale 25 gives
        // 100, and cost 0 with sale 0 gives 0.
        if (_precoCusto > 0)
            MargemLucro = Math.Round((_precoVenda - _precoCusto) / _precoCusto * 100, 2);
        else if (_precoVenda > 0)
            MargemLucro = 100m;
        else
            MargemLucro = 0;
    }

    // ═══════════════════════════════════════════
    //  ESTOQUE
    // ═══════════════════════════════════════════
    public decimal EstoqueAtual { get => _estoqueAtual; set => SetProperty(ref _estoqueAtual, value); }
    /// <summary>
    /// Stock quantities are independent stored values. Nothing here keeps EstoqueMinimo below
    /// EstoqueMaximo or derives available stock from reserved or in-transit amounts.
    /// </summary>
    public decimal EstoqueMinimo { get => _estoqueMinimo; set => SetProperty(ref _estoqueMinimo, value); }
    public decimal EstoqueMaximo { get => _estoqueMaximo; set => SetProperty(ref _estoqueMaximo, value); }
    public decimal EstoqueSeguranca { get => _estoqueSeguranca; set => SetProperty(ref _estoqueSeguranca, value); }
    public decimal EstoqueReservado { get => _estoqueReservado; set => SetProperty(ref _estoqueReservado, value); }
    public decimal EstoqueTransito { get => _estoqueTransito; set => SetProperty(ref _estoqueTransito, value); }
    public decimal EstoqueTerceiros { get => _estoqueTerceiros; set => SetProperty(ref _estoqueTerceiros, value); }
    public decimal EstoqueEmPoder { get => _estoqueEmPoder; set => SetProperty(ref _estoqueEmPoder, value); }
    public decimal PontoPedido { get => _pontoPedido; set => SetProperty(ref _pontoPedido, value); }
    public decimal LoteEconomico { get => _loteEconomico; set => SetProperty(ref _loteEconomico, value); }
    public int LeadTime { get => _leadTime; set => SetProperty(ref _leadTime, value); }
    public bool ControlaEstoque { get => _controlaEstoque; set => SetProperty(ref _controlaEstoque, value); }
    public bool PermiteVendaSemEstoque { get => _permiteVendaSemEstoque; set => SetProperty(ref _permiteVendaSemEstoque, value); }
    public bool ProdutoAtivoVenda { get => _produtoAtivoVenda; set => SetProperty(ref _produtoAtivoVenda, value); }
    public bool ControlaLote { get => _controlaLote; set => SetProperty(ref _controlaLote, value); }
    public bool ControlaSerie { get => _controlaSerie; set => SetProperty(ref _controlaSerie, value); }
    public bool ControlaValidade { get => _controlaValidade; set => SetProperty(ref _controlaValidade, value); }
    /// <summary>
    /// DiasValidade and DiasAlertaValidade are kept even while ControlaValidade is false, because
    /// the class does not tie them to that flag.
    /// </summary>
    public int DiasValidade { get => _diasValidade; set => SetProperty(ref _diasValidade, value); }
    public int DiasAlertaValidade { get => _diasAlertaValidade; set => SetProperty(ref _diasAlertaValidade, value); }

    // Dimensões
    public decimal Peso { get => _peso; set => SetProperty(ref _peso, value); }
    /// <summary>
    /// Dimensions and weights are plain decimals with no unit or consistency check. Volume is
    /// stored as entered and is not computed from the other measures.
    /// </summary>
    public decimal Largura { get => _largura; set => SetProperty(ref _largura, value); }
    public decimal Altura { get => _altura; set => SetProperty(ref _altura, value); }
    public decimal Profundidade { get => _profundidade; set => SetProperty(ref _profundidade, value); }
    public decimal PesoLiquido { get => _pesoLiquido; set => SetProperty(ref _pesoLiquido, value); }
    public decimal PesoBruto { get => _pesoBruto; set => SetProperty(ref _pesoBruto, value); }
    public decimal Comprimento { get => _comprimento; set => SetProperty(ref _comprimento, value); }
    public decimal Volume { get => _volume; set => SetProperty(ref _volume, value); }
    public decimal QtdPorEmbalagem { get => _qtdPorEmbalagem; set => SetProperty(ref _qtdPorEmbalagem, value); }
    [StringLength(20)] public string? TipoEmbalagem { get => _tipoEmbalagem; set => SetProperty(ref _tipoEmbalagem, Upper(value)); }

    /// <summary>
    /// The last-movement dates are auto-properties, so changing them raises no PropertyChanged and
    /// a bound view will not refresh by itself.
    /// </summary>
    public DateTime? DataUltimoInventario { get; set; }
    public DateTime? DataUltimaCompra { get; set; }
    public DateTime? DataUltimaVenda { get; set; }
    public DateTime? DataUltimaEntrada { get; set; }
    public DateTime? DataUltimaSaida { get; set; }

    // ═══════════════════════════════════════════
    //  PCP / PRODUÇÃO
    // ═══════════════════════════════════════════
    [StringLength(1)] public string? TipoItemMrp { get => _tipoItemMrp; set => SetProperty(ref _tipoItemMrp, Upper(value)); }
    /// <summary>
    /// ItemFantasma and the production lot values are stored as entered; a LoteMultiploProducao of
    /// 0 is accepted.
    /// </summary>
    public bool ItemFantasma { get => _itemFantasma; set => SetProperty(ref _itemFantasma, value); }
    public decimal TempoPadraoProducao { get => _tempoPadraoProducao; set => SetProperty(ref _tempoPadraoProducao, value); }
    public decimal LoteMinimoProducao { get => _loteMinimoProducao; set => SetProperty(ref _loteMinimoProducao, value); }
    public decimal LoteMultiploProducao { get => _loteMultiploProducao; set => SetProperty(ref _loteMultiploProducao, value); }
    [StringLength(20)] public string? CentroCustoProducao { get => _centroCustoProducao; set => SetProperty(ref _centroCustoProducao, Upper(value)); }
    [StringLength(20)] public string? RecursoPadrao { get => _recursoPadrao; set => SetProperty(ref _recursoPadrao, Upper(value)); }
    [StringLength(20)] public string? RoteiroPadrao { get => _roteiroPadrao; set => SetProperty(ref _roteiroPadrao, Upper(value)); }

    // ═══════════════════════════════════════════
    //  E-COMMERCE
    // ═══════════════════════════════════════════
    public bool DisponivelEcommerce { get => _disponivelEcommerce; set => SetProperty(ref _disponivelEcommerce, value); }
    /// <summary>
    /// E-commerce text is upper-cased like the other codes, including PalavrasChave, so keywords
    /// are stored in capitals.
    /// </summary>
    [StringLength(50)] public string? SkuEcommerce { get => _skuEcommerce; set => SetProperty(ref _skuEcommerce, Upper(value)); }
    [StringLength(500)] public string? PalavrasChave { get => _palavrasChave; set => SetProperty(ref _palavrasChave, Upper(value)); }
    [StringLength(50)] public string? CodigoIntegracao { get => _codigoIntegracao; set => SetProperty(ref _codigoIntegracao, Upper(value)); }

    // ═══════════════════════════════════════════
    //  ANVISA / SNGPC
    // ═══════════════════════════════════════════
    public bool ProdutoControlado { get => _produtoControlado; set => SetProperty(ref _produtoControlado, value); }
    [StringLength(20)] public string? RegistroAnvisa { get => _registroAnvisa; set => SetProperty(ref _registroAnvisa, Upper(value)); }
    /// <summary>
    /// SetProperty compares nullable dates with default equality. Assigning the same date and time
    /// again raises nothing, while a different time on the same day counts as a change.
    /// </summary>
    public DateTime? ValidadeRegistroAnvisa { get => _validadeRegistroAnvisa; set => SetProperty(ref _validadeRegistroAnvisa, value); }
    [StringLength(1)] public string? MotivoIsencaoAnvisa { get => _motivoIsencaoAnvisa; set => SetProperty(ref _motivoIsencaoAnvisa, Upper(value)); }
    [StringLength(20)] public string? CodigoSngpc { get => _codigoSngpc; set => SetProperty(ref _codigoSngpc, Upper(value)); }
    [StringLength(5)] public string? ListaControlado { get => _listaControlado; set => SetProperty(ref _listaControlado, Upper(value)); }

    // Status / Bloqueio
    public bool IsAtivo { get => _isAtivo; set { if (SetProperty(ref _isAtivo, value)) OnPropertyChanged(nameof(StatusTexto)); } }
    public bool Bloqueado { get => _bloqueado; set => SetProperty(ref _bloqueado, value); }
    [StringLength(200)] public string? MotivoBloqueio { get => _motivoBloqueio; set => SetProperty(ref _motivoBloqueio, Upper(value)); }
    /// <summary>
    /// Returns "Ativo" or "Inativo" from IsAtivo alone, ignoring Status and Bloqueado.
    /// </summary>
    public string StatusTexto => IsAtivo ? "Ativo" : "Inativo";

    // Auditoria
    [StringLength(2000)] public string? Observacoes { get => _observacoes; set => SetProperty(ref _observacoes, Upper(value)); }
    /// <summary>
    /// Audit timestamps and user names are plain auto-properties: they are not upper-cased, raise
    /// no change events and are not filled in by this class.
    /// </summary>
    public DateTime? CreatedAt { get; set; }
    public DateTime? UpdatedAt { get; set; }
    [StringLength(100)] public string? CriadoPor { get; set; }
    [StringLength(100)] public string? AlteradoPor { get; set; }

    // ═══════════════════════════════════════════
    //  PROPRIEDADES DE UI
    // ═══════════════════════════════════════════
    public bool IsSelected { get => _isSelected; set => SetProperty(ref _isSelected, value); }

    /// <summary>
    /// Uses CodigoProduto when it is not blank. Otherwise a positive Codigo is zero-padded to six
    /// digits and any other value shows "---". Example: Codigo 42 gives "000042", and 1234567 keeps
    /// all seven digits. This property raises no PropertyChanged when CodigoProduto or Codigo
    /// change.
    /// </summary>
    public string CodigoDisplay => string.IsNullOrWhiteSpace(CodigoProduto) ? (Codigo > 0 ? Codigo.ToString("D6") : "---") : CodigoProduto;
    /// <summary>
    /// Takes initials from the trimmed name, split on spaces with empty pieces dropped. A blank
    /// name gives "?", a single word gives its first letter, and several words give the first
    /// letters of the first and last words. Example: "JOAO DA SILVA" gives "JS" and "  PARAFUSO "
    /// gives "P". ToUpper here uses the current culture, although the Nome setter already
    /// upper-cases the name.
    /// </summary>
    public string InicialNome => string.IsNullOrWhiteSpace(Nome) ? "?" : Nome.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries).Length == 1
        ? Nome.Trim().Substring(0, 1).ToUpper()
        : (Nome.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries)[0].Substring(0, 1) + Nome.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries)[^1].Substring(0, 1)).ToUpper();

    // ═══════════════════════════════════════════
    //  OPÇÕES PARA COMBOBOX
    // ═══════════════════════════════════════════
    public static List<string> UnidadeMedidaOptions => new()
    {
        "UN", "PC", "CX", "KG", "G", "L", "ML", "MT", "M2", "M3", "DZ", "PR", "RL", "SC", "FD", "PT", "TB", "VD", "LT", "BS"
    };

    /// <summary>
    /// Keys are the two-letter codes that fit TipoProduto's two-character limit; the list is
    /// rebuilt on every read.
    /// </summary>
    public static List<KeyValuePair<string, string>> TipoProdutoOptions => new()
    {
        new("ME", "ME - Mercadoria para Revenda"),
        new("PA", "PA - Produto Acabado"),
        new("MP", "MP - Matéria-Prima"),
        new("PI", "PI - Produto Intermediário"),
        new("MC", "MC - Material de Consumo"),
        new("SV", "SV - Serviço"),
        new("BN", "BN - Beneficiamento"),
        new("AI", "AI - Ativo Imobilizado")
    };

    // ═══════════════════════════════════════════
    //  INotifyPropertyChanged
    // ═══════════════════════════════════════════
    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Raises PropertyChanged with the calling member's name when no name is passed, and does
    /// nothing when there are no subscribers. A derived class can override it.
    /// </summary>
    protected virtual void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

    /// <summary>
    /// Shared store-and-notify step for every backed property. It returns true only when the value
    /// changed, and setters such as PrecoVenda, PrecoCusto and IsAtivo use that result to start
    /// follow-up work.
    /// </summary>
    protected bool SetProperty<T>(ref T storage, T value, [CallerMemberName] string? propertyName = null)
    {
        // Equal values return before the write, so no event fires and no dependent recalculation
        // runs. For strings the comparison is ordinal and case-sensitive, applied after Upper.
        if (EqualityComparer<T>.Default.Equals(storage, value)) return false;
        storage = value;
        // The field is written before the event fires, so handlers that read the property already
        // see the new value.
        OnPropertyChanged(propertyName);
        return true;
    }

    // ═══════════════════════════════════════════
    //  IDataErrorInfo
    // ═══════════════════════════════════════════
    public string Error => string.Empty;

    /// <summary>
    /// Answers the per-property error query used by data binding. It runs the data-annotation
    /// attributes of the named property against its current value and returns the first message, or
    /// an empty string when the value passes.
    /// </summary>
    public string this[string columnName]
    {
        get
        {
            var results = new List<ValidationResult>();
            // MemberName tells the validator which property's attributes to apply and supplies the
            // name used in default messages, such as the StringLength message on Nome.
            var ctx = new ValidationContext(this) { MemberName = columnName };
            // Reflection looks up the name on the runtime type. An unknown name leaves prop null,
            // so no validation runs and an empty string is returned.
            var prop = GetType().GetProperty(columnName);
            if (prop != null)
                Validator.TryValidateProperty(prop.GetValue(this), ctx, results);
            // Only the first result's message is returned, so a property never shows more than one
            // error. A passing value yields an empty string, which binding treats as no error.
            return results.FirstOrDefault()?.ErrorMessage ?? string.Empty;
        }
    }

    /// <summary>
    /// Shows the numeric code and the name: Codigo 15 with Nome "PARAFUSO" gives "15 - PARAFUSO".
    /// It uses Codigo rather than CodigoDisplay, so the code is not zero-padded.
    /// </summary>
    public override string ToString() => $"{Codigo} - {Nome}";
}
