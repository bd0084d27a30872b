/*
 * Lays out a service order as an A4 PDF with QuestPDF and writes it to the user's temp folder.
 * GerarPdf builds a single page template: the header and footer are drawn on every page, and the
 * content flows across as many pages as it needs. GerarEAbrir calls GerarPdf and then asks the
 * shell to open the file. CriarConteudo stacks the sections in a fixed order and skips optional
 * ones when their data is blank or empty. All sections share the static colour palette and a few
 * helpers that format CNPJ/CPF numbers, addresses and labelled values.
 */
using ERP.Virtual.Models.Cadastros;
using ERP.Virtual.Models.OrdemServico;
using ERP.Virtual.Models.OrdemServico.Segmentos;
using ERP.Virtual.Helpers;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using System.Diagnostics;
using System.IO;

namespace ERP.Virtual.Services.Reports;
using OrdemServico = ERP.Virtual.Models.OrdemServico.OrdemServico;

/// <summary>
/// Gera o PDF da Ordem de Serviço em layout profissional.
///
/// Seções: Cabeçalho (empresa) → Dados do Cliente → Dados da OS → Equipamento (se eletrônica)
/// ou Endereço (se domiciliar) → Oficina Mecânica (se aplicável) → Peças → Serviços → Totais →
/// Descrição do atendimento → Histórico → Observações → Assinaturas.
/// </summary>
public static class OrdemServicoPdfService
{
    // ── Paleta de cores ──────────
    private static readonly string CorPrimaria       = "#0369A1";
    /// <summary>
    /// The palette holds hex strings passed to QuestPDF's Background and FontColor calls. Every
    /// section header, table header and total reads from these fields, so changing one value
    /// restyles all of them at once.
    /// </summary>
    private static readonly string CorPrimariaEscura  = "#0C4A6E";
    private static readonly string CorTexto           = "#1F2937";
    private static readonly string CorTextoSecundario = "#6B7280";
    private static readonly string CorBorda           = "#E5E7EB";
    private static readonly string CorFundoClaro      = "#F0F9FF";
    private static readonly string CorFundoTabela     = "#F1F5F9";
    private static readonly string CorVerde           = "#059669";
    private static readonly string CorVermelha        = "#DC2626";

    /// <summary>
    /// Gera o PDF da OS e salva no diretório temporário.
    /// </summary>
    public static string GerarPdf(OrdemServico os, Empresa empresa, Cliente? cliente, IEnumerable<HistoricoOs> historico)
    {
        // QuestPDF needs a license type set before a document is generated. Setting it on each
        // call lets GerarPdf work without any separate startup step.
        QuestPDF.Settings.License = LicenseType.Community;

        var tempPath = Path.GetTempPath();
        // The name follows the pattern OS_<Numero>_yyyyMMdd_HHmmss.pdf and uses local time down to
        // the second. Order 57 printed at 14:05:09 would get a name ending in "_140509.pdf".
        var fileName = $"OS_{os.Numero}_{DateTime.Now:yyyyMMdd_HHmmss}.pdf";
        var filePath = Path.Combine(tempPath, fileName);
        // A null history becomes an empty list. Sorting newest first matters because
        // CriarSecaoHistorico keeps only the first ten entries, so those are the ten most recent.
        // Calling ToList once lets the content builder count and index the list without
        // enumerating the source again.
        var historicoLista = historico?.OrderByDescending(h => h.CreatedAt).ToList() ?? [];

        // Document.Create only describes the layout. GeneratePdf then renders that description and
        // writes the bytes to filePath.
        Document.Create(container =>
        {
            container.Page(page =>
            {
                page.Size(PageSizes.A4);
                page.MarginTop(15);
                page.MarginBottom(15);
                page.MarginLeft(22);
                page.MarginRight(22);
                // This 7pt dark default applies to any text that does not set its own size or
                // colour. Most spans below override it with 5.5–12pt.
                page.DefaultTextStyle(x => x.FontSize(7).FontColor(CorTexto));

                // QuestPDF repeats the header and footer slots on every page. Only the content
                // slot is split across page breaks.
                page.Header().Element(c => CriarCabecalho(c, os, empresa));
                page.Content().Element(c => CriarConteudo(c, os, cliente, historicoLista));
                page.Footer().Element(c => CriarRodape(c, os));
            });
        }).GeneratePdf(filePath);

        // The full path is returned so callers can open, attach or delete the file. Nothing here
        // removes it from the temp folder.
        return filePath;
    }

    /// <summary>
    /// Gera o PDF e abre no visualizador padrão.
    /// </summary>
    public static string GerarEAbrir(OrdemServico os, Empresa empresa, Cliente? cliente, IEnumerable<HistoricoOs> historico)
    {
        // Any failure during generation is thrown from here to the caller. Only the attempt to
        // launch a viewer is guarded.
        var filePath = GerarPdf(os, empresa, cliente, historico);
        try
        {
            // UseShellExecute lets the operating system open the .pdf with whatever program is
            // associated with that file type. Without it, Process.Start would try to run the file
            // itself as an executable.
            Process.Start(new ProcessStartInfo { FileName = filePath, UseShellExecute = true });
        }
        catch { /* Ignora se não conseguir abrir */ }
        // The path is returned even when no viewer could be started, because the file already
        // exists by this point.
        return filePath;
    }

