/*
 * Sends HTML email over SMTP with optional file attachments and records each attempt in the send
 * log. EnviarPorEmpresaAsync loads the company's stored configuration, rejects a missing or
 * unconfigured one, and otherwise maps it to ConfiguracaoSmtp and delegates to EnviarAsync.
 * EnviarAsync checks the recipients, then the settings, builds and sends the message, and turns
 * any exception into a failed result, so callers receive results instead of exceptions. Every exit
 * path of both public methods passes its result to RegistrarLogAsync before returning.
 */
using ERP.Virtual.Models.Configuracoes;
using ERP.Virtual.Repositories.Configuracoes;
using Microsoft.Extensions.Logging;
using System.IO;
using System.Net;
using System.Net.Mail;

namespace ERP.Virtual.Services.Email;

public class EmailService : IEmailService
{
    private readonly IConfiguracaoSistemaRepository _cfgRepo;
    private readonly IEmailEnvioLogRepository _logRepo;
    private readonly ILogger<EmailService> _logger;

    public EmailService(IConfiguracaoSistemaRepository cfgRepo, IEmailEnvioLogRepository logRepo,
        ILogger<EmailService> logger)
    {
        _cfgRepo = cfgRepo;
        _logRepo = logRepo;
        _logger = logger;
    }

    public async Task<EmailEnvioResultado> EnviarPorEmpresaAsync(Guid empresaId,
        IEnumerable<string> destinatarios, string assunto, string corpoHtml,
        IEnumerable<string> anexos = null, string tipoEnvio = "geral",
        string usuario = null, int? periodoAno = null, int? periodoMes = null, string tiposIncluidos = null)
    {
        var cfg = await _cfgRepo.ObterPorEmpresa(empresaId);
        // This checks the stored SmtpConfigurado flag. EnviarAsync then checks EstaConfigurado
        // again on the mapped settings.
        if (cfg == null || !cfg.SmtpConfigurado)
        {
            var nao = new EmailEnvioResultado
            {
                Sucesso = false,
                MensagemErro = "SMTP não configurado para esta empresa."
            };
            await RegistrarLogAsync(empresaId, destinatarios, assunto, tipoEnvio, nao, usuario, anexos, periodoAno, periodoMes, tiposIncluidos);
            return nao;
        }

        return await EnviarAsync(ConfiguracaoSmtp.DeConfiguracaoSistema(cfg), empresaId,
            destinatarios, assunto, corpoHtml, anexos, tipoEnvio, usuario, periodoAno, periodoMes, tiposIncluidos);
    }

