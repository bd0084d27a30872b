/*
 * Storage for service invoices (NFS-e), their service items and the data returned by the issuer.
 * An invoice can be found by Guid, by access key or by service order. Invoice numbers are
 * allocated per company and series, while the DPS number is allocated per company as a long.
 */
using ERP.Virtual.Models.Fiscal;

namespace ERP.Virtual.Repositories.Fiscal;

public interface INfseRepository
{
    Task<IEnumerable<NotaFiscalServico>> ListarPorEmpresa(Guid empresaId, string? status = null,
        DateTime? dataInicio = null, DateTime? dataFim = null, string? filtro = null);
    Task<NotaFiscalServico?> ObterPorId(Guid id);
    Task<NotaFiscalServico?> ObterPorChave(string chaveAcesso);
    Task<NotaFiscalServico?> ObterPorOrdemServico(Guid ordemServicoId);

    // Itens
    Task<IEnumerable<ItemServico>> ListarItensPorNfse(Guid nfseId);

    // CRUD NFS-e
    Task<int> ObterProximoNumero(Guid empresaId, string serie);
    Task<long> ObterProximoNumeroDps(Guid empresaId);
    Task Inserir(NotaFiscalServico nfse);
    Task Atualizar(NotaFiscalServico nfse);

    // Itens
    Task InserirItem(ItemServico item);
    /// <summary>
    /// Items can only be inserted one at a time or all deleted for an invoice, so editing them
    /// means deleting and inserting them again.
    /// </summary>
    Task ExcluirItens(Guid nfseId);

    // Retorno do emissor
    Task SalvarRetornoEmissor(Guid id,
        string? codigoRetorno, string? status,
        string? numeroNfse, string? chaveAcesso, string? codVerif,
        string? xmlNfse, string? qrCode, string? urlNfse, string? retornoRaw);

    // Cancelamento
    Task MarcarCancelada(Guid id, string motivo, DateTime dataCancelamento);
}
