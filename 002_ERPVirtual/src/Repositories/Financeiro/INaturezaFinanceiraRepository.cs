/*
 * Financial natures storage: listed per company and otherwise read, updated or deleted by Guid.
 */
using ERP.Virtual.Models.Financeiro;

namespace ERP.Virtual.Repositories.Financeiro;

public interface INaturezaFinanceiraRepository
{
    Task<IEnumerable<NaturezaFinanceira>> ListarPorEmpresa(Guid empresaId);
    Task<NaturezaFinanceira?> ObterPorId(Guid id);
    Task Inserir(NaturezaFinanceira nat);
    Task Atualizar(NaturezaFinanceira nat);
    Task Excluir(Guid id);
}
