/*
 * Describes a catalog service with a name, price, estimated time and active flag. It supports data
 * binding in two ways: change notification through SetProperty and OnPropertyChanged, and
 * per-property validation through the IDataErrorInfo indexer, which runs the DataAnnotations
 * attributes on the requested property. StatusTexto, TempoEstimadoDescricao and ToString are
 * computed from the stored values each time they are read.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Runtime.CompilerServices;

namespace ERP.Virtual.Models.Cadastros
{
    /// <summary>
    /// Representa um serviço executado (mão de obra, instalação, manutenção, etc.)
    /// dentro do catálogo da empresa.
    /// </summary>
    public class Servico : INotifyPropertyChanged, IDataErrorInfo
    {
        public Guid      Id   { get; set; }
        public Guid      EmpresaId   { get; set; }
        public Guid?     CategoriaId { get; set; }

        [StringLength(50)]
        public string Codigo { get; set; }

        private string _nome = string.Empty;
        /// <summary>
        /// The setter accepts any value, including null or one letter; Required and the length
        /// limits apply only when the indexer is asked about Nome.
        /// </summary>
        [Required(ErrorMessage = "O nome do serviço é obrigatório.")]
        [StringLength(200, MinimumLength = 2)]
        public string Nome
        {
            get => _nome;
            set => SetProperty(ref _nome, value);
        }

        [StringLength(2000)]
        public string Descricao { get; set; }

        private decimal _preco;
        public decimal Preco
        {
            get => _preco;
            set => SetProperty(ref _preco, value);
        }

        /// <summary>
        /// Feeds TempoEstimadoDescricao: null, 0 or a negative value give an empty string, 45 gives
        /// "45 min", 60 gives "1h00", and 125 gives "2h05" (125 / 60 = 2, 125 % 60 = 5, padded to
        /// two digits).
        /// </summary>
        public int? TempoEstimadoMinutos { get; set; }

        private bool _isAtivo = true;
        public bool IsAtivo
        {
            get => _isAtivo;
            // StatusTexto is derived from IsAtivo, so it is announced only when SetProperty
            // reports a real change; assigning the same value raises neither event.
            set { if (SetProperty(ref _isAtivo, value)) OnPropertyChanged(nameof(StatusTexto)); }
        }

        public string StatusTexto => IsAtivo ? "Ativo" : "Inativo";

        /// <summary>
        /// A separate string with its own default; this class does not keep it in step with
        /// IsAtivo.
        /// </summary>
        public string Status { get; set; } = "ativo";

        public DateTime? CreatedAt { get; set; }
        public DateTime? UpdatedAt { get; set; }

        /// <summary>Tempo formatado em "XhYY" ou "X min" para exibição.</summary>
        public string TempoEstimadoDescricao =>
            TempoEstimadoMinutos is null or <= 0 ? ""
            : TempoEstimadoMinutos >= 60
                ? $"{TempoEstimadoMinutos / 60}h{TempoEstimadoMinutos % 60:D2}"
                : $"{TempoEstimadoMinutos} min";

        // ----------------------------------------------------------------
        // INotifyPropertyChanged
        // ----------------------------------------------------------------
        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

        /// <summary>
        /// Returns false and stays silent for an equal value; IsAtivo relies on the true result to
        /// add the StatusTexto notification.
        /// </summary>
        protected bool SetProperty<T>(ref T storage, T value, [CallerMemberName] string propertyName = null)
        {
            if (EqualityComparer<T>.Default.Equals(storage, value)) return false;
            storage = value;
            OnPropertyChanged(propertyName);
            return true;
        }

        // ----------------------------------------------------------------
        // IDataErrorInfo (validação por DataAnnotations)
        // ----------------------------------------------------------------
        public string Error => string.Empty;

        /// <summary>
        /// Finds the property by name through reflection, validates only that property's attributes
        /// and returns the first error message. An unknown name, or a value with no errors, returns
        /// an empty string, which binding treats as valid.
        /// </summary>
        public string this[string columnName]
        {
            get
            {
                var results = new List<ValidationResult>();
                var context = new ValidationContext(this) { MemberName = columnName };
                var prop    = GetType().GetProperty(columnName);
                if (prop != null)
                    Validator.TryValidateProperty(prop.GetValue(this), context, results);
                return results.FirstOrDefault()?.ErrorMessage ?? string.Empty;
            }
        }

        /// <summary>
        /// The price is formatted as currency using the current culture.
        /// </summary>
        public override string ToString() => $"{Nome} — {Preco:C}";
    }
}
