/*
 * Holds a commercial partnership contract and its amendments as bindable objects. Each stored
 * property goes through SetProperty, which raises PropertyChanged only when the value really
 * changes. The setters for start date, end date and status also raise notifications for the
 * computed properties that depend on them. Those computed values are worked out on every read from
 * the dates, the status and DateTime.Today. Validar returns the first rule that fails, and the
 * IDataErrorInfo indexer gives messages for single fields. ContratoAditivo uses the same
 * notification pattern, and the contract keeps its items and amendments in observable collections.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json.Serialization;
using System.ComponentModel.DataAnnotations;

namespace ERP.Virtual.Models.Comercial
{
    /// <summary>
    /// Contrato de Parceria Comercial entre empresa e parceiro (cliente).
    /// Gerencia tabela de preço, condição comercial, metas e vigência.
    /// </summary>
    public class ContratoParceria : INotifyPropertyChanged, IDataErrorInfo
    {
        // ── Identificação ──────────────────────────────────────────
        public Guid Id { get; set; }
        
        /// <summary>
        /// NumeroFormatado pads this value to six digits, so 42 shows as "000042".
        /// </summary>
        public int Numero { get; set; }
        
        public Guid EmpresaId { get; set; }
        
        // ── Parceiro ───────────────────────────────────────────────
        private Guid _clienteId;
        /// <summary>
        /// Guid.Empty means no partner is selected, and both Validar and the indexer reject it.
        /// </summary>
        public Guid ClienteId
        {
            get => _clienteId;
            set => SetProperty(ref _clienteId, value);
        }
        
        private int _clienteCodigo;
        public int ClienteCodigo
        {
            get => _clienteCodigo;
            set => SetProperty(ref _clienteCodigo, value);
        }
        
        /// <summary>
        /// Only the name starts as an empty string; the CPF/CNPJ and most other text fields start
        /// as null.
        /// </summary>
        private string _clienteNome = string.Empty;
        public string ClienteNome
        {
            get => _clienteNome;
            set => SetProperty(ref _clienteNome, value);
        }
        
        private string _clienteCpfCnpj;
        public string ClienteCpfCnpj
        {
            get => _clienteCpfCnpj;
            set => SetProperty(ref _clienteCpfCnpj, value);
        }
        
        // ── Vendedor Responsável ───────────────────────────────────
        private Guid? _vendedorId;
        public Guid? VendedorId
        {
            get => _vendedorId;
            set => SetProperty(ref _vendedorId, value);
        }
        
        private string _vendedorNome;
        public string VendedorNome
        {
            get => _vendedorNome;
            set => SetProperty(ref _vendedorNome, value);
        }
        
        // ── Tipo de Contrato ───────────────────────────────────────
        private string _tipoContrato = "revenda";
        /// <summary>
        /// The attribute is not read anywhere in this class; Validar and the indexer make their own
        /// null-or-whitespace check.
        /// </summary>
        [Required(ErrorMessage = "O tipo de contrato é obrigatório.")]
        public string TipoContrato
        {
            get => _tipoContrato;
            set => SetProperty(ref _tipoContrato, value);
        }
        
        // ── Vigência ───────────────────────────────────────────────
        private DateTime _dataInicio = DateTime.Today;
        public DateTime DataInicio
        {
            get => _dataInicio;
            set
            {
                // SetProperty returns true only on a real change, so the dependent notifications
                // are skipped when the same date is assigned again.
                if (SetProperty(ref _dataInicio, value))
                {
                    OnPropertyChanged(nameof(IsVigente));
                    OnPropertyChanged(nameof(DiasRestantes));
                    OnPropertyChanged(nameof(VigenciaTexto));
                    OnPropertyChanged(nameof(PercentualVigenciaDecorrido));
                }
            }
        }
        
        /// <summary>
        /// The default of one year from today, with the start defaulting to today, passes both date
        /// rules in Validar.
        /// </summary>
        private DateTime _dataFim = DateTime.Today.AddYears(1);
        public DateTime DataFim
        {
            get => _dataFim;
            set
            {
                // ProximoVencimento is notified only here because it depends on DiasRestantes,
                // which uses DataFim but not DataInicio.
                if (SetProperty(ref _dataFim, value))
                {
                    OnPropertyChanged(nameof(IsVigente));
                    OnPropertyChanged(nameof(DiasRestantes));
                    OnPropertyChanged(nameof(VigenciaTexto));
                    OnPropertyChanged(nameof(PercentualVigenciaDecorrido));
                    OnPropertyChanged(nameof(ProximoVencimento));
                }
            }
        }
        
        private bool _renovacaoAutomatica = false;
        public bool RenovacaoAutomatica
        {
            get => _renovacaoAutomatica;
            set => SetProperty(ref _renovacaoAutomatica, value);
        }
        
        private int _diasAvisoRenovacao = 30;
        /// <summary>
        /// This is the warning window, in days, that ProximoVencimento uses; the default is 30.
        /// </summary>
        public int DiasAvisoRenovacao
        {
            get => _diasAvisoRenovacao;
            set => SetProperty(ref _diasAvisoRenovacao, value);
        }
        
        // ── Condições Comerciais ───────────────────────────────────
        private string _tabelaPreco;
        public string TabelaPreco
        {
            get => _tabelaPreco;
            set => SetProperty(ref _tabelaPreco, value);
        }
        
        private string _condicaoPagamento;
        public string CondicaoPagamento
        {
            get => _condicaoPagamento;
            set => SetProperty(ref _condicaoPagamento, value);
        }
        
        private decimal _percentualDescontoGlobal = 0;
        /// <summary>
        /// The value is stored as given; neither Validar nor the indexer limits this or the other
        /// commercial decimal amounts.
        /// </summary>
        public decimal PercentualDescontoGlobal
        {
            get => _percentualDescontoGlobal;
            set => SetProperty(ref _percentualDescontoGlobal, value);
        }
        
        // ── Metas ──────────────────────────────────────────────────
        private decimal _metaMensal = 0;
        public decimal MetaMensal
        {
            get => _metaMensal;
            set => SetProperty(ref _metaMensal, value);
        }
        
        private decimal _metaAnual = 0;
        public decimal MetaAnual
        {
            get => _metaAnual;
            set => SetProperty(ref _metaAnual, value);
        }
        
        // ── Comissões ──────────────────────────────────────────────
        private decimal _percentualComissao = 0;
        public decimal PercentualComissao
        {
            get => _percentualComissao;
            set => SetProperty(ref _percentualComissao, value);
        }
        
        // ── Limite de Crédito ──────────────────────────────────────
        private decimal _limiteCredito = 0;
        public decimal LimiteCredito
        {
            get => _limiteCredito;
            set => SetProperty(ref _limiteCredito, value);
        }
        
        // ── Exclusividade Regional ─────────────────────────────────
        private string _regiaoExclusiva;
        public string RegiaoExclusiva
        {
            get => _regiaoExclusiva;
            set => SetProperty(ref _regiaoExclusiva, value);
        }
        
        private string _ufsPermitidas;
        public string UfsPermitidas
        {
            get => _ufsPermitidas;
            set => SetProperty(ref _ufsPermitidas, value);
        }
        
        private string _cidadesPermitidas;
        public string CidadesPermitidas
        {
            get => _cidadesPermitidas;
            set => SetProperty(ref _cidadesPermitidas, value);
        }
        
        // ── Status ─────────────────────────────────────────────────
        private string _status = "rascunho";
        /// <summary>
        /// Holds a lowercase code such as "rascunho" (the default) or "vigente"; StatusTexto and
        /// IsVigente match these exact strings.
        /// </summary>
        public string Status
        {
            get => _status;
            set
            {
                if (SetProperty(ref _status, value))
                {
                    OnPropertyChanged(nameof(IsVigente));
                    OnPropertyChanged(nameof(StatusTexto));
                }
            }
        }
        
        private string _motivoEncerramento;
        public string MotivoEncerramento
        {
            get => _motivoEncerramento;
            set => SetProperty(ref _motivoEncerramento, value);
        }
        
        // ── Observações e Cláusulas ────────────────────────────────
        private string _observacoes;
        public string Observacoes
        {
            get => _observacoes;
            set => SetProperty(ref _observacoes, value);
        }
        
        private string _clausulasEspeciais;
        public string ClausulasEspeciais
        {
            get => _clausulasEspeciais;
            set => SetProperty(ref _clausulasEspeciais, value);
        }
        
        // ── Auditoria ──────────────────────────────────────────────
        public DateTime? CreatedAt { get; set; }
        /// <summary>
        /// The audit fields are plain auto-properties and raise no change notifications.
        /// </summary>
        public DateTime? UpdatedAt { get; set; }
        public string? CriadoPor { get; set; }
        public string? AlteradoPor { get; set; }
        
        // ── Navegação ──────────────────────────────────────────────
        private ObservableCollection<ContratoItem> _itens = new();
        /// <summary>
        /// Replacing the whole collection raises a change for Itens; QuantidadeItens still returns
        /// 0 if null is assigned.
        /// </summary>
        public ObservableCollection<ContratoItem> Itens
        {
            get => _itens;
            set => SetProperty(ref _itens, value);
        }
        
        private ObservableCollection<ContratoAditivo> _aditivos = new();
        public ObservableCollection<ContratoAditivo> Aditivos
        {
            get => _aditivos;
            set => SetProperty(ref _aditivos, value);
        }

        // ── Computed Properties ────────────────────────────────────
        public string NumeroFormatado => Numero.ToString("000000");

        /// <summary>
        /// A code that is not listed falls through to the raw value, so an unknown status shows as
        /// typed.
        /// </summary>
        public string StatusTexto => Status switch
        {
            "rascunho" => "Rascunho",
            "vigente" => "Vigente",
            "suspenso" => "Suspenso",
            "encerrado" => "Encerrado",
            "cancelado" => "Cancelado",
            _ => Status
        };

        /// <summary>
        /// Uses the same keys as TipoContratoOptions, and unknown codes pass through unchanged.
        /// </summary>
        public string TipoContratoTexto => TipoContrato switch
        {
            "revenda" => "Revenda",
            "distribuicao" => "Distribuição",
            "representacao" => "Representação Comercial",
            "consignacao" => "Consignação",
            "comodato" => "Comodato",
            "servico" => "Prestação de Serviço",
            _ => TipoContrato
        };

        /// <summary>
        /// Both ends are inclusive against today at midnight, and the status must be exactly
        /// "vigente"; a "rascunho" contract inside its dates is not counted as vigente.
        /// </summary>
        public bool IsVigente => DataInicio <= DateTime.Today && DataFim >= DateTime.Today && Status == "vigente";
        
        /// <summary>
        /// TimeSpan.Days keeps only whole days, cut toward zero: an end date ten days ahead gives
        /// 10, and yesterday gives -1.
        /// </summary>
        public int DiasRestantes => (DataFim - DateTime.Today).Days;
        
        /// <summary>
        /// Dates are fixed to the dd/MM/yyyy format, and the day count comes from DiasRestantes, so
        /// it goes negative after expiry.
        /// </summary>
        public string VigenciaTexto => $"{DataInicio:dd/MM/yyyy} até {DataFim:dd/MM/yyyy} ({DiasRestantes} dias restantes)";
        
        public double PercentualVigenciaDecorrido
        {
            get
            {
                // If the end is on or before the start, the result is 100, which also avoids
                // dividing by zero.
                var totalDias = (DataFim - DataInicio).TotalDays;
                if (totalDias <= 0) return 100;
                var decorrido = (DateTime.Today - DataInicio).TotalDays;
                // The result is clamped to 0–100. A 200-day contract that started 50 days ago
                // gives 25, and a contract whose start is still ahead gives 0 instead of a
                // negative value.
                return Math.Min(100, Math.Max(0, (decorrido / totalDias) * 100));
            }
        }

        /// <summary>
        /// Expired contracts are left out by the &gt;= 0 test. With DiasAvisoRenovacao at 15 and 20
        /// days left, this is false while VencendoBreve, which has a fixed 30-day window, is true.
        /// </summary>
        public bool ProximoVencimento => DiasRestantes >= 0 && DiasRestantes <= DiasAvisoRenovacao;
        public bool VencendoBreve => DiasRestantes >= 0 && DiasRestantes <= 30;
        /// <summary>
        /// True from the day after DataFim, because DiasRestantes becomes -1 then.
        /// </summary>
        public bool Vencido => DiasRestantes < 0;

        /// <summary>
        /// The null check covers a collection set to null through the public setter.
        /// </summary>
        public int QuantidadeItens => Itens?.Count ?? 0;
        public int QuantidadeAditivos => Aditivos?.Count ?? 0;

        // ── Opções para ComboBox ───────────────────────────────────
        public static Dictionary<string, string> TipoContratoOptions => new()
        {
            { "revenda", "Revenda" },
            { "distribuicao", "Distribuição" },
            { "representacao", "Representação Comercial" },
            { "consignacao", "Consignação" },
            { "comodato", "Comodato" },
            { "servico", "Prestação de Serviço" }
        };

        /// <summary>
        /// Each read builds a new dictionary, so callers can change it without affecting others;
        /// its keys are the status codes that StatusTexto knows.
        /// </summary>
        public static Dictionary<string, string> StatusOptions => new()
        {
            { "rascunho", "Rascunho" },
            { "vigente", "Vigente" },
            { "suspenso", "Suspenso" },
            { "encerrado", "Encerrado" },
            { "cancelado", "Cancelado" }
        };

        // ── Validação ──────────────────────────────────────────────
        public (bool IsValid, string Error) Validar()
        {
            // The checks run in order and return at the first failure, so only one message comes
            // back at a time.
            if (ClienteId == Guid.Empty) 
                return (false, "Selecione um cliente/parceiro para o contrato.");
            if (string.IsNullOrWhiteSpace(TipoContrato)) 
                return (false, "O tipo de contrato é obrigatório.");
            // Equal dates are rejected here, so the duration check below always sees a positive
            // span.
            if (DataFim <= DataInicio) 
                return (false, "A data de fim deve ser posterior à data de início.");
            // A span of 29 days fails and 30 days passes; the indexer does not repeat this
            // minimum.
            if ((DataFim - DataInicio).TotalDays < 30) 
                return (false, "O contrato deve ter vigência mínima de 30 dias.");
            return (true, string.Empty);
        }

        #region INotifyPropertyChanged
        public event PropertyChangedEventHandler? PropertyChanged;
        
        /// <summary>
        /// When called from a setter, CallerMemberName fills in the property's own name; computed
        /// properties are passed by nameof.
        /// </summary>
        protected void OnPropertyChanged([CallerMemberName] string? propertyName = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        
        protected bool SetProperty<T>(ref T storage, T value, [CallerMemberName] string? propertyName = null)
        {
            // The default comparer compares strings by value and collections by reference, so
            // assigning the same collection instance raises nothing.
            if (EqualityComparer<T>.Default.Equals(storage, value)) return false;
            storage = value;
            OnPropertyChanged(propertyName);
            return true;
        }
        #endregion

        #region IDataErrorInfo
        /// <summary>
        /// Binding reads this indexer per property, and an empty string means no error; only
        /// ClienteId, TipoContrato and DataFim are checked, and any other name gets an empty
        /// string.
        /// </summary>
        public string this[string columnName] => columnName switch
        {
            nameof(ClienteId) => ClienteId == Guid.Empty ? "Selecione um cliente." : string.Empty,
            nameof(TipoContrato) => string.IsNullOrWhiteSpace(TipoContrato) ? "Tipo é obrigatório." : string.Empty,
            nameof(DataFim) => DataFim <= DataInicio ? "Data fim deve ser posterior ao início." : string.Empty,
            _ => string.Empty
        };
        
        /// <summary>
        /// No object-level error is reported here; Validar is the method that checks all the rules
        /// together.
        /// </summary>
        public string Error => string.Empty;
        #endregion
    }

    /// <summary>
    /// Aditivo contratual (modificação do contrato original)
    /// </summary>
    public class ContratoAditivo : INotifyPropertyChanged
    {
        public Guid Id { get; set; }
        /// <summary>
        /// Links the amendment to the Id of its parent contract.
        /// </summary>
        public Guid ContratoId { get; set; }
        
        /// <summary>
        /// Used as the ordinal in AditivoTexto, so 2 shows as "2º Aditivo — " followed by the date
        /// and description.
        /// </summary>
        private int _numeroAditivo;
        public int NumeroAditivo
        {
            get => _numeroAditivo;
            set => SetProperty(ref _numeroAditivo, value);
        }
        
        private DateTime _dataAditivo = DateTime.Today;
        public DateTime DataAditivo
        {
            get => _dataAditivo;
            set => SetProperty(ref _dataAditivo, value);
        }
        
        private string _descricao = string.Empty;
        /// <summary>
        /// StringLength(200) takes effect only where data annotations are validated; the setter
        /// accepts longer text.
        /// </summary>
        [Required(ErrorMessage = "Descrição do aditivo é obrigatória.")]
        [StringLength(200)]
        public string Descricao
        {
            get => _descricao;
            set => SetProperty(ref _descricao, value);
        }
        
        private string _clausulas;
        public string Clausulas
        {
            get => _clausulas;
            set => SetProperty(ref _clausulas, value);
        }
        
        public DateTime? CreatedAt { get; set; }

        // ── Computed ────────────────────────────────────────────────
        public string AditivoTexto => $"{NumeroAditivo}º Aditivo — {DataAditivo:dd/MM/yyyy}: {Descricao}";

        #region INotifyPropertyChanged
        public event PropertyChangedEventHandler? PropertyChanged;
        
        protected void OnPropertyChanged([CallerMemberName] string? propertyName = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        
        /// <summary>
        /// This helper repeats the contract's version because the two classes share no base class;
        /// it also returns false and raises nothing when the value is equal.
        /// </summary>
        protected bool SetProperty<T>(ref T storage, T value, [CallerMemberName] string? propertyName = null)
        {
            if (EqualityComparer<T>.Default.Equals(storage, value)) return false;
            storage = value;
            OnPropertyChanged(propertyName);
            return true;
        }
        #endregion
    }
}
