using System.Data;
using ERP.Virtual.Models.Financeiro;

namespace ERP.Virtual.Repositories.Financeiro;

/// <summary>
/// Payments (baixas) recorded against a payable or receivable title.
/// </summary>
public interface IBaixaFinanceiraRepository
{
    Task<IEnumerable<BaixaFinanceira>> ListarPorTitulo(Guid tituloId);
    /// <summary>
    /// With conn and tx the insert joins the caller's transaction.
    /// </summary>
    Task Inserir(BaixaFinanceira baixa, IDbConnection? conn = null, IDbTransaction? tx = null);
    /// <summary>
    /// Reverses a payment with a reason and user instead of deleting it, so the history is kept.
    /// </summary>
    Task Estornar(Guid baixaId, string motivo, string usuario);
}
