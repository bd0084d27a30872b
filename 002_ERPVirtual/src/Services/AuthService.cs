/*
 * Authenticates a user against the user repository and keeps the logged-in user both in this
 * service and in App.UsuarioLogado. LoginAsync checks the input, then checks whether the account
 * is blocked, inactive, or has the wrong password, and returns an AuthResult instead of throwing.
 * On a full success it upgrades a plain-text stored password to BCrypt, records the login and
 * loads the profile's permissions. Logout clears all three pieces of state. Password change and
 * admin reset both store BCrypt hashes built by HashPassword.
 */
using ERP.Virtual.Models.Cadastros;
using ERP.Virtual.Repositories.Cadastros;

namespace ERP.Virtual.Services;

/// <summary>
/// Result of a login attempt. Fail results carry only a message, Ok results carry the user, and
/// OkRequiresPasswordChange carries both plus the flag.
/// </summary>
public class AuthResult
{
    public bool Success { get; set; }
    public string? Message { get; set; }
    public Usuario? User { get; set; }
    public bool RequiresPasswordChange { get; set; }

    public static AuthResult Ok(Usuario user) => new() { Success = true, User = user };
    public static AuthResult OkRequiresPasswordChange(Usuario user) => new()
    {
        Success = true,
        User = user,
        RequiresPasswordChange = true,
        Message = "Você deve alterar sua senha."
    };
    public static AuthResult Fail(string message) => new() { Success = false, Message = message };
}

public class AuthService : IAuthService
{
    private readonly IUsuarioRepository _repository;
    private readonly IPermissaoService  _permissoes;
    /// <summary>
    /// Null means nobody is logged in, and IsAuthenticated is derived from it. It is set together
    /// with App.UsuarioLogado and cleared with it in Logout.
    /// </summary>
    private Usuario? _currentUser;

    public AuthService(IUsuarioRepository repository, IPermissaoService permissoes)
    {
        _repository = repository;
        _permissoes = permissoes;
    }

    public bool       IsAuthenticated => _currentUser != null;
    public Usuario?   CurrentUser     => _currentUser;

    public async Task<AuthResult> LoginAsync(string login, string senha)
    {
        if (string.IsNullOrWhiteSpace(login))
            return AuthResult.Fail("Informe o usuário.");

        if (string.IsNullOrWhiteSpace(senha))
            return AuthResult.Fail("Informe a senha.");

        try
        {
            // Any exception from here to the end is turned into a Fail result, so callers never
            // see a database exception.
            var usuario = await _repository.BuscarPorLogin(login);

            if (usuario == null)
                return AuthResult.Fail("Usuário ou senha incorretos.");

            if (usuario.EstaBloqueado)
            {
                // BloqueadoAte is assumed to have a value whenever EstaBloqueado is true.
                var tempoRestante = usuario.BloqueadoAte!.Value - DateTime.Now;
                var minutos = tempoRestante.Minutes;
                return AuthResult.Fail($"Usuário bloqueado. Tente novamente em {minutos} minutos.");
            }

            if (usuario.Status?.ToLower() == "inativo")
                return AuthResult.Fail("Usuário inativo. Entre em contato com o administrador.");

            // Verificar senha — BCrypt ou texto simples (compatibilidade com Firebird)
            if (!VerifyPassword(senha, usuario.Senha))
            {
                await _repository.RegistrarTentativaFalhada(usuario.Id);
                // The counter is read from the user loaded before the failure was recorded, so
                // adding one gives the count including this attempt. For example, 4 earlier
                // failures give 5, which returns the blocked message instead of "5 de 5".
                var tentativas = usuario.TentativasLogin + 1;
                if (tentativas >= 5)
                    return AuthResult.Fail("Usuário bloqueado por excesso de tentativas. Tente novamente em 30 minutos.");
                return AuthResult.Fail($"Usuário ou senha incorretos. Tentativa {tentativas} de 5.");
            }

            // Verificar se deve alterar senha
            if (usuario.DeveAlterarSenha)
            {
                // Não finaliza login ainda
                _currentUser = usuario;
                // Only the user is stored on this path. The success record, the hash upgrade and
                // permission loading are all skipped.
                App.UsuarioLogado = usuario;
                return AuthResult.OkRequiresPasswordChange(usuario);
            }

            // Login normal — senha legada em texto simples passa a ser gravada com BCrypt
            await AtualizarHashLegadoAsync(usuario, senha);

            // Runs after the hash upgrade, so the login is recorded even when that upgrade
            // silently failed.
            await _repository.RegistrarLoginSucesso(usuario.Id);
            _currentUser = usuario;
            App.UsuarioLogado = usuario;

            // UC07-A: carregar permissões do perfil antes de entregar controle à UI.
            // PerfilId null → PermissaoService permanece vazio.
            if (usuario.PerfilId.HasValue)
                await _permissoes.CarregarAsync(usuario.PerfilId.Value);
            else
                _permissoes.Limpar();

            return AuthResult.Ok(usuario);
        }
        catch (Exception ex)
        {
            return AuthResult.Fail($"Erro ao conectar no banco de dados: {ex.Message}");
        }
    }

