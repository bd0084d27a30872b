/*
 * Declares asynchronous price-table access per company: listings of all or vigentes tables,
 * lookups by Guid or code, next-code and code checks, per-product item reads, price lookup, and
 * table and item writes.
 */
using ERP.Virtual.Models.Comercial;

namespace ERP.Virtual.Repositories.Comercial;

public interface ITabelaPrecoRepository
{
    Task<IEnumerable<TabelaPreco>> ListarPorEmpresa(Guid empresaId);
    Task<IEnumerable<TabelaPreco>> ListarVigentes(Guid empresaId);
    Task<TabelaPreco?> BuscarPorId(Guid id);
    Task<TabelaPreco?> BuscarPorCodigo(string codigo, Guid empresaId);
    Task<bool> CodigoExiste(string codigo, Guid empresaId, Guid? excluirId = null);
    Task<string> ObterProximoCodigo(Guid empresaId);

    Task<IEnumerable<TabelaPrecoItem>> ListarItensPorTabela(Guid tabelaId);
    /// <summary>
    /// The result is nullable, and the item is found by the table Guid and the product Guid
    /// together.
    /// </summary>
    Task<TabelaPrecoItem?> BuscarPrecoItem(Guid tabelaId, Guid produtoId);

    /// <summary>Busca preço do produto em uma tabela (ativa), filtrando por flags e vigência.</summary>
    Task<decimal?> ObterPrecoProduto(string codigoTabela, Guid produtoId, Guid empresaId);

    Task<bool> Inserir(TabelaPreco tabela);
    Task<bool> Atualizar(TabelaPreco tabela);
    Task<bool> Excluir(Guid id);

    Task<bool> InserirItem(TabelaPrecoItem item);
    Task<bool> AtualizarItem(TabelaPrecoItem item);
    Task<bool> RemoverItem(Guid itemId);
    /// <summary>
    /// Takes the table Guid instead of an item Guid.
    /// </summary>
    Task<bool> RemoverTodosItens(Guid tabelaId);
}
