using ERP.Virtual.Models.Cadastros;
using ERP.Virtual.Repositories.Cadastros;
using ERP.Virtual.Services;
using Xunit;

namespace ERP.Virtual.Tests.Shell;

/// <summary>Dados dos testes do início, login, shell, configurações, administração, ferramentas e segundo plano.</summary>
internal static class ShellDados
{
    public static string Unico(string prefixo) => $"{prefixo}_{Guid.NewGuid():N}"[..(prefixo.Length + 13)];

    /// <summary>Perfil não administrador que só visualiza os módulos dados.</summary>
    public static async Task<PerfilAcesso> CriarPerfil(ErpFixture erp, params string[] modulos)
    {
        var repo = erp.Obter<IPerfilAcessoRepository>();
        var perfil = new PerfilAcesso
        {
            Codigo = await repo.ObterProximoCodigo(),
            EmpresaId = erp.Empresa.Id,
            Nome = Unico("PERFIL"),
            Permissoes = modulos.Select(m => new PerfilPermissao { Modulo = m, PodeVisualizar = true }).ToList(),
        };
        await repo.Inserir(perfil);
        return perfil;
    }

    /// <summary>Usuário ativo com a senha em hash BCrypt do AuthService ou, legado, em texto puro.</summary>
    public static async Task<Usuario> CriarUsuario(ErpFixture erp, string senha, Guid? perfilId = null, bool senhaLegada = false)
    {
        var usuario = new Usuario
        {
            EmpresaId = erp.Empresa.Id,
            PerfilId = perfilId,
            Nome = "Usuário Testes",
            Login = Unico("login"),
            Senha = senhaLegada ? senha : erp.Obter<IAuthService>().HashPassword(senha),
            Status = "ativo",
        };
        Assert.True(await erp.Obter<IUsuarioRepository>().Inserir(usuario));
        return usuario;
    }
}
