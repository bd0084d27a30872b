/*
 * Declares listing, inserting and deleting attachments of a receivable; insert copies from a
 * source file path.
 */
using ERP.Virtual.Models.Financeiro;

namespace ERP.Virtual.Services.Financeiro;

public interface ICobrancaAnexoService
{
    Task<IEnumerable<CobrancaAnexo>> ListarAsync(Guid contaReceberId);
    Task<CobrancaAnexo> InserirAsync(Guid contaReceberId, string sourcePath, string? descricao, string? criadoPor);
    Task ExcluirAsync(CobrancaAnexo anexo);
}
