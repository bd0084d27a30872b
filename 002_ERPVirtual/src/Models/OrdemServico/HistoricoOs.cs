namespace ERP.Virtual.Models.OrdemServico;

/// <summary>Entrada do histórico de ações de uma OS — uma linha por mudança de status.</summary>
public class HistoricoOs
{
    public Guid Id { get; set; }
    public Guid OrdemServicoId { get; set; }
    public Guid? UsuarioId { get; set; }
    public string? UsuarioNome { get; set; }
    /// <summary>
    /// Null marks the opening entry. Descricao then reads "Aberta como &lt;status&gt;" instead of
    /// "old → new".
    /// </summary>
    public StatusOrdemServico? StatusAnterior { get; set; }
    public StatusOrdemServico StatusNovo { get; set; }
    public string? Observacao { get; set; }
    public DateTime CreatedAt { get; set; }

    /// <summary>
    /// Descrição amigável em português para exibição.
    /// </summary>
    public string Descricao => StatusAnterior.HasValue
        ? $"{StatusAnterior.Value.Descricao()} → {StatusNovo.Descricao()}"
        : $"Aberta como {StatusNovo.Descricao()}";
}
