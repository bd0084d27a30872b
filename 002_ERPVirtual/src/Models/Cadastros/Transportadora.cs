/*
 * Carrier registration record. Stored fields carry DataAnnotations limits, checked on demand by
 * the IDataErrorInfo indexer. Validar runs a separate ordered set of checks through the Formatters
 * and Validators helpers and returns the first failure it finds. Only some properties notify
 * bindings through SetProperty, and the rest are plain auto-properties. Read-only properties
 * format stored values for display, and static option lists supply the codes that selectors offer
 * and that the description switches translate.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Runtime.CompilerServices;
using ERP.Virtual.Helpers;

namespace ERP.Virtual.Models.Cadastros
{
    /// <summary>
    /// Cadastro de Transportadora.
    /// </summary>
    public class Transportadora : INotifyPropertyChanged, IDataErrorInfo
    {
        // -------------------------------------------------------
        // Campos do banco
        // -------------------------------------------------------
        public Guid    Id        { get; set; }
        /// <summary>
        /// CodigoFormatado pads this number to six digits: 42 becomes "000042", and a number with
        /// more than six digits is shown in full.
        /// </summary>
        public int     Codigo    { get; set; }
        public Guid    EmpresaId { get; set; }

        private string _razaoSocial = string.Empty;
        /// <summary>
        /// The setter stores any value, including null; Required and the 3–200 length rule are
        /// enforced only when the indexer or Validar is called.
        /// </summary>
        [Required(ErrorMessage = "A Razão Social é obrigatória.")]
        [StringLength(200, MinimumLength = 3, ErrorMessage = "A Razão Social deve ter entre 3 e 200 caracteres.")]
        public string RazaoSocial
        {
            get => _razaoSocial;
            set => SetProperty(ref _razaoSocial, value);
        }

        private string _nomeFantasia = string.Empty;
        [StringLength(200)]
        public string NomeFantasia
        {
            get => _nomeFantasia;
            set => SetProperty(ref _nomeFantasia, value);
        }

        private string _cnpj;
        /// <summary>
        /// Stored as entered; CnpjFormatado and Validar take this raw text as their input.
        /// </summary>
        [StringLength(18)]
        public string Cnpj
        {
            get => _cnpj;
            set => SetProperty(ref _cnpj, value);
        }

        [StringLength(30)]
        public string InscricaoEstadual { get; set; }

        [StringLength(10)]
        public string Placa { get; set; }

        [StringLength(10)]
        public string PlacaReboque { get; set; }

        [StringLength(5)]
        public string TipoVeiculo { get; set; }   // BAU, CAR, VAN, MOT, ONI, OUT

        private string _uf;
        [StringLength(2)]
        public string Uf
        {
            get => _uf;
            set => SetProperty(ref _uf, value);
        }

        [StringLength(100)]
        public string Municipio { get; set; }

        [StringLength(20)]
        public string Rntrc { get; set; }

        [StringLength(20)]
        public string Antt { get; set; }

        /// <summary>
        /// Defaults to FOB, and ModalidadeFreteDescricao translates CIF, FOB and TER whatever their
        /// letter case.
        /// </summary>
        [StringLength(3)]
        public string ModalidadeFrete { get; set; } = "FOB";   // CIF, FOB, TER

        public int? PrazoEntregaDias { get; set; }

        public decimal? ValorMinimoFrete { get; set; }

        /// <summary>
        /// A null percentage passes Range validation; only a set value outside 0–100 produces an
        /// error.
        /// </summary>
        [Range(0, 100)]
        public decimal? PercentualFrete { get; set; }

        [StringLength(10)]
        public string Cep { get; set; }

        [StringLength(200)]
        public string Logradouro { get; set; }

        [StringLength(20)]
        public string Numero { get; set; }

        [StringLength(100)]
        public string Complemento { get; set; }

        [StringLength(100)]
        public string Bairro { get; set; }

        private string _telefone;
        [StringLength(20)]
        public string Telefone
        {
            get => _telefone;
            set => SetProperty(ref _telefone, value);
        }

        [StringLength(20)]
        public string Celular { get; set; }

        private string _email;
        [EmailAddress(ErrorMessage = "E-mail inválido.")]
        [StringLength(200)]
        public string Email
        {
            get => _email;
            set => SetProperty(ref _email, value);
        }

        [StringLength(200)]
        public string Contato { get; set; }

        [StringLength(200)]
        public string Website { get; set; }

        /// <summary>
        /// A plain string with its own default; this class does not keep it in step with IsAtivo.
        /// </summary>
        public string Status { get; set; } = "ativo";

        private bool _isAtivo = true;
        public bool IsAtivo
        {
            get => _isAtivo;
            // StatusTexto is announced only when SetProperty reports a real change of the flag.
            set { if (SetProperty(ref _isAtivo, value)) OnPropertyChanged(nameof(StatusTexto)); }
        }

        public string StatusTexto => IsAtivo ? "Ativa" : "Inativa";

        [StringLength(2000)]
        public string Observacoes { get; set; }

        public DateTime? CreatedAt { get; set; }
        public DateTime? UpdatedAt { get; set; }

        [StringLength(100)]
        public string CriadoPor { get; set; }

        [StringLength(100)]
        public string AlteradoPor { get; set; }

        // -------------------------------------------------------
        // Propriedades calculadas (apenas para exibição)
        // -------------------------------------------------------
        public string CodigoFormatado => Codigo.ToString("D6");

        /// <summary>
        /// These formatted values are computed on each read, and no change notification is raised
        /// for them when Cnpj, Telefone or Cep change.
        /// </summary>
        public string CnpjFormatado =>
            Formatters.FormatarCpfCnpj(Cnpj);

        public string TelefoneFormatado =>
            Formatters.FormatarTelefone(Telefone);

        public string CepFormatado =>
            Formatters.FormatarCep(Cep);

        public string PlacaFormatada
        {
            get
            {
                if (string.IsNullOrWhiteSpace(Placa)) return string.Empty;
                // Dashes are removed and the text is upper-cased. Seven or more characters get a
                // dash after the third ("abc1234" becomes "ABC-1234"). Shorter values return the
                // original text upper-cased with any dashes kept ("ab-12" becomes "AB-12").
                var p = Placa.Replace("-", "").ToUpper();
                return p.Length >= 7 ? $"{p[..3]}-{p[3..]}" : Placa.ToUpper();
            }
        }

        /// <summary>
        /// Codes are matched regardless of letter case; an unknown code is shown as stored, and
        /// null as an empty string.
        /// </summary>
        public string TipoVeiculoDescricao => TipoVeiculo?.ToUpper() switch
        {
            "BAU" => "Baú / Truck",
            "CAR" => "Carreta",
            "VAN" => "Van / Utilitário",
            "MOT" => "Moto",
            "ONI" => "Ônibus",
            "OUT" => "Outro",
            _     => TipoVeiculo ?? ""
        };

        public string ModalidadeFreteDescricao => ModalidadeFrete?.ToUpper() switch
        {
            "CIF" => "CIF – Frete por conta do Remetente",
            "FOB" => "FOB – Frete por conta do Destinatário",
            "TER" => "TER – Frete por conta de Terceiros",
            _     => ModalidadeFrete ?? ""
        };

        /// <summary>Inicial para o avatar na tela de listagem.</summary>
        public string InicialNome
        {
            get
            {
                // NomeFantasia is used when it has text, otherwise RazaoSocial. One word gives its
                // first letter ("Rapido" gives "R"), and several words give the first letters of
                // the first and last words ("Trans Sul Cargas" gives "TC").
                var nome = !string.IsNullOrWhiteSpace(NomeFantasia) ? NomeFantasia : RazaoSocial;
                if (string.IsNullOrWhiteSpace(nome)) return "?";
                var partes = nome.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
                return partes.Length == 1
                    ? partes[0][..1].ToUpper()
                    : (partes[0][..1] + partes[^1][..1]).ToUpper();
            }
        }

        /// <summary>
        /// Each getter builds a new list on every call, so a caller can change its copy without
        /// affecting others. The keys are the stored codes and the values are the labels.
        /// </summary>
        public static List<KeyValuePair<string, string>> TipoVeiculoOptions => new()
        {
            new("BAU", "Baú / Truck"),
            new("CAR", "Carreta"),
            new("VAN", "Van / Utilitário"),
            new("MOT", "Moto"),
            new("ONI", "Ônibus"),
            new("OUT", "Outro")
        };

        public static List<KeyValuePair<string, string>> ModalidadeFreteOptions => new()
        {
            new("CIF", "CIF – Remetente"),
            new("FOB", "FOB – Destinatário"),
            new("TER", "TER – Terceiros")
        };

        /// <summary>
        /// The list starts with an empty entry so a selector can leave UF unset, which Validar
        /// accepts.
        /// </summary>
        public static List<string> UfOptions => new()
        {
            "", "AC", "AL", "AP", "AM", "BA", "CE", "DF", "ES", "GO",
            "MA", "MT", "MS", "MG", "PA", "PB", "PR", "PE", "PI", "RJ",
            "RN", "RS", "RO", "RR", "SC", "SP", "SE", "TO"
        };

        // -------------------------------------------------------
        // INotifyPropertyChanged
        // -------------------------------------------------------
        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null) =>
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

        protected bool SetProperty<T>(ref T storage, T value, [CallerMemberName] string propertyName = null)
        {
            if (EqualityComparer<T>.Default.Equals(storage, value)) return false;
            storage = value;
            OnPropertyChanged(propertyName);
            return true;
        }

        // -------------------------------------------------------
        // IDataErrorInfo
        // -------------------------------------------------------
        public string Error => string.Empty;

        /// <summary>
        /// Validates only the named property's attributes through reflection and returns the first
        /// message. An unknown name, or a valid value, returns an empty string.
        /// </summary>
        public string this[string columnName]
        {
            get
            {
                var results = new List<ValidationResult>();
                var context = new ValidationContext(this) { MemberName = columnName };
                var prop = GetType().GetProperty(columnName);
                if (prop != null)
                    Validator.TryValidateProperty(prop.GetValue(this), context, results);
                return results.FirstOrDefault()?.ErrorMessage ?? string.Empty;
            }
        }

        // -------------------------------------------------------
        // Método de validação extra
        // -------------------------------------------------------
        public (bool Valido, string Mensagem) Validar()
        {
            // Checks run in a fixed order and stop at the first failure, so only one message is
            // reported; a blank RazaoSocial together with a bad e-mail reports only the
            // RazaoSocial message.
            if (string.IsNullOrWhiteSpace(RazaoSocial))
                return (false, "A Razão Social é obrigatória.");
            // Length counts untrimmed characters, so " AB" passes here even though it has only two
            // letters.
            if (RazaoSocial.Length < 3)
                return (false, "A Razão Social deve ter pelo menos 3 caracteres.");
            if (!string.IsNullOrWhiteSpace(Cnpj))
            {
                // Cnpj goes through Formatters.ApenasNumeros before Validators.ValidarCpfCnpj;
                // when that returns null or empty, the validator is not called and no CNPJ error
                // is reported.
                var cnpj = Formatters.ApenasNumeros(Cnpj);
                if (!string.IsNullOrEmpty(cnpj) && !Validators.ValidarCpfCnpj(cnpj))
                    return (false, "O CNPJ informado é inválido.");
            }
            if (!string.IsNullOrWhiteSpace(Email) && !Validators.ValidarEmail(Email))
                return (false, "O e-mail informado é inválido.");
            // UF is checked only for length, not against UfOptions, so any two characters pass.
            if (!string.IsNullOrWhiteSpace(Uf) && Uf.Length != 2)
                return (false, "A UF deve ter 2 caracteres.");
            return (true, string.Empty);
        }

        /// <summary>
        /// CnpjFormatado is evaluated here, so the text follows whatever Formatters.FormatarCpfCnpj
        /// returns for the current Cnpj.
        /// </summary>
        public override string ToString() => $"{RazaoSocial} ({CnpjFormatado})";
    }
}
