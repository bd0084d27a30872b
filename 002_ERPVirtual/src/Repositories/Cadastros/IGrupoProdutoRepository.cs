/*
 * A contract for product groups and their subgroups. Subgroup codes are checked and numbered
 * within one group, since both methods take grupoId, while group codes are checked without a
 * parent. Separate queries report whether a group still has products or subgroups and whether a
 * subgroup has products. Unlike the other repositories, the writes here return a plain Task with
 * no success flag, and the duplicate checks take an ignorarId to leave out the record being
 * edited.
 */
using ERP.Virtual.Models.Cadastros;

namespace ERP.Virtual.Repositories.Cadastros;

public interface IGrupoProdutoRepository
{
    // --- Grupos ---
    Task<IEnumerable<GrupoProduto>> ListarGrupos();
    Task<GrupoProduto?> ObterGrupoPorId(Guid id);
    Task<GrupoProduto?> ObterGrupoPorCodigo(string codigo);
    Task<bool> CodigoGrupoExiste(string codigo, Guid? ignorarId = null);
    Task<int> ObterProximoCodigoGrupo();
    Task InserirGrupo(GrupoProduto grupo);
    Task AtualizarGrupo(GrupoProduto grupo);
    Task AlterarStatusGrupo(Guid id, string status);
    Task<bool> GrupoPossuiProdutos(Guid grupoId);
    Task<bool> GrupoPossuiSubgrupos(Guid grupoId);
    Task ExcluirGrupo(Guid id);

    // --- Subgrupos ---
    Task<IEnumerable<SubgrupoProduto>> ListarSubgrupos();
    Task<IEnumerable<SubgrupoProduto>> ListarSubgruposPorGrupo(Guid grupoId);
    Task<SubgrupoProduto?> ObterSubgrupoPorId(Guid id);
    Task<bool> CodigoSubgrupoExiste(string codigo, Guid grupoId, Guid? ignorarId = null);
    Task<int> ObterProximoCodigoSubgrupo(Guid grupoId);
    Task InserirSubgrupo(SubgrupoProduto subgrupo);
    Task AtualizarSubgrupo(SubgrupoProduto subgrupo);
    Task AlterarStatusSubgrupo(Guid id, string status);
    Task<bool> SubgrupoPossuiProdutos(Guid subgrupoId);
    Task ExcluirSubgrupo(Guid id);
}
