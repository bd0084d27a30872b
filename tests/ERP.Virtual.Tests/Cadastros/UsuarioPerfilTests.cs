/*
 * Tests for access profiles, their per-module permissions and users, run against the program's
 * database through the shared ErpFixture and resolved repositories and services. NovoPerfil builds
 * a profile carrying one permission per catalog module, takes the next code and inserts it; each
 * test then creates its own uniquely named users and CPFs through CadastrosDados, so tests in the
 * shared "ERP" collection do not collide on the uniqueness checks. Data owned by other modules,
 * such as service orders and the license row, is written with raw SQL through Apoio. The license
 * test changes licenca_status and puts it back in a finally block.
 */
using ERP.Virtual.Models.Auditoria;
using ERP.Virtual.Models.Cadastros;
using ERP.Virtual.Repositories.Administracao;
using ERP.Virtual.Repositories.Cadastros;
using ERP.Virtual.Services;
using Xunit;
using static ERP.Virtual.Tests.Apoio;
using static ERP.Virtual.Tests.Cadastros.CadastrosDados;

namespace ERP.Virtual.Tests.Cadastros;

/// <summary>Perfis de acesso com suas permissões, e usuários.</summary>
[Collection("ERP")]
public class UsuarioPerfilTests(ErpFixture erp)
{
    /// <summary>
    /// Resolved once per test instance; xUnit builds a new instance of the class for each test.
    /// </summary>
    private readonly IPerfilAcessoRepository _perfis = erp.Obter<IPerfilAcessoRepository>();
    private readonly IUsuarioRepository _usuarios = erp.Obter<IUsuarioRepository>();

    /// <summary>Como PerfilAcessoViewModel.CriarNovoPerfil e SalvarAsync: todos os módulos do catálogo, código ao salvar.</summary>
    private async Task<PerfilAcesso> NovoPerfil(params string[] visualiza)
    {
        // Every profile gets a unique name, so NomeExiste in one test is never affected by
        // profiles left by other tests.
        var perfil = new PerfilAcesso { Id = Guid.NewGuid(), EmpresaId = erp.Empresa.Id, IsAtivo = true, Nome = Unico("Perfil") };
        foreach (var (modulo, icone, _) in ModulosCatalogo.Todos)
            perfil.Permissoes.Add(new PerfilPermissao { PerfilId = perfil.Id, Modulo = modulo, ModuloIcone = icone, PodeVisualizar = visualiza.Contains(modulo) });
        // The code is taken right before Inserir, after the permissions are built.
        perfil.Codigo = await _perfis.ObterProximoCodigo();
        await _perfis.Inserir(perfil);
        return perfil;
    }

    [Fact]
    public async Task Perfil_ComPermissoes_GravadoAlteradoEAplicadoNoLogin()
    {
        // Starting state: Clientes viewable only; Produtos is then granted view and include, and
        // the profile is deactivated before the single Atualizar.
        var perfil = await NovoPerfil("Clientes");
        var produtos = perfil.Permissoes.First(p => p.Modulo == "Produtos");
        produtos.PodeVisualizar = produtos.PodeIncluir = true;
        perfil.IsAtivo = false;
        await _perfis.Atualizar(perfil);

        var lido = (await _perfis.BuscarPorId(perfil.Id))!;
        // Status is never set by the test; reading back "inativo" shows that it follows IsAtivo =
        // false.
        Assert.Equal((perfil.Nome, "inativo", ModulosCatalogo.Todos.Count), (lido.Nome, lido.Status, lido.Permissoes.Count));
        var permissoes = erp.Obter<IPermissaoService>();
        // Permissions still load for an inactive profile. Expected: Clientes view yes, Produtos
        // view and include yes, Clientes include no (never granted), Fornecedores view no (not in
        // visualiza).
        await permissoes.CarregarAsync(perfil.Id);
        Assert.Equal((true, true, true, false, false), (permissoes.PodeVisualizar("Clientes"), permissoes.PodeVisualizar("Produtos"),
            permissoes.PodeIncluir("Produtos"), permissoes.PodeIncluir("Clientes"), permissoes.PodeVisualizar("Fornecedores")));
    }

