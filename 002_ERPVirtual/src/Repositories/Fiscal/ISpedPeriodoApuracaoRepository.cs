/*
 * Storage for SPED assessment periods, looked up by company, year and month. A period is opened
 * with a presentation profile and closed by recording who closed it.
 */
using ERP.Virtual.Models.Fiscal.Sped;

namespace ERP.Virtual.Repositories.Fiscal;

public interface ISpedPeriodoApuracaoRepository
{
    Task<IEnumerable<SpedPeriodoApuracao>> ListarPorEmpresa(Guid empresaId);
    Task<SpedPeriodoApuracao?> ObterPorId(Guid id);
    Task<SpedPeriodoApuracao?> ObterPorCompetencia(Guid empresaId, int ano, int mes);

    /// <summary>
    /// Cria (se não existir) e abre o período.
    /// </summary>
    Task<SpedPeriodoApuracao> AbrirPeriodo(Guid empresaId, int ano, int mes, PerfilApresentacaoSped perfil);
    Task FecharPeriodo(Guid id, string fechadoPor);
}
