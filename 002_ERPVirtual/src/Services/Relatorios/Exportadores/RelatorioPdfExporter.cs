/*
 * Renders a ResultadoRelatorio as a PDF with QuestPDF, saves it in the system temp folder and
 * returns the full path. Exportar builds the whole document in one fluent call: a colored header
 * with title and generation time, then either an empty-result message or a data table followed by
 * an optional totals box, and a "Página X de Y" footer. Each cell value passes through Formatar,
 * which picks a pt-BR format from the column type. Sanitizar turns the title into a file-name-safe
 * prefix, and the palette constants keep colors consistent across all sections.
 */
using System.Globalization;
using System.IO;
using ERP.Virtual.Models.Relatorios;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace ERP.Virtual.Services.Relatorios.Exportadores;

/// <summary>
/// Gera o PDF de um relatório dinâmico com o QuestPDF na pasta temporária
/// e devolve o caminho do arquivo.
/// </summary>
public static class RelatorioPdfExporter
{
    /// <summary>
    /// Culture used only for the numeric formats in Formatar; date columns use fixed patterns
    /// instead.
    /// </summary>
    private static readonly CultureInfo PtBr = new("pt-BR");

    public static string Exportar(ResultadoRelatorio r)
    {
        // The license is a global QuestPDF setting, and it must be set before any document is
        // generated, so it is assigned on every call.
        QuestPDF.Settings.License = LicenseType.Community;

        // File name is the sanitized title plus the local timestamp to the second; for example,
        // the title "Vendas por Mês" becomes a name starting "Vendas_por_Mês_".
        var nome = $"{Sanitizar(r.Titulo)}_{DateTime.Now:yyyyMMdd_HHmmss}.pdf";
        var path = Path.Combine(Path.GetTempPath(), nome);
        // Seven or more columns switch the page to A4 landscape; six or fewer stay portrait.
        var paisagem = r.Colunas.Count > 6;

        Document.Create(doc => doc.Page(page =>
        {
            page.Size(paisagem ? PageSizes.A4.Landscape() : PageSizes.A4);
            page.Margin(28);
            page.DefaultTextStyle(t => t.FontSize(8).FontColor(CorTexto));

            page.Header().Column(col =>
            {
                col.Item().Background(CorPrimaria).Padding(10).Row(row =>
                {
                    row.RelativeItem().Column(c =>
                    {
                        c.Item().Text(r.Titulo).FontSize(14).Bold().FontColor(Colors.White);
                        if (!string.IsNullOrWhiteSpace(r.Subtitulo))
                            c.Item().Text(r.Subtitulo).FontSize(8).FontColor("#C7D2FE");
                    });
                    // The right block has a fixed 140-point width, and the title column takes
                    // whatever width is left.
                    row.ConstantItem(140).AlignRight().Column(c =>
                    {
                        c.Item().Text("ERP.Virtual").FontSize(10).Bold().FontColor(Colors.White);
                        c.Item().Text($"Gerado em {r.GeradoEm:dd/MM/yyyy HH:mm}")
                            .FontSize(7).FontColor("#C7D2FE");
                    });
                });
                // An empty padded item that only adds spacing below the colored band.
                col.Item().PaddingBottom(8);
            });

            page.Content().Column(col =>
            {
                // With no rows, the message replaces the content, and the return skips both the
                // table and the totals.
                if (r.Vazio)
                {
                    col.Item().PaddingTop(40).AlignCenter()
                        .Text("Nenhum registro encontrado para os filtros selecionados.")
                        .FontSize(10).FontColor(CorSecundaria);
                    return;
                }

                col.Item().Table(table =>
                {
                    table.ColumnsDefinition(cols =>
                    {
                        foreach (var c in r.Colunas)
                        {
                            // Widths are relative proportions, not absolute sizes, and a zero or
                            // negative Largura counts as 100. For example, widths 200, 0 and 100
                            // give shares of 200:100:100, so one half, one quarter and one quarter
                            // of the row.
                            float pontos = c.Largura > 0 ? (float)c.Largura : 100f;
                            cols.RelativeColumn(pontos);
                        }
                    });

                    // Cabeçalho
                    table.Header(header =>
                    {
                        foreach (var c in r.Colunas)
                        {
                            header.Cell().Background(CorPrimaria).Padding(5)
                                .Text(c.Cabecalho).FontSize(8).Bold().FontColor(Colors.White);
                        }
                    });

                    // Linhas
                    var idx = 0;
                    foreach (var linha in r.Linhas)
                    {
                        // Odd indexes get the zebra color, so the first data row is white.
                        var zebra = idx % 2 == 1 ? CorZebra : "#FFFFFF";
                        foreach (var c in r.Colunas)
                        {
                            // A missing field leaves v null, and Formatar then returns "". Every
                            // row therefore still emits exactly one cell per column, which keeps
                            // later cells from shifting into the wrong columns.
                            linha.TryGetValue(c.Campo, out var v);
                            var texto = Formatar(v, c.Tipo);
                            // Numeric column types are right-aligned so their digits line up; text
                            // and date columns keep the default alignment.
                            var precisaDireita = c.Tipo == TipoColuna.Inteiro || c.Tipo == TipoColuna.Numero
                                || c.Tipo == TipoColuna.Moeda || c.Tipo == TipoColuna.Percentual;

                            var cell = table.Cell().Background(zebra)
                                .BorderBottom(0.5f).BorderColor(CorBorda)
                                .PaddingVertical(3).PaddingHorizontal(5);

                            var container = precisaDireita
                                ? cell.AlignRight()
                                : cell;

                            container.Text(text =>
                            {
                                text.DefaultTextStyle(s => s.FontSize(7.5f));
                                text.Span(texto);
                            });
                        }
                        idx++;
                    }
                });

                // Totalizadores
                if (r.Totalizadores.Count > 0)
                {
                    col.Item().PaddingTop(12).Row(rowTot =>
                    {
                        // This empty flexible item takes up the free space and pushes the
                        // 230-point totals box to the right margin.
                        rowTot.RelativeItem();
                        rowTot.ConstantItem(230).Border(0.5f).BorderColor(CorBorda).Table(tt =>
                        {
                            tt.ColumnsDefinition(c =>
                            {
                                c.RelativeColumn(2);
                                c.RelativeColumn(1);
                            });

                            foreach (var t in r.Totalizadores)
                            {
                                var fundo = t.Destaque ? "#EEF1FB" : "#FFFFFF";
                                var espessura = t.Destaque ? 1.2f : 0.5f;
                                var corBorda = t.Destaque ? CorPrimaria : CorBorda;

                                // The local function captures the current totalizer's background,
                                // border thickness and border color, so the label cell and the
                                // value cell share the same styling.
                                QuestPDF.Infrastructure.IContainer celula(QuestPDF.Infrastructure.IContainer cont)
                                    => cont.Background(fundo)
                                        .BorderTop(espessura).BorderColor(corBorda)
                                        .PaddingVertical(5).PaddingHorizontal(10);

                                // Highlighted totals use 10-point bold text with a green value;
                                // the others use 9-point text in the secondary and text colors.
                                if (t.Destaque)
                                {
                                    celula(tt.Cell()).Text(t.Rotulo)
                                        .FontSize(10).Bold().FontColor(CorPrimaria);
                                    celula(tt.Cell()).AlignRight().Text(t.Valor)
                                        .FontSize(10).Bold().FontColor(CorVerde);
                                }
                                else
                                {
                                    celula(tt.Cell()).Text(t.Rotulo)
                                        .FontSize(9).FontColor(CorSecundaria);
                                    celula(tt.Cell()).AlignRight().Text(t.Valor)
                                        .FontSize(9).FontColor(CorTexto);
                                }
                            }
                        });
                    });
                }
            });

            // The page number and page count are filled in by QuestPDF while it lays out the
            // document.
            page.Footer().AlignCenter().Text(txt =>
            {
                txt.Span("Página ").FontSize(7).FontColor(CorSecundaria);
                txt.CurrentPageNumber().FontSize(7).FontColor(CorSecundaria);
                txt.Span(" de ").FontSize(7).FontColor(CorSecundaria);
                txt.TotalPages().FontSize(7).FontColor(CorSecundaria);
            });
        })).GeneratePdf(path);

        return path;
    }

