/*
 * Lists, inserts, updates and inactivates cost centers; apenasAtivos defaults to false.
 */
using ERP.Virtual.Models.Contabil;

namespace ERP.Virtual.Repositories.Contabil;

public interface ICentroCustoRepository
{
    Task<List<CentroCusto>> Listar(Guid empresaId, bool apenasAtivos = false);
    Task<Guid> Inserir(CentroCusto cc);
    Task Atualizar(CentroCusto cc);
    Task Inativar(Guid id);
}
