/*
 * CFOP tax rule storage per company. Each rule can be addressed by Guid, by an integer code that
 * ObterProximoCodigo allocates, or by a string link (elo).
 */
using ERP.Virtual.Models.Fiscal;

namespace ERP.Virtual.Repositories.Fiscal;

public interface ICfopTributoRepository
{
    Task<IEnumerable<CfopTributo>> ListarPorEmpresa(Guid empresaId, string? tipoOperacao = null, bool apenasAtivos = false);
    Task<IEnumerable<CfopTributo>> ListarAtivos(Guid empresaId);
    Task<CfopTributo?> ObterPorId(Guid id);
    Task<CfopTributo?> ObterPorElo(Guid empresaId, string elo);
    Task<int> ObterProximoCodigo(Guid empresaId);
    Task Inserir(CfopTributo cfop);
    Task Atualizar(CfopTributo cfop);
    Task Excluir(Guid id);
    /// <summary>
    /// When editing, pass the record's own Guid as excluirId, so that its current link is not
    /// counted as already in use.
    /// </summary>
    Task<bool> EloEmUso(Guid empresaId, string elo, Guid? excluirId = null);
    Task<int> CarregarCatalogoPadrao(Guid empresaId);
}