    // ══════════════════════════════════════════════════════
    //  CABEÇALHO
    // ══════════════════════════════════════════════════════
    private static void CriarCabecalho(IContainer container, OrdemServico os, Empresa empresa)
    {
        // The header is stacked top to bottom: a 3pt coloured bar, a row split 6:4 between company
        // data and the order badge, and a 1pt divider.
        container.Column(col =>
        {
            // Barra superior
            col.Item().Height(3).Background(CorPrimaria);

            // Cabeçalho principal: empresa à esquerda + número da OS à direita
            col.Item().PaddingTop(5).PaddingBottom(6).Row(row =>
            {
                // Lado da empresa
                row.RelativeItem(6).Column(empresaCol =>
                {
                    // Logotipo
                    if (empresa.Logotipo != null && empresa.Logotipo.Length > 0)
                    {
                        // The logo is drawn only when there are image bytes. FitArea scales it to
                        // fit inside the 75×30 box, and the 2pt item below adds a gap before the
                        // company name.
                        empresaCol.Item().Height(30).Width(75).Image(empresa.Logotipo).FitArea();
                        empresaCol.Item().Height(2);
                    }

                    // Nome da empresa
                    empresaCol.Item().Text(empresa.RazaoSocial).Bold().FontSize(8.5f).FontColor(CorPrimariaEscura);

                    // The trade name is shown only when it is filled in and differs from the legal
                    // name, so the same text is never printed twice.
                    if (!string.IsNullOrWhiteSpace(empresa.NomeFantasia) && empresa.NomeFantasia != empresa.RazaoSocial)
                        empresaCol.Item().Text(empresa.NomeFantasia).FontSize(6.5f).FontColor(CorTextoSecundario);

                    // CNPJ + IE
                    var docInfo = $"CNPJ: {FormatarCnpj(empresa.Cnpj)}";
                    // IE is appended to the CNPJ line after a pipe separator. The CNPJ part always
                    // prints, falling back to "—" through FormatarCnpj.
                    if (!string.IsNullOrWhiteSpace(empresa.InscricaoEstadual))
                        docInfo += $"  |  IE: {empresa.InscricaoEstadual}";
                    empresaCol.Item().Text(docInfo).FontSize(6).FontColor(CorTextoSecundario);

                    // Endereço
                    var enderecoEmpresa = MontarEndereco(empresa.Logradouro, empresa.Numero, empresa.Bairro, empresa.Cidade, empresa.Uf, empresa.Cep);
                    // MontarEndereco returns an empty string when every part is blank, and in that
                    // case the address line is skipped.
                    if (!string.IsNullOrWhiteSpace(enderecoEmpresa))
                        empresaCol.Item().Text(enderecoEmpresa).FontSize(6).FontColor(CorTextoSecundario);

                    // Contato
                    var contatoEmpresa = "";
                    // Phone and e-mail are joined by a separator only when both exist. E-mail
                    // alone prints without a leading "  |  ", and the line is skipped when both
                    // are blank.
                    if (!string.IsNullOrWhiteSpace(empresa.Telefone))
                        contatoEmpresa += $"Tel: {empresa.Telefone}";
                    if (!string.IsNullOrWhiteSpace(empresa.Email))
                        contatoEmpresa += (contatoEmpresa.Length > 0 ? "  |  " : "") + empresa.Email;
                    if (!string.IsNullOrWhiteSpace(contatoEmpresa))
                        empresaCol.Item().Text(contatoEmpresa).FontSize(6).FontColor(CorTextoSecundario);
                });

                // Lado da OS
                row.RelativeItem(4).AlignRight().Column(numCol =>
                {
                    // Badge com número da OS
                    numCol.Item().AlignRight().PaddingBottom(3).Background(CorPrimaria)
                        .Padding(6).MinWidth(160)
                        .Column(badge =>
                        {
                            // The badge sits on the primary colour with white text. MinWidth(160)
                            // keeps its width from shrinking with a short order number.
                            badge.Item().AlignCenter()
                                .Text("ORDEM DE SERVIÇO").Bold().FontSize(7).FontColor("#FFFFFF");
                            badge.Item().Height(2);
                            badge.Item().AlignCenter().Text($"Nº {os.Numero}")
                                .Bold().FontSize(12).FontColor("#FFFFFF");
                            badge.Item().AlignCenter()
                                .Text(os.TipoDescricao).FontSize(6.5f).FontColor("#E0F2FE");
                        });

                    numCol.Item().Height(4);
                    numCol.Item().AlignRight().Text(t =>
                    {
                        t.Span("Abertura: ").FontSize(6).FontColor(CorTextoSecundario);
                        t.Span(os.DataAbertura.ToString("dd/MM/yyyy")).FontSize(7).Bold();
                    });
                    // The forecast date line appears only when the order has one, so the right
                    // column holds two or three date/status lines.
                    if (os.DataPrevisao.HasValue)
                        numCol.Item().AlignRight().Text(t =>
                        {
                            t.Span("Previsão: ").FontSize(6).FontColor(CorTextoSecundario);
                            t.Span(os.DataPrevisao.Value.ToString("dd/MM/yyyy")).FontSize(7).Bold();
                        });
                    numCol.Item().AlignRight().Text(t =>
                    {
                        t.Span("Status: ").FontSize(6).FontColor(CorTextoSecundario);
                        // The status is printed in upper case. It is red only for Cancelada, and
                        // every other status is printed in green.
                        t.Span(os.StatusDescricao.ToUpper()).FontSize(7).Bold()
                            .FontColor(os.Status == StatusOrdemServico.Cancelada ? CorVermelha : CorVerde);
                    });
                });
            });

            // Linha divisória decorativa
            col.Item().Height(1).Background(CorBorda);
        });
    }

