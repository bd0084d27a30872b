using System.Data;
using ERP.Virtual.Models.Financeiro;

namespace ERP.Virtual.Repositories.Financeiro;

/// <summary>
/// Bank accounts per company, each with a running balance.
/// </summary>
public interface IBancoRepository
{
    Task<IEnumerable<Banco>> ListarPorEmpresa(Guid empresaId);
    Task<Banco?> ObterPorId(Guid id);
    /// <summary>
    /// Next sequential bank code within the company; read it before Inserir.
    /// </summary>
    Task<int> ObterProximoCodigo(Guid empresaId);
    Task Inserir(Banco banco);
    Task Atualizar(Banco banco);
    Task Excluir(Guid id);
    /// <summary>
    /// valor is applied to the current balance as a change, so use a negative value for debits.
    /// With conn and tx the update joins the caller's transaction.
    /// </summary>
    Task AtualizarSaldo(Guid bancoId, decimal valor, IDbConnection? conn = null, IDbTransaction? tx = null);
}