    public async Task<EmailEnvioResultado> EnviarAsync(ConfiguracaoSmtp smtp, Guid empresaId,
        IEnumerable<string> destinatarios, string assunto, string corpoHtml,
        IEnumerable<string> anexos = null, string tipoEnvio = "geral",
        string usuario = null, int? periodoAno = null, int? periodoMes = null, string tiposIncluidos = null)
    {
        var listaDestinatarios = destinatarios?.Where(d => !string.IsNullOrWhiteSpace(d)).ToList() ?? new List<string>();

        EmailEnvioResultado resultado;
        // Recipients are checked before the SMTP settings, so when both are missing the error
        // message is about recipients.
        if (listaDestinatarios.Count == 0)
        {
            resultado = new EmailEnvioResultado { Sucesso = false, MensagemErro = "Nenhum destinatário informado." };
            await RegistrarLogAsync(empresaId, listaDestinatarios, assunto, tipoEnvio, resultado, usuario, anexos, periodoAno, periodoMes, tiposIncluidos);
            return resultado;
        }

        if (!smtp.EstaConfigurado)
        {
            resultado = new EmailEnvioResultado
            {
                Sucesso = false,
                MensagemErro = "Configuração SMTP incompleta (servidor, usuário ou remetente em branco)."
            };
            await RegistrarLogAsync(empresaId, listaDestinatarios, assunto, tipoEnvio, resultado, usuario, anexos, periodoAno, periodoMes, tiposIncluidos);
            return resultado;
        }

        try
        {
            // A null sender name falls back to "ERP.Virtual". Invalid addresses throw inside the
            // try block and end as a failed result.
            using var msg = new MailMessage
            {
                From = new MailAddress(smtp.Remetente, smtp.NomeRemetente ?? "ERP.Virtual"),
                Subject = assunto,
                Body = corpoHtml,
                IsBodyHtml = true,
                BodyEncoding = System.Text.Encoding.UTF8,
                SubjectEncoding = System.Text.Encoding.UTF8
            };
            foreach (var d in listaDestinatarios)
                msg.To.Add(d);

            foreach (var anexo in anexos ?? Enumerable.Empty<string>())
            {
                // A missing file is skipped with a warning and the email still goes out. The log
                // entry still records every given path.
                if (File.Exists(anexo))
                    msg.Attachments.Add(new Attachment(anexo));
                else
                    _logger.LogWarning("Anexo não encontrado, ignorado: {Caminho}", anexo);
            }

            // The timeout is 20000 ms, which is 20 seconds.
            using var client = new SmtpClient(smtp.Host, smtp.Porta)
            {
                EnableSsl = smtp.UsaSsl,
                Credentials = new NetworkCredential(smtp.Usuario, smtp.Senha),
                DeliveryMethod = SmtpDeliveryMethod.Network,
                Timeout = 20000
            };

            await client.SendMailAsync(msg);

            resultado = new EmailEnvioResultado { Sucesso = true };
            // The log entry is written only after SendMailAsync completes, so a success entry
            // means the server accepted the message.
            await RegistrarLogAsync(empresaId, listaDestinatarios, assunto, tipoEnvio, resultado, usuario, anexos, periodoAno, periodoMes, tiposIncluidos);
            _logger.LogInformation("E-mail ({Tipo}) enviado para {Destinatarios}", tipoEnvio, string.Join("; ", listaDestinatarios));

            return resultado;
        }
        catch (Exception ex)
        {
            // Any exception's message becomes MensagemErro, and the failure is logged instead of
            // rethrown.
            resultado = new EmailEnvioResultado { Sucesso = false, MensagemErro = ex.Message };
            await RegistrarLogAsync(empresaId, listaDestinatarios, assunto, tipoEnvio, resultado, usuario, anexos, periodoAno, periodoMes, tiposIncluidos);
            _logger.LogError(ex, "Falha ao enviar e-mail ({Tipo}) para {Destinatarios}", tipoEnvio, string.Join("; ", listaDestinatarios));

            return resultado;
        }
    }

    /// Registra o envio no log; nunca lança exceção (a falha de log não deve cancelar o envio).
    private async Task RegistrarLogAsync(Guid empresaId, IEnumerable<string> destinatarios,
        string assunto, string tipoEnvio, EmailEnvioResultado resultado, string usuario,
        IEnumerable<string> anexos, int? periodoAno, int? periodoMes, string tiposIncluidos)
    {
        if (empresaId == Guid.Empty)
            return;

        try
        {
            // Attachment paths are matched by extension without regard to case, and the first
            // match wins. For example, ["x.ZIP", "y.pdf"] gives CaminhoZip "x.ZIP" and CaminhoPdf
            // "y.pdf".
            var anexosLista = anexos?.ToList() ?? new List<string>();
            // DataHora is the local time. ObterUltimoEnvioComSucessoAsync orders entries by it to
            // find the latest successful send.
            await _logRepo.RegistrarAsync(new EmailEnvioLog
            {
                EmpresaId = empresaId,
                DataHora = DateTime.Now,
                Destinatarios = string.Join("; ", destinatarios),
                Assunto = assunto,
                TipoEnvio = tipoEnvio,
                Sucesso = resultado.Sucesso,
                MensagemErro = resultado.MensagemErro,
                CriadoPor = usuario,
                PeriodoAno = periodoAno,
                PeriodoMes = periodoMes,
                TiposIncluidos = tiposIncluidos,
                CaminhoZip = anexosLista.FirstOrDefault(a => a.EndsWith(".zip", StringComparison.OrdinalIgnoreCase)),
                CaminhoPdf = anexosLista.FirstOrDefault(a => a.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase))
            });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Falha ao registrar log de envio de e-mail");
        }
    }
}
