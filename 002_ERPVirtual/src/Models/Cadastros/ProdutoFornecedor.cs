/*
 * Models one supplier's offer for a product inside a company: the supplier's own code, cost price,
 * lead time and minimum batch. It also carries the supplier's code and name, which are filled in
 * from a join. Setters go through SetProperty, which raises PropertyChanged only on a real change,
 * and some of them normalise the value first. FornecedorDisplay builds a label from the joined
 * fields and falls back to the raw supplier id when no name is loaded.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace ERP.Virtual.Models.Cadastros
{
    public class ProdutoFornecedor : INotifyPropertyChanged
    {
        public Guid   Id          { get; set; }
        public Guid   ProdutoId   { get; set; }
        public Guid   EmpresaId   { get; set; }

        private Guid _fornecedorId;
        public Guid FornecedorId
        {
            get => _fornecedorId;
            set => SetProperty(ref _fornecedorId, value);
        }

        private string _codigoNoFornecedor = string.Empty;
        public string CodigoNoFornecedor
        {
            get => _codigoNoFornecedor;
            // Trimmed and upper-cased, with null stored as an empty string; for example " ab-12 "
            // becomes "AB-12".
            set => SetProperty(ref _codigoNoFornecedor, value?.Trim().ToUpperInvariant() ?? string.Empty);
        }

        private decimal _precoCusto;
        public decimal PrecoCusto
        {
            get => _precoCusto;
            set => SetProperty(ref _precoCusto, value);
        }

        private int _leadTime;
        public int LeadTime
        {
            get => _leadTime;
            set => SetProperty(ref _leadTime, value);
        }

        private decimal _loteMinimo = 1;
        public decimal LoteMinimo
        {
            get => _loteMinimo;
            // Values below 1 are clamped to 1, so 0, 0.5 or -3 all store 1, while 2.5 is kept with
            // its fraction.
            set => SetProperty(ref _loteMinimo, value < 1 ? 1 : value);
        }

        private bool _principal;
        public bool Principal
        {
            get => _principal;
            set => SetProperty(ref _principal, value);
        }

        public DateTime? DataUltimaCompra { get; set; }
        public DateTime? CriadoEm { get; set; }
        public DateTime? AtualizadoEm { get; set; }

        // Campos de join — preenchidos pelo repositório
        private string _fornecedorCodigo;
        public string FornecedorCodigo
        {
            get => _fornecedorCodigo;
            set => SetProperty(ref _fornecedorCodigo, value);
        }

        /// <summary>
        /// FornecedorDisplay depends on this name: when it is null or blank the label is the text
        /// form of FornecedorId; otherwise it is "code — name", and a null code leaves " — name".
        /// </summary>
        private string _fornecedorNome;
        public string FornecedorNome
        {
            get => _fornecedorNome;
            set => SetProperty(ref _fornecedorNome, value);
        }

        // Exibição para o ComboBox de seleção rápida
        public string FornecedorDisplay =>
            string.IsNullOrWhiteSpace(FornecedorNome)
                ? FornecedorId.ToString()
                : $"{FornecedorCodigo} — {FornecedorNome}";

        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Each setter passes its own name through CallerMemberName, so only that property is
        /// announced; derived values such as FornecedorDisplay get no notification of their own.
        /// </summary>
        protected bool SetProperty<T>(ref T storage, T value, [CallerMemberName] string prop = null)
        {
            // An equal value is ignored: no write, no event, result false.
            if (EqualityComparer<T>.Default.Equals(storage, value)) return false;
            storage = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(prop));
            return true;
        }
    }
}
