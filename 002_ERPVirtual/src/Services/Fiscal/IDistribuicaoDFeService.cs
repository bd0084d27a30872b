/*
 * Declares a company's DF-e distribution query starting from the last known NSU.
 */
using System.Threading.Tasks;
using ERP.Virtual.Models.Cadastros;

namespace ERP.Virtual.Services.Fiscal;

public interface IDistribuicaoDFeService
{
    Task<DfeConsultaResult> ConsultarDistribuicaoAsync(Empresa empresa, long ultimoNsu);
}
