/*
 * Declares sending a correction letter for an invoice, with the sequence number supplied by the
 * caller, and listing history.
 */
using ERP.Virtual.Models.Cadastros;
using ERP.Virtual.Models.Fiscal;

namespace ERP.Virtual.Services.Fiscal;

public interface ICartaCorrecaoService
{
    Task<CartaCorrecaoResult> EnviarCCeAsync(NotaFiscal nf, string correcao, int nSeqEvento, Empresa empresa);
    Task<IEnumerable<CartaCorrecaoHistorico>> ListarCCeAsync(Guid notaFiscalId);
}
