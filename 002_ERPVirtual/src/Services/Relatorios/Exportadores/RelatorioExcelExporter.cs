/*
 * Writes any ResultadoRelatorio to an .xlsx file in the system temp folder and returns its path;
 * nothing here deletes that file. Exportar fills the sheet top-down using a running row counter.
 * It writes a merged title band, an optional subtitle, a generation stamp and a blank row, then
 * the header. Next come one shaded-alternately row per Linhas entry and, after another blank row,
 * a label/value pair per totalizer. AplicarValor turns each raw value into a typed cell with a
 * number format chosen by the column's TipoColuna, and Sanitizar makes the title usable in a file
 * name.
 */
using System;
using System.IO;
using ClosedXML.Excel;
using ERP.Virtual.Models.Relatorios;

namespace ERP.Virtual.Services.Relatorios.Exportadores;

/// <summary>
/// Exporta um <see cref="ResultadoRelatorio"/> genérico para planilha .xlsx
/// usando ClosedXML. Reutilizado por TODOS os relatórios detalhados da
/// aplicação, então garante um padrão visual único.
/// </summary>
public static class RelatorioExcelExporter
{
    public static string Exportar(ResultadoRelatorio r)
    {
        // The title has invalid characters and spaces replaced by '_', then a local timestamp down
        // to seconds is appended. For example, "Baixas de Títulos" becomes
        // "Baixas_de_Títulos_<stamp>.xlsx".
        var nome = $"{Sanitizar(r.Titulo)}_{DateTime.Now:yyyyMMdd_HHmmss}.xlsx";
        var caminho = Path.Combine(Path.GetTempPath(), nome);

        using var wb = new XLWorkbook();
        var ws = wb.Worksheets.Add("Relatório");

        int linha = 1;
        ws.Cell(linha, 1).Value = (XLCellValue)r.Titulo;
        // Math.Max(1, …) keeps the merged range at least one column wide when the report declares
        // no columns. Otherwise the band spans the same columns as the table.
        ws.Range(linha, 1, linha, Math.Max(1, r.Colunas.Count)).Merge().Style.Font.SetBold().Font.SetFontSize(14).Fill.SetBackgroundColor(XLColor.FromHtml("#1F2937")).Font.SetFontColor(XLColor.White).Alignment.SetHorizontal(XLAlignmentHorizontalValues.Center);
        ws.Row(linha).Height = 22;
        linha++;

        if (!string.IsNullOrWhiteSpace(r.Subtitulo))
        {
            ws.Cell(linha, 1).Value = (XLCellValue)r.Subtitulo;
            ws.Range(linha, 1, linha, Math.Max(1, r.Colunas.Count)).Merge().Style.Font.SetFontSize(9).Font.SetItalic().Font.SetFontColor(XLColor.FromHtml("#6B7280")).Alignment.SetHorizontal(XLAlignmentHorizontalValues.Center);
            linha++;
        }

        ws.Cell(linha, 1).Value = (XLCellValue)$"Gerado em {r.GeradoEm:dd/MM/yyyy HH:mm}";
        ws.Range(linha, 1, linha, Math.Max(1, r.Colunas.Count)).Merge().Style.Font.SetFontSize(8).Font.SetFontColor(XLColor.FromHtml("#9CA3AF")).Alignment.SetHorizontal(XLAlignmentHorizontalValues.Right);
        // Advancing by two leaves one empty row between the stamp and the header.
        linha += 2;

        // The header row is kept as the top of the bordered block and as the reference point for
        // row shading.
        int cabecalhoLinha = linha;
        for (int i = 0; i < r.Colunas.Count; i++)
        {
            var c = ws.Cell(cabecalhoLinha, i + 1);
            c.Value = (XLCellValue)r.Colunas[i].Cabecalho;
            c.Style.Font.SetBold().Fill.SetBackgroundColor(XLColor.FromHtml("#3949AB")).Font.SetFontColor(XLColor.White).Alignment.SetHorizontal(XLAlignmentHorizontalValues.Center);
        }
        linha++;

        foreach (var linhaDados in r.Linhas)
        {
            for (int i = 0; i < r.Colunas.Count; i++)
            {
                var col = r.Colunas[i];
                var cell = ws.Cell(linha, i + 1);
                // A missing key becomes null and is written the same way as a stored null: as an
                // empty cell.
                object? valor = (linhaDados.TryGetValue(col.Campo, out var v)) ? v : null;
                AplicarValor(cell, valor, col.Tipo);
            }
            // Rows at an even distance from the header get shaded. The first data row (offset 1)
            // stays plain, and the second (offset 2) is filled.
            if ((linha - cabecalhoLinha) % 2 == 0)
                ws.Range(linha, 1, linha, r.Colunas.Count).Style.Fill.SetBackgroundColor(XLColor.FromHtml("#F8FAFC"));
            linha++;
        }

        if (r.Totalizadores.Count > 0)
        {
            linha++;
            foreach (var t in r.Totalizadores)
            {
                // Totalizer values arrive already formatted as strings, so they are written as
                // text in columns 1 and 2, whatever those columns' types are.
                ws.Cell(linha, 1).Value = (XLCellValue)t.Rotulo;
                ws.Cell(linha, 1).Style.Font.SetBold();
                ws.Cell(linha, 2).Value = (XLCellValue)t.Valor;
                ws.Cell(linha, 2).Style.Font.SetBold().Font.SetFontColor(XLColor.FromHtml("#059669"));
                linha++;
            }
        }

        // The border range runs from the header to the last row written, so it also covers the
        // blank separator row and the totals.
        var tudo = ws.Range(cabecalhoLinha, 1, Math.Max(cabecalhoLinha, linha - 1), r.Colunas.Count);
        tudo.Style.Border.SetOutsideBorder(XLBorderStyleValues.Thin).Border.SetInsideBorder(XLBorderStyleValues.Thin)
            .Border.SetOutsideBorderColor(XLColor.FromHtml("#E5E7EB"))
            .Border.SetInsideBorderColor(XLColor.FromHtml("#E5E7EB"));

        // Autofit runs first and the widths are then clamped to 10–50, so long texts cannot
        // produce very wide columns.
        ws.Columns().AdjustToContents();
        foreach (var col in ws.ColumnsUsed())
        {
            if (col.Width < 10) col.Width = 10;
            if (col.Width > 50) col.Width = 50;
        }

        wb.SaveAs(caminho);
        return caminho;
    }

