/*
 * Holds a supplier record for data binding: identification, a main address, billing and delivery
 * addresses, contact, banking and fiscal data, and audit stamps. Most text properties write
 * through SetProperty, which raises PropertyChanged only when the value really changes. The plain
 * auto-properties, such as Loja, TipoPessoa, the financial fields and Status, raise nothing.
 * Validation has two layers: the IDataErrorInfo indexer checks one property at a time against its
 * data-annotation attributes, while Validar runs the save-time rules in order and stops at the
 * first failure. Read-only properties build display text, and the static option lists use the same
 * codes the description switches recognise.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using ERP.Virtual.Helpers;

namespace ERP.Virtual.Models.Cadastros;

public class Fornecedor : INotifyPropertyChanged, IDataErrorInfo
{
    // ── Campos de suporte ─────────────────────────────────────────────────
    private string _cpfCnpj;
    /// <summary>
    /// These backing fields start as null, unlike _razaoSocial and _pais, which are initialised
    /// inline further down, so bindings and the Formatters calls receive null until a value is set.
    /// </summary>
    private string _email;
    private string _telefone;
    private string _celular;
    private string _cep;
    private string _logradouro;
    private string _numero;
    private string _complemento;
    private string _bairro;
    private string _cidade;
    private string _uf;
    private string _inscricaoEstadual;
    private string _inscricaoMunicipal;
    private string _website;
    private string _contato;

    // Cobrança
    private string _cepCob;
    private string _logradouroCob;
    private string _numeroCob;
    private string _complementoCob;
    private string _bairroCob;
    private string _cidadeCob;
    private string _ufCob;

    // Entrega
    private string _cepEnt;
    private string _logradouroEnt;
    private string _numeroEnt;
    private string _complementoEnt;
    private string _bairroEnt;
    private string _cidadeEnt;
    private string _ufEnt;

    // ── Identificação ─────────────────────────────────────────────────────
    public Guid Id { get; set; }
    public int Codigo { get; set; }
    public Guid EmpresaId { get; set; }

    /// <summary>
    /// The indexer reads these attributes through Validator.TryValidateProperty, while Validar
    /// repeats the minimum of 3 by hand, so changing one limit means changing the other too.
    /// </summary>
    [Required(ErrorMessage = "A Razão Social é obrigatória.")]
    [StringLength(200, MinimumLength = 3)]
    public string RazaoSocial
    {
        get => _razaoSocial;
        set => SetProperty(ref _razaoSocial, value);
    }
    private string _razaoSocial = string.Empty;

    [StringLength(200)]
    public string NomeFantasia
    {
        get => _nomeFantasia;
        set => SetProperty(ref _nomeFantasia, value);
    }
    private string _nomeFantasia = string.Empty;

    /// <summary>
    /// The stored text may contain non-digit characters, because Validar reduces it with
    /// Formatters.ApenasNumeros before checking it.
    /// </summary>
    [StringLength(18)]
    public string CpfCnpj
    {
        get => _cpfCnpj;
        set => SetProperty(ref _cpfCnpj, value);
    }

    [StringLength(30)]
    public string InscricaoEstadual
    {
        get => _inscricaoEstadual;
        set => SetProperty(ref _inscricaoEstadual, value);
    }

    [StringLength(30)]
    public string InscricaoMunicipal
    {
        get => _inscricaoMunicipal;
        set => SetProperty(ref _inscricaoMunicipal, value);
    }

    /// <summary>
    /// Loja and TipoPessoa are plain auto-properties with defaults "01" and "J", so setting them
    /// raises no PropertyChanged, either for themselves or for TipoPessoaDescricao.
    /// </summary>
    [StringLength(4)]
    public string Loja { get; set; } = "01";

    [StringLength(1)]
    public string TipoPessoa { get; set; } = "J"; // F=Física, J=Jurídica

    // ── Endereço ──────────────────────────────────────────────────────────
    
    [StringLength(10)]
    public string Cep
    {
        get => _cep;
        set => SetProperty(ref _cep, value);
    }

    [StringLength(200)]
    public string Logradouro
    {
        get => _logradouro;
        set => SetProperty(ref _logradouro, value);
    }

    [StringLength(20)]
    public string Numero
    {
        get => _numero;
        set => SetProperty(ref _numero, value);
    }

    [StringLength(100)]
    public string Complemento
    {
        get => _complemento;
        set => SetProperty(ref _complemento, value);
    }

    [StringLength(100)]
    public string Bairro
    {
        get => _bairro;
        set => SetProperty(ref _bairro, value);
    }

    [StringLength(100)]
    public string Cidade
    {
        get => _cidade;
        set => SetProperty(ref _cidade, value);
    }

    [StringLength(2)]
    public string Uf
    {
        get => _uf;
        set => SetProperty(ref _uf, value);
    }

    /// <summary>
    /// Defaults to "Brasil"; neither copy helper carries it over, since the billing and delivery
    /// blocks have no country field.
    /// </summary>
    [StringLength(50)]
    public string Pais
    {
        get => _pais;
        set => SetProperty(ref _pais, value);
    }
    private string _pais = "Brasil";

    [StringLength(10)]
    public string CodigoIbge { get; set; }

    // Cobrança
    [StringLength(10)]
    public string CepCob
    {
        get => _cepCob;
        set => SetProperty(ref _cepCob, value);
    }

    [StringLength(200)]
    public string LogradouroCob
    {
        get => _logradouroCob;
        set => SetProperty(ref _logradouroCob, value);
    }

    [StringLength(20)]
    public string NumeroCob
    {
        get => _numeroCob;
        set => SetProperty(ref _numeroCob, value);
    }

    [StringLength(100)]
    public string ComplementoCob
    {
        get => _complementoCob;
        set => SetProperty(ref _complementoCob, value);
    }

    [StringLength(100)]
    public string BairroCob
    {
        get => _bairroCob;
        set => SetProperty(ref _bairroCob, value);
    }

    [StringLength(100)]
    public string CidadeCob
    {
        get => _cidadeCob;
        set => SetProperty(ref _cidadeCob, value);
    }

    [StringLength(2)]
    public string UfCob
    {
        get => _ufCob;
        set => SetProperty(ref _ufCob, value);
    }

    // Entrega
    [StringLength(10)]
    public string CepEnt
    {
        get => _cepEnt;
        set => SetProperty(ref _cepEnt, value);
    }

    [StringLength(200)]
    public string LogradouroEnt
    {
        get => _logradouroEnt;
        set => SetProperty(ref _logradouroEnt, value);
    }

    [StringLength(20)]
    public string NumeroEnt
    {
        get => _numeroEnt;
        set => SetProperty(ref _numeroEnt, value);
    }

    [StringLength(100)]
    public string ComplementoEnt
    {
        get => _complementoEnt;
        set => SetProperty(ref _complementoEnt, value);
    }

    [StringLength(100)]
    public string BairroEnt
    {
        get => _bairroEnt;
        set => SetProperty(ref _bairroEnt, value);
    }

    [StringLength(100)]
    public string CidadeEnt
    {
        get => _cidadeEnt;
        set => SetProperty(ref _cidadeEnt, value);
    }

    [StringLength(2)]
    public string UfEnt
    {
        get => _ufEnt;
        set => SetProperty(ref _ufEnt, value);
    }

    // ── Contato ───────────────────────────────────────────────────────────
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

    /// <summary>
    /// EmailAddress accepts null and _email starts as null, so a new record shows no e-mail error;
    /// Validar checks non-blank values separately with Validators.ValidarEmail.
    /// </summary>
    [EmailAddress(ErrorMessage = "E-mail inválido.")]
    [StringLength(200)]
    public string Email
    {
        get => _email;
        set => SetProperty(ref _email, value);
    }

    [StringLength(200)]
    public string Contato
    {
        get => _contato;
        set => SetProperty(ref _contato, value);
    }

    [StringLength(200)]
    public string Website
    {
        get => _website;
        set => SetProperty(ref _website, value);
    }

    // ── Financeiro ────────────────────────────────────────────────────────
    [StringLength(50)]
    public string CondicaoPagamento { get; set; }

    /// <summary>
    /// FormaPagamento, TipoConta and the other financial fields are auto-properties, so setting
    /// them raises no notification, either for themselves or for FormaPagamentoDescricao and
    /// TipoContaDescricao.
    /// </summary>
    [StringLength(30)]
    public string FormaPagamento { get; set; }

    [StringLength(10)]
    public string Banco { get; set; }

    [StringLength(20)]
    public string Agencia { get; set; }

    [StringLength(20)]
    public string Conta { get; set; }

    [StringLength(2)]
    public string TipoConta { get; set; }

    [StringLength(100)]
    public string ChavePix { get; set; }

    [StringLength(50)]
    public string Natureza { get; set; }

    /// <summary>
    /// Nullable, so an unset limit or term stays distinct from zero.
    /// </summary>
    public decimal? LimiteCredito { get; set; }
    public int? PrazoMedio { get; set; }

    // ── Status e instruções fiscais ───────────────────────────────────────
    [StringLength(1)]
    public string BloqueioPagto { get; set; } = "N";

    [StringLength(500)]
    public string ObservacaoFiscal { get; set; }

    [StringLength(200)]
    public string Retencoes { get; set; }

    /// <summary>
    /// Status is a separate text field, and nothing here keeps it in step with IsAtivo, so code
    /// that changes one must set the other itself.
    /// </summary>
    [StringLength(30)]
    public string Status { get; set; } = "ativo";

    private bool _isAtivo = true;
    public bool IsAtivo
    {
        get => _isAtivo;
        set
        {
            // The extra notification fires only when SetProperty reports a real change; setting
            // the same value again raises nothing at all.
            if (SetProperty(ref _isAtivo, value))
            {
                // Notifica também a mudança de StatusTexto
                OnPropertyChanged(nameof(StatusTexto));
            }
        }
    }
    
    public string StatusTexto => IsAtivo ? "Ativo" : "Inativo";

    [StringLength(2000)]
    public string Observacoes { get; set; }

    // ── Auditoria ─────────────────────────────────────────────────────────
    public DateTime? CreatedAt { get; set; }
    public DateTime? UpdatedAt { get; set; }

    [StringLength(100)]
    public string? CriadoPor { get; set; }

    [StringLength(100)]
    public string? AlteradoPor { get; set; }

    // ── Propriedades formatadas ───────────────────────────────────────────
    public string CpfCnpjFormatado => Formatters.FormatarCpfCnpj(CpfCnpj);
    /// <summary>
    /// These formatted values, like CpfCnpjFormatado above, are computed through Formatters on
    /// every read and have no notification of their own, so setting Cep, Telefone or Celular does
    /// not refresh bindings to them.
    /// </summary>
    public string CepFormatado => Formatters.FormatarCep(Cep);
    public string TelefoneFormatado => Formatters.FormatarTelefone(Telefone);
    public string CelularFormatado => Formatters.FormatarCelular(Celular);

    /// <summary>
    /// ToUpper makes the match case-insensitive, so "f" gives "Pessoa Física". A null TipoPessoa
    /// stays null through ?. and falls to the discard, giving an empty string, as does any other
    /// code.
    /// </summary>
    public string TipoPessoaDescricao => TipoPessoa?.ToUpper() switch
    {
        "F" => "Pessoa Física",
        "J" => "Pessoa Jurídica",
        _ => ""
    };

    /// <summary>
    /// Known codes map to labels and match FormaPagamentoOptions. An unknown value such as "Cheque"
    /// comes back unchanged, and null gives an empty string.
    /// </summary>
    public string FormaPagamentoDescricao => FormaPagamento?.ToUpper() switch
    {
        "PIX" => "PIX",
        "BOLETO" => "Boleto Bancário",
        "TRANSFERENCIA" => "Transferência Bancária",
        "OUTROS" => "Outros",
        _ => FormaPagamento ?? ""
    };

    /// <summary>
    /// Only CC and CP are recognised, in any letter case; anything else, null included, gives an
    /// empty string.
    /// </summary>
    public string TipoContaDescricao => TipoConta?.ToUpper() switch
    {
        "CC" => "Conta Corrente",
        "CP" => "Conta Poupança",
        _ => ""
    };

    /// <summary>
    /// Joins the non-blank parts with " - ". The number and complement hang on the street, and the
    /// UF hangs on the city, so they are dropped when the street or the city is blank. Example:
    /// "Rua A", "10", bairro "Centro", "Recife", "PE" and a blank Cep give "Rua A, 10 - Centro -
    /// Recife/PE".
    /// </summary>
    public string EnderecoCompleto
    {
        get
        {
            var partes = new List<string>();
            if (!string.IsNullOrWhiteSpace(Logradouro))
            {
                var end = Logradouro;
                if (!string.IsNullOrWhiteSpace(Numero)) end += $", {Numero}";
                if (!string.IsNullOrWhiteSpace(Complemento)) end += $" - {Complemento}";
                partes.Add(end);
            }
            if (!string.IsNullOrWhiteSpace(Bairro)) partes.Add(Bairro);
            if (!string.IsNullOrWhiteSpace(Cidade)) 
            {
                var cidadeUf = Cidade;
                if (!string.IsNullOrWhiteSpace(Uf)) cidadeUf += $"/{Uf}";
                partes.Add(cidadeUf);
            }
            // The CEP part uses CepFormatado, not the raw Cep.
            if (!string.IsNullOrWhiteSpace(Cep)) partes.Add($"CEP: {CepFormatado}");
            
            return string.Join(" - ", partes);
        }
    }

    public string InicialNome
    {
        get
        {
            // NomeFantasia is used when it has text; otherwise RazaoSocial is used.
            var nome = !string.IsNullOrWhiteSpace(NomeFantasia) ? NomeFantasia : RazaoSocial;
            if (string.IsNullOrWhiteSpace(nome)) return "?";
            // RemoveEmptyEntries ignores repeated spaces. So "Casa  do  Pão" gives "CP" from its
            // first and last words, and a one-word name like "Acme" gives "A".
            var partes = nome.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (partes.Length == 1) return partes[0].Substring(0, 1).ToUpper();
            return (partes[0].Substring(0, 1) + partes[^1].Substring(0, 1)).ToUpper();
        }
    }

    // ── Listas estáticas ──────────────────────────────────────────────────
    public static List<KeyValuePair<string, string>> TipoPessoaOptions => new()
    {
        new("J", "Pessoa Jurídica"),
        new("F", "Pessoa Física")
    };

    /// <summary>
    /// Each option list is rebuilt on every read, so a caller can change its copy without affecting
    /// others. These keys must stay equal to the cases in FormaPagamentoDescricao.
    /// </summary>
    public static List<KeyValuePair<string, string>> FormaPagamentoOptions => new()
    {
        new("PIX", "PIX"),
        new("BOLETO", "Boleto Bancário"),
        new("TRANSFERENCIA", "Transferência Bancária"),
        new("OUTROS", "Outros")
    };

    public static List<KeyValuePair<string, string>> TipoContaOptions => new()
    {
        new("CC", "Conta Corrente"),
        new("CP", "Conta Poupança")
    };

    /// <summary>
    /// The empty first entry is accepted by Validar, because a blank UF skips the length check;
    /// every other entry has two letters.
    /// </summary>
    public static List<string> UfOptions => new()
    {
        "", "AC", "AL", "AP", "AM", "BA", "CE", "DF", "ES", "GO", "MA",
        "MT", "MS", "MG", "PA", "PB", "PR", "PE", "PI", "RJ", "RN", "RS",
        "RO", "RR", "SC", "SP", "SE", "TO"
    };

    // ── INotifyPropertyChanged ────────────────────────────────────────────
    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// CallerMemberName fills in the calling property's name, so setters need not pass it.
    /// </summary>
    protected virtual void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? propertyName = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

    protected bool SetProperty<T>(ref T storage, T value, [System.Runtime.CompilerServices.CallerMemberName] string? propertyName = null)
    {
        // EqualityComparer<string>.Default compares ordinally and case-sensitively, so changing
        // only the letter case still counts as a change and raises the event.
        if (EqualityComparer<T>.Default.Equals(storage, value)) return false;
        storage = value;
        OnPropertyChanged(propertyName);
        return true;
    }

    // ── IDataErrorInfo ────────────────────────────────────────────────────
    public string Error => string.Empty;

    /// <summary>
    /// Validates one property by name: reflection finds it, and TryValidateProperty runs that
    /// property's attributes against its current value. An unknown name returns an empty string.
    /// When there are several errors, only the first message is returned, and attributes without
    /// ErrorMessage give the framework's default text.
    /// </summary>
    public string this[string columnName]
    {
        get
        {
            var results = new List<ValidationResult>();
            var context = new ValidationContext(this) { MemberName = columnName };
            var prop = GetType().GetProperty(columnName);
            if (prop != null)
                Validator.TryValidateProperty(prop.GetValue(this), context, results);
            return results.FirstOrDefault()?.ErrorMessage ?? string.Empty;
        }
    }

    // ── Validar antes de salvar ───────────────────────────────────────────
    public (bool ok, string msg) Validar()
    {
        // Checks run in this order and the first failure is returned, so the caller sees one
        // message at a time; (true, empty) means every check passed.
        if (string.IsNullOrWhiteSpace(RazaoSocial))
            return (false, "A Razão Social / Nome é obrigatório.");
        // Length counts the untrimmed text, so "  A" passes with three characters.
        if (RazaoSocial.Length < 3)
            return (false, "A Razão Social deve ter pelo menos 3 caracteres.");
        if (string.IsNullOrWhiteSpace(TipoPessoa))
            return (false, "O Tipo de Pessoa é obrigatório.");
        if (!string.IsNullOrWhiteSpace(CpfCnpj))
        {
            // Only the digits are validated; if the digit string comes back empty, the check is
            // skipped.
            var d = Formatters.ApenasNumeros(CpfCnpj);
            if (!string.IsNullOrEmpty(d) && !Validators.ValidarCpfCnpj(d))
                return (false, "O CPF/CNPJ informado é inválido.");
        }
        if (!string.IsNullOrWhiteSpace(Email) && !Validators.ValidarEmail(Email))
            return (false, "O e-mail informado é inválido.");
        // A blank UF is allowed; otherwise exactly two characters are required, which is stricter
        // than StringLength(2), since that attribute also accepts one character.
        if (!string.IsNullOrWhiteSpace(Uf) && Uf.Length != 2)
            return (false, "A UF deve ter 2 caracteres.");
        return (true, string.Empty);
    }

    // ── Helpers de endereço ──────────────────────────────────────────────
    public void CopiarEnderecoParaCobranca()
    {
        // Copies through the public setters, so each billing field raises PropertyChanged only if
        // its value differs. The copy happens once: later edits to the main address are not
        // followed, and Pais and CodigoIbge are not copied.
        CepCob = Cep;
        LogradouroCob = Logradouro;
        NumeroCob = Numero;
        ComplementoCob = Complemento;
        BairroCob = Bairro;
        CidadeCob = Cidade;
        UfCob = Uf;
    }

    public void CopiarEnderecoParaEntrega()
    {
        // The same field-by-field copy, into the delivery block; it is independent of the billing
        // block.
        CepEnt = Cep;
        LogradouroEnt = Logradouro;
        NumeroEnt = Numero;
        ComplementoEnt = Complemento;
        BairroEnt = Bairro;
        CidadeEnt = Cidade;
        UfEnt = Uf;
    }

    /// <summary>
    /// CpfCnpjFormatado is computed at call time from the current CpfCnpj.
    /// </summary>
    public override string ToString() => $"{RazaoSocial} ({CpfCnpjFormatado})";
}
