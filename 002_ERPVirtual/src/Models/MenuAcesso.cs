/*
 * Plain data holder keyed by Id and UsuarioId that carries a module name, an optional icon and
 * command, an access timestamp and an access count.
 */
namespace ERP.Virtual.Models;

public class MenuAcesso
{
    public Guid Id { get; set; }
    public Guid UsuarioId { get; set; }
    public string ModuloNome { get; set; } = string.Empty;
    public string? ModuloIcone { get; set; }
    public string? ModuloComando { get; set; }
    public DateTime AcessadoEm { get; set; }
    public int TotalAcessos { get; set; }
}
