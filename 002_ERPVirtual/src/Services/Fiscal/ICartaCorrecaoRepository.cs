/*
 * Declares storage of correction letters per invoice, including the next sequence number.
 */
namespace ERP.Virtual.Services.Fiscal;

public interface ICartaCorrecaoRepository
{
    Task InserirCCe(CartaCorrecaoEntity entity);
    Task<IEnumerable<CartaCorrecaoEntity>> ListarPorNota(Guid notaFiscalId);
    Task<int> ProximoNSeq(Guid notaFiscalId);
}
