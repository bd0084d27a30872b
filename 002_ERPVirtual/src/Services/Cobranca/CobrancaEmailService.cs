/*
 * Sends billing notices by e-mail over SMTP with per-company settings, and can also check those
 * settings with a test message. EnviarCobrancaAsync loads the company configuration, builds the
 * HTML body through MontarCorpoHtml, sends it and records the outcome as an event on the charge.
 * TestarSmtpAsync takes a configuration object directly and records nothing. Both methods catch
 * every exception and return false, so callers only ever see a bool.
 */
using System;
using System.Text;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using ERP.Virtual.Models.Cobranca;
using ERP.Virtual.Repositories.Cobranca;
using System.Net;
using System.Net.Mail;

namespace ERP.Virtual.Services.Cobranca
{
    public class CobrancaEmailService : ICobrancaEmailService
    {
        private readonly ICobrancaConfigRepository _repoCfg;
        private readonly ICobrancaRepository       _repo;
        private readonly ILogger<CobrancaEmailService> _logger;

        public CobrancaEmailService(
            ICobrancaConfigRepository repoCfg,
            ICobrancaRepository       repo,
            ILogger<CobrancaEmailService> logger)
        {
            _repoCfg = repoCfg;
            _repo    = repo;
            _logger  = logger;
        }

        /// <summary>
        /// Returns true only after the server accepted the message and the "email_enviado" event
        /// was stored. A missing client address or unconfigured SMTP returns false and writes no
        /// event. A send error returns false and stores "email_falhou".
        /// </summary>
        public async Task<bool> EnviarCobrancaAsync(Models.Cobranca.Cobranca cobranca, string usuario = null)
        {
            if (string.IsNullOrWhiteSpace(cobranca.ClienteEmail))
            {
                _logger.LogWarning("Cobrança {Id} sem e-mail do cliente — envio ignorado", cobranca.Id);
                return false;
            }

            // Sender, server and credentials come from the charge's EmpresaId, not from the
            // caller.
            var cfg = await _repoCfg.BuscarPorEmpresa(cobranca.EmpresaId);
            if (cfg == null || !cfg.SmtpConfigurado)
            {
                _logger.LogWarning("SMTP não configurado para empresa {Emp}", cobranca.EmpresaId);
                return false;
            }

            // Building addresses, sending and storing the success event all sit inside this block.
            // An invalid sender or recipient address, a refused connection or a failing event
            // insert therefore all end in the catch branch below.
            try
            {
                // The display name falls back to "ERP.Virtual". UTF-8 is set on subject and body
                // so accented Portuguese text survives.
                using var msg = new MailMessage
                {
                    From       = new MailAddress(cfg.SmtpRemetenteEmail, cfg.SmtpRemetenteNome ?? "ERP.Virtual"),
                    Subject    = $"Cobrança disponível — {cobranca.Descricao}",
                    Body       = MontarCorpoHtml(cobranca),
                    IsBodyHtml = true,
                    BodyEncoding    = System.Text.Encoding.UTF8,
                    SubjectEncoding = System.Text.Encoding.UTF8
                };
                msg.To.Add(cobranca.ClienteEmail);

                using var smtp = new SmtpClient(cfg.SmtpServidor, cfg.SmtpPorta)
                {
                    EnableSsl             = cfg.SmtpUsarSsl,
                    Credentials           = new NetworkCredential(cfg.SmtpUsuario, cfg.SmtpSenha),
                    DeliveryMethod        = SmtpDeliveryMethod.Network,
                    Timeout               = 20000
                };

                // The success event is written only after this await completes, so a stored
                // "email_enviado" means the server took the message.
                await smtp.SendMailAsync(msg);

                await _repo.InserirEvento(new CobrancaEvento
                {
                    CobrancaId = cobranca.Id,
                    Tipo       = "email_enviado",
                    Descricao  = $"E-mail enviado para {cobranca.ClienteEmail}",
                    Origem     = "sistema",
                    Usuario    = usuario
                });

                _logger.LogInformation("E-mail de cobrança {Id} enviado para {Email}",
                    cobranca.Id, cobranca.ClienteEmail);
                return true;
            }
            catch (Exception ex)
            {
                // The exception message goes into the event description, so the reason shows in
                // the charge history and not only in the log.
                _logger.LogError(ex, "Falha ao enviar e-mail de cobrança {Id}", cobranca.Id);
                await _repo.InserirEvento(new CobrancaEvento
                {
                    CobrancaId = cobranca.Id,
                    Tipo       = "email_falhou",
                    Descricao  = $"Falha no envio: {ex.Message}",
                    Origem     = "sistema",
                    Usuario    = usuario
                });
                return false;
            }
        }

