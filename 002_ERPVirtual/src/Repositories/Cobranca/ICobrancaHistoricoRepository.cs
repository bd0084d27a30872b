/*
 * Lists, inserts and deletes history entries keyed by int ids, listed per client unit.
 */
using ERP.Virtual.Models.Cobranca;

namespace ERP.Virtual.Repositories.Cobranca;

public interface ICobrancaHistoricoRepository
{
    Task<IEnumerable<CobrancaHistorico>> ListarPorUnidade(int clienteUnidadeId);
    Task<int> Inserir(CobrancaHistorico historico);
    Task Excluir(int id);
}
