/*
 * Holds one barcode entry tied to a product and a company, and pushes changes to data binding
 * through SetProperty, which raises PropertyChanged only when the stored value really changes.
 * Codigo is normalised on the way in and Tipo falls back to EAN13. TipoDisplay and
 * TiposDisponiveis turn the stored type keys into labels and a selection list.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace ERP.Virtual.Models.Cadastros
{
    public class ProdutoCodigoBarras : INotifyPropertyChanged
    {
        public Guid   Id         { get; set; }
        public Guid   ProdutoId  { get; set; }
        public Guid   EmpresaId  { get; set; }

        private string _codigo = string.Empty;
        public string Codigo
        {
            get => _codigo;
            // Null becomes an empty string, so Codigo never reads as null; " abc123 " is stored as
            // "ABC123", and assigning "ABC123" again afterwards raises no event because the
            // normalised value is equal.
            set => SetProperty(ref _codigo, value?.Trim().ToUpperInvariant() ?? string.Empty);
        }

        private string _tipo = "EAN13";
        public string Tipo
        {
            get => _tipo;
            // Only null falls back to EAN13; any other string, including one not in
            // TiposDisponiveis, is kept as given and TipoDisplay shows it unchanged.
            set => SetProperty(ref _tipo, value ?? "EAN13");
        }

        private string _descricao;
        public string Descricao
        {
            get => _descricao;
            set => SetProperty(ref _descricao, value);
        }

        private bool _principal;
        public bool Principal
        {
            get => _principal;
            set => SetProperty(ref _principal, value);
        }

        public DateTime? CriadoEm { get; set; }

        // Exibição amigável do tipo
        public string TipoDisplay => Tipo switch
        {
            "EAN13"   => "EAN-13",
            "DUN14"   => "DUN-14",
            "QR"      => "QR Code",
            "CODE128" => "Code-128",
            "INTERNO" => "Interno",
            _         => Tipo
        };

        // Lista de tipos para ComboBox
        public static List<string> TiposDisponiveis => new()
        {
            "EAN13", "DUN14", "QR", "CODE128", "INTERNO", "OUTRO"
        };

        public event PropertyChangedEventHandler PropertyChanged;
        protected bool SetProperty<T>(ref T storage, T value, [CallerMemberName] string prop = null)
        {
            // When the value equals the stored one nothing is written, no event fires and the
            // result is false.
            if (EqualityComparer<T>.Default.Equals(storage, value)) return false;
            storage = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(prop));
            return true;
        }
    }
}