    // ══════════════════════════════════════════════════════
    //  CONTEÚDO
    // ══════════════════════════════════════════════════════
    private static void CriarConteudo(IContainer container, OrdemServico os, Cliente? cliente, List<HistoricoOs> historico)
    {
        // A 4pt spacer is added inside each conditional block, before the section it separates.
        // This way a skipped section leaves no extra gap.
        container.PaddingTop(5).Column(col =>
        {
            // ─────── SEÇÃO: Cliente ───────
            CriarSecaoCliente(col, os, cliente);

            // ─────── SEÇÃO: Dados da OS ───────
            col.Item().Height(4);
            CriarSecaoComercial(col, os);

            // ─────── SEÇÃO: Equipamento ou Endereço ───────
            if (os.Tipo == TipoOrdemServico.AssistenciaTecnica)
            {
                col.Item().Height(4);
                CriarSecaoEquipamento(col, os);
            }
            else
            {
                col.Item().Height(4);
                CriarSecaoEnderecoAtendimento(col, os);
            }

            // ─────── SEÇÃO: Mecânica (se DetalheOficina existe) ───────
            if (os.DetalheOficina != null)
            {
                col.Item().Height(4);
                CriarSecaoDetalheOficina(col, os.DetalheOficina);
            }

            // ─────── SEÇÃO: Peças ───────
            if (os.Itens.Count > 0)
            {
                col.Item().Height(4);
                CriarTabelaPecas(col, os);
            }

            // ─────── SEÇÃO: Serviços ───────
            if (os.Servicos.Count > 0)
            {
                col.Item().Height(4);
                CriarTabelaServicos(col, os);
            }

            // ─────── TOTAIS (sempre) ───────
            col.Item().Height(4);
            CriarSecaoTotais(col, os);

            // ─────── DESCRIÇÃO DO ATENDIMENTO ───────
            if (!string.IsNullOrWhiteSpace(os.DefeitoRelatado) ||
                !string.IsNullOrWhiteSpace(os.DefeitoConstatado) ||
                !string.IsNullOrWhiteSpace(os.SolucaoAplicada))
            {
                col.Item().Height(4);
                CriarSecaoDescricaoAtendimento(col, os);
            }

            // ─────── HISTÓRICO ───────
            if (historico.Count > 0)
            {
                col.Item().Height(4);
                CriarSecaoHistorico(col, historico);
            }

            // ─────── OBSERVAÇÕES ───────
            if (!string.IsNullOrWhiteSpace(os.Observacoes))
            {
                col.Item().Height(4);
                CriarSecaoObservacoes(col, os);
            }

            // ─────── ASSINATURAS ───────
            col.Item().Height(16);
            CriarLinhasAssinatura(col);
        });
    }

    // ══════════════════════════════════════════════════════
    //  SEÇÕES
    // ══════════════════════════════════════════════════════

    private static void CriarSecaoCliente(ColumnDescriptor col, OrdemServico os, Cliente? cliente)
    {
        // Each bordered section repeats the same pattern: a tinted title strip, a 0.5pt separator,
        // then a padded body.
        col.Item().Border(1).BorderColor(CorBorda).Column(secao =>
        {
            secao.Item().Padding(4).Background(CorFundoClaro)
                .Text("DADOS DO CLIENTE").Bold().FontSize(7).FontColor(CorPrimaria);
            secao.Item().Height(0.5f).Background(CorBorda);
            
            secao.Item().Padding(6).Row(row =>
            {
                row.RelativeItem(4).Column(c =>
                {
                    c.Item().Text(t =>
                    {
                        t.Span("Razão Social: ").FontSize(6).FontColor(CorTextoSecundario);
                        // The name falls back from the registered client to the name stored on the
                        // order, then to "—". With a null cliente the name can still appear while
                        // CNPJ/CPF and phone show "—".
                        t.Span(cliente?.RazaoSocial ?? os.ClienteNome ?? "—").FontSize(7).Bold();
                    });
                });
                row.RelativeItem(2).Column(c =>
                {
                    c.Item().Text(t =>
                    {
                        t.Span("CNPJ/CPF: ").FontSize(6).FontColor(CorTextoSecundario);
                        // FormatarCpfCnpj receives null when there is no client and returns "—"
                        // for it.
                        t.Span(FormatarCpfCnpj(cliente?.CpfCnpj)).FontSize(7).Bold();
                    });
                });
                row.RelativeItem(2).Column(c =>
                {
                    c.Item().Text(t =>
                    {
                        t.Span("Telefone: ").FontSize(6).FontColor(CorTextoSecundario);
                        // Celular is used only when Telefone is null. An empty Telefone string is
                        // printed as is, because ?? replaces only null.
                        t.Span(cliente?.Telefone ?? cliente?.Celular ?? "—").FontSize(7).Bold();
                    });
                });
            });
        });
    }

