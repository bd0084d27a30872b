/*
 * Declares CT-e operations for a company: authorize, cancel by key, protocol and reason, query by
 * key, and service status.
 */
using System.Threading.Tasks;
using ERP.Virtual.Models.Cadastros;
using ERP.Virtual.Models.Fiscal;

namespace ERP.Virtual.Services.Fiscal;

public interface ICteService
{
    Task<CteResult> AutorizarAsync(ConhecimentoTransporte cte, Empresa empresa);
    Task<CteResult> CancelarAsync(string chave, string protocolo, string motivo, Empresa empresa);
    Task<CteResult> ConsultarAsync(string chave, Empresa empresa);
    Task<CteResult> ConsultarStatusServicoAsync(Empresa empresa);
}
