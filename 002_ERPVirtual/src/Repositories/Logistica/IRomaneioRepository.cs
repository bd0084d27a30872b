/*
 * Storage for shipping manifests (romaneios) and their items, listed with optional status, date
 * and text filters and numbered per company. Items have only insert and remove-all, so replacing
 * them means removing all of a manifest's items and inserting again.
 */
using ERP.Virtual.Models.Logistica;

namespace ERP.Virtual.Repositories.Logistica;

public interface IRomaneioRepository
{
    Task<IEnumerable<Romaneio>> ListarPorEmpresa(Guid empresaId, string? status = null,
        DateTime? dataInicio = null, DateTime? dataFim = null, string? filtro = null);
    Task<Romaneio?> ObterPorId(Guid id);

    // Itens
    Task<IEnumerable<RomaneioItem>> ListarItensPorRomaneio(Guid romaneioId);

    // CRUD Romaneio
    Task<int> ObterProximoNumero(Guid empresaId);
    Task Inserir(Romaneio romaneio);
    Task Atualizar(Romaneio romaneio);

    // Itens
    Task InserirItem(RomaneioItem item);
    Task RemoverItensPorRomaneio(Guid romaneioId);

    Task AlterarStatus(Guid id, string status, string usuario);
    Task Excluir(Guid id);
}
