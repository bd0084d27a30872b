using System.Data;
using ERP.Virtual.Models.OrdemServico.Segmentos;

namespace ERP.Virtual.Repositories.OrdemServico.Segmentos;

/// <summary>
/// Workshop details stored one-to-one with a service order.
/// </summary>
public interface IOrdemServicoDetalheOficinaRepository
{
    /// <summary>
    /// Null when the order has no workshop details yet.
    /// </summary>
    Task<OrdemServicoDetalheOficina?> BuscarPorOrdemServicoId(Guid ordemServicoId);

    /// <summary>
    /// Insert/Update transacional (aceita conexão compartilhada para atomicidade
    /// com o cabeçalho da OS).
    /// </summary>
    Task Salvar(OrdemServicoDetalheOficina detalhe,
        IDbConnection? conn = null, IDbTransaction? tx = null);
}