    [Fact]
    public async Task Perfil_NomeRepetidoEExclusaoComUsuarioAtivo_Recusados()
    {
        var perfil = await NovoPerfil();
        // Name lookup ignores case (the lowercased name is found), and passing the profile's own
        // Id excludes it, so saving a profile under its current name is not flagged.
        Assert.True(await _perfis.NomeExiste(perfil.Nome.ToLowerInvariant()));
        Assert.False(await _perfis.NomeExiste(perfil.Nome, perfil.Id));

        var usuario = Usuario(erp, perfil.Id);
        await _usuarios.Inserir(usuario);
        Assert.True(await _perfis.PossuiUsuariosVinculados(perfil.Id));
        // ListarTodos reports the count of linked users per profile; here exactly the one just
        // inserted.
        Assert.Equal(1, Assert.Single(await _perfis.ListarTodos(), p => p.Id == perfil.Id).TotalUsuarios);

        usuario.Status = "inativo";
        await _usuarios.Atualizar(usuario);
        // Only active users block deletion: once the single linked user is inactive, the check is
        // false and Excluir goes through.
        Assert.False(await _perfis.PossuiUsuariosVinculados(perfil.Id));
        await _perfis.Excluir(perfil.Id);
        Assert.Null(await _perfis.BuscarPorId(perfil.Id));
    }

    [Fact]
    public async Task Usuario_IncluirEAlterar_LoginEmailECpfUnicos()
    {
        var perfil = await NovoPerfil();
        var usuario = Usuario(erp, perfil.Id);
        Assert.True(await _usuarios.Inserir(usuario));

        usuario.Cargo = "Vendedor";
        usuario.EhTecnico = true;
        Assert.True(await _usuarios.Atualizar(usuario));

        var lido = (await _usuarios.BuscarPorId(usuario.Id))!;
        Assert.Equal((usuario.Login, "Vendedor", true, perfil.Id, "ativo"), (lido.Login, lido.Cargo, lido.EhTecnico, lido.PerfilId!.Value, lido.Status));
        Assert.Contains(await _usuarios.ListarPorEmpresa(erp.Empresa.Id), u => u.Id == usuario.Id);
        // Without an Id each check finds the user; with the user's own Id all three are false,
        // which is how an edit keeps its own login, e-mail and CPF.
        Assert.Equal((true, true, true), (await _usuarios.LoginExiste(usuario.Login), await _usuarios.EmailExiste(usuario.Email), await _usuarios.CpfCnpjExiste(usuario.CpfCnpj)));
        Assert.Equal((false, false, false), (await _usuarios.LoginExiste(usuario.Login, usuario.Id),
            await _usuarios.EmailExiste(usuario.Email, usuario.Id), await _usuarios.CpfCnpjExiste(usuario.CpfCnpj, usuario.Id)));
    }

    [Fact]
    public async Task Usuario_StatusEExclusao_TecnicoComOrdemAbertaNaoSaiDoSistema()
    {
        var (tecnico, livre) = (Usuario(erp), Usuario(erp));
        await _usuarios.Inserir(tecnico);
        await _usuarios.Inserir(livre);
        // The service order is written as raw SQL with status 'em_execucao', the open state that
        // PossuiOrdemServicoAberta has to detect.
        await Sql(erp, "INSERT INTO ordens_servico (id, empresa_id, tecnico_id, status) VALUES (@Id, @E, @T, 'em_execucao')",
            new { Id = Guid.NewGuid(), E = erp.Empresa.Id, T = tecnico.Id });

        Assert.Equal((true, true), (await _usuarios.PossuiOrdemServicoAberta(tecnico.Id), await _usuarios.PossuiVinculos(tecnico.Id)));
        Assert.Equal((false, false), (await _usuarios.PossuiOrdemServicoAberta(livre.Id), await _usuarios.PossuiVinculos(livre.Id)));
        // Quem já tem registro no log do sistema também fica vinculado.
        var comLog = Usuario(erp);
        await _usuarios.Inserir(comLog);
        await erp.Obter<ILogSistemaRepository>().Inserir(new LogSistema { DataHora = DateTime.Now, EmpresaId = erp.Empresa.Id,
            UsuarioId = comLog.Id, UsuarioNome = comLog.Nome, Nivel = "INFO", Categoria = "Login", Acao = "Entrou no sistema" });
        Assert.True(await _usuarios.PossuiVinculos(comLog.Id));

        livre.Status = "inativo";
        await _usuarios.Atualizar(livre);
        // If BuscarPorId returned null, the pattern yields the default tuple (null, false, null)
        // and the assert fails instead of throwing.
        Assert.Equal(("inativo", false, "Inativo"), (await _usuarios.BuscarPorId(livre.Id)) is { } lido ? (lido.Status, lido.IsAtivo, lido.StatusTexto) : default);
        Assert.True(await _usuarios.ExcluirFisico(livre.Id));
        Assert.Null(await _usuarios.BuscarPorId(livre.Id));
    }

