/*
 * Declares checking a company's user limit, returning a ResultadoLimiteUsuarios.
 */
using System;
using System.Threading.Tasks;

namespace ERP.Virtual.Services;

public interface ILimiteUsuariosService
{
    Task<ResultadoLimiteUsuarios> VerificarAsync(Guid empresaId);
}
