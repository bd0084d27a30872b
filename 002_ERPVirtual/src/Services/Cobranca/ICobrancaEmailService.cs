/*
 * Declares sending one charge by e-mail and testing SMTP with a given configuration, each
 * reporting success as a bool.
 */
using ERP.Virtual.Models.Cobranca;

namespace ERP.Virtual.Services.Cobranca;

public interface ICobrancaEmailService
{
    Task<bool> EnviarCobrancaAsync(Models.Cobranca.Cobranca cobranca, string? usuario = null);
    Task<bool> TestarSmtpAsync(CobrancaConfig cfg, string destinoTeste);
}
