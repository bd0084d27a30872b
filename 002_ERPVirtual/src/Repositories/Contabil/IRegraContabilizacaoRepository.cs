/*
 * Stores accounting rules per company: lists them, finds one by event name, inserts one and
 * returns its new Guid, and updates one while reporting success.
 */
using ERP.Virtual.Models.Contabil;

namespace ERP.Virtual.Repositories.Contabil;

public interface IRegraContabilizacaoRepository
{
    Task<List<RegraContabilizacao>> Listar(Guid empresaId);
    Task<RegraContabilizacao?> BuscarPorEvento(Guid empresaId, string evento);
    Task<Guid> Inserir(RegraContabilizacao r);
    Task<bool> Atualizar(RegraContabilizacao r);
}
