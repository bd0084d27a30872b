/*
 * Declares asynchronous payment-term access per company: listings of all, active or by type,
 * lookups by Guid or string code, code checks, installment listing, and writes returning bool.
 */
using ERP.Virtual.Models.Comercial;

namespace ERP.Virtual.Repositories.Comercial;

public interface ICondicaoPagamentoRepository
{
    Task<IEnumerable<CondicaoPagamento>> ListarPorEmpresa(Guid empresaId);
    Task<IEnumerable<CondicaoPagamento>> ListarAtivas(Guid empresaId);
    Task<IEnumerable<CondicaoPagamento>> ListarPorTipo(Guid empresaId, string tipo);
    Task<CondicaoPagamento?> BuscarPorId(Guid id);
    Task<CondicaoPagamento?> BuscarPorCodigo(string codigo, Guid empresaId);
    Task<bool> CodigoExiste(string codigo, Guid empresaId, Guid? excluirId = null);
    /// <summary>
    /// The next code is a string here, unlike the int codes in the product and profile
    /// repositories.
    /// </summary>
    Task<string> ObterProximoCodigo(Guid empresaId);
    Task<IEnumerable<CondicaoPagamentoParcela>> ListarParcelas(Guid condicaoId);
    Task<bool> Inserir(CondicaoPagamento condicao);
    Task<bool> Atualizar(CondicaoPagamento condicao);
    Task<bool> Excluir(Guid id);
}
