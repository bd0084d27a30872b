/*
 * Keeps a product group for data binding: its code, descriptions, active flag and audit stamps,
 * with its subgroups in an ObservableCollection. The text setters store upper-case values, so
 * equality checks and change notifications act on the normalised text. TotalSubgrupos prefers a
 * stored count and falls back to counting the loaded subgroups.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;

namespace ERP.Virtual.Models.Cadastros;

/// <summary>
/// Modelo de Grupo de Produtos.
/// Armazena a classificação macro dos produtos cadastrados.
/// </summary>
public class GrupoProduto : INotifyPropertyChanged
{
    // ── Identidade ────────────────────────────────────────────────────────

    public Guid Id { get; set; }

    public Guid EmpresaId { get; set; }

    // ── Campos de Negócio ─────────────────────────────────────────────────

    private string _codigo = string.Empty;
    public string Codigo
    {
        get => _codigo;
        // Null becomes an empty string, and the value is upper-cased before the comparison, so
        // setting "abc" when "ABC" is stored raises nothing.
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

    private string? _observacoes;
    public string? Observacoes
    {
        get => _observacoes;
        // Unlike the other text fields, null and whitespace are kept as given, so Observacoes can
        // be null or blank; any other text is upper-cased.
        set => SetProperty(ref _observacoes, string.IsNullOrWhiteSpace(value) ? value : value.ToUpperInvariant());
    }

    private bool _isAtivo = true;
    public bool IsAtivo
    {
        get => _isAtivo;
        set
        {
            if (SetProperty(ref _isAtivo, value))
                OnPropertyChanged(nameof(StatusTexto));
        }
    }

    public string StatusTexto => IsAtivo ? "Ativo" : "Inativo";

    /// <summary>
    /// Status is not tied to IsAtivo; each one is set separately.
    /// </summary>
    public string Status { get; set; } = "ativo";

    private int _totalSubgruposDb;
    /// <summary>
    /// A stored count above zero wins, and zero makes the getter count Subgrupos instead: stored 5
    /// with 2 loaded subgroups reads 5, while stored 0 reads 2. Changes to Subgrupos raise no
    /// TotalSubgrupos notification.
    /// </summary>
    public int TotalSubgrupos
    {
        get => _totalSubgruposDb > 0 ? _totalSubgruposDb : Subgrupos.Count;
        set => SetProperty(ref _totalSubgruposDb, value);
    }

    // ── Coleções Relacionadas ─────────────────────────────────────────────

    public ObservableCollection<SubgrupoProduto> Subgrupos { get; set; } = new();

    // ── Campos de Auditoria ───────────────────────────────────────────────

    public DateTime? CreatedAt { get; set; }
    public DateTime? UpdatedAt { get; set; }
    public string? CriadoPor { get; set; }
    public string? AlteradoPor { get; set; }

    // ── Propriedades de Exibição ──────────────────────────────────────────

    public string InicialDescricao
    {
        get
        {
            if (string.IsNullOrWhiteSpace(Descricao)) return "?";
            var partes = Descricao.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
            // A one-word description gives up to its first two letters, so "MOVEIS" gives "MO" and
            // "A" gives "A". More words give the first and last initials, so "MATERIAL DE
            // ESCRITORIO" gives "ME".
            if (partes.Length == 1) return partes[0][..Math.Min(2, partes[0].Length)].ToUpper();
            return (partes[0][..1] + partes[^1][..1]).ToUpper();
        }
    }

    // ── INotifyPropertyChanged ────────────────────────────────────────────

    public event PropertyChangedEventHandler? PropertyChanged;

    protected virtual void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? propertyName = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

    protected bool SetProperty<T>(ref T storage, T value, [System.Runtime.CompilerServices.CallerMemberName] string? propertyName = null)
    {
        // Returns false without raising any event when nothing changed; IsAtivo relies on this to
        // announce StatusTexto only on a real change.
        if (EqualityComparer<T>.Default.Equals(storage, value)) return false;
        storage = value;
        OnPropertyChanged(propertyName);
        return true;
    }

    public override string ToString() => $"{Codigo} - {Descricao}";
}
