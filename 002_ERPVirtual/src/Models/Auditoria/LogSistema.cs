namespace ERP.Virtual.Models.Auditoria;

/// <summary>
/// Evento de auditoria gravado em log_sistema.
/// </summary>
public class LogSistema
{
    public Guid Id { get; set; }
    public DateTime DataHora { get; set; }
    public Guid? EmpresaId { get; set; }
    public Guid? UsuarioId { get; set; }
    public string? UsuarioNome { get; set; }
    /// <summary>INFO, WARN ou ERRO.</summary>
    public string Nivel { get; set; } = string.Empty;
    public string Categoria { get; set; } = string.Empty;
    public string Acao { get; set; } = string.Empty;
    public string? Detalhe { get; set; }
}
