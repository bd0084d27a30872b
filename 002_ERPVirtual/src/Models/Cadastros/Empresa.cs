/*
 * Holds one company or branch record: identification, address, contacts, tax data, digital
 * certificate, invoice numbering, accountant and SPED settings. Most properties store into private
 * fields through SetProperty, which raises PropertyChanged only when the value really changes, and
 * many text setters uppercase their input with the invariant culture. Derived properties such as
 * formatted values, descriptions and certificate status are recomputed on every read. The setters
 * they depend on raise extra notifications for IsA3, CertificadoStatusDescricao,
 * CertificadoCarregado and StatusTexto. Per-property data-annotation checks run through the
 * IDataErrorInfo indexer, while Validar applies an ordered set of rules and returns the first
 * failure.
 */
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Runtime.CompilerServices;
using ERP.Virtual.Helpers;

namespace ERP.Virtual.Models.Cadastros;

public class Empresa : INotifyPropertyChanged, IDataErrorInfo
{
    #region Propriedades

    /// <summary>
    /// Id and Codigo are plain auto-properties, so assigning them raises no PropertyChanged, unlike
    /// the field-backed properties below.
    /// </summary>
    public Guid Id { get; set; }
    public int Codigo { get; set; }

    /// <summary>
    /// Código da filial (padrão "01").
    /// </summary>
    [StringLength(4)]
    public string CodigoFilial { get; set; } = "01";

    /// <summary>
    /// ID da empresa matriz (null se esta empresa é a matriz)
    /// </summary>
    public Guid? MatrizId { get; set; }

    /// <summary>
    /// Tipo: "M"=Matriz, "F"=Filial
    /// </summary>
    [StringLength(1)]
    public string TipoUnidade { get; set; } = "M";

    /// <summary>
    /// Null becomes an empty string and other input is uppercased, so "acme ltda" is stored as
    /// "ACME LTDA" and the getter never returns null. The indexer checks the attributes, and
    /// Validar repeats the required and minimum-length rules.
    /// </summary>
    [Required(ErrorMessage = "A Razão Social é obrigatória.")]
    [StringLength(200, MinimumLength = 3)]
    public string RazaoSocial
    {
        get => _razaoSocial;
        set => SetProperty(ref _razaoSocial, value?.ToUpperInvariant() ?? string.Empty);
    }

    /// <summary>
    /// Uses the same normalization as RazaoSocial. InicialNome prefers this value when it is not
    /// blank.
    /// </summary>
    [StringLength(200)]
    public string NomeFantasia
    {
        get => _nomeFantasia;
        set => SetProperty(ref _nomeFantasia, value?.ToUpperInvariant() ?? string.Empty);
    }

    /// <summary>
    /// Stored exactly as typed, with or without a mask; the 18-character limit fits the masked form
    /// 00.000.000/0000-00. CnpjFormatado and Validar both work from this raw value.
    /// </summary>
    [Required(ErrorMessage = "O CNPJ é obrigatório.")]
    [StringLength(18)]
    public string Cnpj
    {
        get => _cnpj;
        set => SetProperty(ref _cnpj, value);
    }

    /// <summary>
    /// A null value short-circuits at ?. and is stored as null; only non-null input is uppercased.
    /// </summary>
    [StringLength(30)]
    public string InscricaoEstadual
    {
        get => _inscricaoEstadual;
        set => SetProperty(ref _inscricaoEstadual, value?.ToUpperInvariant());
    }

    [StringLength(30)]
    public string InscricaoMunicipal
    {
        get => _inscricaoMunicipal;
        set => SetProperty(ref _inscricaoMunicipal, value?.ToUpperInvariant());
    }

    // Endereço
    private string _pais = "Brasil";

