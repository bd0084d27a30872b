/*
 * Holds a salesperson's identity, contact and commission settings as a bindable model, using the
 * same SetProperty notification pattern as Usuario. The IDataErrorInfo indexer evaluates one
 * property's annotations, such as lengths, e-mail format and the 0–100 ranges, for a bound view.
 * Validar runs a fixed sequence of checks, including the rule that ties the maximum commission to
 * the default one. Unlike Usuario, IsAtivo and Status are independent here: changing IsAtivo only
 * re-announces StatusTexto, and Status is a plain auto-property.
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
    /// Model para Vendedor
    /// </summary>
    public class Vendedor : INotifyPropertyChanged, IDataErrorInfo
    {
        #region === CAMPOS PRIVADOS ===
        
        private string _nome = string.Empty;
        private string _cpf;
        private string _email;
        private string _telefone;
        private string _celular;
        /// <summary>
        /// The three percentages are decimals expected to lie from 0 to 100 inclusive, a range
        /// enforced both by the Range attributes through the indexer and, for PercentualComissao,
        /// by Validar.
        /// </summary>
        private decimal _percentualComissao;
        private decimal _percentualComissaoMaxima;
        private decimal _percentualDesconto;
        private bool _isAtivo = true;
        
        #endregion

        #region === PROPRIEDADES ===
        
        public Guid Id { get; set; }
        public int Codigo { get; set; }
        public Guid EmpresaId { get; set; }
        
        [Required(ErrorMessage = "O Nome é obrigatório.")]
        [StringLength(100, MinimumLength = 3, ErrorMessage = "O Nome deve ter entre 3 e 100 caracteres.")]
        public string Nome
        {
            get => _nome;
            set => SetProperty(ref _nome, value);
        }
        
        [StringLength(14)]
        public string Cpf
        {
            get => _cpf;
            set => SetProperty(ref _cpf, value);
        }
        
        [EmailAddress(ErrorMessage = "E-mail inválido.")]
        [StringLength(200)]
        public string Email
        {
            get => _email;
            set => SetProperty(ref _email, value);
        }
        
        [StringLength(20)]
        public string Telefone
        {
            get => _telefone;
            set => SetProperty(ref _telefone, value);
        }
        
        [StringLength(20)]
        public string Celular
        {
            get => _celular;
            set => SetProperty(ref _celular, value);
        }
        
        [Range(0, 100, ErrorMessage = "O percentual deve estar entre 0 e 100.")]
        public decimal PercentualComissao
        {
            get => _percentualComissao;
            set => SetProperty(ref _percentualComissao, value);
        }
        
        [Range(0, 100, ErrorMessage = "O percentual máximo deve estar entre 0 e 100.")]
        public decimal PercentualComissaoMaxima
        {
            get => _percentualComissaoMaxima;
            set => SetProperty(ref _percentualComissaoMaxima, value);
        }
        
        [Range(0, 100, ErrorMessage = "O percentual de desconto deve estar entre 0 e 100.")]
        public decimal PercentualDesconto
        {
            get => _percentualDesconto;
            set => SetProperty(ref _percentualDesconto, value);
        }
        
        /// <summary>
        /// Goal, supervisor and region carry no validation; NomeSupervisor is a plain display value
        /// that nothing in this class derives from SupervisorId.
        /// </summary>
        public decimal? MetaVendas { get; set; }
        public Guid? SupervisorId { get; set; }
        
        public string NomeSupervisor { get; set; }
        
        [StringLength(100)]
        public string Regiao { get; set; }
        
        /// <summary>
        /// Defaults to "P"; TipoComissaoDescricao maps the code in any letter case and returns an
        /// empty string for null or an unknown code.
        /// </summary>
        [StringLength(1)]
        public string TipoComissao { get; set; } = "P"; // P=Pedido, E=Entrega, R=Recebimento
        
        [StringLength(2000)]
        public string Observacoes { get; set; }
        
        /// <summary>
        /// IsAtivo - Propriedade para compatibilidade com filtros
        /// </summary>
        public bool IsAtivo
        {
            get => _isAtivo;
            set
            {
                // Only a real change re-announces StatusTexto; Status is not touched, so a seller
                // can be marked inactive while Status still reads "ativo".
                if (SetProperty(ref _isAtivo, value))
                {
                    OnPropertyChanged(nameof(StatusTexto));
                }
            }
        }
        
        /// <summary>
        /// StatusTexto - Texto do status para exibição em grids
        /// </summary>
        public string StatusTexto => IsAtivo ? "Ativo" : "Inativo";
        
        // === Controle ===
        public string Status { get; set; } = "ativo";
        public DateTime? CreatedAt { get; set; }
        public DateTime? UpdatedAt { get; set; }
        [StringLength(100)]
        public string CriadoPor { get; set; }
        [StringLength(100)]
        public string AlteradoPor { get; set; }
        
        #endregion

        #region === PROPRIEDADES CALCULADAS ===
        
        /// <summary>
        /// Código formatado
        /// </summary>
        public string CodigoFormatado => Codigo.ToString("D6");
        
        /// <summary>
        /// CPF formatado
        /// </summary>
        public string CpfFormatado => Formatters.FormatarCpfCnpj(Cpf);
        
        /// <summary>
        /// Telefone formatado
        /// </summary>
        public string TelefoneFormatado => Formatters.FormatarTelefone(Telefone);
        
        /// <summary>
        /// Celular formatado
        /// </summary>
        public string CelularFormatado => Formatters.FormatarCelular(Celular);
        
        /// <summary>
        /// Percentual de comissão formatado
        /// </summary>
        public string ComissaoFormatada => $"{PercentualComissao:N2}%";
        
        /// <summary>
        /// Tipo de comissão formatado
        /// </summary>
        public string TipoComissaoDescricao => TipoComissao?.ToUpper() switch
        {
            "P" => "Sobre Pedido",
            "E" => "Sobre Entrega",
            "R" => "Sobre Recebimento",
            _ => ""
        };
        
        /// <summary>
        /// Inicial do nome para avatar
        /// </summary>
        public string InicialNome
        {
            // Same initials rule as for users: a single word gives one letter, and several words
            // give the first letters of the first and last words; a blank name gives "?".
            get
            {
                if (string.IsNullOrWhiteSpace(Nome)) return "?";
                var partes = Nome.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
                if (partes.Length == 1) return partes[0][..1].ToUpper();
                return (partes[0][..1] + partes[^1][..1]).ToUpper();
            }
        }
        
        #endregion

        #region === LISTAS PARA COMBOBOX ===
        
        /// <summary>
        /// This list has no empty "Selecione..." entry, so a bound combo box can only offer one of
        /// the three commission codes.
        /// </summary>
        public static List<KeyValuePair<string, string>> TipoComissaoOptions => new()
        {
            new KeyValuePair<string, string>("P", "Sobre Pedido"),
            new KeyValuePair<string, string>("E", "Sobre Entrega"),
            new KeyValuePair<string, string>("R", "Sobre Recebimento")
        };
        
        /// <summary>
        /// A new list is built on every read, and the leading empty string stands for "no state
        /// chosen".
        /// </summary>
        public static List<string> UfOptions => new()
        {
            "", "AC", "AL", "AP", "AM", "BA", "CE", "DF", "ES", "GO", "MA", 
            "MT", "MS", "MG", "PA", "PB", "PR", "PE", "PI", "RJ", "RN", "RS", 
            "RO", "RR", "SC", "SP", "SE", "TO"
        };
        
        #endregion

        #region === INotifyPropertyChanged ===
        
        public event PropertyChangedEventHandler PropertyChanged;
        
        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
        
        /// <summary>
        /// Returns false, and raises nothing, when the default equality comparer finds the value
        /// unchanged; for the decimal percentages, 5 and 5.00 compare equal, so no event is raised.
        /// </summary>
        protected bool SetProperty<T>(ref T storage, T value, [CallerMemberName] string propertyName = null)
        {
            if (EqualityComparer<T>.Default.Equals(storage, value)) return false;
            storage = value;
            OnPropertyChanged(propertyName);
            return true;
        }
        
        #endregion

        #region === IDataErrorInfo ===
        
        public string Error => string.Empty;
        
        public string this[string columnName]
        {
            get
            {
                var results = new List<ValidationResult>();
                var context = new ValidationContext(this) { MemberName = columnName };
                // An unknown column name finds no property and yields an empty message, which a
                // view treats as valid.
                var property = GetType().GetProperty(columnName);

                if (property != null)
                {
                    // Runs only this property's attributes against its current value; only the
                    // first failure message is returned.
                    Validator.TryValidateProperty(property.GetValue(this), context, results);
                }

                return results.FirstOrDefault()?.ErrorMessage ?? string.Empty;
            }
        }
        
        #endregion

        #region === MÉTODOS ===
        
        /// <summary>
        /// The checks stop at the first failure, in order: name, CPF, e-mail, commission range,
        /// then maximum against default. PercentualDesconto is checked only by its attribute
        /// through the indexer.
        /// </summary>
        public (bool valido, string mensagem) Validar()
        {
            if (string.IsNullOrWhiteSpace(Nome)) 
                return (false, "O Nome do Vendedor é obrigatório.");
            if (Nome.Length < 3) 
                return (false, "O Nome deve ter pelo menos 3 caracteres.");
            
            if (!string.IsNullOrWhiteSpace(Cpf))
            {
                // Punctuation is removed before the check; a value with no digits at all skips the
                // validation and passes.
                var cpf = Formatters.ApenasNumeros(Cpf);
                if (!string.IsNullOrEmpty(cpf) && !Validators.ValidarCpfCnpj(cpf))
                    return (false, "O CPF informado é inválido.");
            }
            
            if (!string.IsNullOrWhiteSpace(Email) && !Validators.ValidarEmail(Email))
                return (false, "O e-mail informado é inválido.");
                
            if (PercentualComissao < 0 || PercentualComissao > 100)
                return (false, "O percentual de comissão deve estar entre 0 e 100.");
                
            // A maximum of 0 means no maximum is set. For example, a maximum of 5 with a default
            // of 8 fails, while a maximum of 0 with a default of 8 passes.
            if (PercentualComissaoMaxima > 0 && PercentualComissaoMaxima < PercentualComissao)
                return (false, "A comissão máxima não pode ser menor que a comissão padrão.");
            
            return (true, string.Empty);
        }
        
        /// <summary>
        /// ComissaoFormatada uses the N2 format in the current culture, so a 5.5 commission shows
        /// as "Name (5.50%)" or "Name (5,50%)" depending on the decimal separator.
        /// </summary>
        public override string ToString()
        {
            return $"{Nome} ({ComissaoFormatada})";
        }
        
        #endregion
    }
}
