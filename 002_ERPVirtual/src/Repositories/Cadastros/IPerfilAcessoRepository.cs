/*
 * Declares asynchronous access-profile operations: lookup by Guid or name, a name check with an
 * optional id to ignore, the next int code, insert, update, delete, a linked-users check, and
 * reading or saving permissions.
 */
using ERP.Virtual.Models.Cadastros;

namespace ERP.Virtual.Repositories.Cadastros;

public interface IPerfilAcessoRepository
{
    Task<IEnumerable<PerfilAcesso>> ListarTodos();
    Task<PerfilAcesso?> BuscarPorId(Guid id);
    Task<PerfilAcesso?> BuscarPorNome(string nome);
    Task<bool> NomeExiste(string nome, Guid? ignorarId = null);
    Task<int> ObterProximoCodigo();

    Task Inserir(PerfilAcesso perfil);
    Task Atualizar(PerfilAcesso perfil);
    Task Excluir(Guid id);
    Task<bool> PossuiUsuariosVinculados(Guid id);

    Task<IEnumerable<PerfilPermissao>> ListarPermissoes(Guid perfilId);
    Task SalvarPermissoes(Guid perfilId, IEnumerable<PerfilPermissao> permissoes);
}