    public async Task RegistrarLoginSucessoAsync(Guid usuarioId)
    {
        await _repository.RegistrarLoginSucesso(usuarioId);
    }

    /// <summary>
    /// Stored values starting with "$2" are BCrypt hashes and are left alone. Anything else is
    /// treated as a plain-text password and rehashed with the password the user just typed, which
    /// has already been verified.
    /// </summary>
    private async Task AtualizarHashLegadoAsync(Usuario usuario, string senha)
    {
        if (usuario.Senha != null && usuario.Senha.StartsWith("$2"))
            return;

        try
        {
            var senhaHash = HashPassword(senha);
            // The in-memory user only receives the new hash when the repository reports that the
            // update succeeded.
            if (await _repository.AtualizarSenha(usuario.Id, senhaHash))
                usuario.Senha = senhaHash;
        }
        catch
        {
            // Mantém o login; a conversão é refeita no próximo acesso.
        }
    }

    public void Logout()
    {
        _permissoes.Limpar();   // UC07-A: remover permissões em memória ao sair
        _currentUser = null;
        App.UsuarioLogado = null;
    }

    /// <summary>
    /// Work factor 12 with enhanced entropy off. VerifyPassword passes the same false flag, so it
    /// can check these hashes.
    /// </summary>
    public string HashPassword(string password)
        => BCrypt.Net.BCrypt.HashPassword(password, 12, false);

    public bool VerifyPassword(string password, string hash)
    {
        try
        {
            // Values without the BCrypt prefix are compared as plain text, matching the legacy
            // storage that AtualizarHashLegadoAsync converts.
            if (!hash.StartsWith("$2"))
                return password == hash; // compatibilidade Firebird legado

            return BCrypt.Net.BCrypt.Verify(password, hash, false,
                BCrypt.Net.HashType.SHA384);
        }
        catch
        {
            return password == hash;
        }
    }

    public async Task<bool> AlterarSenhaAsync(string novaSenha)
    {
        // Works only for the user held by this service, so it needs a prior LoginAsync. Without
        // one it returns false.
        if (_currentUser == null) return false;
        var senhaHash = HashPassword(novaSenha);
        var ok = await _repository.AtualizarSenha(_currentUser.Id, senhaHash);
        if (ok)
        {
            _currentUser.Senha = senhaHash;
            _currentUser.DeveAlterarSenha = false;
        }
        return ok;
    }

    /// <summary>
    /// Resets any user by id and leaves _currentUser untouched.
    /// </summary>
    public async Task<bool> ResetarSenhaAsync(Guid usuarioId, string novaSenha)
    {
        var senhaHash = HashPassword(novaSenha);
        return await _repository.ResetarSenhaAdmin(usuarioId, senhaHash);
    }
}
