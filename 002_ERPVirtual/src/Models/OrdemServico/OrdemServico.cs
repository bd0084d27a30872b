/*
 * Holds one work order, with identification, dates, equipment or on-site address, diagnosis, child
 * part and labor lines and money totals, for binding to a UI. Status and the four money fields
 * raise PropertyChanged through SetProperty; the other properties are plain auto-properties and
 * notify nothing. Workflow changes go through TransicionarPara, which checks the transition table
 * from the status extensions, while the Status setter itself accepts any value. Totals are not
 * kept live, so RecalcularValorTotal has to be called after lines or the discount change. Validar
 * gives a save-time check, and the IDataErrorInfo indexer runs the data-annotation attributes one
 * property at a time.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Collections.ObjectModel;
using System.ComponentModel.DataAnnotations;
using ERP.Virtual.Models.OrdemServico.Segmentos;

namespace ERP.Virtual.Models.OrdemServico;

/// <summary>
/// Ordem de Serviço — registra o atendimento técnico (assistência técnica
/// ou serviço externo): equipamento, defeito, peças/serviços usados e financeiro.
/// </summary>
public class OrdemServico : INotifyPropertyChanged, IDataErrorInfo
{
    // ---------- Identificação ----------
    public Guid Id { get; set; }
    public int Numero { get; set; }
    public Guid EmpresaId { get; set; }
    public TipoOrdemServico Tipo { get; set; }

    /// <summary>
    /// Validar checks this by comparing with Guid.Empty and returns the same message.
    /// </summary>
    [Required(ErrorMessage = "O cliente é obrigatório.")]
    public Guid ClienteId { get; set; }
    /// <summary>Transiente para exibição na grade.</summary>
    public string? ClienteNome { get; set; }

    public Guid? TecnicoResponsavelId { get; set; }
    public string? TecnicoNome { get; set; }
    /// <summary>
    /// Starts as Normal, the same value PrioridadeOsExtensions.Parse falls back to.
    /// </summary>
    public PrioridadeOs Prioridade { get; set; } = PrioridadeOs.Normal;

    private StatusOrdemServico _status = StatusOrdemServico.Aberta;
    public StatusOrdemServico Status
    {
        get => _status;
        // Notifies only when the value actually differs, and runs no transition check, so code
        // loading a stored order can assign any status directly.
        set => SetProperty(ref _status, value);
    }

    // ---------- Datas ----------
    public DateTime DataAbertura { get; set; } = DateTime.Now;
    public DateTime? DataPrevisao { get; set; }
    public DateTime? DataAprovacao { get; set; }
    public DateTime? DataConclusao { get; set; }
    public DateTime? DataFechamento { get; set; }
    public DateTime? DataFaturamento { get; set; }

    // ---------- Equipamento (AT) ----------
    public string? EquipamentoTipo { get; set; }
    public string? EquipamentoMarca { get; set; }
    public string? EquipamentoModelo { get; set; }
    public string? EquipamentoNumeroSerie { get; set; }
    public string? EquipamentoCor { get; set; }
    public string? EquipamentoSenha { get; set; }
    public string? Acessorios { get; set; }
    /// <summary>
    /// Defaults to 90 days; GarantiaAte is a separate value and is not derived from this here.
    /// </summary>
    public int? GarantiaDias { get; set; } = 90;
    public DateTime? GarantiaAte { get; set; }

    // ---------- Endereço (Serviço Externo) ----------
    public string? EnderecoAtendimentoCep { get; set; }
    public string? EnderecoAtendimentoLogradouro { get; set; }
    public string? EnderecoAtendimentoNumero { get; set; }
    public string? EnderecoAtendimentoComplemento { get; set; }
    public string? EnderecoAtendimentoBairro { get; set; }
    public string? EnderecoAtendimentoCidade { get; set; }
    public string? EnderecoAtendimentoUf { get; set; }

    // ---------- Diagnóstico ----------
    [Required(ErrorMessage = "A descrição do problema/motivo do atendimento é obrigatória.")]
    public string DefeitoRelatado { get; set; } = string.Empty;
    public string? DefeitoConstatado { get; set; }
    public string? SolucaoAplicada { get; set; }
    public string? Observacoes { get; set; }
    public string? ObservacoesInternas { get; set; }

    // ---------- Itens e Serviços (filhos) ----------
    public ObservableCollection<OrdemServicoItem> Itens { get; set; } = new();
    public ObservableCollection<OrdemServicoServico> Servicos { get; set; } = new();

    // ---------- Financeiro ----------
    private decimal _valorPecas;
    /// <summary>
    /// Normally overwritten by RecalcularValorTotal from the sum of Itens.
    /// </summary>
    public decimal ValorPecas
    {
        get => _valorPecas;
        set => SetProperty(ref _valorPecas, value);
    }

    private decimal _valorServicos;
    public decimal ValorServicos
    {
        get => _valorServicos;
        set => SetProperty(ref _valorServicos, value);
    }

    private decimal _desconto;
    /// <summary>
    /// Changing the discount does not update ValorTotal until RecalcularValorTotal runs.
    /// </summary>
    public decimal Desconto
    {
        get => _desconto;
        set => SetProperty(ref _desconto, value);
    }

    private decimal _valorTotal;
    public decimal ValorTotal
    {
        get => _valorTotal;
        set => SetProperty(ref _valorTotal, value);
    }

    // ---------- Colunas comuns ----------
    public DateTime? CreatedAt { get; set; }
    public DateTime? UpdatedAt { get; set; }

    [StringLength(100)]
    public string? CriadoPor { get; set; }
    [StringLength(100)]
    public string? AlteradoPor { get; set; }

    // ---------- Detalhe por segmento (nulo para Assistência Técnica) ----------
    public OrdemServicoDetalheOficina? DetalheOficina { get; set; }

    /// <summary>Mantém <see cref="ValorPecas"/>, <see cref="ValorServicos"/> e <see cref="ValorTotal"/>
    /// consistentes com os itens/serviços atualmente na coleção.</summary>
    public void RecalcularValorTotal()
    {
        // Sums each line's ValorTotal, already rounded to two decimals by the line itself.
        ValorPecas = Itens.Sum(i => i.ValorTotal);
        ValorServicos = Servicos.Sum(s => s.ValorTotal);
        // Uses the two values assigned just above, so the order of these steps matters. Example:
        // parts 50.00 + 30.00, services 100.00 and discount 10 give 80 + 100 − 10 = 170.00.
        // Nothing clamps the result, so a discount larger than the sum gives a negative total.
        ValorTotal = ValorPecas + ValorServicos - Desconto;
    }

    /// <summary>Valida a transição a partir do status atual e aplica o novo status;
    /// lança <see cref="InvalidOperationException"/> se a transição não for permitida.</summary>
    public void TransicionarPara(StatusOrdemServico novoStatus)
    {
        // Checked against the current status before anything changes. From Concluida only Entregue
        // or Cancelada pass, and from Faturada every target throws with both friendly names in the
        // message.
        if (!Status.PodeTransicionarPara(novoStatus))
            throw new InvalidOperationException(
                $"Não é possível mudar a OS de \"{Status.Descricao()}\" para \"{novoStatus.Descricao()}\".");

        // Goes through the setter, so bound views receive PropertyChanged for Status.
        Status = novoStatus;
    }

    /// <summary>Valida a coerência da OS antes de salvar — obrigatoriedade do cliente, descrição
    /// do problema e, para serviço externo, o endereço do atendimento.</summary>
    public (bool valido, string mensagem) Validar()
    {
        // Checks run in order and return only the first failure.
        if (ClienteId == Guid.Empty)
            return (false, "O cliente é obrigatório.");

        if (string.IsNullOrWhiteSpace(DefeitoRelatado))
            return (false, "A descrição do problema/motivo do atendimento é obrigatória.");

        // Only Logradouro is required for an on-site service; the other address fields stay
        // optional, and for AssistenciaTecnica the address is not checked at all.
        if (Tipo == TipoOrdemServico.ServicoExterno && string.IsNullOrWhiteSpace(EnderecoAtendimentoLogradouro))
            return (false, "Informe o endereço de atendimento para Serviço Externo.");

        return (true, string.Empty);
    }

    // ---------- Notificação de propriedades & validação ----------
    public event PropertyChangedEventHandler? PropertyChanged;

    protected virtual void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

    protected bool SetProperty<T>(ref T storage, T value, [CallerMemberName] string? propertyName = null)
    {
        // The static object.Equals boxes value types; an equal value returns false and raises no
        // event.
        if (Equals(storage, value)) return false;
        storage = value;
        OnPropertyChanged(propertyName);
        return true;
    }

    /// <summary>
    /// No object-level error is reported; messages come only per property through the indexer.
    /// </summary>
    public string Error => string.Empty;

    public string this[string columnName]
    {
        get
        {
            var erros = new List<ValidationResult>();
            // MemberName tells the validator which property's attributes to run.
            var ctx = new ValidationContext(this) { MemberName = columnName };
            // Looks the property up by name through reflection; an unknown name leaves the error
            // list empty and yields an empty string.
            var prop = GetType().GetProperty(columnName);
            if (prop is not null)
                Validator.TryValidateProperty(prop.GetValue(this), ctx, erros);
            // Only the first error message is returned, or an empty string when the property is
            // valid.
            return erros.FirstOrDefault()?.ErrorMessage ?? string.Empty;
        }
    }

    // ---------- Helpers de exibição ----------
    public string TipoDescricao => Tipo.Descricao();
    /// <summary>
    /// Descricao throws for enum values outside its cases, so these helpers do too.
    /// </summary>
    public string StatusDescricao => Status.Descricao();
    public string PrioridadeDescricao => Prioridade.Descricao();

    /// <summary>
    /// Example: Numero 42, ServicoExterno and EmExecucao give "OS 42 — Serviço Externo (Em
    /// Andamento)".
    /// </summary>
    public override string ToString() => $"OS {Numero} — {TipoDescricao} ({StatusDescricao})";
}
