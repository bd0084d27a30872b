/*
 * Holds one CFOP entry and its tax settings per operation: ICMS, ICMS ST, FCP, IPI, PIS, COFINS,
 * CBS and IBS, plus CST, CSOSN and origin codes for the consumer and resale cases. Every editable
 * tax and flag property keeps its value in a private field and writes it through Set, which raises
 * PropertyChanged only when the value really changes. The IDataErrorInfo indexer runs the
 * DataAnnotations attributes of one named property at a time, so a caller can ask for the error of
 * a single column. The initial values in the Fields region define what a new entry looks like.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace ERP.Virtual.Models.Fiscal
{
    /// <summary>
    /// CFOP com regras tributárias completas por operação.
    /// </summary>
    public class CfopTributo : INotifyPropertyChanged, IDataErrorInfo
    {
        /// <summary>
        /// Id and EmpresaId, like the audit fields further down, are plain auto-properties:
        /// changing them raises no PropertyChanged event, and they carry no validation attributes.
        /// </summary>
        public Guid Id { get; set; }
        public Guid EmpresaId { get; set; }

        /// <summary>
        /// By default Required rejects null, empty and whitespace-only strings, and
        /// StringLength(10) caps the length. Neither is checked when the value is assigned; they
        /// are only checked when the indexer is queried with "Codigo". A value that is too long
        /// gets the attribute's default message, because that attribute has no ErrorMessage.
        /// </summary>
        [Required(ErrorMessage = "O Código é obrigatório.")]
        [StringLength(10)]
        public string Codigo
        {
            get => _codigo;
            set => Set(ref _codigo, value);
        }

        /// <summary>
        /// Limited to 5 characters. As with Codigo, the setter accepts any value, and the limit
        /// only shows up through the indexer.
        /// </summary>
        [Required(ErrorMessage = "O CFOP é obrigatório.")]
        [StringLength(5)]
        public string Cfop
        {
            get => _cfop;
            set => Set(ref _cfop, value);
        }

        [Required(ErrorMessage = "A Descrição é obrigatória.")]
        [StringLength(200)]
        public string Descricao
        {
            get => _descricao;
            set => Set(ref _descricao, value);
        }

        /// <summary>
        /// Optional, because it has no Required attribute, so null or empty passes validation and
        /// EloDisplay shows a dash instead.
        /// </summary>
        [StringLength(5)]
        public string? Elo
        {
            get => _elo;
            set => Set(ref _elo, value);
        }

        /// <summary>
        /// Has no validation attributes and starts as "S". TipoOperacaoTexto reads "E" as Entrada
        /// and anything else, including null, as Saída.
        /// </summary>
        public string TipoOperacao
        {
            get => _tipoOperacao;
            set => Set(ref _tipoOperacao, value);
        }

        // ICMS
        public decimal BaseIcms
        {
            // BaseIcms starts at 100, as do BasePis and BaseCofins. The ST bases, the reduction,
            // MVA and all the rates start at 0.
            get => _baseIcms;
            set => Set(ref _baseIcms, value);
        }
        public decimal AliquotaIcms
        {
            get => _aliquotaIcms;
            set => Set(ref _aliquotaIcms, value);
        }
        public decimal Mva
        {
            get => _mva;
            set => Set(ref _mva, value);
        }
        public decimal ReducaoBaseIcms
        {
            get => _reducaoBaseIcms;
            set => Set(ref _reducaoBaseIcms, value);
        }
        public decimal AliquotaIcmsSt
        {
            get => _aliquotaIcmsSt;
            set => Set(ref _aliquotaIcmsSt, value);
        }
        public decimal BaseIcmsSt
        {
            get => _baseIcmsSt;
            set => Set(ref _baseIcmsSt, value);
        }
        public decimal Fcp
        {
            get => _fcp;
            set => Set(ref _fcp, value);
        }

        // IPI
        public decimal AliquotaIpi
        {
            get => _aliquotaIpi;
            set => Set(ref _aliquotaIpi, value);
        }
        /// <summary>
        /// Separate CST codes for entry and exit are kept side by side, and nothing in this class
        /// chooses between them based on TipoOperacao.
        /// </summary>
        public string? CstIpiEntrada
        {
            get => _cstIpiEntrada;
            set => Set(ref _cstIpiEntrada, value);
        }
        public string? CstIpiSaida
        {
            get => _cstIpiSaida;
            set => Set(ref _cstIpiSaida, value);
        }
        public string? EnquadramentoIpi
        {
            get => _enquadramentoIpi;
            set => Set(ref _enquadramentoIpi, value);
        }

        // PIS / COFINS
        public string? CstPis
        {
            get => _cstPis;
            set => Set(ref _cstPis, value);
        }
        public decimal BasePis
        {
            get => _basePis;
            set => Set(ref _basePis, value);
        }
        public decimal AliquotaPis
        {
            get => _aliquotaPis;
            set => Set(ref _aliquotaPis, value);
        }
        public decimal BasePisSt
        {
            get => _basePisSt;
            set => Set(ref _basePisSt, value);
        }
        public decimal AliquotaPisSt
        {
            get => _aliquotaPisSt;
            set => Set(ref _aliquotaPisSt, value);
        }
        public string? CstCofins
        {
            get => _cstCofins;
            set => Set(ref _cstCofins, value);
        }
        public decimal BaseCofins
        {
            get => _baseCofins;
            set => Set(ref _baseCofins, value);
        }
        public decimal AliquotaCofins
        {
            get => _aliquotaCofins;
            set => Set(ref _aliquotaCofins, value);
        }
        public decimal BaseCofinsSt
        {
            get => _baseCofinsSt;
            set => Set(ref _baseCofinsSt, value);
        }
        public decimal AliquotaCofinsSt
        {
            get => _aliquotaCofinsSt;
            set => Set(ref _aliquotaCofinsSt, value);
        }

        // CBS / IBS
        public decimal AliquotaCbs
        {
            get => _aliquotaCbs;
            set => Set(ref _aliquotaCbs, value);
        }
        public decimal AliquotaIbs
        {
            get => _aliquotaIbs;
            set => Set(ref _aliquotaIbs, value);
        }
        public string? CstCbs
        {
            get => _cstCbs;
            set => Set(ref _cstCbs, value);
        }
        public string? CstIbs
        {
            get => _cstIbs;
            set => Set(ref _cstIbs, value);
        }

        // CSTs específicos
        public string? CstIcmsConsFinal
        {
            // The consumer and resale variants each keep a CST, a CSOSN and an origin code. Both
            // origin fields start as "0", while the CST and CSOSN fields start as null.
            get => _cstIcmsConsFinal;
            set => Set(ref _cstIcmsConsFinal, value);
        }
        public string? CsosnConsFinal
        {
            get => _csosnConsFinal;
            set => Set(ref _csosnConsFinal, value);
        }
        public string? OrigemConsFinal
        {
            get => _origemConsFinal;
            set => Set(ref _origemConsFinal, value);
        }
        public string? CstIcmsRevenda
        {
            get => _cstIcmsRevenda;
            set => Set(ref _cstIcmsRevenda, value);
        }
        public string? CsosnRevenda
        {
            get => _csosnRevenda;
            set => Set(ref _csosnRevenda, value);
        }
        public string? OrigemRevenda
        {
            get => _origemRevenda;
            set => Set(ref _origemRevenda, value);
        }

        public bool MovimentaEstoque
        {
            get => _movimentaEstoque;
            set => Set(ref _movimentaEstoque, value);
        }
        public bool Apbs
        {
            get => _apbs;
            set => Set(ref _apbs, value);
        }
        /// <summary>
        /// Free text that this class neither validates nor interprets.
        /// </summary>
        public string? Formula
        {
            get => _formula;
            set => Set(ref _formula, value);
        }
        public bool Padrao
        {
            get => _padrao;
            set => Set(ref _padrao, value);
        }
        /// <summary>
        /// IsAtivo, MovimentaEstoque and GeraFinanceiro start as true, while Padrao and Apbs start
        /// as false.
        /// </summary>
        public bool IsAtivo
        {
            get => _isAtivo;
            set => Set(ref _isAtivo, value);
        }
        public bool GeraFinanceiro
        {
            get => _geraFinanceiro;
            set => Set(ref _geraFinanceiro, value);
        }
        /// <summary>
        /// No attribute limits this to the keys in FinalidadeOptions, so any string is stored and
        /// passes validation.
        /// </summary>
        public string Finalidade
        {
            get => _finalidade;
            set => Set(ref _finalidade, value);
        }
        /// <summary>
        /// Nothing in this class fills the audit timestamps or user names.
        /// </summary>
        public DateTime? CreatedAt { get; set; }
        public DateTime? UpdatedAt { get; set; }
        public string? CriadoPor { get; set; }
        public string? AlteradoPor { get; set; }

        /// <summary>Exibe o tipo da operação como texto.</summary>
        public string TipoOperacaoTexto => TipoOperacao == "E" ? "Entrada" : "Saída";

        /// <summary>Exibe o Elo ou "—" se não informado.</summary>
        public string EloDisplay => string.IsNullOrEmpty(Elo) ? "—" : Elo;

        /// <summary>Opções de tipo de operação para Enum.</summary>
        public static List<KeyValuePair<string, string>> TipoOperacaoOptions => new()
        {
            new("E", "Entrada"),
            new("S", "Saída")
        };

        /// <summary>Opções de finalidade.</summary>
        public static List<KeyValuePair<string, string>> FinalidadeOptions => new()
        {
            new("normal", "Normal"),
            new("devolucao", "Devolução"),
            new("remessa", "Remessa"),
            new("transferencia", "Transferência"),
            new("bonificacao", "Bonificação"),
            new("complementar", "Complementar")
        };

        #region Fields

        private string _codigo = string.Empty;
        private string _cfop = string.Empty;
        private string _descricao = string.Empty;
        private string? _elo;
        private string _tipoOperacao = "S";
        private decimal _baseIcms = 100;
        private decimal _aliquotaIcms;
        private decimal _mva;
        private decimal _reducaoBaseIcms;
        private decimal _aliquotaIcmsSt;
        private decimal _baseIcmsSt;
        private decimal _fcp;
        private decimal _aliquotaIpi;
        private string? _cstIpiEntrada;
        private string? _cstIpiSaida;
        private string? _enquadramentoIpi;
        private string? _cstPis;
        private decimal _basePis = 100;
        private decimal _aliquotaPis;
        private decimal _basePisSt;
        private decimal _aliquotaPisSt;
        private string? _cstCofins;
        private decimal _baseCofins = 100;
        private decimal _aliquotaCofins;
        private decimal _baseCofinsSt;
        private decimal _aliquotaCofinsSt;
        private decimal _aliquotaCbs;
        private decimal _aliquotaIbs;
        private string? _cstCbs;
        private string? _cstIbs;
        private string? _cstIcmsConsFinal;
        private string? _csosnConsFinal;
        private string? _origemConsFinal = "0";
        private string? _cstIcmsRevenda;
        private string? _csosnRevenda;
        private string? _origemRevenda = "0";
        private bool _movimentaEstoque = true;
        private bool _apbs;
        private string? _formula;
        private bool _padrao;
        private bool _isAtivo = true;
        private bool _geraFinanceiro = true;
        private string _finalidade = "normal";

        #endregion

        #region INotifyPropertyChanged

        public event PropertyChangedEventHandler? PropertyChanged;
        /// <summary>
        /// The property name comes from CallerMemberName, and Set passes along the name it
        /// captured, so the event names the property being assigned rather than Set.
        /// </summary>
        private void OnChanged([CallerMemberName] string? p = null) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(p));
        /// <summary>
        /// Compares with EqualityComparer&lt;T&gt;.Default, so strings compare by value and
        /// decimals by numeric value. For example, assigning 18.0m when the field holds 18m counts
        /// as equal and raises nothing. Returns true only when a new value was stored and
        /// PropertyChanged fired once.
        /// </summary>
        private bool Set<T>(ref T field, T value, [CallerMemberName] string? p = null)
        {
            if (EqualityComparer<T>.Default.Equals(field, value)) return false;
            field = value; OnChanged(p); return true;
        }

        #endregion

        #region IDataErrorInfo

        /// <summary>
        /// The object-level error is always empty, because all validation is per property through
        /// the indexer.
        /// </summary>
        public string Error => string.Empty;
        public string this[string col]
        {
            get
            {
                var results = new List<ValidationResult>();
                // MemberName must match the property name so that TryValidateProperty can find the
                // attributes to check.
                var ctx = new ValidationContext(this) { MemberName = col };
                // GetProperty is case-sensitive and looks only at public members. A column such as
                // "codigo", or an unknown name, gives null, and the indexer then returns an empty
                // string as if the value were valid.
                var prop = GetType().GetProperty(col);
                if (prop != null) Validator.TryValidateProperty(prop.GetValue(this), ctx, results);
                // Only the first failure is reported. For example, Codigo = "" fails Required and
                // returns "O Código é obrigatório.", while a Descricao of 201 characters returns
                // StringLength's default message.
                return results.FirstOrDefault()?.ErrorMessage ?? string.Empty;
            }
        }

        #endregion

        /// <summary>
        /// Joins code, CFOP and description with em dashes. For example, Codigo "01", Cfop "5102"
        /// and Descricao "Venda" give "01 — 5102 — Venda"; a null value appears as empty text.
        /// </summary>
        public override string ToString() => $"{Codigo} — {Cfop} — {Descricao}";
    }
}