    // ── Formatação de valor por tipo de coluna ──────────────────────────────

    private static string Formatar(object? valor, TipoColuna tipo)
    {
        // A null value becomes an empty cell, whatever the column type.
        if (valor == null) return "";

        // Numeric cases go through Convert, which throws if the value cannot be converted. For
        // example, Numero 1234.5 gives "1.234,50" and Percentual 12.34 gives "12,3%". Date cases
        // format only real DateTime values and fall back to ToString for anything else.
        return tipo switch
        {
            TipoColuna.Moeda      => Convert.ToDecimal(valor).ToString("C2", PtBr),
            TipoColuna.Numero     => Convert.ToDecimal(valor).ToString("N2", PtBr),
            TipoColuna.Inteiro    => Convert.ToInt64(valor).ToString("N0", PtBr),
            TipoColuna.Percentual => Convert.ToDecimal(valor).ToString("N1", PtBr) + "%",
            TipoColuna.Data       => valor is DateTime dt ? dt.ToString("dd/MM/yyyy") : valor.ToString() ?? "",
            TipoColuna.DataHora   => valor is DateTime dh ? dh.ToString("dd/MM/yyyy HH:mm") : valor.ToString() ?? "",
            _ => valor.ToString() ?? ""
        };
    }

    /// <summary>Remove caracteres proibidos em nomes de arquivo no Windows.</summary>
    private static string Sanitizar(string s)
    {
        // The set of invalid characters comes from the current platform. Each one is replaced with
        // '_', and spaces are then replaced the same way.
        foreach (var c in Path.GetInvalidFileNameChars()) s = s.Replace(c, '_');
        return s.Replace(' ', '_');
    }

    // Paleta
    private const string CorPrimaria   = "#3949AB";
    private const string CorTexto      = "#1F2937";
    private const string CorSecundaria = "#6B7280";
    private const string CorBorda      = "#E5E7EB";
    private const string CorZebra      = "#F8FAFC";
    private const string CorVerde      = "#059669";
}
