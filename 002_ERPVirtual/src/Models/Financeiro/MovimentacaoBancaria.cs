/*
 * Represents one bank-account entry, either a credit or a debit. It records where the entry came
 * from, optional links to the receivable, payable or settlement behind it, a destination bank for
 * transfers and reconciliation state. Editable data and reconciliation fields raise
 * PropertyChanged through SetProperty only when their value changes. Identifiers, links,
 * classification and audit fields are plain properties without events. Two computed texts
 * translate the type and origin codes for display.
 */
using System;
using System.ComponentModel;

namespace ERP.Virtual.Models.Financeiro;

/// <summary>
/// Movimentação Bancária
/// </summary>
public class MovimentacaoBancaria : INotifyPropertyChanged
{
    /// <summary>
    /// A new entry starts as an unreconciled manual credit dated today.
    /// </summary>
    private DateTime _dataMovimento = DateTime.Today;
    private string _tipo = "C";
    private decimal _valor;
    private string _origem = "manual";
    private bool _conciliado;
    private DateTime? _dataConciliacao;
    private string? _documento;
    private string? _historico;
    private string? _observacoes;

    // Identificação
    public Guid Id { get; set; }
    public int Numero { get; set; }
    public Guid EmpresaId { get; set; }
    public Guid BancoId { get; set; }

    // Dados
    public DateTime DataMovimento { get => _dataMovimento; set => SetProperty(ref _dataMovimento, value); }
    public string Tipo { get => _tipo; set => SetProperty(ref _tipo, value); }
    public decimal Valor { get => _valor; set => SetProperty(ref _valor, value); }

    // Classificação contábil
    public Guid? NaturezaId { get; set; }
    public string? NaturezaCodigo { get; set; }

    // Origem
    public string Origem { get => _origem; set => SetProperty(ref _origem, value); }
    public Guid? ContaReceberId { get; set; }
    public Guid? ContaPagarId { get; set; }
    public Guid? BaixaId { get; set; }

    // Transferência
    public Guid? BancoDestinoId { get; set; }

    // Conciliação
    public bool Conciliado { get => _conciliado; set => SetProperty(ref _conciliado, value); }
    /// <summary>
    /// Conciliado and DataConciliacao are set independently; nothing here stamps the date when the
    /// flag changes.
    /// </summary>
    public DateTime? DataConciliacao { get => _dataConciliacao; set => SetProperty(ref _dataConciliacao, value); }

    // Outros
    public string? Documento { get => _documento; set => SetProperty(ref _documento, value); }
    public string? Historico { get => _historico; set => SetProperty(ref _historico, value); }
    public string? Observacoes { get => _observacoes; set => SetProperty(ref _observacoes, value); }

    // Auditoria
    public string? UsuarioNome { get; set; }
    public DateTime? CreatedAt { get; set; }
    public DateTime? UpdatedAt { get; set; }

    public string BancoDescricao { get; set; } = string.Empty;

    // Propriedades Calculadas
    public string TipoTexto => Tipo == "C" ? "Crédito" : "Débito";
    /// <summary>
    /// Known origin codes get labels; an unlisted code is shown as stored.
    /// </summary>
    public string OrigemTexto => Origem switch
    {
        "baixa_cr" => "Baixa CR",
        "baixa_cp" => "Baixa CP",
        "transferencia" => "Transferência",
        "manual" => "Manual",
        "estorno" => "Estorno",
        "tarifa" => "Tarifa",
        "juros_recebido" => "Juros Recebido",
        "rendimento" => "Rendimento",
        _ => Origem
    };

    // INotifyPropertyChanged
    public event PropertyChangedEventHandler? PropertyChanged;
    protected void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? n = null) => PropertyChanged?.Invoke(this, new(n));
    /// <summary>
    /// Works like the helper in ContaPagar: values are compared with Equals, and the caller's
    /// property name is filled in automatically.
    /// </summary>
    protected bool SetProperty<T>(ref T storage, T value, [System.Runtime.CompilerServices.CallerMemberName] string? n = null)
    { if (Equals(storage, value)) return false; storage = value; OnPropertyChanged(n); return true; }
}
