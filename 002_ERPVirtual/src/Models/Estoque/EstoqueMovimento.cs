/*
 * Represents one stock movement of a product: an entry, an exit or a transfer between warehouses,
 * with quantity, unit cost and the document that caused it. Setters whose values feed computed
 * properties raise extra notifications, so CustoTotal, TipoDescricao and IsTransferencia refresh
 * in bindings. Validation exists twice, as per-field messages in the IDataErrorInfo indexer and as
 * IsValid. Both require a distinct destination warehouse only when Tipo is "T". The auxiliary
 * description fields are plain auto-properties carrying display text that this class never fills.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace ERP.Virtual.Models.Estoque
{
    public class EstoqueMovimento : INotifyPropertyChanged, IDataErrorInfo
    {
        // ---------------- PROPRIEDADES ----------------

        public Guid Id { get; set; }
        public int Numero { get; set; }
        public Guid EmpresaId { get; set; }

        private Guid _produtoId;
        public Guid ProdutoId
        {
            get => _produtoId;
            set => SetProperty(ref _produtoId, value);
        }

        private Guid _armazemId;
        public Guid ArmazemId
        {
            get => _armazemId;
            set => SetProperty(ref _armazemId, value);
        }

        /// <summary>
        /// Stays null outside transfers. Validation reads it only when IsTransferencia is true.
        /// </summary>
        private Guid? _armazemDestinoId;
        public Guid? ArmazemDestinoId
        {
            get => _armazemDestinoId;
            set => SetProperty(ref _armazemDestinoId, value);
        }

        /// <summary>
        /// A new movement defaults to "E", which TipoDescricao shows as "Entrada".
        /// </summary>
        private string _tipo = "E";
        [System.ComponentModel.DataAnnotations.Required(ErrorMessage = "Tipo é obrigatório.")]
        public string Tipo
        {
            get => _tipo;
            set
            {
                // TipoDescricao and IsTransferencia both read Tipo, so they are notified here or
                // bindings would keep showing stale values.
                if (SetProperty(ref _tipo, value))
                {
                    OnPropertyChanged(nameof(TipoDescricao));
                    OnPropertyChanged(nameof(IsTransferencia));
                }
            }
        }

        private decimal _quantidade;
        /// <summary>
        /// The Range attribute serves attribute-based validators. The indexer and IsValid apply
        /// their own rule that the quantity must be strictly greater than zero.
        /// </summary>
        [System.ComponentModel.DataAnnotations.Range(0.0001, double.MaxValue, ErrorMessage = "Quantidade deve ser maior que zero.")]
        public decimal Quantidade
        {
            get => _quantidade;
            set
            {
                // CustoTotal is Quantidade times CustoUnitario, so a change here must also refresh
                // it.
                if (SetProperty(ref _quantidade, value))
                    OnPropertyChanged(nameof(CustoTotal));
            }
        }

        private decimal _custoUnitario;
        public decimal CustoUnitario
        {
            get => _custoUnitario;
            set
            {
                if (SetProperty(ref _custoUnitario, value))
                    OnPropertyChanged(nameof(CustoTotal));
            }
        }

        /// <summary>
        /// For example, 2.5 units at 4.00 gives 10.000, because decimal multiplication adds the
        /// scales of its operands.
        /// </summary>
        public decimal CustoTotal => Quantidade * CustoUnitario;

        private string _documentoTipo;
        public string DocumentoTipo
        {
            get => _documentoTipo;
            set => SetProperty(ref _documentoTipo, value);
        }

        private Guid? _documentoId;
        public Guid? DocumentoId
        {
            get => _documentoId;
            set => SetProperty(ref _documentoId, value);
        }

        private string _documentoNumero;
        public string DocumentoNumero
        {
            get => _documentoNumero;
            set => SetProperty(ref _documentoNumero, value);
        }

        private string _lote;
        public string Lote
        {
            get => _lote;
            set => SetProperty(ref _lote, value);
        }

        private string _observacoes;
        [System.ComponentModel.DataAnnotations.StringLength(500)]
        public string Observacoes
        {
            get => _observacoes;
            set => SetProperty(ref _observacoes, value);
        }

        /// <summary>
        /// Takes the local clock time when the object is constructed, not when it is saved.
        /// </summary>
        private DateTime _dataMovimento = DateTime.Now;
        public DateTime DataMovimento
        {
            get => _dataMovimento;
            set => SetProperty(ref _dataMovimento, value);
        }

        public Guid? UsuarioId { get; set; }
        public string UsuarioNome { get; set; }

        public DateTime? CreatedAt { get; set; }

        // ---------------- DESCRIÇÕES AUXILIARES ----------------
        public string ProdutoDescricao { get; set; } = string.Empty;
        public int ProdutoCodigo { get; set; }
        public string ProdutoUnidade { get; set; }

        public string ArmazemDescricao { get; set; } = string.Empty;
        public string ArmazemDestinoDescricao { get; set; }

        public string TipoDescricao => Tipo switch
        {
            "E" => "Entrada",
            "S" => "Saída",
            "T" => "Transferência",
            _   => Tipo
        };

        /// <summary>
        /// Two-letter document codes map to labels. An unknown code is shown as is, and a null code
        /// matches no constant and falls through to a dash.
        /// </summary>
        public string DocumentoTipoDescricao => DocumentoTipo switch
        {
            "PV" => "Pedido Venda",
            "PC" => "Pedido Compra",
            "AJ" => "Ajuste Manual",
            "IN" => "Inventário",
            "TR" => "Transferência",
            "PR" => "Produção",
            "OS" => "Ordem de Serviço",
            _    => DocumentoTipo ?? "—"
        };

        public bool IsTransferencia => Tipo == "T";

        /// <summary>
        /// D6 zero-pads the product code, so 42 becomes "000042 - ...".
        /// </summary>
        public string ProdutoDisplay => $"{ProdutoCodigo:D6} - {ProdutoDescricao}";

        // ---------------- INotifyPropertyChanged ----------------
        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged([CallerMemberName] string prop = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(prop));

        protected bool SetProperty<T>(ref T storage, T value, [CallerMemberName] string prop = null)
        {
            if (EqualityComparer<T>.Default.Equals(storage, value)) return false;
            storage = value;
            OnPropertyChanged(prop);
            return true;
        }

        // ---------------- IDataErrorInfo ----------------
        public string Error => string.Empty;

        /// <summary>
        /// Switch arms are tried from top to bottom, so for "ArmazemDestinoId" the
        /// missing-destination check wins over the same-as-origin check. If neither guard holds, as
        /// for any non-transfer, the name falls to the empty default. For example, Tipo "T" with
        /// origin and destination set to the same warehouse gives the "must be different" message.
        /// </summary>
        public string this[string columnName] => columnName switch
        {
            "ProdutoId"         => ProdutoId == Guid.Empty ? "Selecione um produto." : string.Empty,
            "ArmazemId"         => ArmazemId == Guid.Empty ? "Selecione um armazém." : string.Empty,
            "ArmazemDestinoId"  when IsTransferencia && (ArmazemDestinoId == null || ArmazemDestinoId == Guid.Empty)
                                => "Selecione o armazém destino para transferência.",
            "ArmazemDestinoId"  when IsTransferencia && ArmazemDestinoId == ArmazemId
                                => "Armazém destino deve ser diferente do origem.",
            "Quantidade"        => Quantidade <= 0 ? "Quantidade deve ser maior que zero." : string.Empty,
            "Tipo"              => string.IsNullOrWhiteSpace(Tipo) ? "Tipo é obrigatório." : string.Empty,
            _                   => string.Empty
        };

        /// <summary>
        /// Applies the same conditions as the indexer and returns on the first failure. A transfer
        /// with destination null fails at the null check before the equality test is reached.
        /// </summary>
        public bool IsValid()
        {
            if (ProdutoId == Guid.Empty) return false;
            if (ArmazemId == Guid.Empty) return false;
            if (Quantidade <= 0) return false;
            if (string.IsNullOrWhiteSpace(Tipo)) return false;
            if (IsTransferencia && (ArmazemDestinoId == null || ArmazemDestinoId == Guid.Empty)) return false;
            if (IsTransferencia && ArmazemDestinoId == ArmazemId) return false;
            return true;
        }
    }
}