    /// <summary>
    /// Type, priority, technician and status are shown as a two-column grid of labelled values. A
    /// missing technician becomes "—".
    /// </summary>
    private static void CriarSecaoComercial(ColumnDescriptor col, OrdemServico os)
    {
        col.Item().Border(1).BorderColor(CorBorda).Column(secao =>
        {
            secao.Item().Padding(4).Background(CorFundoClaro)
                .Text("INFORMAÇÕES DA OS").Bold().FontSize(7).FontColor(CorPrimaria);
            secao.Item().Height(0.5f).Background(CorBorda);

            secao.Item().Padding(6).Row(row =>
            {
                row.RelativeItem(1).Column(c =>
                {
                    CriarCampoInfo(c, "Tipo", os.TipoDescricao);
                    CriarCampoInfo(c, "Prioridade", os.PrioridadeDescricao);
                });
                row.RelativeItem(1).Column(c =>
                {
                    CriarCampoInfo(c, "Técnico responsável", os.TecnicoNome ?? "—");
                    CriarCampoInfo(c, "Status atual", os.StatusDescricao);
                });
            });
        });
    }

    /// <summary>
    /// Seção de equipamento (exclusiva de OS Eletrônica).
    /// </summary>
    private static void CriarSecaoEquipamento(ColumnDescriptor col, OrdemServico os)
    {
        // The equipment data is a three-column grid with two labelled fields per column. A missing
        // text field is shown as "—".
        col.Item().Border(1).BorderColor(CorBorda).Column(secao =>
        {
            secao.Item().Padding(4).Background(CorFundoClaro)
                .Text("EQUIPAMENTO").Bold().FontSize(7).FontColor(CorPrimaria);
            secao.Item().Height(0.5f).Background(CorBorda);

            secao.Item().Padding(6).Row(row =>
            {
                row.RelativeItem(1).Column(c =>
                {
                    CriarCampoInfo(c, "Tipo", os.EquipamentoTipo ?? "—");
                    CriarCampoInfo(c, "Marca", os.EquipamentoMarca ?? "—");
                });
                row.RelativeItem(1).Column(c =>
                {
                    CriarCampoInfo(c, "Modelo", os.EquipamentoModelo ?? "—");
                    CriarCampoInfo(c, "Cor", os.EquipamentoCor ?? "—");
                });
                row.RelativeItem(1).Column(c =>
                {
                    CriarCampoInfo(c, "Nº de série", os.EquipamentoNumeroSerie ?? "—");
                    // Warranty text appears only when GarantiaAte has a value, combining the day
                    // count with the end date. For example, GarantiaDias 90 yields "90 dias (até
                    // dd/MM/yyyy)".
                    CriarCampoInfo(c, "Garantia", os.GarantiaAte.HasValue
                        ? $"{os.GarantiaDias} dias (até {os.GarantiaAte:dd/MM/yyyy})" : "—");
                });
            });

            // The accessories line sits below the grid, outside the padded row, and only when it
            // has text.
            if (!string.IsNullOrWhiteSpace(os.Acessorios))
            {
                secao.Item().PaddingHorizontal(6).PaddingBottom(6).Text(t =>
                {
                    t.Span("Acessórios: ").FontSize(6).FontColor(CorTextoSecundario);
                    t.Span(os.Acessorios).FontSize(7);
                });
            }
        });
    }

    /// <summary>
    /// Seção de endereço de atendimento (exclusiva de OS Domiciliar).
    /// </summary>
    private static void CriarSecaoEnderecoAtendimento(ColumnDescriptor col, OrdemServico os)
    {
        col.Item().Border(1).BorderColor(CorBorda).Column(secao =>
        {
            secao.Item().Padding(4).Background(CorFundoClaro)
                .Text("ENDEREÇO DE ATENDIMENTO").Bold().FontSize(7).FontColor(CorPrimaria);
            secao.Item().Height(0.5f).Background(CorBorda);

            // The same address builder as the company header is used. An all-blank service address
            // prints "—" instead of an empty body.
            var endereco = MontarEndereco(
                os.EnderecoAtendimentoLogradouro,
                os.EnderecoAtendimentoNumero,
                os.EnderecoAtendimentoBairro,
                os.EnderecoAtendimentoCidade,
                os.EnderecoAtendimentoUf,
                os.EnderecoAtendimentoCep);
            secao.Item().Padding(6).Text(string.IsNullOrWhiteSpace(endereco) ? "—" : endereco).FontSize(7);
        });
    }

