/*
 * Checklist items for workshop orders, per company: listing the active ones, creating one from a
 * name, and inactivating one, which is the only removal offered.
 */
using ERP.Virtual.Models.OrdemServico.Segmentos;

namespace ERP.Virtual.Repositories.OrdemServico.Segmentos;

public interface IChecklistItemOficinaRepository
{
    Task<IEnumerable<ChecklistItemOficina>> ListarAtivosPorEmpresa(Guid empresaId);
    Task<ChecklistItemOficina> Inserir(Guid empresaId, string nome);
    Task<bool> Inativar(Guid id);
}
