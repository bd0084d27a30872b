/*
 * Declares e-mailing one company invoice to a single recipient, returning success as a bool.
 */
using System.Threading.Tasks;
using ERP.Virtual.Models.Cadastros;
using ERP.Virtual.Models.Fiscal;

namespace ERP.Virtual.Services.Fiscal;

public interface INfeEmailService
{
    Task<bool> EnviarAsync(NotaFiscal nf, Empresa empresa, string destinatario);
}
