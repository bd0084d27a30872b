using System;
using System.Threading.Tasks;

namespace ERP.Virtual.Services;

/// <summary>
/// Declares per-module checks for seven actions plus an admin flag, with permissions loaded for a
/// profile by CarregarAsync and cleared by Limpar.
/// </summary>
public interface IPermissaoService
{
    bool IsAdmin { get; }
    Task CarregarAsync(Guid perfilId);
    void Limpar();
    bool PodeVisualizar(string modulo);
    bool PodeIncluir(string modulo);
    bool PodeAlterar(string modulo);
    bool PodeExcluir(string modulo);
    bool PodeImprimir(string modulo);
    bool PodeFaturar(string modulo);
    bool PodeGerarFinanceiro(string modulo);
}
