/*
 * Records e-mail send log entries and lists them per company, by send type, or by year and month.
 */
using ERP.Virtual.Models.Configuracoes;

namespace ERP.Virtual.Repositories.Configuracoes;

public interface IEmailEnvioLogRepository
{
    Task RegistrarAsync(EmailEnvioLog log);

    /// <summary>
    /// Both count-limited listings default limite to 50.
    /// </summary>
    Task<IEnumerable<EmailEnvioLog>> ListarPorEmpresaAsync(Guid empresaId, int limite = 50);
    Task<IEnumerable<EmailEnvioLog>> ListarPorEmpresaETipoAsync(Guid empresaId, string tipoEnvio, int limite = 50);
    Task<IEnumerable<EmailEnvioLog>> ListarPorPeriodoAsync(Guid empresaId, string tipoEnvio, int ano, int mes);
}
