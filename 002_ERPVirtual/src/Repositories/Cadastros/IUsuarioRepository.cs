/*
 * Declares asynchronous user access: lookups by Guid, login or e-mail, duplicate checks, writes,
 * three delete variants, password changes, and login validation with failed-attempt and lock
 * tracking.
 */
using ERP.Virtual.Models.Cadastros;

namespace ERP.Virtual.Repositories.Cadastros;

public interface IUsuarioRepository
{
    Task<IEnumerable<Usuario>> ListarTodos();
    Task<IEnumerable<Usuario>> ListarPorEmpresa(Guid empresaId);
    Task<Usuario?> BuscarPorId(Guid id);
    Task<Usuario?> BuscarPorLogin(string login);
    Task<Usuario?> BuscarPorEmail(string email);
    /// <summary>
    /// The three duplicate checks share an optional excluirId that defaults to null.
    /// </summary>
    Task<bool> LoginExiste(string login, Guid? excluirId = null);
    Task<bool> EmailExiste(string email, Guid? excluirId = null);
    Task<bool> CpfCnpjExiste(string cpfCnpj, Guid? excluirId = null);
    Task<bool> Inserir(Usuario usuario);
    Task<bool> Atualizar(Usuario usuario);
    Task<bool> AtualizarSenha(Guid id, string novaSenhaHash);
    Task<bool> ResetarSenhaAdmin(Guid id, string novaSenhaHash);
    Task<bool> AtualizarDeveAlterarSenha(Guid id, bool deveAlterar);
    Task<bool> Excluir(Guid id);
    Task<bool> ExcluirPermanente(Guid id);
    Task<bool> ExcluirFisico(Guid id);
    Task<bool> PossuiVinculos(Guid id);
    Task<bool> PossuiOrdemServicoAberta(Guid id);
    /// <summary>
    /// Returns a nullable Usuario; failed attempts, successful logins and lock resets are separate
    /// calls that take the user's Guid.
    /// </summary>
    Task<Usuario?> ValidarLogin(string login, string senha);
    Task RegistrarTentativaFalhada(Guid usuarioId);
    Task RegistrarLoginSucesso(Guid usuarioId);
    Task ResetarBloqueio(Guid usuarioId);
}
