/*
 * Builds the expedition manifest as one A4 PDF and writes it to the temp folder. GerarPdf hands
 * the page's header, body and footer to CriarCabecalho, CriarConteudo and CriarRodape. The body is
 * assembled from titled boxes made by CriarSecao, label-and-value lines made by CriarCampo, and
 * the deliveries table from CriarTabelaItens. GerarEAbrir calls GerarPdf and then asks the shell
 * to open the resulting file. The colour constants are the only shared state, so one colour marks
 * the header band, the section titles and the table header alike.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using ERP.Virtual.Models.Logistica;

namespace ERP.Virtual.Services.Logistica;

/// <summary>
/// Gera o PDF do Romaneio de Expedição usando QuestPDF, no mesmo padrão do PedidoVendaPdfService.
/// </summary>
public static class RomaneioPdfService
{
    /// <summary>
    /// Every section reads this palette, so changing a value recolours each place that uses it at
    /// once.
    /// </summary>
    private static readonly string CorPrimaria = "#0F766E";
    private static readonly string CorPrimariaEscura = "#115E59";
    private static readonly string CorTexto = "#1F2937";
    private static readonly string CorTextoSecundario = "#6B7280";
    private static readonly string CorBorda = "#E5E7EB";
    private static readonly string CorFundoClaro = "#F8FAFC";
    private static readonly string CorFundoTabela = "#F1F5F9";

    /// <summary>
    /// Prints the manifest as it is held: the items are the ones loaded into romaneio.Itens and
    /// the totals are the stored header values.
    /// </summary>
    public static string GerarPdf(Romaneio romaneio)
    {
        // QuestPDF will not generate a document until a licence type is set, so this runs before
        // Document.Create on every call.
        QuestPDF.Settings.License = LicenseType.Community;

        // The timestamp, to the second, keeps repeated prints of the same manifest under different
        // file names.
        var nomeArquivo = $"Romaneio_{romaneio.NumeroFormatado}_{DateTime.Now:yyyyMMdd_HHmmss}.pdf";
        var caminhoCompleto = Path.Combine(Path.GetTempPath(), nomeArquivo);

        Document.Create(container =>
        {
            container.Page(page =>
            {
                page.Size(PageSizes.A4);
                page.MarginTop(15, Unit.Millimetre);
                page.MarginBottom(15, Unit.Millimetre);
                page.MarginHorizontal(15, Unit.Millimetre);

                // Base text size is 7 pt; headings and table cells set their own sizes over it.
                page.DefaultTextStyle(x => x.FontSize(7).FontColor(CorTexto));

                // QuestPDF repeats the header and footer on each page while the content flows on,
                // so a long delivery list keeps the manifest number at the top of every page.
                page.Header().Element(c => CriarCabecalho(c, romaneio));
                page.Content().Element(c => CriarConteudo(c, romaneio));
                page.Footer().Element(CriarRodape);
            });
        }).GeneratePdf(caminhoCompleto);

        return caminhoCompleto;
    }

    public static string GerarEAbrir(Romaneio romaneio)
    {
        // Generation errors are not caught here and reach the caller; only the opening step is
        // guarded.
        var caminho = GerarPdf(romaneio);
        try
        {
            // UseShellExecute lets the system open the PDF with its associated viewer; without it,
            // Process.Start would try to run the file as a program.
            Process.Start(new ProcessStartInfo { FileName = caminho, UseShellExecute = true });
        }
        catch { }
        return caminho;
    }

    // ═══════════════════════════════════════════════════
    // CABEÇALHO — Nº do romaneio, datas e status
    // ═══════════════════════════════════════════════════

    private static void CriarCabecalho(IContainer container, Romaneio romaneio)
    {
        container.Column(col =>
        {
            col.Item().Height(3).Background(CorPrimaria);

            col.Item().PaddingTop(5).PaddingBottom(6).Row(row =>
            {
                // The title block and the number block share the width in a 6:4 ratio.
                row.RelativeItem(6).Column(c =>
                {
                    c.Item().Text("ROMANEIO DE EXPEDIÇÃO").FontSize(12).Bold().FontColor(CorPrimariaEscura);
                    c.Item().Height(3);
                    CriarCampo(c.Item(), "Responsável", romaneio.ResponsavelExpedicao);
                });

                row.RelativeItem(4).AlignRight().Column(c =>
                {
                    c.Item().AlignRight().Background(CorPrimaria).Padding(6).MinWidth(120)
                        .AlignCenter().Text($"Nº {romaneio.NumeroFormatado}").FontSize(12).Bold().FontColor("#FFFFFF");
                    c.Item().Height(4);
                    CriarCampo(c.Item().AlignRight(), "Expedição", romaneio.DataExpedicao.ToString("dd/MM/yyyy"));
                    // The closing date and time appear only once the manifest has one, while the
                    // expedition date and status are always printed.
                    if (romaneio.DataFechamento.HasValue)
                        CriarCampo(c.Item().AlignRight(), "Fechamento", romaneio.DataFechamento.Value.ToString("dd/MM/yyyy HH:mm"));
                    CriarCampo(c.Item().AlignRight(), "Status", romaneio.StatusDescricao.ToUpper());
                });
            });

            col.Item().Height(1).Background(CorBorda);
        });
    }

    // ═══════════════════════════════════════════════════
    // CONTEÚDO — Transporte, entregas, totais
    // ═══════════════════════════════════════════════════

    private static void CriarConteudo(IContainer container, Romaneio romaneio)
    {
        container.PaddingTop(5).Column(col =>
        {
            // Two equal columns hold carrier and freight mode on the left, and driver, vehicle and
            // plate on the right; blank values print as a dash through CriarCampo.
            CriarSecao(col, "TRANSPORTE", corpo => corpo.Padding(6).Row(row =>
            {
                row.RelativeItem(1).Column(c =>
                {
                    CriarCampo(c.Item(), "Transportadora", romaneio.TransportadoraNome);
                    CriarCampo(c.Item(), "Frete", romaneio.ModalidadeFreteDescricao);
                });
                row.RelativeItem(1).Column(c =>
                {
                    CriarCampo(c.Item(), "Motorista", romaneio.Motorista);
                    CriarCampo(c.Item(), "Veículo", romaneio.Veiculo);
                    CriarCampo(c.Item(), "Placa", romaneio.Placa);
                });
            }));
            col.Item().Height(4);

            // This section gets no padding, so the table's striped rows reach the section borders.
            CriarSecao(col, "ENTREGAS", corpo => corpo.Column(tabela => CriarTabelaItens(tabela, romaneio)));
            col.Item().Height(4);

            CriarSecao(col, "TOTAIS", corpo => corpo.Padding(6).Row(row =>
            {
                // Entregas counts the items loaded into Itens; the weight gets two decimals in the
                // current culture's number format.
                CriarCampo(row.RelativeItem(1), "Entregas", romaneio.Itens.Count.ToString());
                CriarCampo(row.RelativeItem(1), "Volumes", romaneio.TotalVolumes.ToString());
                CriarCampo(row.RelativeItem(1), "Peso total", $"{romaneio.PesoTotalKg:N2} kg");
            }));

            // The observations box is left out when the text is null, empty or only spaces.
            if (!string.IsNullOrWhiteSpace(romaneio.Observacoes))
            {
                col.Item().Height(4);
                CriarSecao(col, "OBSERVAÇÕES", corpo => corpo.Padding(6).Text(romaneio.Observacoes).FontSize(7));
            }

            // ─── ASSINATURAS ───
            col.Item().Height(16);
            // Two signature lines sit on either side of a fixed 40 pt gap, and each takes half of
            // the remaining width.
            col.Item().Row(row =>
            {
                CriarLinhaAssinatura(row.RelativeItem(1), "Responsável pela Expedição");
                row.ConstantItem(40);
                CriarLinhaAssinatura(row.RelativeItem(1), "Motorista");
            });
        });
    }

    private static void CriarTabelaItens(ColumnDescriptor secao, Romaneio romaneio)
    {
        // Header and rows share these widths; "Cliente / Endereço" takes what is left.
        void Colunas(RowDescriptor row, string seq, string cliente, string cidadeUf, string pedido, string nf, string volumes, string peso, bool cabecalho)
        {
            // Header cells are written in white over the coloured band; data cells use the normal
            // text colour.
            var cor = cabecalho ? "#FFFFFF" : CorTexto;
            // The fixed columns add up to 22+80+40+40+38+50 = 270 pt, and the cliente column, as
            // the only relative item, takes whatever width remains.
            row.ConstantItem(22).AlignCenter().Text(seq).FontSize(6).FontColor(cor);
            row.RelativeItem(5).Text(cliente).FontSize(6).FontColor(cor);
            row.ConstantItem(80).Text(cidadeUf).FontSize(6).FontColor(cor);
            row.ConstantItem(40).AlignCenter().Text(pedido).FontSize(6).FontColor(cor);
            row.ConstantItem(40).AlignCenter().Text(nf).FontSize(6).FontColor(cor);
            row.ConstantItem(38).AlignRight().Text(volumes).FontSize(6).FontColor(cor);
            row.ConstantItem(50).AlignRight().Text(peso).FontSize(6).FontColor(cor);
        }

        secao.Item().Background(CorPrimaria).Padding(4).Row(row =>
            Colunas(row, "Seq", "Cliente / Endereço", "Cidade/UF", "Pedido", "NF", "Volumes", "Peso (kg)", true));

        // Rows follow Sequencia, not the order of Itens, so stop 1 prints first even if it was
        // loaded last.
        var itens = romaneio.Itens.OrderBy(i => i.Sequencia).ToList();
        for (int i = 0; i < itens.Count; i++)
        {
            var item = itens[i];
            // The address is appended after an em dash only when present; for example, client
            // "Loja A" with address "Rua X, 10" gives "Loja A — Rua X, 10".
            var cliente = string.IsNullOrWhiteSpace(item.Endereco) ? item.ClienteNome : $"{item.ClienteNome} — {item.Endereco}";
            // Stripes come from the row's position after sorting: even indexes are white and odd
            // ones tinted, so the first row is white. A null invoice number prints as "-".
            secao.Item().Background(i % 2 == 0 ? "#FFFFFF" : CorFundoTabela).BorderBottom(0.5f).BorderColor(CorBorda).Padding(3).Row(row =>
                Colunas(row, item.Sequencia.ToString(), cliente, item.CidadeUf, item.PedidoNumeroFormatado,
                    item.NotaFiscalNumero ?? "-", item.QuantidadeVolumes.ToString(), item.PesoKg.ToString("N2"), false));
        }
    }

    // ═══════════════════════════════════════════════════
    // RODAPÉ
    // ═══════════════════════════════════════════════════

    private static void CriarRodape(IContainer container)
    {
        container.Column(col =>
        {
            col.Item().Height(1).Background(CorBorda);
            col.Item().PaddingTop(3).Row(row =>
            {
                row.RelativeItem(1).Text($"ERP.Virtual  |  Impresso em {DateTime.Now:dd/MM/yyyy HH:mm}")
                    .FontSize(5.5f).FontColor(CorTextoSecundario);
                // QuestPDF fills in the page number and total after layout, giving text like
                // "Página 2 de 3".
                row.RelativeItem(1).AlignRight().Text(t =>
                {
                    t.Span("Página ").FontSize(5.5f).FontColor(CorTextoSecundario);
                    t.CurrentPageNumber().FontSize(5.5f).Bold();
                    t.Span(" de ").FontSize(5.5f).FontColor(CorTextoSecundario);
                    t.TotalPages().FontSize(5.5f).Bold();
                });
            });
        });
    }

    // ═══════════════════════════════════════════════════
    // MÉTODOS AUXILIARES
    // ═══════════════════════════════════════════════════

    /// <summary>Bordered section with its title bar; corpo fills the part below the title.</summary>
    private static void CriarSecao(ColumnDescriptor col, string titulo, Action<IContainer> corpo)
    {
        // Each call adds one bordered box to the caller's column, so sections stack in the order
        // they are called.
        col.Item().Border(1).BorderColor(CorBorda).Column(secao =>
        {
            secao.Item().Background(CorFundoClaro).Padding(4).Text(titulo).FontSize(7).Bold().FontColor(CorPrimaria);
            secao.Item().Background(CorBorda).Height(0.5f);
            // Corpo receives the area under the title line and applies its own padding.
            corpo(secao.Item());
        });
    }

    /// <summary>
    /// A null, empty or whitespace value prints as "—" so the label never stands alone.
    /// </summary>
    private static void CriarCampo(IContainer container, string label, string? valor)
    {
        container.PaddingBottom(2).Text(t =>
        {
            t.Span(label + ": ").FontSize(6).FontColor(CorTextoSecundario);
            t.Span(string.IsNullOrWhiteSpace(valor) ? "—" : valor).FontSize(7).SemiBold();
        });
    }

    private static void CriarLinhaAssinatura(IContainer container, string legenda)
    {
        container.Column(c =>
        {
            // The 28 pt of blank space above the line leaves room for a handwritten signature.
            c.Item().Height(28);
            c.Item().Background(CorTextoSecundario).Height(0.5f);
            c.Item().PaddingTop(2).AlignCenter().Text(legenda).FontSize(6).FontColor(CorTextoSecundario);
        });
    }
}
