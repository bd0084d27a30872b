/*
 * Holds one company bank account: identification, agency and account numbers, balances, credit
 * limit, collection (cobrança) settings and audit fields. NomeBanco is the only property that
 * raises PropertyChanged. All others are plain auto-properties, so a bound view shows later
 * changes to them only when it reads them again. Two static tables give account-type labels and
 * bank names keyed by compensation code.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;

namespace ERP.Virtual.Models.Financeiro;

/// <summary>
/// Banco / Portador - conta bancária da empresa com saldo corrente
/// </summary>
public class Banco : INotifyPropertyChanged
{
    /// <summary>
    /// Backing field for NomeBanco, the one notifying property; every other value is kept in an
    /// auto-property.
    /// </summary>
    private string? _nomeBanco;

    // Identificacao
    public Guid Id { get; set; }
    public int Codigo { get; set; }
    public Guid EmpresaId { get; set; }

    // Conta
    public string CodigoBanco { get; set; } = string.Empty;
    /// <summary>
    /// Filled from BancosConhecidos while the dialog is open, so it notifies.
    /// </summary>
    public string? NomeBanco
    {
        get => _nomeBanco;
        // Strings compare by value here, so assigning the same name again returns early and raises
        // no event.
        set { if (_nomeBanco == value) return; _nomeBanco = value; PropertyChanged?.Invoke(this, new(nameof(NomeBanco))); }
    }
    public string? Agencia { get; set; }
    public string? AgenciaDigito { get; set; }
    public string? Conta { get; set; }
    public string? ContaDigito { get; set; }
    /// <summary>
    /// Defaults to "corrente", one of the keys of TiposConta.
    /// </summary>
    public string TipoConta { get; set; } = "corrente";
    public string? Titular { get; set; }
    public string? CnpjTitular { get; set; }

    // Saldos
    public decimal SaldoInicial { get; set; }
    public decimal SaldoAtual { get; set; }
    public DateTime? DataSaldo { get; set; }
    public decimal LimiteCredito { get; set; }

    // Cobranca
    public string? Carteira { get; set; }
    public string? Convenio { get; set; }
    public string? Cedente { get; set; }
    public string? Posto { get; set; }
    public string? VariacaoCarteira { get; set; }
    public string? Modalidade { get; set; }

    public string? AceitaLancamento { get; set; }
    public string? Observacoes { get; set; }
    public string Status { get; set; } = "ativo";

    // Auditoria
    public DateTime? CreatedAt { get; set; }
    public DateTime? UpdatedAt { get; set; }
    public string? CriadoPor { get; set; }
    public string? AlteradoPor { get; set; }

    /// <summary>
    /// Built again on each read, and null parts interpolate as empty text. CodigoBanco "341",
    /// NomeBanco "Itaú", Agencia "1234" and Conta "5678" give "341 - Itaú | Ag. 1234 C/C 5678".
    /// </summary>
    public string DisplayCompleto => $"{CodigoBanco} - {NomeBanco} | Ag. {Agencia} C/C {Conta}";

    /// <summary>
    /// Expression-bodied, so each read builds a new dictionary; changes made to a returned instance
    /// are not seen by the next read. The same holds for BancosConhecidos.
    /// </summary>
    public static Dictionary<string, string> TiposConta => new()
    {
        { "corrente", "Conta Corrente" },
        { "poupanca", "Poupança" },
        { "caixa", "Caixa" }
    };

    /// <summary>
    /// Código de compensação (FEBRABAN) → nome do banco.
    /// </summary>
    public static Dictionary<string, string> BancosConhecidos => new()
    {
        { "001", "Banco do Brasil" },
        { "033", "Santander" },
        { "041", "Banrisul" },
        { "070", "BRB" },
        { "077", "Banco Inter" },
        { "104", "Caixa Econômica Federal" },
        { "208", "BTG Pactual" },
        { "212", "Banco Original" },
        { "237", "Bradesco" },
        { "260", "Nu Pagamentos (Nubank)" },
        { "341", "Itaú" },
        { "422", "Safra" },
        { "655", "Votorantim" },
        { "707", "Daycoval" },
        { "735", "Neon" },
        { "748", "Sicredi" },
        { "756", "Sicoob" }
    };

    public event PropertyChangedEventHandler? PropertyChanged;
}
