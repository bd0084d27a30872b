/*
 * Cost storage per company and product, holding three separate figures (average, last and standard
 * cost), each changed by its own update method. The list takes an optional text filter.
 */
using ERP.Virtual.Models.Estoque;

namespace ERP.Virtual.Repositories.Estoque;

public interface IProdutoCustoRepository
{
    Task<IEnumerable<ProdutoCusto>> ListarPorEmpresa(Guid empresaId, string? filtro = null);
    Task<ProdutoCusto?> ObterPorProduto(Guid empresaId, Guid produtoId);
    Task AtualizarCustoMedio(Guid empresaId, Guid produtoId, decimal custoMedio);
    Task AtualizarUltimoCusto(Guid empresaId, Guid produtoId, decimal ultimoCusto);
    Task AtualizarCustoPadrao(Guid empresaId, Guid produtoId, decimal custoPadrao);
}
