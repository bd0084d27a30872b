/*
 * Holds one warehouse record of a company for data-bound editing: type, status, contact and
 * address fields, plus audit stamps. Most text setters go through SetProperty, which stores the
 * value and raises PropertyChanged only when it differs, so bindings refresh without redundant
 * events. Validation comes in two forms built on one rule, a non-blank Descricao: the
 * IDataErrorInfo indexer gives per-field messages, and IsValid gives a single yes/no answer.
 * Clonar produces a detached copy.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace ERP.Virtual.Models.Estoque
{
    public class Armazem : INotifyPropertyChanged, IDataErrorInfo
    {
        // ---------------- PROPRIEDADES ----------------

        public Guid Id { get; set; }
        /// <summary>
        /// Codigo and EmpresaId are plain auto-properties, so changing them raises no
        /// PropertyChanged.
        /// </summary>
        public int Codigo { get; set; }
        public Guid EmpresaId { get; set; }

        /// <summary>
        /// The DataAnnotations attributes declare limits for validators that read them. The indexer
        /// below checks only for a blank Descricao, not for length.
        /// </summary>
        [System.ComponentModel.DataAnnotations.Required(ErrorMessage = "Descrição é obrigatória.")]
        [System.ComponentModel.DataAnnotations.StringLength(200)]
        public string Descricao
        {
            get => _descricao;
            set => SetProperty(ref _descricao, value);
        }
        private string _descricao = string.Empty;

        [System.ComponentModel.DataAnnotations.StringLength(10)]
        public string Sigla
        {
            get => _sigla;
            set => SetProperty(ref _sigla, value);
        }
        private string _sigla;

        public string Tipo
        {
            get => _tipo;
            set => SetProperty(ref _tipo, value);
        }
        /// <summary>
        /// New instances start as "proprio". TipoDescricao turns this code and the two other known
        /// codes into labels.
        /// </summary>
        private string _tipo = "proprio";

        [System.ComponentModel.DataAnnotations.StringLength(200)]
        public string Responsavel
        {
            get => _responsavel;
            set => SetProperty(ref _responsavel, value);
        }
        private string _responsavel;

        [System.ComponentModel.DataAnnotations.StringLength(20)]
        public string Telefone
        {
            get => _telefone;
            set => SetProperty(ref _telefone, value);
        }
        private string _telefone;

        [System.ComponentModel.DataAnnotations.StringLength(10)]
        public string Cep
        {
            get => _cep;
            set => SetProperty(ref _cep, value);
        }
        private string _cep;

        [System.ComponentModel.DataAnnotations.StringLength(200)]
        public string Logradouro
        {
            get => _logradouro;
            set => SetProperty(ref _logradouro, value);
        }
        private string _logradouro;

        [System.ComponentModel.DataAnnotations.StringLength(20)]
        public string Numero
        {
            get => _numero;
            set => SetProperty(ref _numero, value);
        }
        private string _numero;

        [System.ComponentModel.DataAnnotations.StringLength(100)]
        public string Complemento
        {
            get => _complemento;
            set => SetProperty(ref _complemento, value);
        }
        private string _complemento;

        [System.ComponentModel.DataAnnotations.StringLength(100)]
        public string Bairro
        {
            get => _bairro;
            set => SetProperty(ref _bairro, value);
        }
        private string _bairro;

        [System.ComponentModel.DataAnnotations.StringLength(100)]
        public string Cidade
        {
            get => _cidade;
            set => SetProperty(ref _cidade, value);
        }
        private string _cidade;

        [System.ComponentModel.DataAnnotations.StringLength(2)]
        public string Uf
        {
            get => _uf;
            set => SetProperty(ref _uf, value);
        }
        private string _uf;

        [System.ComponentModel.DataAnnotations.StringLength(2000)]
        public string Observacoes
        {
            get => _observacoes;
            set => SetProperty(ref _observacoes, value);
        }
        private string _observacoes;

        public string Status
        {
            get => _status;
            set => SetProperty(ref _status, value);
        }
        /// <summary>
        /// Status starts as "ativo". Nothing in this class limits which values it may take.
        /// </summary>
        private string _status = "ativo";

        public DateTime? CreatedAt { get; set; }
        public DateTime? UpdatedAt { get; set; }
        public string CriadoPor { get; set; }
        public string AlteradoPor { get; set; }

        // ---------------- DISPLAY ----------------
        public string CodigoDescricao => $"{Codigo:D2} - {Descricao}";

        /// <summary>
        /// An unknown code passes through unchanged, so "outro" shows as "outro". A null Tipo
        /// yields null.
        /// </summary>
        public string TipoDescricao => Tipo switch
        {
            "proprio"     => "Próprio",
            "terceiro"    => "Terceiro",
            "consignado"  => "Consignado",
            _             => Tipo
        };

        // ---------------- INotifyPropertyChanged ----------------
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// CallerMemberName fills in the calling property's name when no name is passed. Nothing
        /// happens when no handler is attached.
        /// </summary>
        protected void OnPropertyChanged([CallerMemberName] string prop = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(prop));

        /// <summary>
        /// When the new value equals the stored one under the type's default equality (ordinal for
        /// strings), returns false and raises nothing. Otherwise it stores the value, notifies and
        /// returns true.
        /// </summary>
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
        /// Only "Descricao" can produce a message. Every other column name, including names that
        /// don't exist, gets an empty string, which binding reads as no error.
        /// </summary>
        public string this[string columnName] => columnName switch
        {
            "Descricao" => string.IsNullOrWhiteSpace(Descricao) ? "Descrição é obrigatória." : string.Empty,
            _           => string.Empty
        };

        /// <summary>
        /// Uses the same rule as the indexer, so a form with no flagged fields also passes this
        /// check.
        /// </summary>
        public bool IsValid() => !string.IsNullOrWhiteSpace(Descricao);

        /// <summary>
        /// Builds a new instance and copies each property through its setter. Strings are immutable
        /// and the rest are value types, so edits to the copy never reach the original. The copy
        /// starts with no PropertyChanged subscribers.
        /// </summary>
        public Armazem Clonar() => new Armazem
        {
            Id          = Id,
            Codigo      = Codigo,
            EmpresaId   = EmpresaId,
            Descricao   = Descricao,
            Sigla       = Sigla,
            Tipo        = Tipo,
            Responsavel = Responsavel,
            Telefone    = Telefone,
            Cep         = Cep,
            Logradouro  = Logradouro,
            Numero      = Numero,
            Complemento = Complemento,
            Bairro      = Bairro,
            Cidade      = Cidade,
            Uf          = Uf,
            Observacoes = Observacoes,
            Status      = Status,
            CreatedAt   = CreatedAt,
            UpdatedAt   = UpdatedAt,
            CriadoPor   = CriadoPor,
            AlteradoPor = AlteradoPor,
        };
    }
}
