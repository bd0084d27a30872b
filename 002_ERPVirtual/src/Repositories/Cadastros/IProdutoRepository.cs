/*
 * Covers asynchronous product persistence: listing all, by company, or filtered; lookup by Guid;
 * next-code and barcode checks; insert, update, duplication, status change and deletion. It also
 * covers the extra barcodes and linked suppliers of each product.
 */
using ERP.Virtual.Models.Cadastros;

namespace ERP.Virtual.Repositories.Cadastros;

public interface IProdutoRepository
{
    Task<IEnumerable<Produto>> ListarTodos();
    Task<IEnumerable<Produto>> ListarPorEmpresa(Guid empresaId);
    /// <summary>
    /// The type and status filters default to null and abaixoMinimo to false, so a call may pass
    /// only the company id.
    /// </summary>
    Task<IEnumerable<Produto>> ListarComFiltros(Guid empresaId, string? tipo = null, string? status = null, bool abaixoMinimo = false);
    Task<Produto?> ObterPorId(Guid id);
    Task<int> ObterProximoCodigo();
    Task<bool> CodigoBarrasExiste(string codigoBarras, Guid? ignorarId = null);
    Task Inserir(Produto produto);
    Task Atualizar(Produto produto);
    /// <summary>
    /// Unlike Inserir, which returns nothing, duplication hands back a Guid and takes the operator
    /// as a string.
    /// </summary>
    Task<Guid> Duplicar(Guid produtoOrigemId, Guid empresaId, string operador);
    Task AlterarStatus(Guid id, string status);
    Task<bool> Excluir(Guid id);
    Task<bool> ExcluirFisico(Guid id);
    Task<bool> PossuiVinculos(Guid id);

    // Códigos de barras adicionais (múltiplos por produto)
    Task<IEnumerable<ProdutoCodigoBarras>> ListarCodigosBarras(Guid produtoId);
    Task InserirCodigoBarras(ProdutoCodigoBarras item);
    Task ExcluirCodigoBarras(Guid id);
    /// <summary>
    /// Unlike CodigoBarrasExiste, this check also takes a company id alongside the optional id to
    /// ignore.
    /// </summary>
    Task<bool> CodigoBarrasAdicionalExiste(string codigo, Guid empresaId, Guid? ignorarId = null);

    // Fornecedores vinculados ao produto
    Task<IEnumerable<ProdutoFornecedor>> ListarFornecedores(Guid produtoId);
    Task SalvarFornecedor(ProdutoFornecedor item);
    Task ExcluirFornecedor(Guid id);
    Task DefinirFornecedorPrincipal(Guid produtoId, Guid fornecedorId);
}
