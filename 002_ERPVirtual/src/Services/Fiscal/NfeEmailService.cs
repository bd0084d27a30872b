/*
 * Emails an issued NF-e to one recipient, attaching its DANFE PDF and, when found, its XML file.
 * EnviarAsync checks the recipient and the company's SMTP settings from the configuration
 * repository. It then generates the PDF, looks up the XML by access key, fills in the subject and
 * body, and sends through SmtpClient. The outcome is logged and returned as a bool; no exception
 * leaves the method.
 */
using System.IO;
using System.Net;
using System.Net.Mail;
using System.Text;
using ERP.Virtual.Helpers;
using ERP.Virtual.Models.Cadastros;
using ERP.Virtual.Models.Fiscal;
using ERP.Virtual.Repositories.Configuracoes;
using ERP.Virtual.Services.Reports;
using Microsoft.Extensions.Logging;

namespace ERP.Virtual.Services.Fiscal;

public class NfeEmailService : INfeEmailService
{
    /// <summary>
    /// Source of the per-company SMTP settings and email templates.
    /// </summary>
    private readonly IConfiguracaoSistemaRepository _cfgRepo;
    private readonly ILogger<NfeEmailService> _logger;

    public NfeEmailService(IConfiguracaoSistemaRepository cfgRepo, ILogger<NfeEmailService> logger)
    {
        _cfgRepo = cfgRepo;
        _logger = logger;
    }

    public async Task<bool> EnviarAsync(NotaFiscal nf, Empresa empresa, string destinatario)
    {
        // A blank address returns false before any configuration lookup or PDF generation.
        if (string.IsNullOrWhiteSpace(destinatario))
        {
            _logger.LogWarning("NF-e {Numero}: destinatário vazio, envio ignorado.", nf.NumeroFormatado);
            return false;
        }

        var cfg = await _cfgRepo.ObterPorEmpresa(empresa.Id);
        // A missing settings row, or one not marked as configured, stops the send before anything
        // is generated.
        if (cfg == null || !cfg.SmtpConfigurado)
        {
            _logger.LogWarning("SMTP não configurado para empresa {Id}", empresa.Id);
            return false;
        }

        try
        {
            // 1. Gera o DANFE PDF
            string pdfPath = DanfePdfService.GerarPdf(nf, empresa);

            // 2. Tenta obter o XML autorizado (se existir)
            string? xmlPath = null;
            // Without an access key no XML lookup is attempted, and only the PDF can be attached.
            if (!string.IsNullOrWhiteSpace(nf.ChaveAcesso))
                xmlPath = AppFolders.FindXmlNFe(nf.ChaveAcesso);

            // 3. Prepara assunto e corpo
            string assunto = (cfg.NfeAssunto ?? "NF-e {numero} — {empresa}")
                .Replace("{numero}", nf.NumeroFormatado ?? string.Empty)
                .Replace("{empresa}", empresa.RazaoSocial ?? string.Empty);

            // The subject template has {numero} and {empresa} replaced: with number 123 and
            // company X, the default becomes "NF-e 123 — X". A custom body is used as stored, with
            // no such replacement.
            string corpoHtml = !string.IsNullOrWhiteSpace(cfg.NfeCorpoEmail)
                ? cfg.NfeCorpoEmail
                : MontarCorpoHtmlPadrao(nf, empresa);

            // 4. Monta a mensagem
            using var msg = new MailMessage
            {
                From = new MailAddress(cfg.SmtpRemetente, cfg.SmtpNomeRemetente ?? "ERP.Virtual"),
                Subject = assunto,
                Body = corpoHtml,
                IsBodyHtml = true,
                BodyEncoding = Encoding.UTF8,
                SubjectEncoding = Encoding.UTF8
            };
            // An invalid address throws here, reaches the catch and returns false.
            msg.To.Add(destinatario);

            // The PDF is attached only if a file exists at the path the generator returned.
            if (File.Exists(pdfPath))
                msg.Attachments.Add(new Attachment(pdfPath, "application/pdf"));
            // File.Exists returns false for a null path, so a missing XML simply leaves that
            // attachment out.
            if (File.Exists(xmlPath))
                msg.Attachments.Add(new Attachment(xmlPath, "application/xml"));

            // 5. Envia
            using var smtp = new SmtpClient(cfg.SmtpHost, cfg.SmtpPorta)
            {
                EnableSsl = cfg.SmtpUsaSsl,
                Credentials = new NetworkCredential(cfg.SmtpUsuario, cfg.SmtpSenha),
                DeliveryMethod = SmtpDeliveryMethod.Network,
                Timeout = 20000
            };
            // After sending completes or fails, the using declarations dispose the client and then
            // the message. Disposing the message also releases the attachment file handles.
            await smtp.SendMailAsync(msg);

            _logger.LogInformation("NF-e {Numero} enviada para {Email}", nf.NumeroFormatado, destinatario);
            return true;
        }
        catch (Exception ex)
        {
            // Any failure, from PDF generation through sending, is logged with its exception and
            // reported as false.
            _logger.LogError(ex, "Falha ao enviar NF-e {Numero} por e-mail", nf.NumeroFormatado);
            return false;
        }
    }

    /// <summary>
    /// Builds the fallback HTML body with inline styles. The date is formatted as dd/MM/yyyy, and
    /// the total uses N2, which applies the current culture's separators with two decimals.
    /// </summary>
    private static string MontarCorpoHtmlPadrao(NotaFiscal nf, Empresa empresa)
    {
        var sb = new StringBuilder();
        sb.Append("<div style='font-family:Segoe UI,Arial,sans-serif;max-width:600px;margin:0 auto;color:#2d3748'>");
        sb.Append("<div style='background:#4F46E5;padding:20px;text-align:center'>");
        sb.Append("<h2 style='color:#fff;margin:0'>Nota Fiscal Eletrônica</h2></div>");
        sb.Append("<div style='padding:24px;background:#f7fafc'>");
        sb.Append("<p>Prezado(a),</p>");
        sb.Append($"<p>Segue em anexo a NF-e <b>n° {nf.NumeroFormatado}</b> emitida por <b>{empresa.RazaoSocial}</b>.</p>");
        sb.Append("<table style='width:100%;border-collapse:collapse;margin:16px 0'>");
        sb.Append($"<tr><td style='padding:8px;border-bottom:1px solid #e2e8f0'>Número</td><td style='padding:8px;border-bottom:1px solid #e2e8f0;text-align:right'><b>{nf.NumeroFormatado}</b></td></tr>");
        sb.Append($"<tr><td style='padding:8px;border-bottom:1px solid #e2e8f0'>Série</td><td style='padding:8px;border-bottom:1px solid #e2e8f0;text-align:right'>{nf.Serie}</td></tr>");
        sb.Append($"<tr><td style='padding:8px;border-bottom:1px solid #e2e8f0'>Emissão</td><td style='padding:8px;border-bottom:1px solid #e2e8f0;text-align:right'>{nf.DataEmissao:dd/MM/yyyy}</td></tr>");
        sb.Append($"<tr><td style='padding:8px'>Valor Total</td><td style='padding:8px;text-align:right'><b>R$ {nf.ValorTotal:N2}</b></td></tr>");
        sb.Append("</table>");
        sb.Append("<p style='font-size:12px;color:#718096;margin-top:24px'>Os documentos (DANFE PDF e XML) estão em anexo.</p>");
        sb.Append("</div></div>");
        return sb.ToString();
    }
}