    private static void AplicarValor(IXLCell cell, object? valor, TipoColuna tipo)
    {
        // A null is written as an empty string, so the cell looks blank instead of showing zero.
        if (valor is null)
        {
            cell.Value = (XLCellValue)string.Empty;
            return;
        }

        switch (tipo)
        {
            case TipoColuna.Moeda:
                cell.Value = (XLCellValue)Convert.ToDecimal(valor);
                cell.Style.NumberFormat.Format = "R$ #,##0.00";
                cell.Style.Alignment.SetHorizontal(XLAlignmentHorizontalValues.Right);
                break;
            case TipoColuna.Numero:
                cell.Value = (XLCellValue)Convert.ToDecimal(valor);
                cell.Style.NumberFormat.Format = "#,##0.00";
                cell.Style.Alignment.SetHorizontal(XLAlignmentHorizontalValues.Right);
                break;
            case TipoColuna.Inteiro:
                cell.Value = (XLCellValue)Convert.ToInt64(valor);
                cell.Style.Alignment.SetHorizontal(XLAlignmentHorizontalValues.Right);
                break;
            // Percentages are expected on a 0–100 scale. For example, 12.5 is stored as 0.125 and
            // shown as 12.5% by "0.0%".
            case TipoColuna.Percentual:
                cell.Value = (XLCellValue)(Convert.ToDecimal(valor) / 100m);
                cell.Style.NumberFormat.Format = "0.0%";
                cell.Style.Alignment.SetHorizontal(XLAlignmentHorizontalValues.Right);
                break;
            // Values of any type other than DateTime fall back to their ToString text, with no
            // date format applied.
            case TipoColuna.Data:
                if (valor is DateTime dt)
                {
                    cell.Value = (XLCellValue)dt;
                    // In Excel format codes, "mm" means month here, but minutes when it follows
                    // "hh", as in the DataHora format below.
                    cell.Style.NumberFormat.Format = "dd/mm/yyyy";
                }
                else cell.Value = (XLCellValue)valor.ToString()!;
                break;
            case TipoColuna.DataHora:
                if (valor is DateTime dth)
                {
                    cell.Value = (XLCellValue)dth;
                    cell.Style.NumberFormat.Format = "dd/mm/yyyy hh:mm";
                }
                else cell.Value = (XLCellValue)valor.ToString()!;
                break;
            // Texto and any other column type are written as text.
            default:
                cell.Value = (XLCellValue)valor.ToString()!;
                break;
        }
    }

    private static string Sanitizar(string s)
    {
        // The invalid character set comes from the runtime platform, so the exact replacements can
        // vary between operating systems.
        foreach (var ch in Path.GetInvalidFileNameChars()) s = s.Replace(ch, '_');
        return s.Replace(' ', '_');
    }
}
