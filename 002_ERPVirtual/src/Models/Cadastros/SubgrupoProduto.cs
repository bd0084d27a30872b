/*
 * Represents a product subgroup linked to its group through GrupoId. Its text fields are
 * upper-cased as they are set, and changes reach data binding through SetProperty. Group code and
 * description are filled in from a join and combined into GrupoDisplay. InicialDescricao builds
 * short avatar text from the description, and StatusTexto follows IsAtivo, with a notification
 * whenever IsAtivo really changes.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace ERP.Virtual.Models.Cadastros
{
    /// <summary>
    /// Representa um subgrupo pertencente a um grupo de produtos.
    /// </summary>
    public class SubgrupoProduto : INotifyPropertyChanged
    {
        public Guid Id { get; set; }
        public Guid EmpresaId { get; set; }
        public Guid GrupoId { get; set; }

        private string _codigo = string.Empty;
        public string Codigo
        {
            get => _codigo;
            // Upper-cased with the invariant culture but not trimmed; null becomes an empty
            // string, so Codigo, Descricao and DescricaoReduzida never read as null.
            set => SetProperty(ref _codigo, value?.ToUpperInvariant() ?? string.Empty);
        }

        private string _descricao = string.Empty;
        public string Descricao
        {
            get => _descricao;
            set => SetProperty(ref _descricao, value?.ToUpperInvariant() ?? string.Empty);
        }

        private string _descricaoReduzida = string.Empty;
        public string DescricaoReduzida
        {
            get => _descricaoReduzida;
            set => SetProperty(ref _descricaoReduzida, value?.ToUpperInvariant() ?? string.Empty);
        }

        private string _observacoes;
        public string Observacoes
        {
            get => _observacoes;
            // Unlike the other text fields, null or whitespace-only input is stored exactly as
            // given, so Observacoes can be null or "   "; only text with content is upper-cased.
            set => SetProperty(ref _observacoes, string.IsNullOrWhiteSpace(value) ? value : value.ToUpperInvariant());
        }

        private bool _isAtivo = true;
        public bool IsAtivo
        {
            get => _isAtivo;
            set
            {
                // StatusTexto is announced only when the flag really changes, because SetProperty
                // returns false for an equal value.
                if (SetProperty(ref _isAtivo, value))
                    OnPropertyChanged(nameof(StatusTexto));
            }
        }

        public string StatusTexto => IsAtivo ? "Ativo" : "Inativo";

        public string Status { get; set; } = "ativo";

        // Campos de join — preenchidos pelo repositório
        public string GrupoCodigo { get; set; }
        /// <summary>
        /// GrupoDisplay uses "code - description" when a code exists, leaving "code - " if the
        /// description is null; without a code it shows the description, or an empty string if that
        /// is null.
        /// </summary>
        public string GrupoDescricao { get; set; }

        // Display combinado do grupo (usado em selects e grids)
        public string GrupoDisplay =>
            !string.IsNullOrWhiteSpace(GrupoCodigo)
                ? $"{GrupoCodigo} - {GrupoDescricao}"
                : GrupoDescricao ?? "";

        public DateTime? CreatedAt { get; set; }
        public DateTime? UpdatedAt { get; set; }
        public string CriadoPor { get; set; }
        public string AlteradoPor { get; set; }

        // Inicial para o avatar da lista (baseado na descrição)
        public string InicialDescricao
        {
            get
            {
                // An empty or whitespace-only description gives "?" as the avatar text.
                if (string.IsNullOrWhiteSpace(Descricao)) return "?";
                // The text is split on spaces with empty entries dropped. One word gives up to its
                // first two letters ("FREIOS" gives "FR", "X" gives "X"). Several words give the
                // first letters of the first and last words ("FILTRO DE OLEO" gives "FO").
                var partes = Descricao.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
                return partes.Length == 1
                    ? partes[0][..Math.Min(2, partes[0].Length)].ToUpper()
                    : (partes[0][..1] + partes[^1][..1]).ToUpper();
            }
        }

        public override string ToString() => $"{Codigo} - {Descricao}";

        // ----------------------------------------------------------------
        // INotifyPropertyChanged
        // ----------------------------------------------------------------
        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

        /// <summary>
        /// Equal values are ignored, with no event and a false result.
        /// </summary>
        protected bool SetProperty<T>(ref T storage, T value, [CallerMemberName] string propertyName = null)
        {
            if (EqualityComparer<T>.Default.Equals(storage, value)) return false;
            storage = value;
            OnPropertyChanged(propertyName);
            return true;
        }
    }
}
