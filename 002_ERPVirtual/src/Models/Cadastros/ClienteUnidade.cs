/*
 * Describes one entry of Cliente.Unidades, with occupant, address and contact data. Properties
 * with backing fields raise PropertyChanged through SetProperty only when the value actually
 * changes, while Id, ClienteId and the two timestamps are plain auto-properties that notify
 * nothing.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace ERP.Virtual.Models.Cadastros;

public class ClienteUnidade : INotifyPropertyChanged
{
    private string _identificacao = string.Empty;
    private string? _nomeMorador;
    private string? _cpfMorador;
    private string? _endereco;
    private string? _numero;
    private string? _complemento;
    private string? _bairro;
    private string? _cidade;
    private string? _uf;
    private string? _cep;
    private string? _email;
    private string? _telefone;
    /// <summary>
    /// New units start active.
    /// </summary>
    private bool _ativo = true;
    private string? _observacao;

    /// <summary>
    /// Id is an int, while the owning Cliente uses a Guid key that ClienteId mirrors by type.
    /// </summary>
    public int Id { get; set; }
    public Guid ClienteId { get; set; }

    public string Identificacao
    {
        get => _identificacao;
        set => SetProperty(ref _identificacao, value);
    }

    public string? NomeMorador
    {
        get => _nomeMorador;
        set => SetProperty(ref _nomeMorador, value);
    }

    public string? CpfMorador
    {
        get => _cpfMorador;
        set => SetProperty(ref _cpfMorador, value);
    }

    public string? Endereco
    {
        get => _endereco;
        set => SetProperty(ref _endereco, value);
    }

    public string? Numero
    {
        get => _numero;
        set => SetProperty(ref _numero, value);
    }

    public string? Complemento
    {
        get => _complemento;
        set => SetProperty(ref _complemento, value);
    }

    public string? Bairro
    {
        get => _bairro;
        set => SetProperty(ref _bairro, value);
    }

    public string? Cidade
    {
        get => _cidade;
        set => SetProperty(ref _cidade, value);
    }

    public string? Uf
    {
        get => _uf;
        set => SetProperty(ref _uf, value);
    }

    public string? Cep
    {
        get => _cep;
        set => SetProperty(ref _cep, value);
    }

    public string? Email
    {
        get => _email;
        set => SetProperty(ref _email, value);
    }

    public string? Telefone
    {
        get => _telefone;
        set => SetProperty(ref _telefone, value);
    }

    public bool Ativo
    {
        get => _ativo;
        set => SetProperty(ref _ativo, value);
    }

    public string? Observacao
    {
        get => _observacao;
        set => SetProperty(ref _observacao, value);
    }

    /// <summary>
    /// These are non-nullable, so they hold DateTime.MinValue until set, unlike the nullable
    /// timestamps on Cliente.
    /// </summary>
    public DateTime CriadoEm { get; set; }
    public DateTime AtualizadoEm { get; set; }

    // INotifyPropertyChanged
    public event PropertyChangedEventHandler? PropertyChanged;

    protected virtual void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    /// <summary>
    /// This is the same logic as Cliente.SetProperty, kept as a separate copy, so a change to
    /// notification behaviour must be made in both classes.
    /// </summary>
    protected bool SetProperty<T>(ref T storage, T value, [CallerMemberName] string? propertyName = null)
    {
        if (EqualityComparer<T>.Default.Equals(storage, value))
            return false;

        storage = value;
        OnPropertyChanged(propertyName);
        return true;
    }
}
