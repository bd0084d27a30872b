/*
 * Renders a purchase order as an A4 PDF with QuestPDF, writes it to the system temp folder and can
 * then open it in the default viewer. GerarPdf builds one page template: ComposeHeader draws the
 * company block and the order badge, ComposeContent stacks the supplier, order data, item table,
 * totals and notes sections, and ComposeFooter adds the print time and page count. QuestPDF
 * repeats the header and footer on every page and lets the content run onto further pages. Every
 * section reads straight from the PedidoCompra passed in, and the static colour fields give all
 * sections the same look.
 */
using System;
using System.IO;
using System.Linq;
using ERP.Virtual.Models.Cadastros;
using ERP.Virtual.Models.Compras;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace ERP.Virtual.Services.Reports;

public static class PedidoCompraPdfService
{
    /// <summary>
    /// Hex colour strings shared by every section; changing one restyles each place that uses it.
    /// </summary>
    private static readonly string CorPrimaria = "#EA580C";
    private static readonly string CorPrimariaClara = "#F97316";
    private static readonly string CorPrimariaEscura = "#C2410C";
    private static readonly string CorTexto = "#1F2937";
    private static readonly string CorTextoSecundario = "#6B7280";
    private static readonly string CorBorda = "#E5E7EB";
    private static readonly string CorFundoClaro = "#FFF7ED";
    private static readonly string CorFundoTabela = "#FEF3C7";
    private static readonly string CorVerde = "#059669";

    /// <summary>
    /// Returns the full path of the written file, so the caller can open, move or delete it.
    /// </summary>
    public static string GerarPdf(PedidoCompra pedido, Empresa empresa)
    {
        // QuestPDF needs a license type before it generates anything, so it is set here on every
        // call rather than relying on startup code.
        QuestPDF.Settings.License = LicenseType.Community;

        var tempDir = Path.GetTempPath();
        // The file name joins the formatted order number with a second-resolution timestamp, e.g.
        // "PedidoCompra_<number>_20240105_143012.pdf". Two runs for the same order number in the
        // same second get the same path, and the later file replaces the earlier.
        var nomeArquivo = $"PedidoCompra_{pedido.NumeroFormatado}_{DateTime.Now:yyyyMMdd_HHmmss}.pdf";
        var caminho = Path.Combine(tempDir, nomeArquivo);

        var document = QuestPDF.Fluent.Document.Create(container =>
        {
            container.Page(page =>
            {
                page.Size(PageSizes.A4);
                page.MarginTop(1.2f, Unit.Centimetre);
                page.MarginBottom(1.5f, Unit.Centimetre);
                page.MarginHorizontal(1.2f, Unit.Centimetre);

                // Header and footer are laid out once here and drawn on every page, while Content
                // flows from page to page.
                page.Header()
                    .Element(c => ComposeHeader(c, pedido, empresa));

                page.Content()
                    .Element(c => ComposeContent(c, pedido));

                page.Footer()
                    .Element(c => ComposeFooter(c, pedido));
            });
        });

        // The whole layout is built and written to disk here; the compose lambdas above only run
        // during this call.
        document.GeneratePdf(caminho);
        return caminho;
    }

