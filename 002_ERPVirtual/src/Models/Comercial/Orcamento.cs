/*
 * Holds a sales quotation with header data, a delivery address, financial values and an observable
 * list of items, and raises change notifications for bound views. Adding or removing items,
 * changing an item's price, quantity or discount, and editing header charges such as freight all
 * lead to RecalcularTotais. That method rebuilds the product, discount, IPI and total values from
 * the non-cancelled items. Read-only derived properties format numbers and describe status and
 * validity. Validar checks the quote before saving, and ConverterParaPedido builds a new sales
 * order from it with renumbered items. SetProperty is the shared path that stores a value and
 * notifies only when it changed.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;

namespace ERP.Virtual.Models.Comercial
{
    /// <summary>
    /// Modelo de Orçamento de Venda.
    /// Representa uma proposta comercial com itens, preços, condições e validade.
    /// </summary>
    public class Orcamento : INotifyPropertyChanged, IDataErrorInfo
    {
        #region Campos de Backing

        /// <summary>
        /// Defaults for a fresh quote are order type "N", freight "CIF", currency "BRL", issued
        /// today, revision 1 and status "rascunho". These codes match keys in the option
        /// dictionaries further down.
        /// </summary>
        private string _tipoPedido = "N";
        private string _tipoFrete = "CIF";
        private string _condicaoPagamento;
        private string _tabelaPreco;
        private string _moeda = "BRL";
        private DateTime _dataEmissao = DateTime.Today;
        private DateTime? _dataValidade;
        private DateTime? _dataEntrega;
        private int _revisao = 1;
        private string _status = "rascunho";
        private decimal _valorProdutos;
        private decimal _percentualDesconto;
        private decimal _valorDesconto;
        private decimal _valorFrete;
        private decimal _valorSeguro;
        private decimal _valorOutras;
        private decimal _valorIpi;
        private decimal _valorIcmsSt;
        private decimal _valorTotal;
        private string _observacao;
        private string _observacaoInterna;
        private string _motivoPerda;
        private string _concorrentePerda;
        private decimal? _valorConcorrente;
        private string _entregaCep;
        private string _entregaLogradouro;
        private string _entregaNumero;
        private string _entregaComplemento;
        private string _entregaBairro;
        private string _entregaCidade;
        private string _entregaUf;
        private Guid _clienteId;
        private int _clienteCodigo;
        /// <summary>
        /// Starts as an empty string rather than null, unlike the other text fields.
        /// </summary>
        private string _clienteNome = string.Empty;
        private string _clienteCpfCnpj;
        private Guid? _vendedorId;
        private string _vendedorNome;
        private Guid? _transportadoraId;
        private string _transportadoraNome;
        /// <summary>
        /// The collection is created here so the constructor can subscribe to it. The Itens setter
        /// moves the subscriptions when the collection is replaced.
        /// </summary>
        private ObservableCollection<OrcamentoItem> _itens = new();

        #endregion

        public Orcamento()
        {
            // Hooks the initial collection so that adds and removals recalculate totals. Items
            // added later get their own property handler in Itens_CollectionChanged.
            _itens.CollectionChanged += Itens_CollectionChanged;
        }

        #region Propriedades

        /// <summary>
        /// Plain auto-properties here and below raise no change notification, so derived text such
        /// as NumeroFormatado is not refreshed in bindings when Numero changes.
        /// </summary>
        public Guid Id { get; set; }
        public int Numero { get; set; }
        public Guid EmpresaId { get; set; }

        public Guid ClienteId
        {
            get => _clienteId;
            set => SetProperty(ref _clienteId, value);
        }

        public int ClienteCodigo
        {
            get => _clienteCodigo;
            set => SetProperty(ref _clienteCodigo, value);
        }

        public string ClienteNome
        {
            get => _clienteNome;
            set => SetProperty(ref _clienteNome, value);
        }

        public string ClienteCpfCnpj
        {
            get => _clienteCpfCnpj;
            set => SetProperty(ref _clienteCpfCnpj, value);
        }

        public Guid? VendedorId
        {
            get => _vendedorId;
            set => SetProperty(ref _vendedorId, value);
        }

        public string VendedorNome
        {
            get => _vendedorNome;
            set => SetProperty(ref _vendedorNome, value);
        }

        public Guid? TransportadoraId
        {
            get => _transportadoraId;
            set => SetProperty(ref _transportadoraId, value);
        }

        public string TransportadoraNome
        {
            get => _transportadoraNome;
            set => SetProperty(ref _transportadoraNome, value);
        }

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

        /// <summary>Data em que o orçamento foi emitido.</summary>
        public DateTime DataEmissao
        {
            get => _dataEmissao;
            set => SetProperty(ref _dataEmissao, value);
        }

        /// <summary>Data de validade da proposta comercial.</summary>
        public DateTime? DataValidade
        {
            get => _dataValidade;
            set
            {
                if (SetProperty(ref _dataValidade, value))
                {
                    // The three derived validity properties read DataValidade, so they are
                    // re-announced only when the date actually changed.
                    OnPropertyChanged(nameof(IsExpirado));
                    OnPropertyChanged(nameof(DiasParaExpirar));
                    OnPropertyChanged(nameof(ValidadeTexto));
                }
            }
        }

        /// <summary>Prazo máximo de entrega orçado.</summary>
        public DateTime? DataEntrega
        {
            get => _dataEntrega;
            set => SetProperty(ref _dataEntrega, value);
        }

        /// <summary>Revisão atual do orçamento (1..N).</summary>
        public int Revisao
        {
            get => _revisao;
            set => SetProperty(ref _revisao, value);
        }

        /// <summary>
        /// Approval and conversion dates are plain properties; nothing in this class sets them,
        /// including ConverterParaPedido.
        /// </summary>
        public DateTime? DataAprovacao { get; set; }
        public DateTime? DataConversao { get; set; }

        // ─── Valores Financeiros ─────────────────────────────────────────────

        public decimal ValorProdutos
        {
            get => _valorProdutos;
            set => SetProperty(ref _valorProdutos, value);
        }

        /// <summary>Desconto percentual global aplicado sobre o total dos produtos.</summary>
        public decimal PercentualDesconto
        {
            get => _percentualDesconto;
            set
            {
                // Percentage discount, freight, insurance, other charges and ICMS ST are inputs to
                // the total, so changing any of them recalculates. The setters for ValorProdutos,
                // ValorDesconto, ValorIpi and ValorTotal do not, because RecalcularTotais writes
                // those itself.
                if (SetProperty(ref _percentualDesconto, value))
                    RecalcularTotais();
            }
        }

        public decimal ValorDesconto
        {
            get => _valorDesconto;
            set => SetProperty(ref _valorDesconto, value);
        }

        public decimal ValorFrete
        {
            get => _valorFrete;
            set
            {
                if (SetProperty(ref _valorFrete, value))
                    RecalcularTotais();
            }
        }

        public decimal ValorSeguro
        {
            get => _valorSeguro;
            set
            {
                if (SetProperty(ref _valorSeguro, value))
                    RecalcularTotais();
            }
        }

        public decimal ValorOutras
        {
            get => _valorOutras;
            set
            {
                if (SetProperty(ref _valorOutras, value))
                    RecalcularTotais();
            }
        }

        /// <summary>
        /// Whenever there are items and totals are recalculated, this is overwritten with the sum
        /// of the items' IPI values.
        /// </summary>
        public decimal ValorIpi
        {
            get => _valorIpi;
            set => SetProperty(ref _valorIpi, value);
        }

        public decimal ValorIcmsSt
        {
            get => _valorIcmsSt;
            set
            {
                if (SetProperty(ref _valorIcmsSt, value))
                    RecalcularTotais();
            }
        }

        /// <summary>
        /// Computed by RecalcularTotais, so a value assigned directly lasts only until the next
        /// recalculation.
        /// </summary>
        public decimal ValorTotal
        {
            get => _valorTotal;
            set => SetProperty(ref _valorTotal, value);
        }

        // ─── Endereço de Entrega ──────────────────────────────────────────────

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

        // ─── Status e Controle ────────────────────────────────────────────────

        public string Status
        {
            get => _status;
            set => SetProperty(ref _status, value);
        }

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

        public string MotivoPerda
        {
            get => _motivoPerda;
            set => SetProperty(ref _motivoPerda, value);
        }

        public string ConcorrentePerda
        {
            get => _concorrentePerda;
            set => SetProperty(ref _concorrentePerda, value);
        }

        public decimal? ValorConcorrente
        {
            get => _valorConcorrente;
            set => SetProperty(ref _valorConcorrente, value);
        }

        /// <summary>ID do pedido de venda gerado a partir deste orçamento.</summary>
        public Guid? PedidoGeradoId { get; set; }

        /// <summary>Número do pedido gerado (formatado).</summary>
        public int? PedidoGeradoNumero { get; set; }

        /// <summary>
        /// Audit fields are plain properties that this class never sets on itself.
        /// ConverterParaPedido fills CriadoPor and CreatedAt on the new order instead.
        /// </summary>
        public string AprovadoPor { get; set; }
        public DateTime? CreatedAt { get; set; }
        public DateTime? UpdatedAt { get; set; }
        public string CriadoPor { get; set; }
        public string AlteradoPor { get; set; }

        // ─── Itens ────────────────────────────────────────────────────────────

        public ObservableCollection<OrcamentoItem> Itens
        {
            get => _itens;
            set
            {
                // Assigning the same instance returns early and leaves the subscriptions and
                // totals as they are.
                if (ReferenceEquals(_itens, value))
                    return;
                // Detaches from the outgoing collection and from each of its items, so later edits
                // to them no longer recalculate this quote.
                if (_itens != null)
                {
                    _itens.CollectionChanged -= Itens_CollectionChanged;
                    foreach (var item in _itens)
                        item.PropertyChanged -= Item_PropertyChanged;
                }
                // Null is accepted. Otherwise the new collection and its current items are hooked,
                // and the totals are rebuilt from them, or zeroed when there are none.
                if (SetProperty(ref _itens, value))
                {
                    if (_itens != null)
                    {
                        _itens.CollectionChanged += Itens_CollectionChanged;
                        foreach (var item in _itens)
                            item.PropertyChanged += Item_PropertyChanged;
                    }
                    RecalcularTotais();
                }
            }
        }

        private void Itens_CollectionChanged(object sender,
            System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            // Added items are subscribed and removed ones unsubscribed before recalculating, so
            // the totals reflect the collection after the change.
            if (e.NewItems != null)
                foreach (OrcamentoItem item in e.NewItems)
                    item.PropertyChanged += Item_PropertyChanged;
            if (e.OldItems != null)
                foreach (OrcamentoItem item in e.OldItems)
                    item.PropertyChanged -= Item_PropertyChanged;

            RecalcularTotais();
        }

        private void Item_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Recalculation runs only for item properties that feed the totals computed below; any
            // other item property change is ignored.
            if (e.PropertyName == nameof(OrcamentoItem.ValorTotal) ||
                e.PropertyName == nameof(OrcamentoItem.ValorDesconto) ||
                e.PropertyName == nameof(OrcamentoItem.ValorIpi) ||
                e.PropertyName == nameof(OrcamentoItem.Quantidade) ||
                e.PropertyName == nameof(OrcamentoItem.PrecoUnitario) ||
                e.PropertyName == nameof(OrcamentoItem.PercentualDesconto))
            {
                RecalcularTotais();
            }
        }

        #endregion

        #region Propriedades Calculadas

        /// <summary>Número formatado com 6 dígitos for display.</summary>
        public string NumeroFormatado => Numero.ToString("000000");

        /// <summary>Texto da revisão para exibição (ex: "Rev. 01").</summary>
        public string RevisaoTexto => $"Rev. {Revisao:00}";

        /// <summary>Revisão formatada (ex: "01", "02").</summary>
        public string RevisaoFormatada => Revisao.ToString("00");

        /// <summary>True quando o orçamento está com a validade vencida.</summary>
        public bool Expirado => IsExpirado;

        /// <summary>Número do pedido gerado formatado (somente quando convertido).</summary>
        public string PedidoGeradoNumeroFormatado =>
            PedidoGeradoNumero.HasValue ? PedidoGeradoNumero.Value.ToString("000000") : null;

        /// <summary>Descrição amigável dos statuses.</summary>
        public string StatusTexto => Status switch
        {
            "rascunho" => "Rascunho",
            "enviado" => "Enviado",
            "aprovado" => "Aprovado",
            "convertido" => "Convertido",
            "perdido" => "Perdido",
            "expirado" => "Expirado",
            _ => Status
        };

        /// <summary>Descrição amigável do tipo de pedido.</summary>
        public string TipoPedidoTexto => TipoPedido switch
        {
            "N" => "Normal",
            "D" => "Devolução",
            "B" => "Bonificação",
            "C" => "Complemento",
            _ => TipoPedido
        };

        /// <summary>Total formatado para grid e cards.</summary>
        public string ValorTotalFormatado => ValorTotal.ToString("N2");

        /// <summary>Quantidade de itens do orçamento.</summary>
        public int QuantidadeItens => Itens?.Count ?? 0;

        /// <summary>True se o orçamento expirou.</summary>
        public bool IsExpirado
        {
            // Expired means the validity date is strictly before today and the status is neither
            // "convertido" nor "perdido". A quote valid until yesterday with status "enviado" is
            // expired; one valid until today is not.
            get
            {
                if (DataValidade.HasValue
                    && DataValidade.Value < DateTime.Today
                    && Status != "convertido" && Status != "perdido")
                    return true;
                return false;
            }
        }

        /// <summary>Dias restantes até a expiração (negativo = já expirou).</summary>
        public int DiasParaExpirar
        {
            get
            {
                // Returns 999 when there is no validity date. ValidadeTexto checks HasValue itself
                // and never reaches this value.
                if (!DataValidade.HasValue) return 999;
                // Gives whole days between the validity date and today, negative once past; a
                // validity date two days ago gives -2. TimeSpan.Days drops any leftover hours
                // toward zero.
                return (DataValidade.Value - DateTime.Today).Days;
            }
        }

        /// <summary>Texto descritivo da situação de validade.</summary>
        public string ValidadeTexto
        {
            get
            {
                if (!DataValidade.HasValue) return "Sem validade";
                // The result is sorted into buckets. A negative count gives "Expirado há N dias"
                // using the absolute value, zero gives the expires-today text, and 1 to 7 gives a
                // warning with the count. Anything above 7 shows the plain date, so 3 days left
                // gives "Expira em 3 dias ⚠".
                int dias = DiasParaExpirar;
                if (dias < 0) return $"Expirado há {Math.Abs(dias)} dias";
                if (dias == 0) return "Expira hoje!";
                if (dias <= 7) return $"Expira em {dias} dias ⚠";
                return $"Válido até {DataValidade.Value:dd/MM/yyyy}";
            }
        }

        #endregion

        #region Métodos de Negócio

        /// <summary>
        /// Dicionários de status para seleção em comboboxes.
        /// </summary>
        public static Dictionary<string, string> StatusOptions => new()
        {
            { "rascunho",   "Rascunho" },
            { "enviado",    "Enviado ao Cliente" },
            { "aprovado",   "Aprovado" },
            { "convertido", "Convertido em Pedido" },
            { "perdido",    "Perdido" },
            { "expirado",   "Expirado" },
        };

        /// <summary>
        /// The static option lists build a new dictionary on every access, so a caller can change
        /// what it receives without affecting other callers.
        /// </summary>
        public static Dictionary<string, string> TipoPedidoOptions => new()
        {
            { "N", "Normal" },
            { "D", "Devolução" },
            { "B", "Bonificação" },
            { "C", "Complemento" },
        };

        public static Dictionary<string, string> TipoFreteOptions => new()
        {
            { "CIF", "CIF (Remetente)" },
            { "FOB", "FOB (Destinatário)" },
            { "TER", "Terceiros" },
            { "SEM", "Sem Frete" },
        };

        /// <summary>Recalcula os totais a partir do somatório dos itens.</summary>
        public void RecalcularTotais()
        {
            // With no items, the product, discount and total values are set to zero and the method
            // returns before the notifications at the end.
            if (Itens == null || Itens.Count == 0)
            {
                ValorProdutos = 0;
                ValorDesconto = 0;
                ValorTotal = 0;
                return;
            }

            // Items whose StatusItem is "cancelado" stay in the collection but add nothing to any
            // total below.
            var itensAtivos = Itens
                .Where(i => i.StatusItem != "cancelado")
                .ToList();

            // Each line is rounded to two decimals before summing. For example, 2 × 10.50 = 21.00
            // and 3 × 4.333 = 12.999, rounded to 13.00, give a product value of 34.00.
            ValorProdutos = itensAtivos
                .Sum(i => Math.Round(i.Quantidade * i.PrecoUnitario, 2));

            ValorIpi = itensAtivos.Sum(i => i.ValorIpi);

            // A positive global percentage replaces the item discounts entirely: 10% of 34.00
            // gives 3.40 whatever the items' ValorDesconto hold. At zero or below, the item
            // discounts are summed instead.
            if (PercentualDesconto > 0)
                ValorDesconto = Math.Round(ValorProdutos * PercentualDesconto / 100m, 2);
            else
                ValorDesconto = itensAtivos.Sum(i => i.ValorDesconto);

            // Charges and taxes are added to the discounted product value. With 34.00 in products,
            // a 3.40 discount, 5.00 freight and nothing else, the total is 35.60.
            ValorTotal = ValorProdutos - ValorDesconto
                         + ValorFrete + ValorSeguro + ValorOutras
                         + ValorIpi + ValorIcmsSt;

            // These two properties depend on the values set above but have no setter, so they are
            // announced explicitly.
            OnPropertyChanged(nameof(ValorTotalFormatado));
            OnPropertyChanged(nameof(QuantidadeItens));
        }

        /// <summary>Próximo número de item (01, 02, ...).</summary>
        public string ProximoItem()
        {
            // Returns "01" when the collection is null or empty.
            if (Itens == null || Itens.Count == 0) return "01";
            // Item numbers that do not parse count as zero, and cancelled items still count. Items
            // "01", "03" and "x" give a maximum of 3 and the result "04". Past 99, the "00" format
            // widens to three digits.
            int max = Itens.Max(i => int.TryParse(i.Item, out int n) ? n : 0);
            return (max + 1).ToString("00");
        }

        /// <summary>Validação de dados do orçamento antes de salvar.</summary>
        public (bool valido, string erro) Validar()
        {
            // Checks run in this order, and only the first failing message is returned.
            if (ClienteId == Guid.Empty)
                return (false, "Selecione um cliente para o orçamento.");

            if (DataEmissao == default)
                return (false, "A data de emissão é obrigatória.");

            if (!DataValidade.HasValue)
                return (false, "A data de validade é obrigatória para orçamentos.");

            // Only a validity date earlier than the emission date fails, so both may be the same
            // day.
            if (DataValidade.Value < DataEmissao)
                return (false, "A data de validade deve ser posterior à data de emissão.");

            // This count includes cancelled items, so a quote whose items are all cancelled passes
            // here and also passes the two item checks that follow.
            if (Itens == null || Itens.Count == 0)
                return (false, "O orçamento deve ter pelo menos um item.");

            if (Itens.Any(i => i.StatusItem != "cancelado" && i.Quantidade <= 0))
                return (false, "Todos os itens devem ter quantidade maior que zero.");

            if (Itens.Any(i => i.StatusItem != "cancelado" && i.PrecoUnitario <= 0))
                return (false, "Todos os itens devem ter preço unitário maior que zero.");

            // ValorTotal is read as stored, so it reflects the last RecalcularTotais call.
            if (ValorTotal < 0)
                return (false, "O valor total do orçamento não pode ser negativo.");

            return (true, string.Empty);
        }

        /// <summary>
        /// Converte este orçamento em um PedidoVenda, copiando todos os itens e dados relevantes.
        /// </summary>
        public PedidoVenda ConverterParaPedido(int numeroPedido, string usuario)
        {
            // The order gets a new Id, today as its emission date, status "aberto" and a note
            // pointing back to this quote's number and revision. No product, discount, IPI or
            // total values are copied. This quote's own Status, PedidoGeradoId and
            // PedidoGeradoNumero are left unchanged.
            var pedido = new PedidoVenda
            {
                Id = Guid.NewGuid(),
                Numero = numeroPedido,
                EmpresaId = EmpresaId,
                ClienteId = ClienteId,
                ClienteCodigo = ClienteCodigo,
                ClienteNome = ClienteNome,
                ClienteCpfCnpj = ClienteCpfCnpj,
                VendedorId = VendedorId,
                VendedorNome = VendedorNome,
                TransportadoraId = TransportadoraId,
                TransportadoraNome = TransportadoraNome,
                TipoPedido = TipoPedido,
                TipoFrete = TipoFrete,
                CondicaoPagamento = CondicaoPagamento,
                TabelaPreco = TabelaPreco,
                Moeda = Moeda,
                DataEmissao = DateTime.Today,
                DataEntrega = DataEntrega,
                PercentualDesconto = PercentualDesconto,
                ValorFrete = ValorFrete,
                ValorSeguro = ValorSeguro,
                ValorOutras = ValorOutras,
                ValorIcmsSt = ValorIcmsSt,
                Status = "aberto",
                Observacao = $"Gerado a partir do Orçamento #{NumeroFormatado} Rev.{Revisao:00}",
                ObservacaoInterna = ObservacaoInterna,
                EntregaCep = EntregaCep,
                EntregaLogradouro = EntregaLogradouro,
                EntregaNumero = EntregaNumero,
                EntregaComplemento = EntregaComplemento,
                EntregaBairro = EntregaBairro,
                EntregaCidade = EntregaCidade,
                EntregaUf = EntregaUf,
                CriadoPor = usuario,
                CreatedAt = DateTime.Now,
                Itens = new ObservableCollection<PedidoVendaItem>()
            };

            // Cancelled items are skipped and the rest are renumbered from "01" in collection
            // order. Quote items "01", "02" (cancelled) and "03" become order items "01" and "02".
            int seq = 1;
            foreach (var itemOrc in Itens.Where(i => i.StatusItem != "cancelado"))
            {
                // Each order item points to the new order's Id and starts as "pendente". Discount
                // and tax data travel as percentages and rates; the quote item's computed amounts
                // are not copied.
                var itemPedido = new PedidoVendaItem
                {
                    Id = Guid.NewGuid(),
                    PedidoVendaId = pedido.Id,
                    Item = seq.ToString("00"),
                    ProdutoId = itemOrc.ProdutoId,
                    ProdutoCodigo = itemOrc.ProdutoCodigo,
                    ProdutoNome = itemOrc.ProdutoNome,
                    Unidade = itemOrc.Unidade,
                    Quantidade = itemOrc.Quantidade,
                    PrecoUnitario = itemOrc.PrecoUnitario,
                    PrecoTabela = itemOrc.PrecoTabela,
                    PercentualDesconto = itemOrc.PercentualDesconto,
                    Ncm = itemOrc.Ncm,
                    CstIcms = itemOrc.CstIcms,
                    Cfop = itemOrc.Cfop,
                    AliquotaIcms = itemOrc.AliquotaIcms,
                    AliquotaIpi = itemOrc.AliquotaIpi,
                    Armazem = itemOrc.Armazem,
                    DataEntrega = itemOrc.DataEntrega,
                    StatusItem = "pendente"
                };
                pedido.Itens.Add(itemPedido);
                seq++;
            }

            // Called only after every item has been added, since the order received no totals from
            // the quote.
            pedido.RecalcularTotais();
            return pedido;
        }

        #endregion

        #region INotifyPropertyChanged & IDataErrorInfo

        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

        /// <summary>
        /// Returns whether the value changed. Callers use this to skip recalculation and dependent
        /// notifications when an equal value is assigned. CallerMemberName supplies the calling
        /// property's name.
        /// </summary>
        protected bool SetProperty<T>(ref T storage, T value, [CallerMemberName] string propertyName = null)
        {
            if (System.Collections.Generic.EqualityComparer<T>.Default.Equals(storage, value))
                return false;
            storage = value;
            OnPropertyChanged(propertyName);
            return true;
        }

        /// <summary>
        /// The object-level error is always empty; binding errors come only from the indexer below.
        /// </summary>
        public string Error => string.Empty;

        /// <summary>
        /// Only ClienteId and DataValidade produce binding errors, and only while unset; every
        /// other column returns an empty string. Validar holds the full set of rules checked before
        /// saving.
        /// </summary>
        public string this[string columnName] => columnName switch
        {
            nameof(ClienteId) when ClienteId == Guid.Empty
                => "Selecione um cliente.",
            nameof(DataValidade) when !DataValidade.HasValue
                => "Data de validade é obrigatória.",
            _ => string.Empty
        };

        #endregion
    }
}
