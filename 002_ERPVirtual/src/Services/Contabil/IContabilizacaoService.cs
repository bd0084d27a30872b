/*
 * Declares creating and reversing accounting entries for financial settlements, billing and
 * purchases.
 */
using ERP.Virtual.Models.Financeiro;

namespace ERP.Virtual.Services.Contabil;

public interface IContabilizacaoService
{
    Task<Guid?> ContabilizarBaixaAsync(BaixaFinanceira baixa);

    Task EstornarLancamentoDaBaixaAsync(Guid baixaId);

    /// <summary>
    /// The result is a nullable Guid, so callers must handle a null with no entry id.
    /// </summary>
    Task<Guid?> ContabilizarFaturamentoAsync(
        Guid empresaId,
        Guid pedidoVendaId,
        string numeroDocumento,
        decimal valor,
        DateTime dataCompetencia,
        string historico);

    Task<Guid?> ContabilizarCompraAsync(
        Guid empresaId,
        Guid pedidoCompraId,
        string numeroDocumento,
        decimal valor,
        DateTime dataCompetencia,
        string historico);
    /// <summary>
    /// Reverses by an origin string plus id, rather than by a settlement id as
    /// EstornarLancamentoDaBaixaAsync does.
    /// </summary>
    Task EstornarLancamentoPorOrigemAsync(string origem, Guid origemId);
}
