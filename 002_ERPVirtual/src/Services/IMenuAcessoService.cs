/*
 * Declares recording a user's menu access by module name, icon and command, and reading back the
 * most-accessed and most-recent entries, five by default.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using ERP.Virtual.Models;

namespace ERP.Virtual.Services;

public interface IMenuAcessoService
{
    Task RegistrarAcessoAsync(Guid usuarioId, string moduloNome, string moduloIcone, string moduloComando);
    Task<IEnumerable<MenuAcesso>> ObterMaisAcessadosAsync(Guid usuarioId, int limite = 5);
    Task<IEnumerable<MenuAcesso>> ObterUltimosAcessadosAsync(Guid usuarioId, int limite = 5);
}
