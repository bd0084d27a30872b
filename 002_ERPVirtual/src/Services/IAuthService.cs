using ERP.Virtual.Models.Cadastros;

namespace ERP.Virtual.Services;

/// <summary>
/// Login and password handling for the desktop session; passwords are kept only as hashes.
/// </summary>
public interface IAuthService
{
    /// <summary>Tenta autenticar com login e senha.</summary>
    Task<AuthResult> LoginAsync(string login, string senha);

    /// <summary>Desloga o usuário atual.</summary>
    void Logout();

    /// <summary>Verifica se existe uma sessão ativa.</summary>
    bool IsAuthenticated { get; }

    /// <summary>Retorna o usuário logado (ou null).</summary>
    Usuario? CurrentUser { get; }

    /// <summary>Gera o hash da senha.</summary>
    string HashPassword(string password);

    /// <summary>Verifica se a senha corresponde ao hash.</summary>
    bool VerifyPassword(string password, string hash);

    /// <summary>Altera a senha do usuário logado.</summary>
    Task<bool> AlterarSenhaAsync(string novaSenha);

    /// <summary>Redefine a senha de outro usuário.</summary>
    Task<bool> ResetarSenhaAsync(Guid usuarioId, string novaSenha);

    /// <summary>Registra login bem-sucedido do usuário.</summary>
    Task RegistrarLoginSucessoAsync(Guid usuarioId);
}