    /// <summary>
    /// Seção da Oficina Mecânica (detalhe do segmento).
    /// </summary>
    private static void CriarSecaoDetalheOficina(ColumnDescriptor col, ERP.Virtual.Models.OrdemServico.Segmentos.OrdemServicoDetalheOficina detalhe)
    {
        // The vehicle grid, checklist and photos are stacked in one bordered box. The checklist
        // and photo blocks are each separated by a top border only when they are present.
        col.Item().Border(1).BorderColor(CorBorda).Column(secao =>
        {
            secao.Item().Padding(4).Background(CorFundoClaro)
                .Text("DADOS DO VEÍCULO (OFICINA MECÂNICA)").Bold().FontSize(7).FontColor(CorPrimaria);
            secao.Item().Height(0.5f).Background(CorBorda);

            secao.Item().Padding(6).Row(row =>
            {
                row.RelativeItem(1).Column(c =>
                {
                    CriarCampoInfo(c, "Placa", detalhe.Placa ?? "—");
                    // N0 prints the mileage with no decimals and with the current culture's
                    // thousands separator. For example, 123456 becomes "123,456" or "123.456". A
                    // null value becomes "—".
                    CriarCampoInfo(c, "KM atual", detalhe.KmAtual?.ToString("N0") ?? "—");
                });
                row.RelativeItem(1).Column(c =>
                {
                    CriarCampoInfo(c, "Veículo", detalhe.VeiculoDescricao);
                    CriarCampoInfo(c, "Cor", detalhe.VeiculoCor ?? "—");
                });
                row.RelativeItem(1).Column(c =>
                {
                    CriarCampoInfo(c, "Combustível", detalhe.TipoCombustivel ?? "—");
                    CriarCampoInfo(c, "Nível", detalhe.NivelCombustivel ?? "—");
                });
            });

            // Checklist
            if (detalhe.ChecklistEntrada.Count > 0)
            {
                secao.Item().BorderTop(0.5f).BorderColor(CorBorda).Padding(6).Column(c =>
                {
                    c.Item().Text("Checklist de entrada").Bold().FontSize(6).FontColor(CorTextoSecundario);
                    // The checklist is split by its Marcado flag. Checked names are listed under
                    // "Presentes/OK", or "nenhum" when none are checked, and the "Ausentes" line
                    // is added only when at least one item is unchecked.
                    var marcados = detalhe.ChecklistEntrada.Where(i => i.Marcado).Select(i => i.Nome).ToList();
                    var naoMarcados = detalhe.ChecklistEntrada.Where(i => !i.Marcado).Select(i => i.Nome).ToList();
                    c.Item().Text(t =>
                    {
                        t.Span("Presentes/OK: ").FontSize(6.5f).FontColor(CorTextoSecundario);
                        t.Span(marcados.Count > 0 ? string.Join(", ", marcados) : "nenhum").FontSize(7);
                    });
                    if (naoMarcados.Count > 0)
                    {
                        c.Item().Text(t =>
                        {
                            t.Span("Ausentes: ").FontSize(6.5f).FontColor(CorTextoSecundario);
                            t.Span(string.Join(", ", naoMarcados)).FontSize(7);
                        });
                    }
                });
            }

            // Fotos
            var caminhoEntrada = AppFolders.GetFotoOrdemServicoPath(detalhe.OrdemServicoId, detalhe.FotoEntradaArquivo);
            var caminhoSaida = AppFolders.GetFotoOrdemServicoPath(detalhe.OrdemServicoId, detalhe.FotoSaidaArquivo);
            if (caminhoEntrada != null || caminhoSaida != null)
            {
                secao.Item().BorderTop(0.5f).BorderColor(CorBorda).Padding(6).Row(row =>
                {
                    row.RelativeItem(1).Column(c =>
                    {
                        c.Item().Text("Foto de entrada").Bold().FontSize(6).FontColor(CorTextoSecundario);
                        // The picture is fitted into a 90pt-high box with FitArea. The two halves
                        // are equal-width columns separated by a 10pt constant gap.
                        if (caminhoEntrada != null)
                            c.Item().Height(90).Image(caminhoEntrada).FitArea();
                        else
                            c.Item().Text("—").FontSize(7);
                    });
                    row.ConstantItem(10);
                    row.RelativeItem(1).Column(c =>
                    {
                        c.Item().Text("Foto de saída").Bold().FontSize(6).FontColor(CorTextoSecundario);
                        if (caminhoSaida != null)
                            c.Item().Height(90).Image(caminhoSaida).FitArea();
                        else
                            c.Item().Text("—").FontSize(7);
                    });
                });
            }
        });
    }

    /// <summary>
    /// The header row and data rows must use the same column setup — relative 5, then 60, 65 and 65
    /// points — so the labels line up with their values. Changing one without the other misaligns
    /// the table.
    /// </summary>
    private static void CriarTabelaPecas(ColumnDescriptor col, OrdemServico os)
    {
        col.Item().Border(1).BorderColor(CorBorda)
            .Column(secao =>
            {
                secao.Item().Padding(4).Background(CorFundoClaro)
                    .Text("PEÇAS").Bold().FontSize(7).FontColor(CorPrimaria);
                secao.Item().Height(0.5f).Background(CorBorda);

                secao.Item().Background(CorPrimaria).Padding(4).Row(header =>
                {
                    header.RelativeItem(5).Text("Produto").Bold().FontSize(6).FontColor("#FFFFFF");
                    header.ConstantItem(60).AlignRight().Text("Quantidade").Bold().FontSize(6).FontColor("#FFFFFF");
                    header.ConstantItem(65).AlignRight().Text("Vlr. Unit.").Bold().FontSize(6).FontColor("#FFFFFF");
                    header.ConstantItem(65).AlignRight().Text("Vlr. Total").Bold().FontSize(6).FontColor("#FFFFFF");
                });

                for (int i = 0; i < os.Itens.Count; i++)
                {
                    var item = os.Itens[i];
                    // Rows alternate white and light grey by index. Even positions, starting at 0,
                    // are white.
                    var bgItem = i % 2 == 0 ? "#FFFFFF" : CorFundoTabela;
                    secao.Item().Background(bgItem).BorderBottom(0.5f).BorderColor(CorBorda)
                        .Padding(3).Row(row =>
                        {
                            row.RelativeItem(5).Text(item.ProdutoNome ?? "—").FontSize(6);
                            // Quantity and both values are printed with N2, meaning two decimals
                            // in the current culture. ValorTotal is printed as stored on the item,
                            // not computed here.
                            row.ConstantItem(60).AlignRight().Text(item.Quantidade.ToString("N2")).FontSize(6);
                            row.ConstantItem(65).AlignRight().Text(item.ValorUnitario.ToString("N2")).FontSize(6);
                            row.ConstantItem(65).AlignRight().Text(item.ValorTotal.ToString("N2")).FontSize(6).Bold();
                        });
                }
            });
    }

