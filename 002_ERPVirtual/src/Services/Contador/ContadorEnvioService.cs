/*
 * Builds and sends a company's monthly package for its accountant: the compiled XML zip and a
 * sales report PDF, both attached to one HTML email. EnviarAsync looks up the company's accountant
 * addresses, compiles the XMLs, builds the report and PDF, copies both files into a folder for the
 * company and period, and passes everything to the email service. Every send is tagged with
 * TipoEnvioContadorMensal. The log queries filter on that same tag, which is how they return the
 * last successful send and the history. PreVisualizarAsync builds the same XML and report data but
 * creates no PDF, copies nothing and sends nothing.
 */
using System.IO;
using System.Net;
using System.Text;
using ERP.Virtual.Helpers;
using ERP.Virtual.Models.Configuracoes;
using ERP.Virtual.Models.Contador;
using ERP.Virtual.Repositories.Cadastros;
using ERP.Virtual.Repositories.Configuracoes;
using ERP.Virtual.Services.Email;
using ERP.Virtual.Services.Reports;

namespace ERP.Virtual.Services.Contador;

public class ContadorEnvioService : IContadorEnvioService
{
    /// <summary>
    /// The same tag is written when sending and used as a filter when reading logs, so changing it
    /// hides earlier log entries from both queries.
    /// </summary>
    public const string TipoEnvioContadorMensal = "contador_mensal";

    private readonly IXmlCompiladorContadorService _xmlService;
    private readonly IRelatorioVendasContadorService _relatorioService;
    private readonly IEmpresaRepository _empresaRepo;
    private readonly IEmailService _emailService;
    private readonly IEmailEnvioLogRepository _logRepo;

    public ContadorEnvioService(IXmlCompiladorContadorService xmlService,
        IRelatorioVendasContadorService relatorioService, IEmpresaRepository empresaRepo,
        IEmailService emailService, IEmailEnvioLogRepository logRepo)
    {
        _xmlService = xmlService;
        _relatorioService = relatorioService;
        _empresaRepo = empresaRepo;
        _emailService = emailService;
        _logRepo = logRepo;
    }

    public async Task<ResultadoPreviewContador> PreVisualizarAsync(Guid empresaId, int ano, int mes,
        IEnumerable<TipoDocumentoContador> tipos)
    {
        // Duplicate types are dropped before compiling, so a request of A, A, B compiles A and B
        // once each.
        var listaTipos = tipos.Distinct().ToList();
        var xml = await _xmlService.CompilarAsync(empresaId, ano, mes, listaTipos);
        var relatorio = await _relatorioService.MontarDadosAsync(empresaId, ano, mes);
        return new ResultadoPreviewContador { Xml = xml, Relatorio = relatorio };
    }

    public async Task<ResultadoEnvioContador> EnviarAsync(Guid empresaId, int ano, int mes,
        IEnumerable<TipoDocumentoContador> tipos, string usuario)
    {
        var tiposLista = tipos.Distinct().ToList();

        // 1) Empresa + destinatários
        var empresa = await _empresaRepo.BuscarPorId(empresaId)
            ?? throw new InvalidOperationException("Empresa não encontrada.");

        // Blank addresses are skipped. If both are blank, the method returns before any
        // compilation, file copy or email call, so no send log is written.
        var destinatarios = new List<string>();
        if (!string.IsNullOrWhiteSpace(empresa.ContadorEmail)) destinatarios.Add(empresa.ContadorEmail);
        if (!string.IsNullOrWhiteSpace(empresa.ContadorEmailCopia)) destinatarios.Add(empresa.ContadorEmailCopia);

        if (destinatarios.Count == 0)
            return new ResultadoEnvioContador
            {
                Sucesso = false,
                MensagemErro = "Nenhum e-mail de contador cadastrado para esta empresa. Configure em Empresas → aba Contador."
            };

        // 2) Artefatos
        var xmlResultado = await _xmlService.CompilarAsync(empresaId, ano, mes, tiposLista);
        var relatorio = await _relatorioService.MontarDadosAsync(empresaId, ano, mes);
        // The PDF is built from the same report object that fills the email body, so the figures
        // in the body and in the PDF match.
        var caminhoPdf = RelatorioVendasContadorPdfService.GerarPdf(relatorio);

        // 3) Persiste artefatos em pasta estável
        var pastaPersistente = AppFolders.ContadorEnvios(empresaId, ano, mes);
        // Only the file names of the generated zip and PDF are kept and placed under the period
        // folder. A resend for the same period therefore targets the same names.
        var caminhoZipPersistente = Path.Combine(pastaPersistente, Path.GetFileName(xmlResultado.CaminhoZip));
        var caminhoPdfPersistente = Path.Combine(pastaPersistente, Path.GetFileName(caminhoPdf));
        // The copies run before sending, so the attachments and the returned paths point to the
        // period folder. If a copy throws, the exception propagates and no email is sent or
        // logged.
        File.Copy(xmlResultado.CaminhoZip, caminhoZipPersistente, overwrite: true);
        File.Copy(caminhoPdf, caminhoPdfPersistente, overwrite: true);

        // 4) Envia
        var assunto = $"Documentos fiscais — {empresa.RazaoSocial} — {mes:D2}/{ano}";
        var corpo = MontarCorpoEmail(empresa, relatorio, xmlResultado, ano, mes);
        // Stored in the log as comma-joined enum names, for example "A,B".
        var tiposStr = string.Join(",", tiposLista);

        var resultado = await _emailService.EnviarPorEmpresaAsync(empresaId, destinatarios, assunto, corpo,
            anexos: new[] { caminhoZipPersistente, caminhoPdfPersistente },
            tipoEnvio: TipoEnvioContadorMensal,
            usuario: usuario, periodoAno: ano, periodoMes: mes, tiposIncluidos: tiposStr);

        // The artifact paths are returned even when sending failed, because the files were already
        // copied.
        return new ResultadoEnvioContador
        {
            Sucesso = resultado.Sucesso,
            MensagemErro = resultado.MensagemErro,
            PastaArtefatos = pastaPersistente,
            CaminhoZip = caminhoZipPersistente,
            CaminhoPdf = caminhoPdfPersistente
        };
    }

