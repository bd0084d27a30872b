/*
 * Builds an accountant's monthly sales report as an A4 PDF with QuestPDF from a
 * RelatorioVendasContadorDto, writes it to the system temp folder and returns the file path.
 * GerarEAbrir also asks the operating system to open that file. GerarPdf hands the page's header,
 * content and footer areas to three builder methods, and each of them reads only the dto. The
 * content builder stacks its sections in a fixed order and skips the CFOP and cancellation/return
 * sections when they have nothing to show. The only shared state is the static colour strings and
 * the pt-BR culture, which no method changes.
 */
using System;
using System.IO;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using ERP.Virtual.Models.Contador;

namespace ERP.Virtual.Services.Reports
{
    public static class RelatorioVendasContadorPdfService
    {
        /// <summary>
        /// Hex colour strings used across every section, so changing one here recolours each place
        /// that uses it.
        /// </summary>
        static readonly string CorPrimaria = "#0F766E";
        static readonly string CorPrimariaEscura = "#134E4A";
        static readonly string CorTexto = "#1F2937";
        static readonly string CorTextoSecundario = "#6B7280";
        static readonly string CorBorda = "#E5E7EB";
        static readonly string CorFundoClaro = "#F0FDFA";
        static readonly string CorFundoTabela = "#F1F5F9";
        static readonly string CorVerde = "#059669";
        static readonly string CorVermelha = "#DC2626";

        /// <summary>
        /// Used only to format the month name in the header; the "N2" amounts and the dates
        /// elsewhere are formatted with the thread's current culture.
        /// </summary>
        static readonly System.Globalization.CultureInfo PtBr = new("pt-BR");

        /// <summary>
        /// Layout callbacks are not run when they are declared but during GeneratePdf, which then
        /// writes the finished document to fullPath before the path is returned.
        /// </summary>
        public static string GerarPdf(RelatorioVendasContadorDto dto)
        {
            // Set on every call so a license type is in place before QuestPDF generates the
            // document.
            QuestPDF.Settings.License = LicenseType.Community;

            string tempPath = Path.GetTempPath();
            // D4 and D2 zero-pad the period, so month 3 becomes "03", and the timestamp down to
            // the second keeps repeated runs for the same month under different names.
            string fileName = $"RelatorioVendasContador_{dto.Ano:D4}{dto.Mes:D2}_{DateTime.Now:yyyyMMdd_HHmmss}.pdf";
            string fullPath = Path.Combine(tempPath, fileName);

            Document.Create(container =>
            {
                container.Page(page =>
                {
                    page.Size(PageSizes.A4);
                    page.MarginTop(15, Unit.Millimetre);
                    page.MarginBottom(15, Unit.Millimetre);
                    page.MarginLeft(22, Unit.Millimetre);
                    page.MarginRight(22, Unit.Millimetre);
                    // Base style of 7 pt in the main text colour; most texts below set their own
                    // size and colour on top of it.
                    page.DefaultTextStyle(x => x.FontSize(7).FontColor(CorTexto));

                    // Header and footer are drawn on every page, while the content flows onto
                    // further pages when it does not fit.
                    page.Header().Element(c => CriarCabecalho(c, dto));
                    page.Content().Element(c => CriarConteudo(c, dto));
                    page.Footer().Element(c => CriarRodape(c, dto));
                });
            }).GeneratePdf(fullPath);

            return fullPath;
        }

