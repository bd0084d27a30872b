/*
 * Keeps an access profile for data binding: its name, description, admin flag, active flag and
 * permission list, with audit stamps and a user count. Nome is stored upper-case. The name rules
 * appear twice, once as attributes read by the IDataErrorInfo indexer and once as hand-written
 * checks in Validar, which returns the first failure.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Linq;

namespace ERP.Virtual.Models.Cadastros;

public class PerfilAcesso : INotifyPropertyChanged, IDataErrorInfo
{
    private string _nome = string.Empty;
    private string _descricao;
    private bool _isAtivo = true;
    /// <summary>
    /// Starts as an empty list, and the Permissoes setter turns null into a new empty list, so the
    /// list is never null.
    /// </summary>
    private List<PerfilPermissao> _permissoes = new();

    public Guid Id { get; set; }
    public int Codigo { get; set; }
    public Guid EmpresaId { get; set; }

    /// <summary>
    /// The setter upper-cases the name and turns null into an empty string, so Nome is never null
    /// and InicialNome reads the upper-cased text.
    /// </summary>
    [Required(ErrorMessage = "O nome do perfil é obrigatório.")]
    [StringLength(100, MinimumLength = 2, ErrorMessage = "O nome deve ter entre 2 e 100 caracteres.")]
    public string Nome { get => _nome; set => SetProperty(ref _nome, value?.ToUpperInvariant() ?? string.Empty); }

    [StringLength(500)]
    public string Descricao { get => _descricao; set => SetProperty(ref _descricao, value); }

    /// <summary>
    /// IsAdmin, Status and TotalUsuarios are plain auto-properties and raise no PropertyChanged.
    /// </summary>
    public bool IsAdmin { get; set; } = false;
    
    public string Status { get; set; } = "ativo";

    public bool IsAtivo { get => _isAtivo; set { if (SetProperty(ref _isAtivo, value)) OnPropertyChanged(nameof(StatusTexto)); } }
    public string StatusTexto => IsAtivo ? "Ativo" : "Inativo";

    public List<PerfilPermissao> Permissoes
    {
        get => _permissoes;
        set
        {
            // Replacing the list announces Permissoes and TotalPermissoes. Adding to or removing
            // from the current list in place raises nothing, because List<T> has no change events.
            _permissoes = value ?? new List<PerfilPermissao>();
            OnPropertyChanged(nameof(Permissoes));
            OnPropertyChanged(nameof(TotalPermissoes));
        }
    }

    public DateTime? CreatedAt { get; set; }
    public DateTime? UpdatedAt { get; set; }
    public string? CriadoPor { get; set; }
    public string? AlteradoPor { get; set; }

    /// <summary>
    /// Counts the current list; an empty list gives 0.
    /// </summary>
    public int TotalPermissoes => Permissoes?.Count ?? 0;
    public int TotalUsuarios { get; set; }
    /// <summary>
    /// Takes the first character of the upper-cased name, so "gerente" is stored as "GERENTE" and
    /// gives "G"; a blank name gives "?".
    /// </summary>
    public string InicialNome => !string.IsNullOrWhiteSpace(Nome) ? Nome.Substring(0, 1) : "?";

    public (bool ok, string msg) Validar()
    {
        // Nome cannot be null here, but it may be blank; the length counts untrimmed characters,
        // so " A" passes.
        if (string.IsNullOrWhiteSpace(Nome))
            return (false, "O nome do perfil é obrigatório.");
        if (Nome.Length < 2)
            return (false, "O nome deve ter pelo menos 2 caracteres.");
        return (true, string.Empty);
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    protected virtual void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? propertyName = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

    protected bool SetProperty<T>(ref T storage, T value, [System.Runtime.CompilerServices.CallerMemberName] string? propertyName = null)
    {
        if (EqualityComparer<T>.Default.Equals(storage, value)) return false;
        storage = value;
        OnPropertyChanged(propertyName);
        return true;
    }

    public string Error => string.Empty;
    /// <summary>
    /// Checks one property by name against its attributes. An unknown name returns an empty string,
    /// and only the first error message is returned.
    /// </summary>
    public string this[string columnName]
    {
        get
        {
            var results = new List<ValidationResult>();
            var context = new ValidationContext(this) { MemberName = columnName };
            var prop = GetType().GetProperty(columnName);
            if (prop != null)
            {
                Validator.TryValidateProperty(prop.GetValue(this), context, results);
            }
            return results.FirstOrDefault()?.ErrorMessage ?? string.Empty;
        }
    }
    
    public override string ToString() => $"{Codigo} - {Nome}";
}
