/*
 * Declares sending HTML e-mail with optional attachments to several recipients, tagged with a send
 * type that defaults to "geral" and optional period and type fields.
 */
namespace ERP.Virtual.Services.Email;

public interface IEmailService
{
    /// <summary>
    /// Takes the SMTP settings explicitly.
    /// </summary>
    Task<EmailEnvioResultado> EnviarAsync(
        ConfiguracaoSmtp smtp,
        Guid empresaId,
        IEnumerable<string> destinatarios,
        string assunto,
        string corpoHtml,
        IEnumerable<string>? anexos = null,
        string tipoEnvio = "geral",
        string? usuario = null,
        int? periodoAno = null,
        int? periodoMes = null,
        string? tiposIncluidos = null);

    /// <summary>
    /// Has no SMTP parameter, leaving the settings to be resolved from the company id.
    /// </summary>
    Task<EmailEnvioResultado> EnviarPorEmpresaAsync(
        Guid empresaId,
        IEnumerable<string> destinatarios,
        string assunto,
        string corpoHtml,
        IEnumerable<string>? anexos = null,
        string tipoEnvio = "geral",
        string? usuario = null,
        int? periodoAno = null,
        int? periodoMes = null,
        string? tiposIncluidos = null);
}