    [Fact]
    public async Task LimiteDeUsuarios_DaLicenca_RecusaQuandoAtingido()
    {
        var limite = erp.Obter<ILimiteUsuariosService>();
        var semRegistro = await limite.VerificarAsync(erp.Empresa.Id);
        // Before the test writes a limit, the service answers permitted with no limit.
        Assert.Equal((true, (int?)null), (semRegistro.Permitido, semRegistro.Limite));

        await _usuarios.Inserir(Usuario(erp));
        // Counted after inserting one user, so ativos is at least 1; that count becomes the limit
        // below.
        var ativos = await Valor<int>(erp, "SELECT COUNT(*) FROM usuarios WHERE empresa_id = @E AND status = 'ativo'", new { E = erp.Empresa.Id });
        // O limite vem da linha que LicencaService grava ao validar a licença; o teste grava só max_usuarios e a repõe.
        var existia = await Valor<bool>(erp, "SELECT to_regclass('public.licenca_status') IS NOT NULL");
        // Creates only the id and max_usuarios columns when the table is missing, enough for the
        // service to read the limit.
        await Sql(erp, "CREATE TABLE IF NOT EXISTS licenca_status (id integer PRIMARY KEY, max_usuarios integer)");
        var linha = await Valor<bool>(erp, "SELECT EXISTS (SELECT 1 FROM licenca_status WHERE id = 1)");
        var anterior = await Valor<int?>(erp, "SELECT max_usuarios FROM licenca_status WHERE id = 1");
        try
        {
            // Upsert on id 1 so it works whether or not the row existed. Example: 4 active users
            // and max 4 give Permitido false with both numbers 4.
            await Sql(erp, "INSERT INTO licenca_status (id, max_usuarios) VALUES (1, @M) ON CONFLICT (id) DO UPDATE SET max_usuarios = @M", new { M = ativos });
            Assert.Equal(new ResultadoLimiteUsuarios(false, ativos, ativos), await limite.VerificarAsync(erp.Empresa.Id));

            // With max = ativos + 1 (e.g. 5 for 4 users) there is room for one more.
            await Sql(erp, "UPDATE licenca_status SET max_usuarios = @M WHERE id = 1", new { M = ativos + 1 });
            Assert.True((await limite.VerificarAsync(erp.Empresa.Id)).Permitido);
        }
        finally
        {
            // Three restore paths: drop the table if the test created it, restore the previous
            // value if row 1 existed, otherwise delete only the row the test added.
            await Sql(erp, !existia ? "DROP TABLE licenca_status" : linha ? "UPDATE licenca_status SET max_usuarios = @M WHERE id = 1"
                : "DELETE FROM licenca_status WHERE id = 1", new { M = anterior });
        }
    }

    [Fact]
    public async Task ResetarSenha_GravaONovoHashEPedeTrocaNoProximoLogin()
    {
        var usuario = Usuario(erp);
        await _usuarios.Inserir(usuario);
        var auth = erp.Obter<IAuthService>();

        // "Senha@123" is the password CadastrosDados.Usuario hashes, so the last check proves the
        // old hash was replaced.
        Assert.True(await auth.ResetarSenhaAsync(usuario.Id, "Nova@2026"));

        var lido = (await _usuarios.BuscarPorId(usuario.Id))!;
        Assert.True(lido.DeveAlterarSenha);
        Assert.True(auth.VerifyPassword("Nova@2026", lido.Senha));
        Assert.False(auth.VerifyPassword("Senha@123", lido.Senha));
    }
}
