/*
 * Storage for transport documents (CT-e) and their two child lists: transported documents and
 * value components. Numbers are allocated per company and series. Neither child list has an update
 * method. To change one, remove every child of the CT-e and insert the new set.
 */
using ERP.Virtual.Models.Fiscal;

namespace ERP.Virtual.Repositories.Fiscal;

public interface ICteRepository
{
    Task<IEnumerable<ConhecimentoTransporte>> ListarPorEmpresa(Guid empresaId, string? status = null,
        DateTime? dataInicio = null, DateTime? dataFim = null, string? filtro = null);
    Task<ConhecimentoTransporte?> ObterPorId(Guid id);

    // Filhos
    Task<IEnumerable<DocumentoTransportadoCte>> ListarDocumentos(Guid cteId);
    Task<IEnumerable<ComponenteValorCte>> ListarComponentes(Guid cteId);

    // CT-e
    Task<int> ObterProximoNumero(Guid empresaId, string serie);
    Task Inserir(ConhecimentoTransporte cte);
    Task Atualizar(ConhecimentoTransporte cte);
    Task Excluir(Guid id);
    /// <summary>
    /// The status change carries a protocol, an access key, a reason and a user, and each of them
    /// may be null.
    /// </summary>
    Task AlterarStatus(Guid id, string status, string? protocolo, string? chave, string? motivo, string? usuario);
    Task SalvarXmlAutorizado(Guid id, string xml);

    // Documentos transportados
    Task InserirDocumento(DocumentoTransportadoCte doc);
    Task RemoverDocumentos(Guid cteId);

    // Componentes
    Task InserirComponente(ComponenteValorCte comp);
    Task RemoverComponentes(Guid cteId);
}
