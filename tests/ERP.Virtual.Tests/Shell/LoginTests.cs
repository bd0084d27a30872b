using ERP.Virtual.Repositories.Cadastros;
using ERP.Virtual.Services;
using Xunit;

namespace ERP.Virtual.Tests.Shell;

/// <summary>
/// O login (LoginView → AuthService.LoginAsync), a troca de senha obrigatória e a própria, o reset pelo
/// administrador e o acesso aos módulos, pelos serviços e repositórios que o AuthService e o MainViewModel
/// chamam (eles mesmos gravam App.UsuarioLogado, que só existe no WPF).
/// </summary>
[Collection("ERP")]
public class LoginTests(ErpFixture erp)
{
    [Fact]
    public async Task Login_SenhaConferidaPermissoesDoPerfilCarregadasEMeuPerfilLido()
    {
        var auth = erp.Obter<IAuthService>();
        var usuarios = erp.Obter<IUsuarioRepository>();
        var permissoes = erp.Obter<IPermissaoService>();
        var perfil = await ShellDados.CriarPerfil(erp, "Clientes", "Fiscal");
        var usuario = await ShellDados.CriarUsuario(erp, "Senha@123", perfil.Id);
        var legado = await ShellDados.CriarUsuario(erp, "antiga1", senhaLegada: true);

        var lido = await usuarios.BuscarPorLogin(usuario.Login);
        Assert.True(auth.VerifyPassword("Senha@123", lido!.Senha));
        Assert.False(auth.VerifyPassword("senha@123", lido.Senha));
        // Senha legada em texto puro: aceita uma vez e regravada com BCrypt.
        var lidoLegado = await usuarios.BuscarPorLogin(legado.Login);
        Assert.True(auth.VerifyPassword("antiga1", lidoLegado!.Senha));
        Assert.True(await usuarios.AtualizarSenha(legado.Id, auth.HashPassword("antiga1")));
        var rehash = (await usuarios.BuscarPorLogin(legado.Login))!.Senha;
        Assert.StartsWith("$2", rehash);
        Assert.True(auth.VerifyPassword("antiga1", rehash));

        await auth.RegistrarLoginSucessoAsync(lido.Id);
        try
        {
            await permissoes.CarregarAsync(perfil.Id);

            // TemAcesso do menu: perfil e módulo licenciado (sem licença carregada, todos os módulos).
            Assert.False(permissoes.IsAdmin);
            Assert.True(permissoes.PodeVisualizar("Clientes"));
            Assert.False(permissoes.PodeIncluir("Clientes"));
            Assert.False(permissoes.PodeVisualizar("Financeiro"));
            Assert.True(erp.Obter<IModuloLicencaService>().TemModulo("Fiscal"));

            // Meu perfil: UsuarioViewModel.AbrirMeuPerfilAsync relê o usuário logado.
            var meuPerfil = await usuarios.BuscarPorId(usuario.Id);
            Assert.Equal(perfil.Nome, meuPerfil!.PerfilNome);
            Assert.NotNull(meuPerfil.UltimoLogin);
            Assert.Equal(0, meuPerfil.TentativasLogin);
        }
        finally
        {
            permissoes.Limpar();
        }
        Assert.False(permissoes.PodeVisualizar("Clientes"));
    }

    [Fact]
    public async Task CincoSenhasErradas_Bloqueia_ResetDoAdministradorDesbloqueiaEForcaTrocaDeSenha()
    {
        var auth = erp.Obter<IAuthService>();
        var usuarios = erp.Obter<IUsuarioRepository>();
        var usuario = await ShellDados.CriarUsuario(erp, "Senha@123");

        for (var i = 0; i < 4; i++) await usuarios.RegistrarTentativaFalhada(usuario.Id);
        Assert.False((await usuarios.BuscarPorLogin(usuario.Login))!.EstaBloqueado);
        await usuarios.RegistrarTentativaFalhada(usuario.Id);
        var bloqueado = await usuarios.BuscarPorLogin(usuario.Login);
        Assert.True(bloqueado!.EstaBloqueado);
        Assert.Equal("bloqueado", bloqueado.Status);

        // ResetPasswordView: o administrador define a senha; o usuário terá de trocá-la.
        Assert.True(await auth.ResetarSenhaAsync(usuario.Id, "Nova@456"));
        var resetado = await usuarios.BuscarPorLogin(usuario.Login);
        Assert.False(resetado!.EstaBloqueado);
        Assert.Equal("ativo", resetado.Status);
        Assert.Equal(0, resetado.TentativasLogin);
        Assert.True(resetado.DeveAlterarSenha);
        Assert.True(auth.VerifyPassword("Nova@456", resetado.Senha));

        // AlterarSenhaViewModel / AlterarSenhaUsuarioViewModel: AlterarSenhaAsync grava pelo AtualizarSenha.
        Assert.True(await usuarios.AtualizarSenha(usuario.Id, auth.HashPassword("Minha@789")));
        var trocado = await usuarios.BuscarPorLogin(usuario.Login);
        Assert.False(trocado!.DeveAlterarSenha);
        Assert.True(auth.VerifyPassword("Minha@789", trocado.Senha));
        Assert.False(auth.VerifyPassword("Nova@456", trocado.Senha));
    }
}