    /// <summary>
    /// This builds the same table layout as the parts table but over Servicos. Descricao is passed
    /// to Text without a null fallback, unlike ProdutoNome.
    /// </summary>
    private static void CriarTabelaServicos(ColumnDescriptor col, OrdemServico os)
    {
        col.Item().Border(1).BorderColor(CorBorda)
            .Column(secao =>
            {
                secao.Item().Padding(4).Background(CorFundoClaro)
                    .Text("SERVIÇOS").Bold().FontSize(7).FontColor(CorPrimaria);
                secao.Item().Height(0.5f).Background(CorBorda);

                secao.Item().Background(CorPrimaria).Padding(4).Row(header =>
                {
                    header.RelativeItem(5).Text("Descrição").Bold().FontSize(6).FontColor("#FFFFFF");
                    header.ConstantItem(60).AlignRight().Text("Quantidade").Bold().FontSize(6).FontColor("#FFFFFF");
                    header.ConstantItem(65).AlignRight().Text("Vlr. Unit.").Bold().FontSize(6).FontColor("#FFFFFF");
                    header.ConstantItem(65).AlignRight().Text("Vlr. Total").Bold().FontSize(6).FontColor("#FFFFFF");
                });

                for (int i = 0; i < os.Servicos.Count; i++)
                {
                    var servico = os.Servicos[i];
                    var bgItem = i % 2 == 0 ? "#FFFFFF" : CorFundoTabela;
                    secao.Item().Background(bgItem).BorderBottom(0.5f).BorderColor(CorBorda)
                        .Padding(3).Row(row =>
                        {
                            row.RelativeItem(5).Text(servico.Descricao).FontSize(6);
                            row.ConstantItem(60).AlignRight().Text(servico.Quantidade.ToString("N2")).FontSize(6);
                            row.ConstantItem(65).AlignRight().Text(servico.ValorUnitario.ToString("N2")).FontSize(6);
                            row.ConstantItem(65).AlignRight().Text(servico.ValorTotal.ToString("N2")).FontSize(6).Bold();
                        });
                }
            });
    }

    private static void CriarSecaoTotais(ColumnDescriptor col, OrdemServico os)
    {
        col.Item().Row(row =>
        {
            // The empty relative column and the 8pt gap push the totals box into the right half of
            // the page.
            row.RelativeItem(5);

            row.ConstantItem(8);

            row.RelativeItem(5).Border(1).BorderColor(CorBorda).Column(totais =>
            {
                totais.Item().Padding(4).Background(CorFundoClaro)
                    .Text("TOTAIS").Bold().FontSize(7).FontColor(CorPrimaria);
                totais.Item().Height(0.5f).Background(CorBorda);

                totais.Item().Padding(6).Column(c =>
                {
                    CriarLinhaTotal(c, "Valor de Peças", os.ValorPecas);
                    CriarLinhaTotal(c, "Valor de Serviços", os.ValorServicos);
                    // The discount line appears only for positive values. The value is passed
                    // negated with negativo set, and CriarLinhaTotal prints its absolute value
                    // after "- ". For example, Desconto 15.5 renders as "- R$ 15.50" in the
                    // culture's N2 format, in red.
                    if (os.Desconto > 0)
                        CriarLinhaTotal(c, "Desconto", -os.Desconto, negativo: true);

                    c.Item().Height(3);
                    c.Item().Height(1.5f).Background(CorPrimaria);
                    c.Item().Height(3);

                    c.Item().Row(r =>
                    {
                        r.RelativeItem().Text("VALOR TOTAL").Bold().FontSize(8.5f).FontColor(CorPrimariaEscura);
                        // ValorTotal is printed as stored on the order. It is not recalculated
                        // from the parts, services and discount lines above it.
                        r.RelativeItem().AlignRight().Text($"R$ {os.ValorTotal:N2}").Bold().FontSize(10).FontColor(CorPrimariaEscura);
                    });
                });
            });
        });
    }