    /// <summary>
    /// Stored raw; CepFormatado and EnderecoCompleto format it on each read.
    /// </summary>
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
        set => SetProperty(ref _logradouro, value?.ToUpperInvariant());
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
        set => SetProperty(ref _complemento, value?.ToUpperInvariant());
    }

    [StringLength(100)]
    public string Bairro
    {
        get => _bairro;
        set => SetProperty(ref _bairro, value?.ToUpperInvariant());
    }

    [StringLength(100)]
    public string Cidade
    {
        get => _cidade;
        set => SetProperty(ref _cidade, value?.ToUpperInvariant());
    }

    /// <summary>
    /// Uppercasing makes typed input such as "sp" match the uppercase codes in UfOptions.
    /// </summary>
    [StringLength(2)]
    public string Uf
    {
        get => _uf;
        set => SetProperty(ref _uf, value?.ToUpperInvariant());
    }

    /// <summary>
    /// The initial "Brasil" comes straight from the field and bypasses this setter, so it stays
    /// mixed-case until a value is assigned.
    /// </summary>
    [StringLength(50)]
    public string Pais
    {
        get => _pais;
        set => SetProperty(ref _pais, value?.ToUpperInvariant());
    }

    [StringLength(10)]
    public string CodigoIbge
    {
        get => _codigoIbge;
        set => SetProperty(ref _codigoIbge, value);
    }

    // Contato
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
    /// EmailAddressAttribute treats null as valid, so an empty e-mail passes here. Validar also
    /// checks the value with Validators.ValidarEmail, but only when it is not blank.
    /// </summary>
    [EmailAddress(ErrorMessage = "E-mail inválido.")]
    [StringLength(200)]
    public string Email
    {
        get => _email;
        set => SetProperty(ref _email, value);
    }

    [StringLength(200)]
    public string EmailNfe
    {
        get => _emailNfe;
        set => SetProperty(ref _emailNfe, value);
    }

    [StringLength(200)]
    public string Website
    {
        get => _website;
        set => SetProperty(ref _website, value);
    }

    [StringLength(200)]
    public string Contato
    {
        get => _contato;
        set => SetProperty(ref _contato, value?.ToUpperInvariant());
    }

    // Dados Fiscais
    [StringLength(20)]
    public string Cnae
    {
        get => _cnae;
        set => SetProperty(ref _cnae, value);
    }

    [StringLength(200)]
    public string AtividadePrincipal
    {
        get => _atividadePrincipal;
        set => SetProperty(ref _atividadePrincipal, value?.ToUpperInvariant());
    }

    /// <summary>
    /// Expected codes are "1" to "4", matching RegimeTributarioDescricao and
    /// RegimeTributarioOptions; any other value gives an empty description.
    /// </summary>
    [StringLength(1)]
    public string RegimeTributario
    {
        get => _regimeTributario;
        set => SetProperty(ref _regimeTributario, value);
    }

    [StringLength(20)]
    public string Suframa
    {
        get => _suframa;
        set => SetProperty(ref _suframa, value);
    }

    /// <summary>
    /// Nicho de mercado da filial. Valores válidos:
    /// "generico", "oficina_mecanica". Ver <see cref="SegmentoEmpresa"/>.
    /// </summary>
    [StringLength(30)]
    public string SegmentoEmpresaCodigo
    {
        get => _segmentoEmpresa;
        // Null, empty or whitespace input falls back to "generico", the same value as the field's
        // initial one, so the stored code is never blank.
        set => SetProperty(ref _segmentoEmpresa, string.IsNullOrWhiteSpace(value) ? "generico" : value);
    }

    /// <summary>
    /// Versão enum-tipada do <see cref="SegmentoEmpresaCodigo"/>.
    /// Use sempre que possível: <c>empresa.SegmentoEmpresaEnum == SegmentoEmpresa.OficinaMecanica</c>.
    /// </summary>
    public SegmentoEmpresa SegmentoEmpresaEnum
    {
        // Stores nothing itself. The getter parses the code on every read, and the setter writes
        // through SegmentoEmpresaCodigo, so PropertyChanged fires with the name
        // SegmentoEmpresaCodigo, not SegmentoEmpresaEnum.
        get => SegmentoEmpresaExtensions.Parse(SegmentoEmpresaCodigo);
        set => SegmentoEmpresaCodigo = SegmentoEmpresaExtensions.ParaBanco(value);
    }

    // Certificado Digital
    [StringLength(500)]
    public string? CertificadoDigitalCaminho
    {
        get => _certificadoDigitalCaminho;
        set => SetProperty(ref _certificadoDigitalCaminho, value);
    }

    [StringLength(100)]
    public string? CertificadoDigitalSenha
    {
        get => _certificadoDigitalSenha;
        set => SetProperty(ref _certificadoDigitalSenha, value);
    }

    public DateTime? CertificadoDigitalValidade
    {
        get => _certificadoDigitalValidade;
        set => SetProperty(ref _certificadoDigitalValidade, value);
    }

    [StringLength(2)]
    public string CertificadoDigitalTipo
    {
        get => _certificadoDigitalTipo;
        set
        {
            // SetProperty returns true only on a real change, so the three derived properties that
            // read the certificate type are notified only then.
            if (SetProperty(ref _certificadoDigitalTipo, value))
            {
                OnPropertyChanged(nameof(IsA3));
                OnPropertyChanged(nameof(CertificadoStatusDescricao));
                OnPropertyChanged(nameof(CertificadoCarregado));
            }
        }
    }

    [StringLength(100)]
    public string? CertificadoDigitalThumbprint
    {
        get => _certificadoDigitalThumbprint;
        set
        {
            // The thumbprint decides the A3 status text and whether an A3 certificate counts as
            // loaded, so both are notified when it changes.
            if (SetProperty(ref _certificadoDigitalThumbprint, value))
            {
                OnPropertyChanged(nameof(CertificadoStatusDescricao));
                OnPropertyChanged(nameof(CertificadoCarregado));
            }
        }
    }

    /// <summary>Binário PFX do certificado A1.</summary>
    public byte[]? CertificadoDigitalConteudo
    {
        // SetProperty compares arrays by reference, so assigning a new array with identical bytes
        // still counts as a change and raises PropertyChanged.
        get => _certificadoDigitalConteudo;
        set => SetProperty(ref _certificadoDigitalConteudo, value);
    }

    [StringLength(255)]
    public string? CertificadoDigitalNomeArquivo
    {
        get => _certificadoDigitalNomeArquivo;
        set => SetProperty(ref _certificadoDigitalNomeArquivo, value);
    }

    // NFe / NFCe
    [StringLength(1)]
    public string AmbienteNfe
    {
        // "1" means production and "2" homologation, as mapped in AmbienteNfeDescricao; the field
        // starts at "2".
        get => _ambienteNfe;
        set => SetProperty(ref _ambienteNfe, value);
    }

    public int SerieNfe
    {
        get => _serieNfe;
        set => SetProperty(ref _serieNfe, value);
    }

    /// <summary>
    /// Only stores the counter, which starts at 1; nothing in this class increments it.
    /// </summary>
    public int ProximoNumeroNfe
    {
        get => _proximoNumeroNfe;
        set => SetProperty(ref _proximoNumeroNfe, value);
    }

    public int SerieNfce
    {
        get => _serieNfce;
        set => SetProperty(ref _serieNfce, value);
    }

    public int ProximoNumeroNfce
    {
        get => _proximoNumeroNfce;
        set => SetProperty(ref _proximoNumeroNfce, value);
    }

    [StringLength(10)]
    public string? CscIdNfce
    {
        get => _cscIdNfce;
        set => SetProperty(ref _cscIdNfce, value);
    }

    [StringLength(100)]
    public string? CscTokenNfce
    {
        get => _cscTokenNfce;
        set => SetProperty(ref _cscTokenNfce, value);
    }

    // Contábil
    [StringLength(20)]
    public string? CodigoContabil
    {
        get => _codigoContabil;
        set => SetProperty(ref _codigoContabil, value);
    }

    [StringLength(20)]
    public string? CentroCusto
    {
        get => _centroCusto;
        set => SetProperty(ref _centroCusto, value);
    }

    // ── Contador / Escritório contábil ────────────────────────────────────
    [StringLength(200)]
    public string? ContadorNome
    {
        get => _contadorNome;
        set => SetProperty(ref _contadorNome, value?.ToUpperInvariant());
    }

    [StringLength(18)]
    public string? ContadorCpf
    {
        get => _contadorCpf;
        set => SetProperty(ref _contadorCpf, value);
    }

    [StringLength(20)]
    public string? ContadorCrc
    {
        get => _contadorCrc;
        set => SetProperty(ref _contadorCrc, value?.ToUpperInvariant());
    }

    [EmailAddress(ErrorMessage = "E-mail do contador inválido.")]
    [StringLength(200)]
    public string? ContadorEmail
    {
        get => _contadorEmail;
        set => SetProperty(ref _contadorEmail, value);
    }

    [EmailAddress(ErrorMessage = "E-mail de cópia inválido.")]
    [StringLength(200)]
    public string? ContadorEmailCopia
    {
        get => _contadorEmailCopia;
        set => SetProperty(ref _contadorEmailCopia, value);
    }

    // ── SPED Fiscal ───────────────────────────────────────────────────────
    public bool SpedFiscalObrigadoExcecao
    {
        get => _spedFiscalObrigadoExcecao;
        set => SetProperty(ref _spedFiscalObrigadoExcecao, value);
    }

    [StringLength(500)]
    public string? SpedFiscalMotivoExcecao
    {
        get => _spedFiscalMotivoExcecao;
        set => SetProperty(ref _spedFiscalMotivoExcecao, value);
    }

    [StringLength(1)]
    public string SpedIndicadorAtividade
    {
        get => _spedIndicadorAtividade;
        // Null falls back to "1", the same value as the field's initial one.
        set => SetProperty(ref _spedIndicadorAtividade, value ?? "1");
    }

    // Logomarca
    public byte[]? Logotipo
    {
        get => _logotipo;
        set => SetProperty(ref _logotipo, value);
    }

    // Status
    private bool _isAtivo = true;
    public bool IsAtivo
    {
        get => _isAtivo;
        set
        {
            // StatusTexto is derived from IsAtivo, so it is notified only when the flag actually
            // changes.
            if (SetProperty(ref _isAtivo, value))
                OnPropertyChanged(nameof(StatusTexto));
        }
    }

    public string StatusTexto => IsAtivo ? "Ativo" : "Inativo";

    // Observações
    [StringLength(2000)]
    public string Observacoes
    {
        get => _observacoes;
        set => SetProperty(ref _observacoes, value?.ToUpperInvariant());
    }

    // Auditoria
    public DateTime? CreatedAt { get; set; }
    /// <summary>
    /// The audit fields are plain auto-properties with no notification, and this class never fills
    /// them itself.
    /// </summary>
    public DateTime? UpdatedAt { get; set; }
    [StringLength(100)]
    public string? CriadoPor { get; set; }
    [StringLength(100)]
    public string? AlteradoPor { get; set; }

    // Extra display
    [StringLength(10)]
    public string? CodigoMunicipio { get; internal set; }

    /// <summary>
    /// Independent of IsAtivo: it defaults to "ativo" and nothing here keeps the two in step.
    /// </summary>
    public string Status { get; set; } = "ativo";

    #endregion

    #region Computed Properties

    /// <summary>
    /// These three values are formatted by Helpers.Formatters on every read. Changing Cnpj, Cep or
    /// Telefone raises no notification under these names.
    /// </summary>
    public string CnpjFormatado => Helpers.Formatters.FormatarCpfCnpj(Cnpj);
    public string CepFormatado => Helpers.Formatters.FormatarCep(Cep);
    public string TelefoneFormatado => Helpers.Formatters.FormatarTelefone(Telefone);

    /// <summary>
    /// Uppercasing first means "f" also maps to "Filial". A null TipoUnidade turns into null at ?.
    /// and falls to the default arm, giving "".
    /// </summary>
    public string TipoUnidadeDescricao => TipoUnidade?.ToUpper() switch
    {
        "M" => "Matriz",
        "F" => "Filial",
        _ => ""
    };

    /// <summary>
    /// The labels must stay in step with RegimeTributarioOptions, which uses the same codes.
    /// </summary>
    public string RegimeTributarioDescricao => RegimeTributario switch
    {
        "1" => "Simples Nacional",
        "2" => "Simples Nacional - Excesso",
        "3" => "Regime Normal - Lucro Presumido",
        "4" => "Regime Normal - Lucro Real",
        _ => ""
    };

    /// <summary>
    /// Codes match AmbienteNfeOptions; an unknown code shows as an empty description.
    /// </summary>
    public string AmbienteNfeDescricao => AmbienteNfe switch
    {
        "1" => "Produção",
        "2" => "Homologação",
        _ => ""
    };

    /// <summary>Certificado A3 (token/SmartCard)?</summary>
    public bool IsA3 => string.Equals(CertificadoDigitalTipo, "A3", StringComparison.OrdinalIgnoreCase);

    /// <summary>Descrição do status do certificado.</summary>
    public string CertificadoStatusDescricao
    {
        get
        {
            // A3 certificates are judged by the thumbprint and the name. A1 certificates, in the
            // branch below, are judged by stored content or a file path.
            if (IsA3)
            {
                if (string.IsNullOrWhiteSpace(CertificadoDigitalThumbprint))
                    return "A3 — nenhum certificado selecionado";
                // With no file name, the label is the first 16 characters of the thumbprint plus
                // "…". A 40-character thumbprint shows 16 characters, and a shorter one is shown
                // whole because of Math.Min.
                var nome = string.IsNullOrWhiteSpace(CertificadoDigitalNomeArquivo)
                    ? CertificadoDigitalThumbprint![..Math.Min(16, CertificadoDigitalThumbprint!.Length)] + "…"
                    : CertificadoDigitalNomeArquivo;
                if (CertificadoDigitalValidade == null)
                    return $"A3 — {nome}";
                // The expired check must come before the 30-day check, because any past date also
                // satisfies the near-expiry test.
                if (CertificadoDigitalValidade < DateTime.Now)
                    return $"A3 — ⚠ VENCIDO ({nome})";
                // TimeSpan.Days truncates. With a validity at midnight ten days away and the
                // current time at noon, 9.5 days remain and the text reads "9 dia(s)".
                if (CertificadoDigitalValidade < DateTime.Now.AddDays(30))
                    return $"A3 — ⚠ Vence em {(CertificadoDigitalValidade.Value - DateTime.Now).Days} dia(s)";
                return $"A3 — ✓ Válido até {CertificadoDigitalValidade:dd/MM/yyyy} ({nome})";
            }

            // The certificate is reported as not configured only when there is no content and no
            // path. Either one alone moves on to the validity checks.
            if (CertificadoDigitalConteudo == null && string.IsNullOrWhiteSpace(CertificadoDigitalCaminho))
                return "Não configurado";
            if (CertificadoDigitalValidade == null)
                return "Carregado — validade não informada";
            if (CertificadoDigitalValidade < DateTime.Now)
                return "⚠ VENCIDO";
            if (CertificadoDigitalValidade < DateTime.Now.AddDays(30))
                return $"⚠ Vence em {(CertificadoDigitalValidade.Value - DateTime.Now).Days} dia(s)";
            return $"✓ Válido até {CertificadoDigitalValidade:dd/MM/yyyy}";
        }
    }

    /// <summary>
    /// A3 needs a non-blank thumbprint. A1 needs PFX content with at least one byte; a path alone
    /// does not count here.
    /// </summary>
    public bool CertificadoCarregado =>
        (IsA3 && !string.IsNullOrWhiteSpace(CertificadoDigitalThumbprint)) ||
        (!IsA3 && CertificadoDigitalConteudo != null && CertificadoDigitalConteudo.Length > 0);

    public string EnderecoCompleto
    {
        get
        {
            // Builds the address from the parts that are present. With Logradouro "RUA A", Numero
            // "10", Complemento "SALA 2", Bairro "CENTRO", Cidade "CIDADE", Uf "SP" and an empty
            // Cep, the result is "RUA A, 10 - SALA 2 - CENTRO - CIDADE/SP".
            var parts = new List<string>();
            if (!string.IsNullOrWhiteSpace(Logradouro))
            {
                var end = Logradouro;
                // Number and complement are appended only inside the street block, so they are
                // dropped when Logradouro is blank.
                if (!string.IsNullOrWhiteSpace(Numero)) end += $", {Numero}";
                if (!string.IsNullOrWhiteSpace(Complemento)) end += $" - {Complemento}";
                parts.Add(end);
            }
            if (!string.IsNullOrWhiteSpace(Bairro)) parts.Add(Bairro);
            if (!string.IsNullOrWhiteSpace(Cidade))
            {
                var cidade = Cidade;
                if (!string.IsNullOrWhiteSpace(Uf)) cidade += $"/{Uf}";
                parts.Add(cidade);
            }
            if (!string.IsNullOrWhiteSpace(Cep))
                parts.Add($"CEP: {CepFormatado}");

            return string.Join(" - ", parts);
        }
    }

    public string InicialNome
    {
        get
        {
            // "ACME COMERCIO LTDA" gives "AL" (first letter of the first and last words), "ACME"
            // gives "A", and blank names give "?". The split uses spaces only, so a tab does not
            // separate words.
            var nome = !string.IsNullOrWhiteSpace(NomeFantasia) ? NomeFantasia : RazaoSocial;
            if (string.IsNullOrWhiteSpace(nome)) return "?";
            var words = nome.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
            return words.Length == 1
                ? words[0][..1].ToUpper()
                : (words[0][..1] + words[^1][..1]).ToUpper();
        }
    }

    #endregion

    #region Static Lists

    /// <summary>
    /// Each access builds a new list, so a caller can change its copy without affecting the next
    /// read. The codes match the switch in TipoUnidadeDescricao.
    /// </summary>
    public static List<KeyValuePair<string, string>> TipoUnidadeOptions => new()
    {
        new("M", "Matriz"),
        new("F", "Filial")
    };

    public static List<KeyValuePair<string, string>> RegimeTributarioOptions => new()
    {
        new("1", "Simples Nacional"),
        new("2", "Simples Nacional - Excesso"),
        new("3", "Regime Normal - Lucro Presumido"),
        new("4", "Regime Normal - Lucro Real")
    };

    /// <summary>
    /// Keys and labels come from SegmentoEmpresaExtensions, so the options follow the same mapping
    /// used by SegmentoEmpresaEnum.
    /// </summary>
    public static List<KeyValuePair<string, string>> SegmentoEmpresaOptions => new()
    {
        new(SegmentoEmpresaExtensions.ParaBanco(SegmentoEmpresa.Generico), SegmentoEmpresaExtensions.Descricao(SegmentoEmpresa.Generico)),
        new(SegmentoEmpresaExtensions.ParaBanco(SegmentoEmpresa.OficinaMecanica), SegmentoEmpresaExtensions.Descricao(SegmentoEmpresa.OficinaMecanica)),
    };

    public static List<KeyValuePair<string, string>> AmbienteNfeOptions => new()
    {
        new("1", "Produção"),
        new("2", "Homologação")
    };

    // A1 = arquivo PFX; A3 = token/SmartCard.
    public static List<KeyValuePair<string, string>> CertificadoTipoOptions => new()
    {
        new KeyValuePair<string, string>("A1", "A1 - Arquivo PFX"),
        new KeyValuePair<string, string>("A3", "A3 - Token/SmartCard"),
    };

    /// <summary>
    /// Holds 28 entries: an empty first entry for no selection, followed by 27 state codes.
    /// </summary>
    public static List<string> UfOptions => new()
    {
        "", "AC", "AL", "AP", "AM", "BA", "CE", "DF", "ES", "GO", "MA",
        "MT", "MS", "MG", "PA", "PB", "PR", "PE", "PI", "RJ", "RN", "RS",
        "RO", "RR", "SC", "SP", "SE", "TO"
    };

    #endregion

    #region Validation

    /// <summary>
    /// Checks run in a fixed order and only the first failure is returned. On success the message
    /// is an empty string, not null.
    /// </summary>
    public (bool IsValid, string? Message) Validar()
    {
        if (string.IsNullOrWhiteSpace(RazaoSocial))
            return (false, "A Razão Social é obrigatória.");
        if (RazaoSocial.Length < 3)
            return (false, "A Razão Social deve ter pelo menos 3 caracteres.");

        if (string.IsNullOrWhiteSpace(Cnpj))
            return (false, "O CNPJ é obrigatório.");

        var cnpjDigits = Helpers.Formatters.ApenasNumeros(Cnpj);
        // Only the digits are validated. If stripping leaves an empty string, this check is
        // skipped and the value passes.
        if (!string.IsNullOrEmpty(cnpjDigits) && !Helpers.Validators.ValidarCpfCnpj(cnpjDigits))
            return (false, "O CNPJ informado é inválido.");

        if (!string.IsNullOrWhiteSpace(Email) && !Helpers.Validators.ValidarEmail(Email))
            return (false, "O e-mail informado é inválido.");

        return (true, string.Empty);
    }

    #endregion

    #region INotifyPropertyChanged

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// CallerMemberName fills in the calling property's name; setters pass explicit names for
    /// derived properties.
    /// </summary>
    protected virtual void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    /// <summary>
    /// Uses default equality, so strings compare by value while arrays compare by reference. The
    /// boolean result lets setters chain dependent notifications only on a real change.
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
    /// Object-level errors are never reported; every message comes from the per-property indexer.
    /// </summary>
    public string Error => string.Empty;

    /// <summary>
    /// Looks up the property by name through reflection, runs its validation attributes and returns
    /// only the first message. An unknown name yields "". A blank RazaoSocial yields the custom
    /// Required message.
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

    #endregion

    /// <summary>
    /// Combines branch code, company name and the formatted CNPJ, for example "01 - ACME LTDA
    /// (...)".
    /// </summary>
    public override string ToString() => $"{CodigoFilial} - {RazaoSocial} ({CnpjFormatado})";

    #region Backing Fields

    /// <summary>
    /// Starts empty, matching the setter's null-to-empty rule, so RazaoSocial is never null even
    /// before any assignment.
    /// </summary>
    private string _razaoSocial = string.Empty;
    private string _nomeFantasia = string.Empty;
    private string _cnpj;
    private string? _inscricaoEstadual;
    private string? _inscricaoMunicipal;
    private string? _cep;
    private string? _logradouro;
    private string? _numero;
    private string? _complemento;
    private string? _bairro;
    private string? _cidade;
    private string? _uf;
    private string? _codigoIbge;
    private string? _telefone;
    private string? _celular;
    private string? _email;
    private string? _emailNfe;
    private string? _website;
    private string? _contato;
    private string? _cnae;
    private string? _atividadePrincipal;
    private string? _regimeTributario;
    private string? _suframa;
    // Default: genérico até o usuário declarar o segmento.
    private string _segmentoEmpresa = "generico";
    // Certificado Digital
    private string? _certificadoDigitalCaminho;
    private string? _certificadoDigitalSenha;
    private DateTime? _certificadoDigitalValidade;
    /// <summary>
    /// Starts null, so IsA3 is false and the certificate is treated as A1 until a type is chosen.
    /// </summary>
    private string? _certificadoDigitalTipo;
    private string? _certificadoDigitalThumbprint;
    private byte[]? _certificadoDigitalConteudo;
    private string? _certificadoDigitalNomeArquivo;
    // NFe / NFCe — default "2" (Homologação)
    private string _ambienteNfe = "2";
    /// <summary>
    /// NFe and NFCe series and next numbers all start at 1.
    /// </summary>
    private int _serieNfe = 1;
    private int _proximoNumeroNfe = 1;
    private int _serieNfce = 1;
    private int _proximoNumeroNfce = 1;
    private string? _cscIdNfce;
    private string? _cscTokenNfce;
    // Contábil
    private string? _codigoContabil;
    private string? _centroCusto;
    // Logomarca
    private byte[]? _logotipo;
    // Observações
    private string? _observacoes;
    // Contador / Escritório contábil
    private string? _contadorNome;
    private string? _contadorCpf;
    private string? _contadorCrc;
    private string? _contadorEmail;
    private string? _contadorEmailCopia;
    // SPED Fiscal
    private bool _spedFiscalObrigadoExcecao = false;
    private string? _spedFiscalMotivoExcecao;
    /// <summary>
    /// Matches the fallback used by the SpedIndicadorAtividade setter for null input.
    /// </summary>
    private string _spedIndicadorAtividade = "1";

    #endregion
}
