/*
 * Holds one receivable title (título) with its customer and condominium unit, amounts, dates,
 * financial nature, bank, origin document, payment terms, boleto data, status and audit fields.
 * Only the three customer fields and Saldo raise PropertyChanged, through the private SetProperty
 * below; the rest are plain auto-properties. The class computes nothing from the amounts. Saldo
 * and the other values hold whatever the caller assigns, and TituloCompleto only joins text.
 */
using System;
using System.ComponentModel;

namespace ERP.Virtual.Models.Financeiro;

/// <summary>
/// Conta a Receber - Título de Contas a Receber
/// </summary>
public class ContaReceber : INotifyPropertyChanged
{
    /// <summary>
    /// Backing fields for the only properties that notify: ClienteId, ClienteCodigo, ClienteNome
    /// and Saldo.
    /// </summary>
    private Guid? _clienteId;
    private string? _clienteCodigo;
    private string? _clienteNome;
    private decimal _saldo;

    // Identificacao
    public Guid Id { get; set; }
    public int Numero { get; set; }
    public Guid EmpresaId { get; set; }
    public string Prefixo { get; set; } = "VND";
    public string Titulo { get; set; } = string.Empty;
    public string Parcela { get; set; } = "A";
    public string Tipo { get; set; } = "NF";

    // Cliente (preenchidos pelo lookup com o diálogo aberto, por isso notificam)
    public Guid? ClienteId { get => _clienteId; set => SetProperty(ref _clienteId, value); }
    public string? ClienteCodigo { get => _clienteCodigo; set => SetProperty(ref _clienteCodigo, value); }
    public string? ClienteNome { get => _clienteNome; set => SetProperty(ref _clienteNome, value); }

    // Unidade de condomínio (cliente_unidade)
    public int? ClienteUnidadeId { get; set; }
    public string? ClienteUnidadeIdentificacao { get; set; }
    public string? ClienteUnidadeNomeMorador { get; set; }

    // Valores
    public decimal ValorOriginal { get; set; }
    public decimal ValorJuros { get; set; }
    public decimal ValorMulta { get; set; }
    public decimal ValorDesconto { get; set; }
    public decimal ValorAbatimento { get; set; }
    public decimal ValorAcrescimo { get; set; }
    public decimal ValorPago { get; set; }
    /// <summary>
    /// Stored, not computed: the caller recalculates it before saving.
    /// </summary>
    public decimal Saldo { get => _saldo; set => SetProperty(ref _saldo, value); }

    // Datas
    public DateTime DataEmissao { get; set; } = DateTime.Today;
    /// <summary>
    /// Initializers run at construction, so a new title is issued today and falls due thirty
    /// calendar days later, both at midnight with no time of day.
    /// </summary>
    public DateTime DataVencimento { get; set; } = DateTime.Today.AddDays(30);
    public DateTime? DataVencimentoReal { get; set; }
    public DateTime? DataPagamento { get; set; }
    public DateTime? DataCredito { get; set; }
    public DateTime? DataCompetencia { get; set; }

    // Natureza / Banco
    public Guid? NaturezaId { get; set; }
    public string? NaturezaCodigo { get; set; }
    public Guid? BancoId { get; set; }
    public string? BancoCodigo { get; set; }

    // Origem
    public string? DocumentoTipo { get; set; }
    public Guid? DocumentoId { get; set; }
    public string? DocumentoNumero { get; set; }

    // Forma/Condição
    public Guid? CondpagId { get; set; }
    public string? CondpagCodigo { get; set; }
    public string FormaPagamento { get; set; } = "boleto";

    // Boleto / Bordero
    public string? NossoNumero { get; set; }
    public string? SeuNumero { get; set; }
    public string? LinhaDigitavel { get; set; }
    public string? CodigoBarras { get; set; }
    public Guid? BorderoId { get; set; }

    // Classificacao / Historico
    public string? CentroCusto { get; set; }
    public string? Historico { get; set; }
    public string? Observacoes { get; set; }

    // Status
    public string Status { get; set; } = "aberto";
    public string? MotivoCancelamento { get; set; }
    public string? UsuarioBaixa { get; set; }

    // Auditoria
    public string? UsuarioNome { get; set; }
    public DateTime? CreatedAt { get; set; }
    public DateTime? UpdatedAt { get; set; }
    public string? CriadoPor { get; set; }
    public string? AlteradoPor { get; set; }

    /// <summary>
    /// Joins prefix, title and installment with fixed separators: Prefixo "VND", Titulo "001234"
    /// and Parcela "B" give "VND 001234-B". It is computed on each read and raises no change event.
    /// </summary>
    public string TituloCompleto => $"{Prefixo} {Titulo}-{Parcela}";

    // INotifyPropertyChanged
    public event PropertyChangedEventHandler? PropertyChanged;
    /// <summary>
    /// Static object.Equals handles null on either side and compares boxed Guid? and decimal by
    /// value. Clearing an already empty ClienteId or assigning an equal Saldo therefore raises
    /// nothing. CallerMemberName fills n with the calling property's name. Unlike the SetProperty
    /// of the fiscal base class, this one returns no flag.
    /// </summary>
    private void SetProperty<T>(ref T storage, T value, [System.Runtime.CompilerServices.CallerMemberName] string? n = null)
    { if (Equals(storage, value)) return; storage = value; PropertyChanged?.Invoke(this, new(n)); }
}
