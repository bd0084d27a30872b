/*
 * Caches one access profile's admin flag and per-module permissions, loaded by CarregarAsync, and
 * answers every permission question from that cache. Before a successful load, after Limpar, or
 * after a failed load, the admin flag is false and the cache is empty, so every check returns
 * false.
 */
using ERP.Virtual.Models.Cadastros;
using ERP.Virtual.Repositories.Cadastros;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace ERP.Virtual.Services;

public class PermissaoService : IPermissaoService
{
    private readonly IPerfilAcessoRepository _repo;
    private bool _isAdmin;
    private List<PerfilPermissao> _cache = new();

    public PermissaoService(IPerfilAcessoRepository repo) => _repo = repo;

    public bool IsAdmin => _isAdmin;

    public async Task CarregarAsync(System.Guid perfilId)
    {
        try
        {
            var perfil = await _repo.BuscarPorId(perfilId);
            _isAdmin  = perfil?.IsAdmin ?? false;
            // A missing profile loads as a non-admin with no permissions, the same state that a
            // thrown exception leaves.
            _cache    = perfil?.Permissoes ?? new();
        }
        catch
        {
            _isAdmin = false;
            _cache   = new();
        }
    }

    public void Limpar() { _isAdmin = false; _cache = new(); }

    public bool PodeVisualizar(string m)    => Check(m, p => p.PodeVisualizar);
    public bool PodeIncluir(string m)       => Check(m, p => p.PodeIncluir);
    public bool PodeAlterar(string m)       => Check(m, p => p.PodeAlterar);
    public bool PodeExcluir(string m)       => Check(m, p => p.PodeExcluir);
    public bool PodeImprimir(string m)      => Check(m, p => p.PodeImprimir);
    public bool PodeFaturar(string m)       => Check(m, p => p.PodeFaturar);
    public bool PodeGerarFinanceiro(string m) => Check(m, p => p.PodeGerarFinanceiro);

    /// <summary>
    /// Admins pass every check without a lookup. For anyone else, the first permission whose Modulo
    /// matches the name ignoring case decides the result, and a module with no entry is denied.
    /// </summary>
    private bool Check(string modulo, System.Func<PerfilPermissao, bool> fn)
    {
        if (_isAdmin) return true;
        var p = _cache.FirstOrDefault(x =>
            string.Equals(x.Modulo, modulo, System.StringComparison.OrdinalIgnoreCase));
        return p != null && fn(p);
    }
}