        /// <summary>
        /// Sends a fixed test message to destinoTeste using the given configuration, which does not
        /// need to be saved yet. Returns false when the configuration is flagged incomplete
        /// (without logging) or when sending throws.
        /// </summary>
        public async Task<bool> TestarSmtpAsync(
            Models.Cobranca.CobrancaConfig cfg, string destinoTeste)
        {
            if (!cfg.SmtpConfigurado) return false;
            try
            {
                using var msg = new MailMessage
                {
                    From    = new MailAddress(cfg.SmtpRemetenteEmail, cfg.SmtpRemetenteNome ?? "ERP.Virtual"),
                    Subject = "Teste de configuração SMTP — ERP.Virtual",
                    Body    = "<p>Se você recebeu este e-mail, sua configuração SMTP está correta. ✅</p>",
                    IsBodyHtml = true
                };
                msg.To.Add(destinoTeste);

                using var smtp = new SmtpClient(cfg.SmtpServidor, cfg.SmtpPorta)
                {
                    EnableSsl   = cfg.SmtpUsarSsl,
                    Credentials = new NetworkCredential(cfg.SmtpUsuario, cfg.SmtpSenha),
                    Timeout     = 20000
                };

                await smtp.SendMailAsync(msg);
                return true;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Teste de SMTP falhou");
                return false;
            }
        }

        /// <summary>
        /// Builds inline-styled HTML: a header, a greeting, a table with amount, due date and
        /// payment method, optional payment blocks, and a footer. Text taken from the charge goes
        /// through WebUtility.HtmlEncode, so a name containing &lt; or &amp; renders as text.
        /// </summary>
        private static string MontarCorpoHtml(Models.Cobranca.Cobranca c)
        {
            var sb = new System.Text.StringBuilder();
            sb.Append($"<div style='font-family:Segoe UI,Arial,sans-serif;max-width:560px;margin:0 auto;color:#2d3748'>");
            sb.Append($"<div style='background:#B91C1C;padding:20px;text-align:center'>");
            sb.Append($"<h2 style='color:#fff;margin:0'>Cobrança disponível</h2></div>");
            sb.Append($"<div style='padding:24px;background:#f7fafc'>");
            sb.Append($"<p>Olá, <b>{WebUtility.HtmlEncode(c.ClienteNome)}</b>!</p>");
            sb.Append($"<p>Sua cobrança referente a <b>{WebUtility.HtmlEncode(c.Descricao)}</b> está disponível para pagamento.</p>");
            sb.Append($"<table style='width:100%;border-collapse:collapse;margin:16px 0'>");
            // N2 gives two decimals with current-culture separators: 1234.5 becomes "1,234.50"
            // under an English culture and "1.234,50" under a Brazilian one. "R$ " is fixed text.
            sb.Append($"<tr><td style='padding:8px;border-bottom:1px solid #e2e8f0'>Valor</td>" +
                      $"<td style='padding:8px;border-bottom:1px solid #e2e8f0;text-align:right'><b>R$ {c.ValorTotal:N2}</b></td></tr>");
            sb.Append($"<tr><td style='padding:8px;border-bottom:1px solid #e2e8f0'>Vencimento</td>" +
                      $"<td style='padding:8px;border-bottom:1px solid #e2e8f0;text-align:right'>{c.DataVencimento:dd/MM/yyyy}</td></tr>");
            sb.Append($"<tr><td style='padding:8px;border-bottom:1px solid #e2e8f0'>Forma de pagamento</td>" +
                      $"<td style='padding:8px;border-bottom:1px solid #e2e8f0;text-align:right'>{WebUtility.HtmlEncode(c.FormaPagamentoExibicao)}</td></tr>");
            sb.Append("</table>");

            // Each optional block appears only when its value is non-empty: the invoice button,
            // the PIX copy-and-paste code, then the bank slip link.
            if (!string.IsNullOrEmpty(c.AsaasInvoiceUrl))
                sb.Append($@"<div style='text-align:center;margin:20px 0'>
                    <a href='{WebUtility.HtmlEncode(c.AsaasInvoiceUrl)}'
                       style='background:#B91C1C;color:#fff;padding:12px 32px;border-radius:6px;
                              text-decoration:none;display:inline-block;font-weight:bold'>
                       Acessar fatura e pagar</a></div>");

            if (!string.IsNullOrEmpty(c.PixQrCode))
            {
                sb.Append("<div style='background:#fff;border:1px solid #e2e8f0;border-radius:6px;padding:14px;margin:16px 0'>");
                sb.Append("<p style='margin:0 0 8px;font-weight:bold'>PIX copia e cola:</p>");
                sb.Append($"<p style='font-family:monospace;font-size:11px;word-break:break-all;\n" +
                          $"                             background:#f0f4f8;padding:8px;border-radius:4px;margin:0'>{WebUtility.HtmlEncode(c.PixQrCode)}</p></div>");
            }

            if (!string.IsNullOrEmpty(c.AsaasBankSlipUrl))
                sb.Append($"<p style='text-align:center'>\n                    <a href='{WebUtility.HtmlEncode(c.AsaasBankSlipUrl)}' style='color:#B91C1C'>Baixar boleto em PDF</a></p>");

            sb.Append("<p style='font-size:12px;color:#718096;margin-top:24px'>\n                Este é um e-mail automático. Em caso de dúvidas, entre em contato com a empresa emissora.</p>");
            sb.Append("</div></div>");
            return sb.ToString();
        }
    }
}
