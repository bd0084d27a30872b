/*
 * Gives asynchronous service access by company or Guid; each write, status change and physical
 * delete returns a bool, with a separate link check.
 */
using ERP.Virtual.Models.Cadastros;

namespace ERP.Virtual.Repositories.Cadastros;

public interface IServicoRepository
{
    Task<IEnumerable<Servico>> ListarPorEmpresa(Guid empresaId);
    Task<IEnumerable<Servico>> ListarAtivos(Guid empresaId);
    Task<Servico?> BuscarPorId(Guid id);
    Task<bool> Inserir(Servico servico);
    Task<bool> Atualizar(Servico servico);
    Task<bool> AlterarStatus(Guid id, bool ativo);
    Task<bool> PossuiVinculos(Guid id);
    Task<bool> ExcluirFisico(Guid id);
}