        /// <summary>
        /// Generates the file first, so the returned path points to a written PDF even when opening
        /// it fails.
        /// </summary>
        public static string GerarEAbrir(RelatorioVendasContadorDto dto)
        {
            string pdf = GerarPdf(dto);
            // UseShellExecute lets the shell open the .pdf with its default viewer instead of
            // trying to run it; any exception from the launch is caught and ignored, and the path
            // is still returned.
            try
            {
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = pdf,
                    UseShellExecute = true
                });
            }
            catch { }
            return pdf;
        }

        static void CriarCabecalho(IContainer container, RelatorioVendasContadorDto dto)
        {
            // Builds the first day of the report month, so a Mes outside 1–12 makes the DateTime
            // constructor throw before anything is drawn. With pt-BR, "MMMM/yyyy" gives a
            // lowercase month name followed by a slash and the year.
            var nomeMes = new DateTime(dto.Ano, dto.Mes, 1).ToString("MMMM/yyyy", PtBr);

            container.Column(col =>
            {
                col.Item().Height(3).Background(CorPrimaria);
                col.Item().PaddingTop(5).PaddingBottom(6).Row(row =>
                {
                    row.RelativeItem(6).Column(empresaCol =>
                    {
                        empresaCol.Item().Text(dto.Empresa.RazaoSocial)
                            .FontSize(8.5f).Bold().FontColor(CorPrimariaEscura);

                        // Trade name is printed only when it has text and differs from the legal
                        // name, so the same name never shows up twice.
                        if (!string.IsNullOrWhiteSpace(dto.Empresa.NomeFantasia) &&
                            dto.Empresa.NomeFantasia != dto.Empresa.RazaoSocial)
                        {
                            empresaCol.Item().Text(dto.Empresa.NomeFantasia)
                                .FontSize(6.5f).FontColor(CorTextoSecundario);
                        }

                        empresaCol.Item().Text("CNPJ: " + dto.Empresa.CnpjFormatado)
                            .FontSize(6f).FontColor(CorTextoSecundario);
                    });

                    // AutoItem takes only the width its content needs, and the badge's MinWidth of
                    // 200 keeps it from shrinking around short month names; the company column
                    // gets the remaining width.
                    row.AutoItem().AlignRight().Column(numCol =>
                    {
                        numCol.Item().AlignRight().PaddingBottom(3)
                            .Background(CorPrimaria)
                            .Padding(6)
                            .MinWidth(200)
                            .Column(badge =>
                            {
                                badge.Item().AlignCenter().Text("RELATÓRIO DE VENDAS — CONTADOR")
                                    .FontSize(7).Bold().FontColor("#FFFFFF");
                                badge.Item().Height(2);
                                // Uppercases only the first character, because pt-BR month names
                                // come out lowercase; the rest is copied through the [1..] range.
                                badge.Item().AlignCenter().Text(char.ToUpper(nomeMes[0]) + nomeMes[1..])
                                    .FontSize(12).Bold().FontColor("#FFFFFF");
                            });

                        numCol.Item().AlignRight().Text(t =>
                        {
                            t.Span("Gerado em: ").FontSize(6).FontColor(CorTextoSecundario);
                            // Shows the dto's GeradoEm, which can differ from the "Impresso em"
                            // time in the footer, since that one is read from the clock while
                            // rendering.
                            t.Span(dto.GeradoEm.ToString("dd/MM/yyyy HH:mm")).FontSize(7).Bold();
                        });
                    });
                });
                col.Item().Height(1).Background(CorBorda);
            });
        }

        /// <summary>
        /// Sections appear in this order. A 4-point spacer follows a section only when that section
        /// was drawn, so skipped sections leave no empty gaps before the totals.
        /// </summary>
        static void CriarConteudo(IContainer container, RelatorioVendasContadorDto dto)
        {
            container.PaddingTop(5).Column(col =>
            {
                CriarSecaoResumoGeral(col, dto);
                col.Item().Height(4);

                // An empty ResumoPorCfop list hides the whole CFOP section, header included.
                if (dto.ResumoPorCfop.Count > 0)
                {
                    CriarSecaoResumoCfop(col, dto);
                    col.Item().Height(4);
                }

                // This flag comes from the dto. Inside the section, each list is checked again on
                // its own, so a true flag with both lists empty draws just the red title bar.
                if (dto.TemCancelamentosOuDevolucoes)
                {
                    CriarSecaoCancelamentosDevolucoes(col, dto);
                    col.Item().Height(4);
                }

                CriarSecaoTotais(col, dto);
            });
        }

        static void CriarSecaoResumoGeral(ColumnDescriptor col, RelatorioVendasContadorDto dto)
        {
            col.Item().Border(1).BorderColor(CorBorda)
                .Column(secao =>
                {
                    secao.Item().Background(CorFundoClaro).Padding(4)
                        .Text("RESUMO DE VENDAS DO PERÍODO").FontSize(7).Bold().FontColor(CorPrimaria);
                    secao.Item().Height(0.5f).Background(CorBorda);

                    // Relative widths 3 : 1.2 : 1.6 share the width in parts of 5.8, so the
                    // description column gets about 52% and the two number columns about 21% and
                    // 28%.
                    secao.Item().Padding(6).Table(table =>
                    {
                        table.ColumnsDefinition(c =>
                        {
                            c.RelativeColumn(3);
                            c.RelativeColumn(1.2f);
                            c.RelativeColumn(1.6f);
                        });

                        // Because these are table header cells, QuestPDF repeats them at the top
                        // of each page if the table breaks across pages.
                        table.Header(h =>
                        {
                            h.Cell().Background(CorPrimaria).Padding(4)
                                .Text("Tipo de Documento").FontSize(6).Bold().FontColor("#FFFFFF");
                            h.Cell().Background(CorPrimaria).Padding(4).AlignRight()
                                .Text("Quantidade").FontSize(6).Bold().FontColor("#FFFFFF");
                            h.Cell().Background(CorPrimaria).Padding(4).AlignRight()
                                .Text("Valor Total").FontSize(6).Bold().FontColor("#FFFFFF");
                        });

                        // Cells fill the three-column grid row by row, so each group of three
                        // calls forms one line: description, count, amount.
                        table.Cell().BorderBottom(0.5f).BorderColor(CorBorda).Padding(4)
                            .Text("NF-e (mercadoria) autorizadas").FontSize(6.5f);
                        table.Cell().BorderBottom(0.5f).BorderColor(CorBorda).Padding(4).AlignRight()
                            .Text(dto.QtdNFe.ToString()).FontSize(6.5f);
                        table.Cell().BorderBottom(0.5f).BorderColor(CorBorda).Padding(4).AlignRight()
                            .Text($"R$ {dto.ValorTotalNFe:N2}").FontSize(6.5f).Bold();

                        table.Cell().BorderBottom(0.5f).BorderColor(CorBorda).Padding(4)
                            .Text("NFS-e (serviço) autorizadas — inclui OS faturadas").FontSize(6.5f);
                        table.Cell().BorderBottom(0.5f).BorderColor(CorBorda).Padding(4).AlignRight()
                            .Text(dto.QtdNFSe.ToString()).FontSize(6.5f);
                        table.Cell().BorderBottom(0.5f).BorderColor(CorBorda).Padding(4).AlignRight()
                            .Text($"R$ {dto.ValorServicoNFSe:N2}").FontSize(6.5f).Bold();
                    });

                    // The note on parts of billed service orders appears only when QtdOsFaturadas
                    // is positive. Its text says that ValorPecasNaoFiscalizado is not in the
                    // general total, but that total is read from the dto and not summed here.
                    if (dto.QtdOsFaturadas > 0)
                    {
                        secao.Item().Background("#FFFBEB").BorderTop(0.5f).BorderColor("#FDE68A").Padding(6)
                            .Text(t =>
                            {
                                t.Span("⚠ ").FontSize(7);
                                t.Span($"{dto.QtdOsFaturadas} Ordem(ns) de Serviço faturada(s) no período com ").FontSize(6.5f).FontColor(CorTextoSecundario);
                                t.Span($"R$ {dto.ValorPecasNaoFiscalizado:N2}").FontSize(6.5f).Bold();
                                t.Span(" em peças que NÃO entram na NFS-e (só o serviço é faturado) e não têm NF-e própria gerada automaticamente — não incluído no total geral abaixo.").FontSize(6.5f).FontColor(CorTextoSecundario);
                            });
                    }
                });
        }

        static void CriarSecaoResumoCfop(ColumnDescriptor col, RelatorioVendasContadorDto dto)
        {
            col.Item().Border(1).BorderColor(CorBorda)
                .Column(secao =>
                {
                    secao.Item().Background(CorFundoClaro).Padding(4)
                        .Text("RESUMO POR CFOP / SITUAÇÃO TRIBUTÁRIA (NF-e)").FontSize(7).Bold().FontColor(CorPrimaria);
                    secao.Item().Height(0.5f).Background(CorBorda);

                    // Plain row in the same 2 : 2 : 3 : 3 ratio as the data rows, not a table
                    // header, so it is drawn once and not repeated if the list spans pages.
                    secao.Item().Background(CorPrimaria).Padding(4).Row(header =>
                    {
                        header.RelativeItem(2).Text("CFOP").FontSize(6).Bold().FontColor("#FFFFFF");
                        header.RelativeItem(2).Text("CST/CSOSN").FontSize(6).Bold().FontColor("#FFFFFF");
                        header.RelativeItem(3).AlignRight().Text("Qtd. Itens").FontSize(6).Bold().FontColor("#FFFFFF");
                        header.RelativeItem(3).AlignRight().Text("Valor Total").FontSize(6).Bold().FontColor("#FFFFFF");
                    });

                    for (int i = 0; i < dto.ResumoPorCfop.Count; i++)
                    {
                        var r = dto.ResumoPorCfop[i];
                        // Alternating stripes: even indexes (the first row included) are white and
                        // odd indexes take the light table background.
                        var bg = i % 2 == 0 ? "#FFFFFF" : CorFundoTabela;

                        secao.Item().Background(bg).BorderBottom(0.5f).BorderColor(CorBorda)
                            .Padding(3).Row(row =>
                            {
                                row.RelativeItem(2).Text(r.Cfop).FontSize(6);
                                row.RelativeItem(2).Text(r.CstOuCsosn).FontSize(6);
                                row.RelativeItem(3).AlignRight().Text(r.QuantidadeItens.ToString()).FontSize(6);
                                // Unlike the other amounts in the report, this value has no "R$ "
                                // prefix.
                                row.RelativeItem(3).AlignRight().Text(r.ValorTotal.ToString("N2")).FontSize(6).Bold();
                            });
                    }
                });
        }

        static void CriarSecaoCancelamentosDevolucoes(ColumnDescriptor col, RelatorioVendasContadorDto dto)
        {
            col.Item().Border(1).BorderColor(CorBorda)
                .Column(secao =>
                {
                    secao.Item().Background("#FEF2F2").Padding(4)
                        .Text("CANCELAMENTOS E DEVOLUÇÕES NO PERÍODO").FontSize(7).Bold().FontColor(CorVermelha);
                    secao.Item().Height(0.5f).Background(CorBorda);

                    // Cancellations get their own sub-block only when the list has entries; the
                    // reason text is added only when it is not blank.
                    if (dto.Cancelamentos.Count > 0)
                    {
                        secao.Item().Padding(6).Column(c =>
                        {
                            c.Item().Text("Cancelamentos").FontSize(6.5f).Bold().FontColor(CorTextoSecundario);
                            foreach (var canc in dto.Cancelamentos)
                            {
                                c.Item().PaddingTop(2).Text(t =>
                                {
                                    // Tipo goes before the number, so cancelled documents of
                                    // different kinds can be told apart on the same line.
                                    t.Span(canc.Tipo + " nº " + canc.Numero + " — ").FontSize(6.5f).Bold();
                                    t.Span($"cancelada em {canc.DataCancelamento:dd/MM/yyyy} — ").FontSize(6.5f).FontColor(CorTextoSecundario);
                                    t.Span($"R$ {canc.ValorTotal:N2}").FontSize(6.5f).Bold().FontColor(CorVermelha);
                                    if (!string.IsNullOrWhiteSpace(canc.Motivo))
                                    {
                                        t.Span(" — " + canc.Motivo).FontSize(6).FontColor(CorTextoSecundario);
                                    }
                                });
                            }
                        });
                    }

                    // The top border separates returns from cancellations, but it is drawn even
                    // when there are no cancellations above it.
                    if (dto.Devolucoes.Count > 0)
                    {
                        secao.Item().BorderTop(0.5f).BorderColor(CorBorda)
                            .Padding(6)
                            .Column(c =>
                            {
                                c.Item().Text("Devoluções").FontSize(6.5f).Bold().FontColor(CorTextoSecundario);
                                foreach (var dev in dto.Devolucoes)
                                {
                                    c.Item().PaddingTop(2).Text(t =>
                                    {
                                        // Returns are always labelled as NF-e, whatever kind of
                                        // document they are.
                                        t.Span("NF-e nº " + dev.Numero + " — ").FontSize(6.5f).Bold();
                                        t.Span(dev.Cliente + " — ").FontSize(6.5f).FontColor(CorTextoSecundario);
                                        t.Span($"{dev.DataEmissao:dd/MM/yyyy} — ").FontSize(6.5f).FontColor(CorTextoSecundario);
                                        t.Span($"R$ {dev.ValorTotal:N2}").FontSize(6.5f).Bold();
                                    });
                                }
                            });
                    }
                });
        }

        /// <summary>
        /// The totals box takes the right half of the width: an empty relative item of weight 5, an
        /// 8-point gap, then the box with weight 5.
        /// </summary>
        static void CriarSecaoTotais(ColumnDescriptor col, RelatorioVendasContadorDto dto)
        {
            col.Item().Row(row =>
            {
                row.RelativeItem(5);
                row.ConstantItem(8);

                row.RelativeItem(5).Border(1).BorderColor(CorBorda)
                    .Column(totais =>
                    {
                        totais.Item().Background(CorFundoClaro).Padding(4)
                            .Text("TOTAIS").FontSize(7).Bold().FontColor(CorPrimaria);
                        totais.Item().Height(0.5f).Background(CorBorda);

                        totais.Item().Padding(6).Column(c =>
                        {
                            // The two labelled lines show the NF-e and NFS-e values, while the
                            // general total below is taken as-is from ValorTotalGeral, so whether
                            // they add up depends on the dto.
                            CriarLinhaTotal(c, "Valor NF-e", dto.ValorTotalNFe);
                            CriarLinhaTotal(c, "Valor NFS-e", dto.ValorServicoNFSe);
                            c.Item().Height(3);
                            // A thin line in the primary colour with 3-point gaps above and below
                            // marks off the general total from the lines above it.
                            c.Item().Height(1.5f).Background(CorPrimaria);
                            c.Item().Height(3);
                            c.Item().Row(r =>
                            {
                                r.RelativeItem(1).Text("VALOR TOTAL GERAL").FontSize(8.5f).Bold().FontColor(CorPrimariaEscura);
                                r.RelativeItem(1).AlignRight().Text($"R$ {dto.ValorTotalGeral:N2}").FontSize(10).Bold().FontColor(CorPrimariaEscura);
                            });
                        });
                    });
            });
        }

        /// <summary>
        /// Footer with the product name, the print time read from the clock while rendering, the
        /// report period and page numbering.
        /// </summary>
        static void CriarRodape(IContainer container, RelatorioVendasContadorDto dto)
        {
            container.Column(col =>
            {
                col.Item().Height(1).Background(CorBorda);
                col.Item().PaddingTop(3).Row(row =>
                {
                    row.RelativeItem(1).Text(t =>
                    {
                        t.Span("ERP.Virtual").FontSize(5.5f).Bold().FontColor(CorPrimaria);
                        t.Span($"  |  Impresso em {DateTime.Now:dd/MM/yyyy HH:mm}").FontSize(5.5f).FontColor(CorTextoSecundario);
                        // The period is printed as MM/YYYY with zero padding, matching the digits
                        // in the file name, but without going through a DateTime, so it does not
                        // throw here even for a month out of range.
                        t.Span($"  |  Período {dto.Mes:D2}/{dto.Ano:D4}").FontSize(5.5f).FontColor(CorTextoSecundario);
                    });
                    row.RelativeItem(1).AlignRight().Text(t =>
                    {
                        t.Span("Página ").FontSize(5.5f).FontColor(CorTextoSecundario);
                        // CurrentPageNumber and TotalPages are filled in by QuestPDF during
                        // layout, so every page shows its own number and the final page count.
                        t.CurrentPageNumber().FontSize(5.5f).Bold();
                        t.Span(" de ").FontSize(5.5f).FontColor(CorTextoSecundario);
                        t.TotalPages().FontSize(5.5f).Bold();
                    });
                });
            });
        }

        /// <summary>
        /// One label/value line for the totals box, with the label on the left in grey and the
        /// amount right-aligned as "R$ " plus the value with two decimals.
        /// </summary>
        static void CriarLinhaTotal(ColumnDescriptor col, string label, decimal valor)
        {
            col.Item().PaddingBottom(2).Row(r =>
            {
                r.RelativeItem(1).Text(label).FontSize(7).FontColor(CorTextoSecundario);
                r.RelativeItem(1).AlignRight().Text($"R$ {valor:N2}").FontSize(7).FontColor(CorTexto);
            });
        }
    }
}