    /// <summary>
    /// This section is called only when at least one of the three texts is non-blank. Inside, each
    /// block is printed separately under the same test.
    /// </summary>
    private static void CriarSecaoDescricaoAtendimento(ColumnDescriptor col, OrdemServico os)
    {
        col.Item().Border(1).BorderColor(CorBorda).Column(secao =>
        {
            secao.Item().Padding(4).Background(CorFundoClaro)
                .Text("DESCRIÇÃO DO ATENDIMENTO").Bold().FontSize(7).FontColor(CorPrimaria);
            secao.Item().Height(0.5f).Background(CorBorda);

            secao.Item().Padding(6).Column(c =>
            {
                if (!string.IsNullOrWhiteSpace(os.DefeitoRelatado))
                {
                    c.Item().Text("Defeito relatado / motivo:").Bold().FontSize(6).FontColor(CorTextoSecundario);
                    c.Item().Text(os.DefeitoRelatado).FontSize(7);
                    c.Item().Height(3);
                }
                if (!string.IsNullOrWhiteSpace(os.DefeitoConstatado))
                {
                    c.Item().Text("Defeito constatado:").Bold().FontSize(6).FontColor(CorTextoSecundario);
                    c.Item().Text(os.DefeitoConstatado).FontSize(7);
                    c.Item().Height(3);
                }
                if (!string.IsNullOrWhiteSpace(os.SolucaoAplicada))
                {
                    c.Item().Text("Solução aplicada:").Bold().FontSize(6).FontColor(CorTextoSecundario);
                    c.Item().Text(os.SolucaoAplicada).FontSize(7);
                }
            });
        });
    }

    /// <summary>
    /// The date column is a fixed 80pt, and the change text and user split the rest 3:2.
    /// </summary>
    private static void CriarSecaoHistorico(ColumnDescriptor col, List<HistoricoOs> historico)
    {
        col.Item().Border(1).BorderColor(CorBorda).Column(secao =>
        {
            secao.Item().Padding(4).Background(CorFundoClaro)
                .Text("HISTÓRICO DE ANDAMENTO").Bold().FontSize(7).FontColor(CorPrimaria);
            secao.Item().Height(0.5f).Background(CorBorda);

            secao.Item().Background(CorPrimaria).Padding(4).Row(header =>
            {
                header.ConstantItem(80).Text("Data/Hora").Bold().FontSize(6).FontColor("#FFFFFF");
                header.RelativeItem(3).Text("Mudança").Bold().FontSize(6).FontColor("#FFFFFF");
                header.RelativeItem(2).Text("Usuário").Bold().FontSize(6).FontColor("#FFFFFF");
            });

            // Take(10) keeps the first ten entries of the newest-first list built in GerarPdf. For
            // example, 14 events print 10 rows plus the note "+ 4 evento(s) anterior(es) não
            // exibido(s)".
            var itens = historico.Take(10).ToList();
            for (int i = 0; i < itens.Count; i++)
            {
                var h = itens[i];
                var bgItem = i % 2 == 0 ? "#FFFFFF" : CorFundoTabela;
                secao.Item().Background(bgItem).BorderBottom(0.5f).BorderColor(CorBorda)
                    .Padding(3).Row(row =>
                    {
                        row.ConstantItem(80).Text(h.CreatedAt.ToString("dd/MM/yyyy HH:mm")).FontSize(6);
                        row.RelativeItem(3).Text(h.Descricao).FontSize(6);
                        row.RelativeItem(2).Text(h.UsuarioNome ?? "—").FontSize(6);
                    });
            }

            if (historico.Count > itens.Count)
            {
                secao.Item().Padding(3).AlignRight()
                    .Text($"+ {historico.Count - itens.Count} evento(s) anterior(es) não exibido(s)")
                    .FontSize(5.5f).Italic().FontColor(CorTextoSecundario);
            }
        });
    }

    private static void CriarSecaoObservacoes(ColumnDescriptor col, OrdemServico os)
    {
        col.Item().Border(1).BorderColor(CorBorda).Column(secao =>
        {
            secao.Item().Padding(4).Background(CorFundoClaro)
                .Text("OBSERVAÇÕES").Bold().FontSize(7).FontColor(CorPrimaria);
            secao.Item().Height(0.5f).Background(CorBorda);
            // The null-forgiving operator holds because CriarConteudo calls this only after
            // checking that Observacoes is not blank.
            secao.Item().Padding(6).Text(os.Observacoes!).FontSize(7);
        });
    }

    /// <summary>
    /// The signature block has two equal columns separated by 40pt. Each column is 28pt of blank
    /// space for signing, a 0.5pt line, and a centred caption.
    /// </summary>
    private static void CriarLinhasAssinatura(ColumnDescriptor col)
    {
        col.Item().Row(row =>
        {
            row.RelativeItem().Column(c =>
            {
                c.Item().Height(28);
                c.Item().Height(0.5f).Background(CorTextoSecundario);
                c.Item().PaddingTop(2).AlignCenter().Text("Assinatura do Cliente")
                    .FontSize(6).FontColor(CorTextoSecundario);
            });
            row.ConstantItem(40);
            row.RelativeItem().Column(c =>
            {
                c.Item().Height(28);
                c.Item().Height(0.5f).Background(CorTextoSecundario);
                c.Item().PaddingTop(2).AlignCenter().Text("Assinatura do Técnico")
                    .FontSize(6).FontColor(CorTextoSecundario);
            });
        });
    }

