/*
 * Storage for received fiscal documents (DF-e), together with a per-company last NSU value kept as
 * a long.
 */
using ERP.Virtual.Models.Fiscal;

namespace ERP.Virtual.Repositories.Fiscal;

public interface IDfeDocumentoRepository
{
    // Controle de NSU
    Task<long> ObterUltimoNsu(Guid empresaId);
    Task AtualizarUltimoNsu(Guid empresaId, long nsu);

    // Documentos
    Task<IEnumerable<DfeDocumento>> ListarPorEmpresa(
        Guid empresaId,
        string? statusInterno = null,
        DateTime? dataInicio = null,
        DateTime? dataFim = null,
        string? filtro = null);

    Task<DfeDocumento?> ObterPorId(Guid id);
    Task<DfeDocumento?> ObterPorChave(Guid empresaId, string chave);

    /// <summary>
    /// A single method both inserts and updates, so a caller need not look up an existing document
    /// first.
    /// </summary>
    Task InserirOuAtualizar(DfeDocumento doc);
    /// <summary>
    /// The internal status, the manifest situation and the full XML are each updated on their own,
    /// by document Guid.
    /// </summary>
    Task AtualizarStatusInterno(Guid id, string statusInterno);
    Task AtualizarSituacaoManifesto(Guid id, string situacaoManifesto);
    Task AtualizarXmlCompleto(Guid id, string xmlCompleto);
}