    public async Task<EmailEnvioLog> ObterUltimoEnvioComSucessoAsync(Guid empresaId, int ano, int mes)
    {
        var logs = await _logRepo.ListarPorPeriodoAsync(empresaId, TipoEnvioContadorMensal, ano, mes);
        // Returns the newest successful entry by DataHora, or null when the period has none.
        return logs.Where(l => l.Sucesso).OrderByDescending(l => l.DataHora).FirstOrDefault();
    }

    public Task<IEnumerable<EmailEnvioLog>> ObterHistoricoAsync(Guid empresaId, int limite = 50)
        => _logRepo.ListarPorEmpresaETipoAsync(empresaId, TipoEnvioContadorMensal, limite);

    private static string MontarCorpoEmail(Models.Cadastros.Empresa empresa, RelatorioVendasContadorDto relatorio,
        ResultadoCompilacaoXml xml, int ano, int mes)
    {
        var sb = new StringBuilder();
        // A missing accountant name falls back to "Contador". HtmlEncode turns a name like "A & B"
        // into "A &amp; B" so it cannot break the markup.
        sb.Append($"<p>Prezado(a) {WebUtility.HtmlEncode(empresa.ContadorNome ?? "Contador")},</p>");
        sb.Append($"<p>Seguem os documentos fiscais de <b>{WebUtility.HtmlEncode(empresa.RazaoSocial)}</b> " +
                  $"referentes à competência <b>{mes:D2}/{ano}</b>.</p>");

        sb.Append("<p><b>Resumo do período:</b></p><ul>");
        sb.Append($"<li>NF-e: {relatorio.QtdNFe} nota(s), total R$ {relatorio.ValorTotalNFe:N2}</li>");
        sb.Append($"<li>NFS-e: {relatorio.QtdNFSe} nota(s), total R$ {relatorio.ValorServicoNFSe:N2} (ISS R$ {relatorio.ValorIssNFSe:N2})</li>");
        // The service-order line appears only when at least one order was invoiced.
        if (relatorio.QtdOsFaturadas > 0)
            sb.Append($"<li>Ordens de Serviço faturadas: {relatorio.QtdOsFaturadas} " +
                      $"(peças R$ {relatorio.ValorPecasNaoFiscalizado:N2} — não incluídas em NF-e própria, ver relatório em anexo)</li>");
        sb.Append($"<li><b>Total geral: R$ {relatorio.ValorTotalGeral:N2}</b></li>");
        sb.Append("</ul>");

        // Avisos da compilação dos XMLs
        var avisos = xml.PorTipo.Where(t => !string.IsNullOrWhiteSpace(t.Aviso)).ToList();
        // The warnings section is added only when at least one document type returned a non-blank
        // warning.
        if (avisos.Count > 0)
        {
            sb.Append("<p><b>Avisos:</b></p><ul>");
            foreach (var a in avisos)
                sb.Append($"<li>{WebUtility.HtmlEncode(a.Aviso)}</li>");
            sb.Append("</ul>");
        }

        sb.Append("<p>Em anexo: arquivo .zip com os XMLs do período e o relatório de vendas em PDF.</p>");
        sb.Append("<p style=\"color:#9CA3AF;font-size:11px\">E-mail gerado automaticamente pelo ERP.Virtual.</p>");
        return sb.ToString();
    }
}