    public static void GerarEAbrir(PedidoCompra pedido, Empresa empresa)
    {
        var caminho = GerarPdf(pedido, empresa);
        // With UseShellExecute set, the operating system opens the PDF in whatever program is
        // registered for .pdf files, instead of trying to run the file as a program.
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(caminho) { UseShellExecute = true });
    }

    private static void ComposeHeader(IContainer container, PedidoCompra pedido, Empresa empresa)
    {
        container.Column(col =>
        {
            // Thin coloured bar across the top of each page.
            col.Item().Height(6).Background(CorPrimaria);

            col.Item().PaddingVertical(8).Row(row =>
            {
                row.RelativeItem(3).Column(c =>
                {
                    // A null empresa still gives a header: the company name falls back to
                    // "ERP.Virtual" and the optional lines below are skipped.
                    c.Item().Text(empresa?.RazaoSocial ?? "ERP.Virtual")
                        .FontSize(16).Bold().FontColor(CorPrimaria);
                    if (!string.IsNullOrEmpty(empresa?.NomeFantasia))
                        c.Item().Text(empresa.NomeFantasia).FontSize(10).FontColor(CorTextoSecundario);
                    if (!string.IsNullOrEmpty(empresa?.CnpjFormatado))
                        c.Item().Text($"CNPJ: {empresa.CnpjFormatado}").FontSize(9).FontColor(CorTextoSecundario);
                    // The address string is built even when fields are null, but it is shown only
                    // when Logradouro has text; Numero, Bairro, Cidade or Uf may still print as
                    // blanks between the separators.
                    var end = $"{empresa?.Logradouro}, {empresa?.Numero} - {empresa?.Bairro} - {empresa?.Cidade}/{empresa?.Uf}";
                    if (!string.IsNullOrEmpty(empresa?.Logradouro))
                        c.Item().Text(end).FontSize(8).FontColor(CorTextoSecundario);
                });

                row.RelativeItem(2).AlignRight().Column(c =>
                {
                    c.Item().Background(CorPrimaria).Padding(8).AlignCenter()
                        .Text("PEDIDO DE COMPRA").FontSize(14).Bold().FontColor(Colors.White);
                    c.Item().AlignRight().PaddingTop(4).Row(r =>
                    {
                        r.AutoItem().Text("N:").FontSize(10).FontColor(CorTextoSecundario);
                        r.AutoItem().PaddingLeft(4).Text(pedido.NumeroFormatado).FontSize(14).Bold().FontColor(CorPrimaria);
                    });
                    c.Item().AlignRight().Text($"Emissao: {pedido.DataEmissao:dd/MM/yyyy}").FontSize(9).FontColor(CorTextoSecundario);
                    c.Item().AlignRight().PaddingTop(2).Row(r =>
                    {
                        // The status badge colours come from the two lookups at the end of the
                        // class, keyed on the raw Status code, while the label shown is
                        // StatusTexto.
                        r.AutoItem().Background(GetStatusBackground(pedido.Status)).Padding(3)
                            .Text(pedido.StatusTexto).FontSize(9).Bold()
                            .FontColor(GetStatusForeground(pedido.Status));
                    });
                });
            });

            col.Item().LineHorizontal(1).LineColor(CorBorda);
        });
    }

    private static void ComposeContent(IContainer container, PedidoCompra pedido)
    {
        container.PaddingVertical(4).Column(col =>
        {
            col.Item().PaddingBottom(6).Element(c => ComposeFornecedorSection(c, pedido));
            col.Item().PaddingBottom(6).Element(c => ComposeDadosPedido(c, pedido));
            col.Item().PaddingBottom(6).Element(c => ComposeItens(c, pedido));
            col.Item().PaddingBottom(4).Element(c => ComposeTotais(c, pedido));

            // The notes box is left out when Observacoes is null, empty or only whitespace, so no
            // empty frame is drawn.
            if (!string.IsNullOrWhiteSpace(pedido.Observacoes))
                col.Item().PaddingTop(4).Element(c => ComposeObservacoes(c, pedido));
        });
    }

    private static void ComposeFornecedorSection(IContainer container, PedidoCompra pedido)
    {
        container.Border(0.5f).BorderColor(CorBorda).Column(inner =>
        {
            inner.Item().Background(CorFundoClaro).Padding(6).Text("FORNECEDOR")
                .FontSize(9).Bold().FontColor(CorPrimaria);

            inner.Item().Padding(8).Row(row =>
            {
                row.RelativeItem(1).Column(c =>
                {
                    // "D6" pads the supplier code with zeros to six digits, e.g. 42 prints as
                    // "000042".
                    c.Item().Text($"Cod: {pedido.FornecedorCodigo:D6}").FontSize(9).FontColor(CorTextoSecundario);
                    c.Item().Text(pedido.FornecedorNome).FontSize(11).Bold().FontColor(CorTexto);
                    if (!string.IsNullOrEmpty(pedido.FornecedorCpfCnpj))
                        c.Item().Text($"CNPJ/CPF: {pedido.FornecedorCpfCnpj}").FontSize(9).FontColor(CorTextoSecundario);
                });
                row.RelativeItem(1).AlignRight().Column(c =>
                {
                    // Missing payment terms, buyer, carrier or dates print as "-" so each label
                    // always has a value next to it.
                    c.Item().Text($"Cond. Pagamento: {pedido.CondicaoPagamento ?? "-"}").FontSize(9).FontColor(CorTexto);
                    c.Item().Text($"Moeda: {pedido.Moeda}").FontSize(9).FontColor(CorTextoSecundario);
                });
            });
        });
    }

    private static void ComposeDadosPedido(IContainer container, PedidoCompra pedido)
    {
        container.Border(0.5f).BorderColor(CorBorda).Column(inner =>
        {
            inner.Item().Background(CorFundoClaro).Padding(6).Text("DADOS DO PEDIDO")
                .FontSize(9).Bold().FontColor(CorPrimaria);

            inner.Item().Padding(8).Row(row =>
            {
                row.RelativeItem(1).Column(c =>
                {
                    c.Item().Text($"Tipo: {pedido.TipoPedidoTexto}").FontSize(9).FontColor(CorTexto);
                    c.Item().Text($"Frete: {pedido.TipoFrete}").FontSize(9).FontColor(CorTexto);
                });
                row.RelativeItem(1).Column(c =>
                {
                    c.Item().Text($"Comprador: {pedido.Comprador ?? "-"}").FontSize(9).FontColor(CorTexto);
                    c.Item().Text($"Transportadora: {pedido.TransportadoraNome ?? "-"}").FontSize(9).FontColor(CorTexto);
                });
                row.RelativeItem(1).AlignRight().Column(c =>
                {
                    c.Item().Text($"Prev. Entrega: {pedido.DataEntrega?.ToString("dd/MM/yyyy") ?? "-"}").FontSize(9).FontColor(CorTexto);
                    c.Item().Text($"Necessidade: {pedido.DataNecessidade?.ToString("dd/MM/yyyy") ?? "-"}").FontSize(9).FontColor(CorTexto);
                });
            });
        });
    }

    /// <summary>
    /// Draws the item grid. QuestPDF repeats the table header on each page when the rows run past a
    /// page break.
    /// </summary>
    private static void ComposeItens(IContainer container, PedidoCompra pedido)
    {
        container.Border(0.5f).BorderColor(CorBorda).Column(inner =>
        {
            inner.Item().Background(CorFundoClaro).Padding(6).Text("ITENS DO PEDIDO")
                .FontSize(9).Bold().FontColor(CorPrimaria);

            inner.Item().Table(table =>
            {
                // Seven fixed columns take 360 points in total. The description column gets the
                // rest of the width; on A4 with 1.2 cm side margins that is about 167 points.
                table.ColumnsDefinition(columns =>
                {
                    columns.ConstantColumn(30);
                    columns.ConstantColumn(55);
                    columns.RelativeColumn(3);
                    columns.ConstantColumn(35);
                    columns.ConstantColumn(55);
                    columns.ConstantColumn(65);
                    columns.ConstantColumn(50);
                    columns.ConstantColumn(70);
                });

                table.Header(header =>
                {
                    var s = TextStyle.Default.FontSize(8).Bold().FontColor(CorPrimariaEscura);
                    header.Cell().Background(CorFundoTabela).Padding(4).Text("Item").Style(s);
                    header.Cell().Background(CorFundoTabela).Padding(4).Text("Codigo").Style(s);
                    header.Cell().Background(CorFundoTabela).Padding(4).Text("Descricao").Style(s);
                    header.Cell().Background(CorFundoTabela).Padding(4).Text("UN").Style(s);
                    header.Cell().Background(CorFundoTabela).Padding(4).AlignRight().Text("Qtd").Style(s);
                    header.Cell().Background(CorFundoTabela).Padding(4).AlignRight().Text("Preco Unit.").Style(s);
                    header.Cell().Background(CorFundoTabela).Padding(4).AlignRight().Text("Desc%").Style(s);
                    header.Cell().Background(CorFundoTabela).Padding(4).AlignRight().Text("Total").Style(s);
                });

                // A null Itens list leaves the table with its header row and no item rows.
                if (pedido.Itens != null)
                {
                    // Items whose StatusItem is exactly "cancelado" (case-sensitive) are left off
                    // the printout.
                    foreach (var item in pedido.Itens.Where(i => i.StatusItem != "cancelado"))
                    {
                        // Row shading follows the item number, not the row's place in the table:
                        // even numbers get white and odd numbers the light tint. With item 2
                        // cancelled, items 1 and 3 end up next to each other with the same shade.
                        var bg = item.Item % 2 == 0 ? "#FFFFFF" : CorFundoClaro;
                        var normal = TextStyle.Default.FontSize(9).FontColor(CorTexto);

                        // "D2" pads item numbers to two digits, e.g. 3 prints as "03".
                        table.Cell().Background(bg).Padding(3).Text(item.Item.ToString("D2")).Style(normal);
                        table.Cell().Background(bg).Padding(3).Text(item.ProdutoCodigo).Style(normal);
                        table.Cell().Background(bg).Padding(3).Text(item.ProdutoNome).Style(normal);
                        table.Cell().Background(bg).Padding(3).Text(item.Unidade ?? "UN").Style(normal);
                        table.Cell().Background(bg).Padding(3).AlignRight().Text(item.Quantidade.ToString("N2")).Style(normal);
                        // Unit price is shown with four decimals (12.5 prints as "12.5000" in the
                        // current culture's format), while quantity, discount and totals use two.
                        table.Cell().Background(bg).Padding(3).AlignRight().Text(item.PrecoUnitario.ToString("N4")).Style(normal);
                        table.Cell().Background(bg).Padding(3).AlignRight().Text(item.PercentualDesconto.ToString("N2")).Style(normal);
                        table.Cell().Background(bg).Padding(3).AlignRight().Text(item.ValorTotal.ToString("N2")).FontSize(9).Bold().FontColor(CorPrimariaEscura);
                    }
                }
            });
        });
    }

    private static void ComposeTotais(IContainer container, PedidoCompra pedido)
    {
        // The totals box is fixed at 250 points wide and sits against the right margin below the
        // item table.
        container.AlignRight().Width(250).Border(0.5f).BorderColor(CorBorda).Column(inner =>
        {
            inner.Item().Background(CorFundoClaro).Padding(6).Text("TOTAIS")
                .FontSize(9).Bold().FontColor(CorPrimaria);

            // Local helper that adds one label/value row to the totals column. destaque switches
            // to larger text in the primary colour for the final total.
            void eol(string label, decimal valor, bool destaque = false)
            {
                inner.Item().Padding(3).PaddingHorizontal(8).Row(row =>
                {
                    row.RelativeItem().Text(label).FontSize(destaque ? 11 : 9)
                        .Bold().FontColor(destaque ? CorPrimaria : CorTextoSecundario);
                    row.AutoItem().Text($"R$ {valor:N2}").FontSize(destaque ? 12 : 9)
                        .Bold().FontColor(destaque ? CorPrimaria : CorTexto);
                });
            }

            eol("Produtos:", pedido.ValorProdutos);
            // Charge and discount lines appear only when their value is above zero. The products
            // line and the final total are printed even when they are zero.
            if (pedido.ValorDesconto > 0) eol("Desconto:", pedido.ValorDesconto);
            if (pedido.ValorFrete > 0) eol("Frete:", pedido.ValorFrete);
            if (pedido.ValorSeguro > 0) eol("Seguro:", pedido.ValorSeguro);
            if (pedido.ValorOutras > 0) eol("Outras Desp.:", pedido.ValorOutras);
            if (pedido.ValorIpi > 0) eol("IPI:", pedido.ValorIpi);
            if (pedido.ValorIcmsSt > 0) eol("ICMS ST:", pedido.ValorIcmsSt);

            inner.Item().LineHorizontal(1).LineColor(CorPrimaria);
            // VALOR TOTAL is read from the order and not added up here, so the figures printed
            // above it are not checked against it.
            eol("VALOR TOTAL:", pedido.ValorTotal, true);
        });
    }

    private static void ComposeObservacoes(IContainer container, PedidoCompra pedido)
    {
        container.Border(0.5f).BorderColor(CorBorda).Column(col =>
        {
            col.Item().Background(CorFundoClaro).Padding(6).Text("OBSERVACOES")
                .FontSize(9).Bold().FontColor(CorPrimaria);
            col.Item().Padding(8).Text(pedido.Observacoes).FontSize(9).FontColor(CorTexto);
        });
    }

    private static void ComposeFooter(IContainer container, PedidoCompra pedido)
    {
        container.Column(col =>
        {
            col.Item().LineHorizontal(0.5f).LineColor(CorBorda);
            col.Item().PaddingTop(4).Row(row =>
            {
                // DateTime.Now is read while the layout is built, so it can differ by a moment
                // from the timestamp in the file name.
                row.RelativeItem().Text($"Emitido em {DateTime.Now:dd/MM/yyyy HH:mm} | ERP.Virtual")
                    .FontSize(7).FontColor(CorTextoSecundario);

                // CurrentPageNumber and TotalPages are filled in by QuestPDF for each page, giving
                // e.g. "Pagina 2 de 3".
                row.RelativeItem().AlignRight().Text(text =>
                {
                    text.Span("Pagina ").FontSize(7).FontColor(CorTextoSecundario);
                    text.CurrentPageNumber().FontSize(7).FontColor(CorTextoSecundario);
                    text.Span(" de ").FontSize(7).FontColor(CorTextoSecundario);
                    text.TotalPages().FontSize(7).FontColor(CorTextoSecundario);
                });
            });
        });
    }

    /// <summary>
    /// Badge background for each known status code. Matching is exact and case-sensitive, and any
    /// other value, including null, falls to the default light blue.
    /// </summary>
    private static string GetStatusBackground(string? status) => status switch
    {
        "aprovado" => "#D1FAE5",
        "recebido" => "#E0E7FF",
        "cancelado" => "#FEE2E2",
        "bloqueado" => "#FEF3C7",
        _ => "#DBEAFE"
    };

    /// <summary>
    /// Text colour paired with the background of the same status, using the same matching and a
    /// default blue for anything not listed.
    /// </summary>
    private static string GetStatusForeground(string? status) => status switch
    {
        "aprovado" => "#059669",
        "recebido" => "#4338CA",
        "cancelado" => "#DC2626",
        "bloqueado" => "#D97706",
        _ => "#2563EB"
    };
}
