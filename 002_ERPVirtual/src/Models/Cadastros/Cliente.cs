/*
 * Holds a customer record for data-bound screens. Most text fields sit behind properties that go
 * through SetProperty, which writes the backing field and raises PropertyChanged only when the
 * value really changes; plain auto-properties raise nothing. Read-only properties turn stored
 * codes into labels and build formatted text, a one-line address and initials, while static lists
 * feed the matching combo boxes. There are two separate validation paths: the IDataErrorInfo
 * indexer checks one property against its data annotations by reflection, and Validar applies
 * hand-written rules and returns only the first failure. The Copiar methods copy the main address
 * into the billing or delivery fields through their setters.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Reflection;
using System.Runtime.CompilerServices;
using ERP.Virtual.Helpers;

namespace ERP.Virtual.Models.Cadastros;

/// <summary>
/// Change notification covers only properties routed through SetProperty, so a view bound to an
/// auto-property such as Suframa, LimiteCredito or Status will not refresh when that value is set
/// in code.
/// </summary>
public class Cliente : INotifyPropertyChanged, IDataErrorInfo
{
    #region Backing Fields

    private string _razaoSocial = string.Empty;
    private string _nomeFantasia = string.Empty;
    private string? _cpfCnpj;
    private string? _email;
    private string? _telefone;
    private string? _celular;
    private string? _cep;
    private string? _logradouro;
    private string? _numero;
    private string? _complemento;
    private string? _bairro;
    private string? _cidade;
    private string? _uf;
    /// <summary>
    /// The country defaults to "Brasil" on every new instance, while the other optional fields
    /// start as null.
    /// </summary>
    private string _pais = "Brasil";
    private string? _inscricaoEstadual;
    private string? _inscricaoMunicipal;
    private string? _website;
    private string? _contato;

    // Campos adicionais RVndas
    private string? _emailNfe;
    private string? _emailFinanceiro;
    private string? _telefoneComercial;
    private string? _fax;
    private string? _atividade;
    private string? _cnae;
    private string? _cepCob;
    private string? _logradouroCob;
    private string? _numeroCob;
    private string? _complementoCob;
    private string? _bairroCob;
    private string? _cidadeCob;
    private string? _ufCob;
    private string? _cepEnt;
    private string? _logradouroEnt;
    private string? _numeroEnt;
    private string? _complementoEnt;
    private string? _bairroEnt;
    private string? _cidadeEnt;
    private string? _ufEnt;
    private string? _nomeVendedor;
    private string? _nomeTransportadora;
    private bool _ehCondominio;
    private bool _isExpanded;
    /// <summary>
    /// No initializer is given here, so Unidades is null until a collection is assigned; code that
    /// adds units must create the collection first.
    /// </summary>
    private ObservableCollection<ClienteUnidade> _unidades;
    /// <summary>
    /// New customers start active, but IsAtivo and the string Status are stored separately and
    /// setting one does not change the other.
    /// </summary>
    private bool _isAtivo = true;

    #endregion

    #region Propriedades de Identificação

    public Guid Id { get; set; }
    public int Codigo { get; set; }
    public Guid EmpresaId { get; set; }

    #endregion

    #region Propriedades de Loja (RVndas)

    /// <summary>
    /// The StringLength limits here and below are checked only when the IDataErrorInfo indexer runs
    /// for that property name; assigning a longer value is not blocked, and Validar does not look
    /// at them.
    /// </summary>
    [StringLength(4)]
    public string Loja { get; set; } = "01";

    [StringLength(1)]
    public string TipoPessoa { get; set; } = "J"; // F=Física, J=Jurídica

    [StringLength(1)]
    public string ContribuinteIcms { get; set; } = "1"; // 1=Contribuinte, 2=Não Contribuinte, 9=Isento

    [StringLength(1)]
    public string TipoCliente { get; set; } = "F"; // F=Consumidor Final, L=Produtor Rural, R=Revendedor, S=Solidário, X=Exportação

    [StringLength(1)]
    public string RiscoCredito { get; set; } = "A"; // A=Muito Baixo, B=Baixo, C=Médio, D=Alto, E=Muito Alto

    public string Status { get; set; } = "ativo";

    #endregion

    #region Propriedades Principais

    /// <summary>
    /// RazaoSocial is the only property marked Required. The indexer checks both its 3 and 200
    /// character limits, while Validar checks the blank case and the minimum but not the maximum.
    /// </summary>
    [Required(ErrorMessage = "A Razão Social é obrigatória.")]
    [StringLength(200, MinimumLength = 3)]
    public string RazaoSocial
    {
        get => _razaoSocial;
        set => SetProperty(ref _razaoSocial, value);
    }

    [StringLength(200)]
    public string NomeFantasia
    {
        get => _nomeFantasia;
        set => SetProperty(ref _nomeFantasia, value);
    }

    [StringLength(18)]
    public string? CpfCnpj
    {
        get => _cpfCnpj;
        set => SetProperty(ref _cpfCnpj, value);
    }

    [StringLength(30)]
    public string? InscricaoEstadual
    {
        get => _inscricaoEstadual;
        set => SetProperty(ref _inscricaoEstadual, value);
    }

    [StringLength(30)]
    public string? InscricaoMunicipal
    {
        get => _inscricaoMunicipal;
        set => SetProperty(ref _inscricaoMunicipal, value);
    }

    [StringLength(20)]
    public string? Suframa { get; set; }

    #endregion

    #region Endereço

    [StringLength(10)]
    public string? Cep
    {
        get => _cep;
        set => SetProperty(ref _cep, value);
    }

    [StringLength(200)]
    public string? Logradouro
    {
        get => _logradouro;
        set => SetProperty(ref _logradouro, value);
    }

    [StringLength(20)]
    public string? Numero
    {
        get => _numero;
        set => SetProperty(ref _numero, value);
    }

    [StringLength(100)]
    public string? Complemento
    {
        get => _complemento;
        set => SetProperty(ref _complemento, value);
    }

    [StringLength(100)]
    public string? Bairro
    {
        get => _bairro;
        set => SetProperty(ref _bairro, value);
    }

    [StringLength(100)]
    public string? Cidade
    {
        get => _cidade;
        set => SetProperty(ref _cidade, value);
    }

    [StringLength(2)]
    public string? Uf
    {
        get => _uf;
        set => SetProperty(ref _uf, value);
    }

    [StringLength(50)]
    public string? Pais
    {
        get => _pais;
        set => SetProperty(ref _pais, value);
    }

    [StringLength(10)]
    public string? CodigoIbge { get; set; }

    #endregion

    #region Endereço de Cobrança

    [StringLength(10)]
    public string? CepCob
    {
        get => _cepCob;
        set => SetProperty(ref _cepCob, value);
    }

    [StringLength(200)]
    public string? LogradouroCob
    {
        get => _logradouroCob;
        set => SetProperty(ref _logradouroCob, value);
    }

    [StringLength(20)]
    public string? NumeroCob
    {
        get => _numeroCob;
        set => SetProperty(ref _numeroCob, value);
    }

    [StringLength(100)]
    public string? ComplementoCob
    {
        get => _complementoCob;
        set => SetProperty(ref _complementoCob, value);
    }

    [StringLength(100)]
    public string? BairroCob
    {
        get => _bairroCob;
        set => SetProperty(ref _bairroCob, value);
    }

    [StringLength(100)]
    public string? CidadeCob
    {
        get => _cidadeCob;
        set => SetProperty(ref _cidadeCob, value);
    }

    [StringLength(2)]
    public string? UfCob
    {
        get => _ufCob;
        set => SetProperty(ref _ufCob, value);
    }

    #endregion

    #region Endereço de Entrega

    [StringLength(10)]
    public string? CepEnt
    {
        get => _cepEnt;
        set => SetProperty(ref _cepEnt, value);
    }

    [StringLength(200)]
    public string? LogradouroEnt
    {
        get => _logradouroEnt;
        set => SetProperty(ref _logradouroEnt, value);
    }

    [StringLength(20)]
    public string? NumeroEnt
    {
        get => _numeroEnt;
        set => SetProperty(ref _numeroEnt, value);
    }

    [StringLength(100)]
    public string? ComplementoEnt
    {
        get => _complementoEnt;
        set => SetProperty(ref _complementoEnt, value);
    }

    [StringLength(100)]
    public string? BairroEnt
    {
        get => _bairroEnt;
        set => SetProperty(ref _bairroEnt, value);
    }

    [StringLength(100)]
    public string? CidadeEnt
    {
        get => _cidadeEnt;
        set => SetProperty(ref _cidadeEnt, value);
    }

    [StringLength(2)]
    public string? UfEnt
    {
        get => _ufEnt;
        set => SetProperty(ref _ufEnt, value);
    }

    #endregion

    #region Contato

    [StringLength(20)]
    public string? Telefone
    {
        get => _telefone;
        set => SetProperty(ref _telefone, value);
    }

    [StringLength(20)]
    public string? TelefoneComercial
    {
        get => _telefoneComercial;
        set => SetProperty(ref _telefoneComercial, value);
    }

    [StringLength(20)]
    public string? Celular
    {
        get => _celular;
        set => SetProperty(ref _celular, value);
    }

    [StringLength(20)]
    public string? Fax
    {
        get => _fax;
        set => SetProperty(ref _fax, value);
    }

    /// <summary>
    /// Email is checked twice: by the EmailAddress attribute through the indexer, and by
    /// Validators.ValidarEmail in Validar. EmailNfe and EmailFinanceiro get neither check.
    /// </summary>
    [EmailAddress(ErrorMessage = "E-mail inválido.")]
    [StringLength(200)]
    public string? Email
    {
        get => _email;
        set => SetProperty(ref _email, value);
    }

    [StringLength(200)]
    public string? EmailNfe
    {
        get => _emailNfe;
        set => SetProperty(ref _emailNfe, value);
    }

    [StringLength(200)]
    public string? EmailFinanceiro
    {
        get => _emailFinanceiro;
        set => SetProperty(ref _emailFinanceiro, value);
    }

    [StringLength(200)]
    public string? Contato
    {
        get => _contato;
        set => SetProperty(ref _contato, value);
    }

    [StringLength(200)]
    public string? Website
    {
        get => _website;
        set => SetProperty(ref _website, value);
    }

    #endregion

    #region Comercial

    [StringLength(10)]
    public string? CondicaoPagamento { get; set; }

    [StringLength(100)]
    public string? NomeCondicaoPagamento { get; set; }

    [StringLength(10)]
    public string? TabelaPreco { get; set; }

    [StringLength(100)]
    public string? NomeTabelaPreco { get; set; }

    [StringLength(10)]
    public string? CodigoVendedor { get; set; }

    [StringLength(200)]
    public string? NomeVendedor
    {
        get => _nomeVendedor;
        set => SetProperty(ref _nomeVendedor, value);
    }

    [StringLength(10)]
    public string? CodigoTransportadora { get; set; }

    [StringLength(200)]
    public string? NomeTransportadora
    {
        get => _nomeTransportadora;
        set => SetProperty(ref _nomeTransportadora, value);
    }

    #endregion

    #region Crédito

    /// <summary>
    /// Credit values are plain auto-properties, so changes to them raise no PropertyChanged.
    /// </summary>
    public decimal LimiteCredito { get; set; }

    public decimal SaldoCredito { get; set; }

    public DateTime? DataVencimentoCredito { get; set; }

    [StringLength(50)]
    public string? Regiao { get; set; }

    [StringLength(100)]
    public string? Atividade
    {
        get => _atividade;
        set => SetProperty(ref _atividade, value);
    }

    [StringLength(20)]
    public string? Cnae
    {
        get => _cnae;
        set => SetProperty(ref _cnae, value);
    }

    #endregion

    #region Dados Pessoais

    [StringLength(20)]
    public string? Rg { get; set; }

    [StringLength(20)]
    public string? OrgaoEmissor { get; set; }

    public DateTime? DataNascimento { get; set; }

    [StringLength(1)]
    public string? Sexo { get; set; }

    #endregion

    #region Condomínio

    public bool EhCondominio
    {
        get => _ehCondominio;
        set => SetProperty(ref _ehCondominio, value);
    }

    public bool IsExpanded
    {
        get => _isExpanded;
        set => SetProperty(ref _isExpanded, value);
    }

    public ObservableCollection<ClienteUnidade> Unidades
    {
        get => _unidades;
        set => SetProperty(ref _unidades, value);
    }

    #endregion

    #region Status

    public bool IsAtivo
    {
        get => _isAtivo;
        set
        {
            // SetProperty returns true only on an actual change, so StatusTexto is re-announced
            // just then; without this second notification, bindings to the computed StatusTexto
            // would keep the old text.
            if (SetProperty(ref _isAtivo, value))
                OnPropertyChanged(nameof(StatusTexto));
        }
    }

    public string StatusTexto => IsAtivo ? "Ativo" : "Inativo";

    #endregion

    #region Outros

    [StringLength(2000)]
    public string? Observacoes { get; set; }

    public DateTime? DataPrimeiraCompra { get; set; }
    public DateTime? DataUltimaCompra { get; set; }
    public DateTime? CreatedAt { get; set; }
    public DateTime? UpdatedAt { get; set; }

    [StringLength(100)]
    public string? CriadoPor { get; set; }

    [StringLength(100)]
    public string? AlteradoPor { get; set; }

    #endregion

    #region Propriedades Formatadas

    /// <summary>
    /// Formatted and description properties are computed on each read and raise no events of their
    /// own, so a binding to CpfCnpjFormatado does not refresh when CpfCnpj changes.
    /// </summary>
    public string CpfCnpjFormatado => Formatters.FormatarCpfCnpj(CpfCnpj);

    public string CepFormatado => Formatters.FormatarCep(Cep);

    public string TelefoneFormatado => Formatters.FormatarTelefone(Telefone);

    public string CelularFormatado => Formatters.FormatarCelular(Celular);

    /// <summary>
    /// ToUpper makes the match case-insensitive, so "j" also yields "Pessoa Jurídica"; a null or
    /// unknown code gives an empty string.
    /// </summary>
    public string TipoPessoaDescricao => TipoPessoa?.ToUpper() switch
    {
        "F" => "Pessoa Física",
        "J" => "Pessoa Jurídica",
        _ => ""
    };

    public string TipoClienteDescricao => TipoCliente?.ToUpper() switch
    {
        "F" => "Consumidor Final",
        "L" => "Produtor Rural",
        "R" => "Revendedor",
        "S" => "Solidário",
        "X" => "Exportação",
        _ => ""
    };

    /// <summary>
    /// Unlike the other descriptions, this compares the code exactly as stored without ToUpper, so
    /// any value other than "1", "2" or "9" gives an empty string.
    /// </summary>
    public string ContribuinteIcmsDescricao => ContribuinteIcms switch
    {
        "1" => "Contribuinte",
        "2" => "Não Contribuinte",
        "9" => "Isento",
        _ => ""
    };

    public string RiscoCreditoDescricao => RiscoCredito?.ToUpper() switch
    {
        "A" => "A - Muito Baixo",
        "B" => "B - Baixo",
        "C" => "C - Médio",
        "D" => "D - Alto",
        "E" => "E - Muito Alto",
        _ => ""
    };

    /// <summary>
    /// Builds the address from whichever parts are non-blank, joined by " - ". Numero and
    /// Complemento are used only when Logradouro is present, and Uf only with Cidade. For example,
    /// Logradouro "Rua A", Numero "10", blank Bairro, Cidade "X", Uf "SP" and a set Cep give "Rua
    /// A, 10 - X/SP - CEP: " followed by CepFormatado. When everything is blank, the result is an
    /// empty string.
    /// </summary>
    public string EnderecoCompleto
    {
        get
        {
            var partes = new List<string>();

            if (!string.IsNullOrWhiteSpace(Logradouro))
            {
                var linha = Logradouro;
                if (!string.IsNullOrWhiteSpace(Numero))
                    linha += $", {Numero}";
                if (!string.IsNullOrWhiteSpace(Complemento))
                    linha += $" - {Complemento}";
                partes.Add(linha);
            }

            if (!string.IsNullOrWhiteSpace(Bairro))
                partes.Add(Bairro);

            if (!string.IsNullOrWhiteSpace(Cidade))
            {
                var cidadeUf = Cidade;
                if (!string.IsNullOrWhiteSpace(Uf))
                    cidadeUf += $"/{Uf}";
                partes.Add(cidadeUf);
            }

            // The blank test uses the raw Cep, but the text shown comes from CepFormatado.
            if (!string.IsNullOrWhiteSpace(Cep))
                partes.Add($"CEP: {CepFormatado}");

            return string.Join(" - ", partes);
        }
    }

    /// <summary>
    /// Prefers NomeFantasia and falls back to RazaoSocial, returning "?" when both are blank. A
    /// single word gives its first letter, and more words give the first letters of the first and
    /// last words, so "acme comercio ltda" yields "AL".
    /// </summary>
    public string InicialNome
    {
        get
        {
            var nome = !string.IsNullOrWhiteSpace(NomeFantasia) ? NomeFantasia : RazaoSocial;
            if (string.IsNullOrWhiteSpace(nome))
                return "?";

            // The name is known not to be blank here, and RemoveEmptyEntries drops the gaps left
            // by repeated spaces, so every entry has at least one character and [..1] cannot fail.
            var partes = nome.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (partes.Length == 1)
                return partes[0][..1].ToUpper();

            return (partes[0][..1] + partes[^1][..1]).ToUpper();
        }
    }

    #endregion

    #region Opções para ComboBoxes

    /// <summary>
    /// Each options property builds a new list on every read, and its keys are exactly the codes
    /// that the matching description switch recognises.
    /// </summary>
    public static List<KeyValuePair<string, string>> TipoPessoaOptions => new()
    {
        new("J", "Pessoa Jurídica"),
        new("F", "Pessoa Física")
    };

    public static List<KeyValuePair<string, string>> TipoClienteOptions => new()
    {
        new("F", "Consumidor Final"),
        new("L", "Produtor Rural"),
        new("R", "Revendedor"),
        new("S", "Solidário"),
        new("X", "Exportação")
    };

    public static List<KeyValuePair<string, string>> ContribuinteOptions => new()
    {
        new("1", "Contribuinte"),
        new("2", "Não Contribuinte"),
        new("9", "Isento")
    };

    public static List<KeyValuePair<string, string>> RiscoOptions => new()
    {
        new("A", "A - Muito Baixo"),
        new("B", "B - Baixo"),
        new("C", "C - Médio"),
        new("D", "D - Alto"),
        new("E", "E - Muito Alto")
    };

    /// <summary>
    /// The list holds an empty string first, so clearing the value is one of the choices, followed
    /// by 27 codes.
    /// </summary>
    public static List<string> UfOptions => new()
    {
        "", "AC", "AL", "AP", "AM", "BA", "CE", "DF", "ES", "GO",
        "MA", "MT", "MS", "MG", "PA", "PB", "PR", "PE", "PI", "RJ", "RN", "RS",
        "RO", "RR", "SC", "SP", "SE", "TO"
    };

    #endregion

    #region INotifyPropertyChanged

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// CallerMemberName fills in the calling property's name, so setters need not pass it.
    /// </summary>
    protected virtual void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    /// <summary>
    /// Uses the default equality comparer, so strings compare by value and re-assigning the same
    /// text raises nothing. For Unidades, only assigning a different collection instance notifies;
    /// adding or removing items inside it is not reported here. The return value tells callers
    /// whether a change happened.
    /// </summary>
    protected bool SetProperty<T>(ref T storage, T value, [CallerMemberName] string? propertyName = null)
    {
        if (EqualityComparer<T>.Default.Equals(storage, value))
            return false;

        storage = value;
        OnPropertyChanged(propertyName);
        return true;
    }

    #endregion

    #region IDataErrorInfo

    /// <summary>
    /// Always empty, so no object-level error is ever reported; errors surface only per property
    /// through the indexer.
    /// </summary>
    public string Error => string.Empty;

    /// <summary>
    /// Validates one property by name: reflection finds the public property, its current value is
    /// checked against its data annotations, and the first message is returned. The result is empty
    /// when the value is valid or no property has that name. For example, RazaoSocial "AB" fails
    /// the minimum length of 3 and returns the attribute's default message, because that
    /// StringLength sets no ErrorMessage.
    /// </summary>
    public string this[string columnName]
    {
        get
        {
            var validationResults = new List<ValidationResult>();
            var context = new ValidationContext(this) { MemberName = columnName };
            var property = GetType().GetProperty(columnName);

            if (property != null)
            {
                Validator.TryValidateProperty(property.GetValue(this), context, validationResults);
            }

            return validationResults.FirstOrDefault()?.ErrorMessage ?? string.Empty;
        }
    }

    #endregion

    #region Métodos de Validação

    /// <summary>
    /// Valida os dados do cliente e retorna se são válidos junto com a mensagem de erro (vazia se válidos).
    /// </summary>
    public (bool isValid, string erro) Validar()
    {
        // The checks run in order and stop at the first failure, so only one message comes back
        // even when several fields are wrong.
        if (string.IsNullOrWhiteSpace(RazaoSocial))
            return (false, "A Razão Social / Nome é obrigatório.");

        // Length counts the untrimmed text, so " ab" (3 characters) passes this check.
        if (RazaoSocial.Length < 3)
            return (false, "A Razão Social deve ter pelo menos 3 caracteres.");

        if (!string.IsNullOrWhiteSpace(CpfCnpj))
        {
            // Only the result of Formatters.ApenasNumeros is validated; when that result is empty,
            // the document check is skipped and the value is accepted.
            var cpfCnpjNumeros = Formatters.ApenasNumeros(CpfCnpj);
            if (!string.IsNullOrEmpty(cpfCnpjNumeros) && !Validators.ValidarCpfCnpj(cpfCnpjNumeros))
                return (false, "O CPF/CNPJ informado é inválido.");
        }

        if (!string.IsNullOrWhiteSpace(Email) && !Validators.ValidarEmail(Email))
            return (false, "O e-mail informado é inválido.");

        return (true, string.Empty);
    }

    /// <summary>
    /// Copies through the public setters, so each billing field that changes raises
    /// PropertyChanged. Values are copied as they are, including nulls, and overwrite any billing
    /// address entered earlier.
    /// </summary>
    public void CopiarEnderecoParaCobranca()
    {
        CepCob = Cep;
        LogradouroCob = Logradouro;
        NumeroCob = Numero;
        ComplementoCob = Complemento;
        BairroCob = Bairro;
        CidadeCob = Cidade;
        UfCob = Uf;
    }

    /// <summary>
    /// Same as the billing copy, but targets the delivery fields.
    /// </summary>
    public void CopiarEnderecoParaEntrega()
    {
        CepEnt = Cep;
        LogradouroEnt = Logradouro;
        NumeroEnt = Numero;
        ComplementoEnt = Complemento;
        BairroEnt = Bairro;
        CidadeEnt = Cidade;
        UfEnt = Uf;
    }

    #endregion

    /// <summary>
    /// Gives RazaoSocial followed by the formatted document in parentheses.
    /// </summary>
    public override string ToString()
    {
        return $"{RazaoSocial} ({CpfCnpjFormatado})";
    }
}
