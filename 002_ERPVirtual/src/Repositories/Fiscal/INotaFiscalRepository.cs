using ERP.Virtual.Models.Fiscal;

namespace ERP.Virtual.Repositories.Fiscal;

/// <summary>
/// Goods invoices (NF-e and similar) with their items; numbering depends on company, series and
/// model.
/// </summary>
public interface INotaFiscalRepository
{
    Task<IEnumerable<NotaFiscal>> ListarPorEmpresa(Guid empresaId, string? status = null,
        DateTime? dataInicio = null, DateTime? dataFim = null, string? filtro = null);
    Task<NotaFiscal?> ObterPorId(Guid id);

    // Itens
    Task<IEnumerable<NotaFiscalItem>> ListarItensPorNota(Guid notaId);

    // CRUD NF
    Task<int> ObterProximoNumero(Guid empresaId, string serie, string modelo);

    /// <summary>
    /// Obtém o próximo número considerando o último efetivamente usado na tabela fiscal_notas.
    /// Útil para corrigir automaticamente quando o counter fica dessincronizado.
    /// </summary>
    Task<int> ObterProximoNumeroEfetivo(Guid empresaId, string serie, string modelo);
    Task SalvarXmlAutorizado(Guid notaId, string xml);

    /// <summary>
    /// Grava o código de retorno e a mensagem do SEFAZ na NF.
    /// Chamado após cada tentativa de autorização.
    /// </summary>
    Task GravarRetornoSefaz(Guid notaId, string codigoRetorno, string retornoSefaz);
    /// <summary>
    /// Insert the header before its items, since items reference the note id.
    /// </summary>
    Task Inserir(NotaFiscal nf);
    Task Atualizar(NotaFiscal nf);

    // Itens
    Task InserirItem(NotaFiscalItem item);
    /// <summary>
    /// Removes all items of a note; edits replace the item list instead of diffing it.
    /// </summary>
    Task RemoverItensPorNota(Guid notaId);

    Task AlterarStatus(Guid id, string status, string? protocolo = null, string? chave = null, string? motivo = null, string? usuario = null);
    /// <summary>
    /// Deleting a note that was authorised by SEFAZ leaves no local record of an issued document.
    /// </summary>
    Task Excluir(Guid id);

    // Gerar NF a partir de PedidoVenda
    Task<NotaFiscal?> GerarNfeFromPedidoVenda(Guid pedidoVendaId, Guid empresaId, string serie = "1", string modelo = "55");
}
