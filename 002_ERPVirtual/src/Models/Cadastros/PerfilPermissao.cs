using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.ComponentModel.DataAnnotations;

namespace ERP.Virtual.Models.Cadastros
{
    // ✅ Agora implementamos INotifyPropertyChanged do nosso jeito
    public class PerfilPermissao : System.ComponentModel.INotifyPropertyChanged
    {
        public Guid Id { get; set; }
        public Guid PerfilId { get; set; }

        /// <summary>
        /// These attributes only describe limits for code that checks them; the property itself
        /// accepts an empty or longer string on assignment.
        /// </summary>
        [Required]
        [StringLength(100)]
        public string Modulo { get; set; } = string.Empty;

        [StringLength(50)]
        public string? ModuloIcone { get; set; } // Ex: "FileDocumentEdit"
        // ── Campos privados internos ─
        private bool _podeVisualizar;
        private bool _podeIncluir;
        private bool _podeAlterar;
        private bool _podeExcluir;
        private bool _podeImprimir;
        private bool _podeFaturar;
        private bool _podeGerarFinanceiro;

        public bool PodeVisualizar
        {
            get => _podeVisualizar;
            set => SetProperty(ref _podeVisualizar, value);
        }

        public bool PodeIncluir
        {
            get => _podeIncluir;
            set => SetProperty(ref _podeIncluir, value);
        }

        public bool PodeAlterar
        {
            get => _podeAlterar;
            set => SetProperty(ref _podeAlterar, value);
        }

        public bool PodeExcluir
        {
            get => _podeExcluir;
            set => SetProperty(ref _podeExcluir, value);
        }

        public bool PodeImprimir
        {
            get => _podeImprimir;
            set => SetProperty(ref _podeImprimir, value);
        }

        public bool PodeFaturar
        {
            get => _podeFaturar;
            set => SetProperty(ref _podeFaturar, value);
        }

        public bool PodeGerarFinanceiro
        {
            get => _podeGerarFinanceiro;
            set => SetProperty(ref _podeGerarFinanceiro, value);
        }

        // ── Propriedade calculada DEVE notificar quando um filho qualquer muda ─
        public bool TodosPermitidos
        {
            // True only when all seven flags are true, so a single false flag, e.g. PodeFaturar
            // alone, makes it false.
            get => PodeVisualizar && PodeIncluir && PodeAlterar &&
                   PodeExcluir && PodeImprimir && PodeFaturar && PodeGerarFinanceiro;
            set
            {
                // Só dispara dentro do setter, não no get
                PodeVisualizar = value;
                PodeIncluir = value;
                PodeAlterar = value;
                PodeExcluir = value;
                PodeImprimir = value;
                PodeFaturar = value;
                PodeGerarFinanceiro = value;
                OnPropertyChanged(); // ✅ faz o XAML reagir
            }
        }

        public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;

        protected void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        {
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Returns false and raises nothing when the new value is equal by
        /// EqualityComparer&lt;T&gt;.Default; the compiler fills propertyName with the calling
        /// property's name, such as PodeIncluir.
        /// </summary>
        protected bool SetProperty<T>(ref T storage, T value, [CallerMemberName] string? propertyName = null)
        {
            if (EqualityComparer<T>.Default.Equals(storage, value))
                return false;

            storage = value;
            OnPropertyChanged(propertyName);

            // ✅ Se qualquer campo mudou, recalcula TodosPermitidos
            OnPropertyChanged(nameof(TodosPermitidos));

            return true;
        }

        /// <summary>
        /// Lists and combo boxes that fall back to ToString show the module name.
        /// </summary>
        public override string ToString() => Modulo;
    }
}
