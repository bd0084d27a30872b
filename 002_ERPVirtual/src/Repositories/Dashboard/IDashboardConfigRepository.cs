/*
 * Loads a company's dashboard configuration, which may be absent, and saves one.
 */
using ERP.Virtual.Models.Dashboard;

namespace ERP.Virtual.Repositories.Dashboard;

public interface IDashboardConfigRepository
{
    Task<DashboardConfig?> BuscarPorEmpresa(Guid empresaId);
    Task Salvar(DashboardConfig config);
}
