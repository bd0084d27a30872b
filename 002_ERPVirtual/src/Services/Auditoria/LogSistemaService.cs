/*
 * Writes audit log entries through the repository, stamping each with the current local time and,
 * once a user is logged in, that user's company, id and name. Registrar starts RegistrarAsync
 * without awaiting it, so callers continue at once, and any failure while building or inserting an
 * entry is swallowed.
 */
using ERP.Virtual.Models.Auditoria;
using ERP.Virtual.Repositories.Administracao;

namespace ERP.Virtual.Services.Auditoria;

public class LogSistemaService : ILogSistemaService
{
    private readonly ILogSistemaRepository _repo;

    public LogSistemaService(ILogSistemaRepository repo) => _repo = repo;

    /// <summary>
    /// The discarded task gives callers no way to know whether the insert finished.
    /// </summary>
    public void Registrar(string nivel, string categoria, string acao, string? detalhe = null)
        => _ = RegistrarAsync(nivel, categoria, acao, detalhe);

    public async Task RegistrarAsync(string nivel, string categoria, string acao, string? detalhe = null)
    {
        try
        {
            var usuario = App.UsuarioLogado;
            var log = new LogSistema
            {
                DataHora    = DateTime.Now,
                EmpresaId   = usuario?.EmpresaId,
                UsuarioId   = usuario?.Id,
                UsuarioNome = usuario?.Nome,
                Nivel       = nivel,
                Categoria   = categoria,
                Acao        = acao,
                Detalhe     = detalhe
            };
            await _repo.Inserir(log).ConfigureAwait(false);
        }
        catch
        {
            // nunca propaga — log não pode quebrar a operação principal
        }
    }
}
