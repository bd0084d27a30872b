/*
 * Holds one system user's registration, contact, address, job and login-security data as a
 * bindable model. Properties routed through SetProperty raise PropertyChanged only when the value
 * really changes. The IDataErrorInfo indexer runs a single property's data-annotation attributes
 * on demand, so a bound view can show a message per field. The Status and IsAtivo setters keep
 * each other in step and re-announce the display properties that read them.
 * RegistrarTentativaFalhada and ResetarTentativasLogin drive the lockout state that EstaBloqueado
 * reads, Validar returns the first broken rule, and Clonar builds a new inactive user prefilled
 * from this one.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Runtime.CompilerServices;
using ERP.Virtual.Helpers;

namespace ERP.Virtual.Models.Cadastros
{
    /// <summary>
    /// Model para Usuário do sistema
    /// </summary>
    public class Usuario : INotifyPropertyChanged, IDataErrorInfo
    {
        #region === CAMPOS PRIVADOS ===
        
        /// <summary>
        /// Nome and Login start as empty strings, so a new instance never returns null for them;
        /// the other text fields start as null.
        /// </summary>
        private string _nome = string.Empty;
        private string _login = string.Empty;
        private string _email;
        private string _cpfCnpj;
        private string _telefone;
        private string _celular;
        private string _cep;
        private string _logradouro;
        private string _numero;
        private string _complemento;
        private string _bairro;
        private string _cidade;
        private string _uf;
        private string _pais = "Brasil";
        /// <summary>
        /// A new user starts active: _status "ativo" and _isAtivo true agree from construction, and
        /// the Status and IsAtivo setters then keep them in step.
        /// </summary>
        private string _status = "ativo";
        private bool _isAtivo = true;
        
        #endregion

        #region === PROPRIEDADES ===
        
        /// <summary>
        /// Plain auto-properties like these raise no PropertyChanged, so a bound view picks up
        /// their new values only when it reads them again.
        /// </summary>
        public Guid Id { get; set; }
        public int Codigo { get; set; }
        public Guid EmpresaId { get; set; }
        public Guid? PerfilId { get; set; }
        
        [Required(ErrorMessage = "O nome é obrigatório.")]
        [StringLength(200, MinimumLength = 3, ErrorMessage = "O nome deve ter entre 3 e 200 caracteres.")]
        public string Nome
        {
            get => _nome;
            set => SetProperty(ref _nome, value);
        }
        
        /// <summary>
        /// The pattern allows only ASCII letters, digits, underscore and dot, so "user.name_2"
        /// passes while a login with a space or an accented letter fails. This rule runs through
        /// the indexer; Validar does not check it.
        /// </summary>
        [Required(ErrorMessage = "O login é obrigatório.")]
        [StringLength(200, MinimumLength = 3, ErrorMessage = "O login deve ter entre 3 e 200 caracteres.")]
        [RegularExpression(@"^[a-zA-Z0-9_\.]+$", ErrorMessage = "O login deve conter apenas letras, números, _ e .")]
        public string Login
        {
            get => _login;
            set => SetProperty(ref _login, value);
        }
        
        /// <summary>
        /// Senha carries no validation attribute and raises no change notification; Clonar does not
        /// copy it, so a clone keeps the empty default.
        /// </summary>
        public string Senha { get; set; } = string.Empty;
        
        /// <summary>
        /// EmailAddressAttribute accepts null, so leaving the e-mail unset passes the indexer
        /// check; Validar runs its own format check only when a value is present.
        /// </summary>
        [EmailAddress(ErrorMessage = "E-mail inválido.")]
        public string Email
        {
            get => _email;
            set => SetProperty(ref _email, value);
        }
        
        // === Dados Pessoais ===
        [StringLength(18)]
        public string CpfCnpj
        {
            // The length limit applies to the text as stored, punctuation included; Validar strips
            // the value to digits before it checks the document.
            get => _cpfCnpj;
            set => SetProperty(ref _cpfCnpj, value);
        }
        
        [StringLength(20)]
        public string Rg { get; set; }
        
        [StringLength(20)]
        public string OrgaoEmissor { get; set; }
        
        [StringLength(2)]
        public string RgUf { get; set; }
        
        public DateTime? DataNascimento { get; set; }
        
        [StringLength(1)]
        public string Sexo { get; set; } // M, F, O
        
        [StringLength(20)]
        public string EstadoCivil { get; set; }
        
        [StringLength(50)]
        public string Nacionalidade { get; set; } = "Brasileiro(a)";
        
        [StringLength(100)]
        public string Naturalidade { get; set; }
        
        [StringLength(200)]
        public string NomeMae { get; set; }
        
        [StringLength(200)]
        public string NomePai { get; set; }
        
        // === Contato ===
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
        
        [StringLength(10)]
        public string Ramal { get; set; }
        
        // === Endereço ===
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
        
        [StringLength(50)]
        public string Pais
        {
            get => _pais;
            set => SetProperty(ref _pais, value);
        }
        
        // === Dados Profissionais ===
        [StringLength(100)]
        public string Cargo { get; set; }
        
        [StringLength(100)]
        public string Departamento { get; set; }
        
        [StringLength(20)]
        public string Matricula { get; set; }
        
        public DateTime? DataAdmissao { get; set; }
        public DateTime? DataDemissao { get; set; }
        
        // === Mídia ===
        [StringLength(500)]
        public string AvatarUrl { get; set; }
        
        [StringLength(500)]
        public string FotoUrl { get; set; }
        
        [StringLength(500)]
        public string AssinaturaUrl { get; set; }
        
        // === Status e Configurações ===
        public string Observacoes { get; set; }
        public bool IsOwner { get; set; }

        /// <summary>
        /// IsAtivo - Propriedade derivada de Status para compatibilidade
        /// Quando setada, atualiza o Status correspondente
        /// </summary>
        public bool IsAtivo
        {
            get => _isAtivo;
            set
            {
                // The sync runs only when the flag really changes. A "bloqueado" status (any
                // letter case) is left as it is either way, so changing IsAtivo on a blocked user
                // changes the flag while Status stays "bloqueado".
                if (SetProperty(ref _isAtivo, value))
                {
                    // Sincronizar Status quando IsAtivo muda
                    if (value && _status?.ToLower() != "bloqueado")
                    {
                        // The field is written directly rather than through the Status setter, so
                        // that setter's sync back into IsAtivo does not run a second time.
                        _status = "ativo";
                    }
                    else if (!value && _status?.ToLower() != "bloqueado")
                    {
                        _status = "inativo";
                    }
                    // These notifications are raised by hand because _status was written without
                    // going through SetProperty.
                    OnPropertyChanged(nameof(Status));
                    OnPropertyChanged(nameof(StatusTexto));
                    OnPropertyChanged(nameof(StatusDescricao));
                }
            }
        }

        /// <summary>
        /// StatusTexto - Texto do status para exibição em grids
        /// </summary>
        public string StatusTexto => IsAtivo ? "Ativo" : "Inativo";
        
        /// <summary>
        /// Status - Status do usuário: ativo, inativo, bloqueado
        /// </summary>
        public string Status
        {
            get => _status;
            set
            {
                // A null assignment is stored as "ativo", so Status is never null after going
                // through this setter. Changing Status also updates IsAtivo and StatusTexto, so
                // grids reflect the new status.
                if (SetProperty(ref _status, value ?? "ativo"))
                {
                    // Only the text "ativo", in any letter case, counts as active, so both
                    // "inativo" and "bloqueado" clear the flag. For example, Status = "Bloqueado"
                    // on an active user sets _isAtivo to false and raises IsAtivo.
                    var ativo = _status.ToLower() == "ativo";
                    if (_isAtivo != ativo)
                    {
                        _isAtivo = ativo;
                        OnPropertyChanged(nameof(IsAtivo));
                    }
                    // The display properties are re-announced on every real Status change, even
                    // when IsAtivo kept its value, such as a change from "inativo" to "bloqueado".
                    OnPropertyChanged(nameof(StatusTexto));
                    OnPropertyChanged(nameof(StatusDescricao));
                    OnPropertyChanged(nameof(StatusCor));
                    OnPropertyChanged(nameof(StatusBackground));
                    OnPropertyChanged(nameof(StatusForeground));
                }
            }
        }
        
        // === Segurança ===
        public int TentativasLogin { get; set; }
        /// <summary>
        /// RegistrarTentativaFalhada sets BloqueadoAte from local DateTime.Now, and EstaBloqueado
        /// compares it with the same clock. Once that moment passes, EstaBloqueado turns false on
        /// its own, whatever Status says.
        /// </summary>
        public DateTime? BloqueadoAte { get; set; }
        public DateTime? UltimoAcesso { get; set; }
        public DateTime? UltimoLogin { get; set; }
        public bool DeveAlterarSenha { get; set; }
        public bool EhTecnico { get; set; }
        
        // === Datas ===
        public DateTime? CreatedAt { get; set; }
        public DateTime? UpdatedAt { get; set; }
        
        // Alias para compatibilidade
        public DateTime? DataCriacao { get; set; }
        /// <summary>
        /// DataCriacao and DataAtualizacao are stored separately from CreatedAt and UpdatedAt, and
        /// nothing here copies one pair into the other; Clonar sets both creation fields.
        /// </summary>
        public DateTime? DataAtualizacao { get; set; }
        
        #endregion

        #region === PROPRIEDADES CALCULADAS ===
        
        /// <summary>
        /// Verifica se está bloqueado por tentativas
        /// </summary>
        public bool EstaBloqueado => BloqueadoAte.HasValue && BloqueadoAte > DateTime.Now;
        
        /// <summary>
        /// Status para exibição
        /// </summary>
        public string StatusDescricao => Status?.ToLower() switch
        {
            "ativo" => "Ativo",
            "inativo" => "Inativo",
            "bloqueado" => "Bloqueado",
            _ => "Desconhecido"
        };
        
        /// <summary>
        /// StatusCor, StatusBackground and StatusForeground each pick a hex color string by the
        /// lowercased Status, with a fallback entry for null or any other text. The Status setter
        /// raises change notifications for all three.
        /// </summary>
        public string StatusCor => Status?.ToLower() switch
        {
            "ativo" => "#10B981",
            "inativo" => "#EF4444",
            "bloqueado" => "#F59E0B",
            _ => "#6B7280"
        };
        
        public string StatusBackground => Status?.ToLower() switch
        {
            "ativo" => "#DCFCE7",
            "inativo" => "#FEE2E2",
            "bloqueado" => "#FEF3C7",
            _ => "#F3F4F6"
        };
        
        public string StatusForeground => Status?.ToLower() switch
        {
            "ativo" => "#059669",
            "inativo" => "#DC2626",
            "bloqueado" => "#D97706",
            _ => "#4B5563"
        };
        
        /// <summary>
        /// CPF/CNPJ formatado
        /// </summary>
        public string CpfCnpjFormatado => Formatters.FormatarCpfCnpj(CpfCnpj);
        
        /// <summary>
        /// Celular formatado
        /// </summary>
        public string CelularFormatado => Formatters.FormatarCelular(Celular);
        
        /// <summary>
        /// Telefone formatado
        /// </summary>
        public string TelefoneFormatado => Formatters.FormatarTelefone(Telefone);
        
        /// <summary>
        /// CEP formatado
        /// </summary>
        public string CepFormatado => Formatters.FormatarCep(Cep);
        
        /// <summary>
        /// Último acesso formatado
        /// </summary>
        public string UltimoAcessoFormatado => UltimoAcesso?.ToString("dd/MM/yyyy HH:mm") ?? "Nunca acessou";
        
        /// <summary>
        /// Data de nascimento formatada
        /// </summary>
        public string DataNascimentoFormatada => DataNascimento?.ToString("dd/MM/yyyy") ?? "";
        
        /// <summary>
        /// Data de admissão formatada
        /// </summary>
        public string DataAdmissaoFormatada => DataAdmissao?.ToString("dd/MM/yyyy") ?? "";
        
        /// <summary>
        /// Idade calculada
        /// </summary>
        public int? Idade
        {
            // This compares against the birthday in the current year. Take someone born in June
            // and checked in March, 24 calendar years later: the year difference is 24, but the
            // birth date is later than today moved back 24 years, so the result is 23.
            get
            {
                if (!DataNascimento.HasValue) return null;
                var hoje = DateTime.Today;
                var idade = hoje.Year - DataNascimento.Value.Year;
                if (DataNascimento.Value.Date > hoje.AddYears(-idade)) idade--;
                return idade;
            }
        }
        
        /// <summary>
        /// Endereço completo formatado
        /// </summary>
        public string EnderecoCompleto
        {
            // Each piece is added only when it is not blank, and the pieces are joined with " - ".
            // With every field filled, Logradouro L, Numero N, Complemento C, Bairro B, Cidade X
            // and Uf U give "L, N - C - B - X/U - CEP: " followed by the formatted CEP. When
            // Logradouro is blank, Numero and Complemento are dropped too.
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
                    var cid = Cidade;
                    if (!string.IsNullOrWhiteSpace(Uf)) cid += $"/{Uf}";
                    partes.Add(cid);
                }
                if (!string.IsNullOrWhiteSpace(Cep)) partes.Add($"CEP: {CepFormatado}");
                
                return string.Join(" - ", partes);
            }
        }
        
        /// <summary>
        /// Sexo formatado
        /// </summary>
        public string SexoDescricao => Sexo?.ToUpper() switch
        {
            "M" => "Masculino",
            "F" => "Feminino",
            "O" => "Outro",
            _ => ""
        };
        
        /// <summary>
        /// Estado civil formatado
        /// </summary>
        public string EstadoCivilDescricao => EstadoCivil?.ToLower() switch
        {
            "solteiro" => "Solteiro(a)",
            "casado" => "Casado(a)",
            "divorciado" => "Divorciado(a)",
            "viuvo" => "Viúvo(a)",
            "separado" => "Separado(a)",
            "uniao_estavel" => "União Estável",
            "outro" => "Outro",
            _ => ""
        };
        
        /// <summary>
        /// Inicial do nome para avatar
        /// </summary>
        public string InicialNome
        {
            get
            {
                // The name is trimmed and split on spaces, with empty parts removed. One word
                // gives its first letter; more words give the first letters of the first and last
                // words, so "abc def ghi" yields "AG".
                if (string.IsNullOrWhiteSpace(Nome)) return "?";
                var partes = Nome.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
                if (partes.Length == 1) return partes[0][..1].ToUpper();
                return (partes[0][..1] + partes[^1][..1]).ToUpper();
            }
        }
        
        /// <summary>
        /// Nome do perfil (para exibição)
        /// </summary>
        public string PerfilNome { get; set; }
        
        /// <summary>
        /// Nome da empresa (para exibição)
        /// </summary>
        public string EmpresaNome { get; set; }
        
        #endregion

        #region === LISTAS PARA COMBOBOX ===
        
        /// <summary>
        /// Each read builds a new list, so a caller that edits the returned list does not change
        /// what later callers receive; the first entry, with an empty key, stands for "no
        /// selection".
        /// </summary>
        public static List<KeyValuePair<string, string>> SexoOptions => new()
        {
            new KeyValuePair<string, string>("", "Selecione..."),
            new KeyValuePair<string, string>("M", "Masculino"),
            new KeyValuePair<string, string>("F", "Feminino"),
            new KeyValuePair<string, string>("O", "Outro")
        };
        
        public static List<KeyValuePair<string, string>> EstadoCivilOptions => new()
        {
            new KeyValuePair<string, string>("", "Selecione..."),
            new KeyValuePair<string, string>("solteiro", "Solteiro(a)"),
            new KeyValuePair<string, string>("casado", "Casado(a)"),
            new KeyValuePair<string, string>("divorciado", "Divorciado(a)"),
            new KeyValuePair<string, string>("viuvo", "Viúvo(a)"),
            new KeyValuePair<string, string>("separado", "Separado(a)"),
            new KeyValuePair<string, string>("uniao_estavel", "União Estável"),
            new KeyValuePair<string, string>("outro", "Outro")
        };
        
        /// <summary>
        /// The leading empty string lets a combo box show "no state chosen"; as with the other
        /// option lists, a new list is built on every read.
        /// </summary>
        public static List<string> UfOptions => new()
        {
            "", "AC", "AL", "AP", "AM", "BA", "CE", "DF", "ES", "GO", "MA", 
            "MT", "MS", "MG", "PA", "PB", "PR", "PE", "PI", "RJ", "RN", "RS", 
            "RO", "RR", "SC", "SP", "SE", "TO"
        };
        
        #endregion

        #region === INotifyPropertyChanged ===
        
        public event PropertyChangedEventHandler PropertyChanged;
        
        /// <summary>
        /// CallerMemberName fills in the calling property's name, so the setters can call this
        /// without arguments; calls for other properties pass nameof explicitly.
        /// </summary>
        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
        
        /// <summary>
        /// The default equality comparer decides whether anything changed, and for strings that
        /// comparison is ordinal and case-sensitive, so "Ativo" replacing "ativo" counts as a
        /// change. The bool result lets IsAtivo and Status run their sync only on a real change.
        /// </summary>
        protected bool SetProperty<T>(ref T storage, T value, [CallerMemberName] string propertyName = null)
        {
            if (EqualityComparer<T>.Default.Equals(storage, value)) return false;
            storage = value;
            OnPropertyChanged(propertyName);
            return true;
        }
        
        #endregion

        #region === IDataErrorInfo ===
        
        /// <summary>
        /// No object-level error is ever reported; all validation messages come from the
        /// per-property indexer.
        /// </summary>
        public string Error => string.Empty;
        
        public string this[string columnName]
        {
            get
            {
                var results = new List<ValidationResult>();
                var context = new ValidationContext(this) { MemberName = columnName };
                // The property is looked up by its exact public name through reflection, and a
                // name with no matching property returns an empty string, which a view reads as
                // "no error".
                var property = GetType().GetProperty(columnName);
                
                if (property != null)
                {
                    // Only the attributes on this one property are evaluated, using the value it
                    // currently holds; Validar's extra rules, such as the CPF/CNPJ check, do not
                    // run here.
                    Validator.TryValidateProperty(property.GetValue(this), context, results);
                }

                // Several attributes can fail at once, for example Required and StringLength, but
                // only the first message is shown.
                return results.FirstOrDefault()?.ErrorMessage ?? string.Empty;
            }
        }
        
        #endregion

        #region === MÉTODOS ===
        
        /// <summary>
        /// Only the counter and the lock time are cleared; a Status already set to "bloqueado"
        /// stays as it is until Status or IsAtivo is changed.
        /// </summary>
        public void ResetarTentativasLogin()
        {
            TentativasLogin = 0;
            BloqueadoAte = null;
        }
        
        /// <summary>
        /// With the defaults, the fifth failed attempt locks the user for 30 minutes. Any later
        /// failure, while the counter stays at or above the limit, moves the lock end again to 30
        /// minutes from that moment.
        /// </summary>
        public void RegistrarTentativaFalhada(int maxTentativas = 5, int minutosBloqueio = 30)
        {
            TentativasLogin++;
            if (TentativasLogin >= maxTentativas)
            {
                BloqueadoAte = DateTime.Now.AddMinutes(minutosBloqueio);
                // Setting Status through its setter also clears IsAtivo and raises the
                // notifications that grids need.
                Status = "bloqueado";
            }
        }
        
        /// <summary>
        /// The checks run in a fixed order (name, login, e-mail, document), and the first failure
        /// ends the method with its message.
        /// </summary>
        public (bool valido, string mensagem) Validar()
        {
            if (string.IsNullOrWhiteSpace(Nome)) 
                return (false, "O nome é obrigatório.");
            // The raw length is measured, so surrounding spaces count toward the three characters.
            if (Nome.Length < 3) 
                return (false, "O nome deve ter pelo menos 3 caracteres.");
            
            if (string.IsNullOrWhiteSpace(Login)) 
                return (false, "O login é obrigatório.");
            if (Login.Length < 3) 
                return (false, "O login deve ter pelo menos 3 caracteres.");
            
            if (!string.IsNullOrWhiteSpace(Email) && !Validators.ValidarEmail(Email))
                return (false, "O e-mail informado é inválido.");
                
            if (!string.IsNullOrWhiteSpace(CpfCnpj))
            {
                // Punctuation is stripped first; if no digits remain, the document check is
                // skipped and the value passes.
                var doc = Formatters.ApenasNumeros(CpfCnpj);
                if (!string.IsNullOrEmpty(doc) && !Validators.ValidarCpfCnpj(doc))
                    return (false, "O CPF/CNPJ informado é inválido.");
            }
            
            return (true, string.Empty);
        }
        
        /// <summary>
        /// Clona o usuário para criar um novo
        /// </summary>
        public Usuario Clonar()
        {
            // The clone gets an empty Id, keeps the company and profile, and gets " (Cópia)" added
            // to the name and "_copia" to the login. E-mail, CPF/CNPJ and RG are blanked. Status
            // "inativo" goes through the setter, which also clears IsAtivo. Password, security
            // counters, job dates and media URLs are left at their defaults.
            return new Usuario
            {
                Id = Guid.Empty,
                EmpresaId = EmpresaId,
                PerfilId = PerfilId,
                Nome = Nome + " (Cópia)",
                Login = Login + "_copia",
                Email = "",
                CpfCnpj = "",
                Rg = "",
                Telefone = Telefone,
                Celular = Celular,
                Ramal = Ramal,
                DataNascimento = DataNascimento,
                Sexo = Sexo,
                EstadoCivil = EstadoCivil,
                Nacionalidade = Nacionalidade,
                Naturalidade = Naturalidade,
                Cep = Cep,
                Logradouro = Logradouro,
                Numero = Numero,
                Complemento = Complemento,
                Bairro = Bairro,
                Cidade = Cidade,
                Uf = Uf,
                Pais = Pais,
                Cargo = Cargo,
                Departamento = Departamento,
                Status = "inativo",
                CreatedAt = DateTime.Now,
                DataCriacao = DateTime.Now
            };
        }
        
        /// <summary>
        /// Display text used wherever the object itself is shown, for example in a combo box
        /// without a display member.
        /// </summary>
        public override string ToString()
        {
            return $"{Nome} ({Login})";
        }
        
        #endregion
    }
}
