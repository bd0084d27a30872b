/*
 * Declares ledger queries over a company and date range: balances per account, and movements for
 * one account.
 */
using ERP.Virtual.Models.Contabil;

namespace ERP.Virtual.Services.Contabil;

public interface IContabilService
{
    Task<List<SaldoConta>> CalcularSaldosAsync(Guid empresaId, DateTime ini, DateTime fim);
    Task<List<MovimentoRazao>> ListarMovimentosContaAsync(Guid empresaId, Guid contaId, DateTime ini, DateTime fim);
}