    /// <summary>
    /// The footer is repeated on every page. The print time is read from the clock at layout time,
    /// separately from the time used in the file name.
    /// </summary>
    private static void CriarRodape(IContainer container, OrdemServico os)
    {
        container.Column(col =>
        {
            col.Item().Height(1).Background(CorBorda);
            col.Item().PaddingTop(3).Row(row =>
            {
                row.RelativeItem().Text(t =>
                {
                    t.Span("ERP.Virtual").Bold().FontSize(5.5f).FontColor(CorPrimaria);
                    t.Span($"  |  Impresso em {DateTime.Now:dd/MM/yyyy HH:mm}").FontSize(5.5f).FontColor(CorTextoSecundario);
                    t.Span($"  |  OS Nº {os.Numero}").FontSize(5.5f).FontColor(CorTextoSecundario);
                });
                row.RelativeItem().AlignRight().Text(t =>
                {
                    t.Span("Página ").FontSize(5.5f).FontColor(CorTextoSecundario);
                    // CurrentPageNumber and TotalPages are placeholders that QuestPDF fills in for
                    // each page at render time, producing "Página 2 de 3".
                    t.CurrentPageNumber().FontSize(5.5f).Bold();
                    t.Span(" de ").FontSize(5.5f).FontColor(CorTextoSecundario);
                    t.TotalPages().FontSize(5.5f).Bold();
                });
            });
        });
    }

    // ══════════════════════════════════════════════════════
    //  HELPERS
    // ══════════════════════════════════════════════════════

    private static void CriarCampoInfo(ColumnDescriptor col, string label, string valor)
    {
        // Each field is printed as a grey 6pt label followed by the value in 7pt semibold. Callers
        // mostly replace null values with "—" before calling.
        col.Item().PaddingBottom(2).Text(t =>
        {
            t.Span(label + ": ").FontSize(6).FontColor(CorTextoSecundario);
            t.Span(valor).FontSize(7).SemiBold();
        });
    }

    /// <summary>
    /// The sign comes only from the negativo flag, because Math.Abs drops the sign of valor. That
    /// flag also selects the red colour.
    /// </summary>
    private static void CriarLinhaTotal(ColumnDescriptor col, string label, decimal valor, bool negativo = false)
    {
        col.Item().PaddingBottom(2).Row(r =>
        {
            r.RelativeItem().Text(label).FontSize(7).FontColor(CorTextoSecundario);
            r.RelativeItem().AlignRight()
                .Text($"{(negativo ? "- " : "")}R$ {Math.Abs(valor):N2}")
                .FontSize(7).FontColor(negativo ? CorVermelha : CorTexto);
        });
    }

    /// <summary>
    /// Non-digits are stripped first. Exactly 14 digits get the 2.3.3/4-2 mask, so "12345678000190"
    /// becomes "12.345.678/0001-90". Any other length returns the input unchanged, with its
    /// original punctuation.
    /// </summary>
    private static string FormatarCnpj(string? cnpj)
    {
        if (string.IsNullOrWhiteSpace(cnpj)) return "—";
        var digits = new string(cnpj.Where(char.IsDigit).ToArray());
        if (digits.Length != 14) return cnpj;
        return $"{digits[..2]}.{digits[2..5]}.{digits[5..8]}/{digits[8..12]}-{digits[12..]}";
    }

    /// <summary>
    /// The document is chosen by digit count. 11 digits get the CPF mask, so "12345678901" becomes
    /// "123.456.789-01". 14 digits are handed to FormatarCnpj, which strips them again. Other
    /// lengths are returned as typed, and blank or null input gives "—".
    /// </summary>
    private static string FormatarCpfCnpj(string? doc)
    {
        if (string.IsNullOrWhiteSpace(doc)) return "—";
        var digits = new string(doc.Where(char.IsDigit).ToArray());
        return digits.Length switch
        {
            11 => $"{digits[..3]}.{digits[3..6]}.{digits[6..9]}-{digits[9..]}",
            14 => FormatarCnpj(doc),
            _ => doc
        };
    }

    /// <summary>
    /// Only non-blank parts are joined with "  •  ". The number is attached only when a street
    /// exists, city and UF are joined with " - ", and an 8-digit CEP is masked. For example, "Rua
    /// A", "10", "Centro", blank city, "SP", "12345678" gives "Rua A, 10  •  Centro  •  SP  •  CEP:
    /// 12345-678". When every part is blank the result is an empty string.
    /// </summary>
    private static string MontarEndereco(string? logradouro, string? numero, string? bairro, string? cidade, string? uf, string? cep)
    {
        var partes = new List<string>();
        if (!string.IsNullOrWhiteSpace(logradouro))
        {
            var rua = logradouro;
            if (!string.IsNullOrWhiteSpace(numero)) rua += $", {numero}";
            partes.Add(rua);
        }
        if (!string.IsNullOrWhiteSpace(bairro)) partes.Add(bairro);
        var cidadeUf = "";
        if (!string.IsNullOrWhiteSpace(cidade)) cidadeUf = cidade;
        if (!string.IsNullOrWhiteSpace(uf)) cidadeUf += (cidadeUf.Length > 0 ? " - " : "") + uf;
        if (cidadeUf.Length > 0) partes.Add(cidadeUf);
        if (!string.IsNullOrWhiteSpace(cep))
        {
            var digits = new string(cep.Where(char.IsDigit).ToArray());
            // A CEP that does not have exactly eight digits is printed as typed after the "CEP: "
            // prefix.
            partes.Add(digits.Length == 8 ? $"CEP: {digits[..5]}-{digits[5..]}" : $"CEP: {cep}");
        }
        return string.Join("  •  ", partes);
    }
}
