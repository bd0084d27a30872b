/*
 * Builds a sales-order PDF for a PedidoVenda and its issuing Empresa with QuestPDF, writes it to
 * the system temp folder and returns the file path. GerarEAbrir does the same and then hands the
 * file to the OS shell. GerarPdf plugs three composers into an A4 page: CriarCabecalho for the
 * header, CriarConteudo for the body and CriarRodape for the footer. CriarConteudo stacks the
 * section builders in a fixed order and adds the delivery and notes sections only when their
 * fields hold text. All styling comes from the shared read-only colour fields. Small helpers
 * format CNPJ/CPF numbers, address lines, labelled fields and total rows.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using ERP.Virtual.Models.Cadastros;
using ERP.Virtual.Models.Comercial;

namespace ERP.Virtual.Services.Reports
{
    /// <summary>
    /// Gera o PDF do Pedido de Venda usando QuestPDF.
    /// </summary>
    public static class PedidoVendaPdfService
    {
        /// <summary>
        /// Palette shared by every section, so changing one value restyles every place that uses
        /// it. For example, CorPrimaria fills the top stripe, the order badge and the item-table
        /// header, and it also colours the section titles, the totals divider and the footer brand.
        /// </summary>
        private static readonly string CorPrimaria = "#3949AB";
        private static readonly string CorPrimariaClara = "#5C6BC0";
        private static readonly string CorPrimariaEscura = "#283593";
        private static readonly string CorTexto = "#1F2937";
        private static readonly string CorTextoSecundario = "#6B7280";
        private static readonly string CorBorda = "#E5E7EB";
        private static readonly string CorFundoClaro = "#F8FAFC";
        private static readonly string CorFundoTabela = "#F1F5F9";
        /// <summary>
        /// CorVerde and CorVermelha are used only for the status text in the header and for the
        /// discount row in the totals.
        /// </summary>
        private static readonly string CorVerde = "#059669";
        private static readonly string CorVermelha = "#DC2626";

        /// <summary>
        /// Renders the order and returns the full path of the written file. The name joins
        /// NumeroFormatado with the local time down to the second, in the form
        /// PedidoVenda_&lt;number&gt;_yyyyMMdd_HHmmss.pdf. Two calls for the same order within the
        /// same second therefore target the same file name.
        /// </summary>
        public static string GerarPdf(PedidoVenda pedido, Empresa empresa)
        {
            // QuestPDF needs a license type configured before it generates a document. This is a
            // global static setting, so assigning it on every call leaves the result unchanged.
            QuestPDF.Settings.License = LicenseType.Community;

            var caminhoTemp = Path.GetTempPath();
            var nomeArquivo = $"PedidoVenda_{pedido.NumeroFormatado}_{DateTime.Now:yyyyMMdd_HHmmss}.pdf";
            var caminhoCompleto = Path.Combine(caminhoTemp, nomeArquivo);

            // The whole layout is described inside this lambda and rendered synchronously by
            // GeneratePdf. The file exists on disk only after that call returns.
            Document.Create(container =>
            {
                container.Page(page =>
                {
                    page.Size(PageSizes.A4);
                    page.MarginTop(15, Unit.Millimetre);
                    page.MarginBottom(15, Unit.Millimetre);
                    page.MarginLeft(22, Unit.Millimetre);
                    page.MarginRight(22, Unit.Millimetre);

                    // Default body text is 7pt in CorTexto. Individual Text calls below override
                    // only the size, weight or colour that differs.
                    page.DefaultTextStyle(x => x.FontSize(7).FontColor(CorTexto));

                    // Header and footer are repeated on every page and reduce the content area by
                    // their height. The body column, mainly the item table, flows onto further
                    // pages when it does not fit.
                    page.Header().Element(c => CriarCabecalho(c, pedido, empresa));
                    page.Content().Element(c => CriarConteudo(c, pedido));
                    page.Footer().Element(c => CriarRodape(c, pedido));
                });
            }).GeneratePdf(caminhoCompleto);

            return caminhoCompleto;
        }

        /// <summary>
        /// Generates the PDF, then asks the OS shell to open it with the application associated
        /// with .pdf files. UseShellExecute = true is needed to open a document path rather than an
        /// executable on .NET Core and later, where the default is false. Any exception from the
        /// launch, such as no associated viewer, is swallowed, so the caller still receives the
        /// path even if nothing opened. Exceptions from GerarPdf itself are not caught and
        /// propagate.
        /// </summary>
        public static string GerarEAbrir(PedidoVenda pedido, Empresa empresa)
        {
            var caminho = GerarPdf(pedido, empresa);
            try
            {
                Process.Start(new ProcessStartInfo { FileName = caminho, UseShellExecute = true });
            }
            catch { }
            return caminho;
        }

        // ═══════════════════════════════════════════════════
        // CABEÇALHO — Empresa emissora + Nº do pedido
        // ═══════════════════════════════════════════════════

        private static void CriarCabecalho(IContainer container, PedidoVenda pedido, Empresa empresa)
        {
            // The header is a vertical stack with three parts: a 3pt colour stripe, a row split
            // 6:4 between issuer data and the order badge, and a 1pt divider.
            container.Column(col =>
            {
                col.Item().Height(3).Background(CorPrimaria);

                col.Item().PaddingTop(5).PaddingBottom(6).Row(row =>
                {
                    // ─── EMPRESA EMISSORA (esquerda) ───
                    row.RelativeItem(6).Column(empresaCol =>
                    {
                        // The logo is drawn only for a non-null, non-empty byte array. FitArea
                        // scales it into the 75x30 box while keeping its proportions, and a 2pt
                        // spacer follows.
                        if (empresa.Logotipo != null && empresa.Logotipo.Length > 0)
                        {
                            empresaCol.Item().Height(30).Width(75).Image(empresa.Logotipo).FitArea();
                            empresaCol.Item().Height(2);
                        }

                        empresaCol.Item().Text(empresa.RazaoSocial)
                            .FontSize(8.5f).Bold()
                            .FontColor(CorPrimariaEscura);

                        // The trade name is printed only when it is filled and differs from the
                        // legal name, so identical names do not appear twice.
                        if (!string.IsNullOrWhiteSpace(empresa.NomeFantasia) && empresa.NomeFantasia != empresa.RazaoSocial)
                        {
                            empresaCol.Item().Text(empresa.NomeFantasia)
                                .FontSize(6.5f)
                                .FontColor(CorTextoSecundario);
                        }

                        empresaCol.Item().Height(2);

                        // The CNPJ line is always printed. With a blank CNPJ, FormatarCnpj returns
                        // a dash, so the line reads "CNPJ: —". The state registration (IE) is
                        // appended only when filled.
                        var cnpjFormatado = FormatarCnpj(empresa.Cnpj);
                        var linhaCnpj = $"CNPJ: {cnpjFormatado}";
                        if (!string.IsNullOrWhiteSpace(empresa.InscricaoEstadual))
                            linhaCnpj += $"  |  IE: {empresa.InscricaoEstadual}";

                        empresaCol.Item().Text(linhaCnpj)
                            .FontSize(6).FontColor(CorTextoSecundario);

                        // MontarEndereco returns an empty string when every part is blank, and in
                        // that case the address line is skipped entirely.
                        var enderecoEmpresa = MontarEndereco(
                            empresa.Logradouro, empresa.Numero,
                            empresa.Bairro, empresa.Cidade, empresa.Uf, empresa.Cep);
                        if (!string.IsNullOrWhiteSpace(enderecoEmpresa))
                            empresaCol.Item().Text(enderecoEmpresa).FontSize(6).FontColor(CorTextoSecundario);

                        // The separator is added only when both phone and e-mail exist. With only
                        // an e-mail, the line is just the address. With neither, no line is
                        // emitted.
                        var contato = "";
                        if (!string.IsNullOrWhiteSpace(empresa.Telefone)) contato += $"Tel: {empresa.Telefone}";
                        if (!string.IsNullOrWhiteSpace(empresa.Email))
                            contato += (contato.Length > 0 ? "  |  " : "") + empresa.Email;
                        if (!string.IsNullOrWhiteSpace(contato))
                            empresaCol.Item().Text(contato).FontSize(6).FontColor(CorTextoSecundario);
                    });

                    // ─── BADGE PEDIDO (direita) ───
                    row.RelativeItem(4).AlignRight().Column(numCol =>
                    {
                        // The badge is a coloured box at least 135pt wide, right-aligned, holding
                        // the label and the order number in white. The PaddingBottom placed before
                        // Background leaves the 3pt gap outside the coloured area.
                        numCol.Item().AlignRight().PaddingBottom(3)
                            .Background(CorPrimaria).Padding(6)
                            .MinWidth(135)
                            .Column(badge =>
                            {
                                badge.Item().AlignCenter().Text("PEDIDO DE VENDA").FontSize(7).Bold()
                                    .FontColor("#FFFFFF");
                                badge.Item().Height(2);
                                badge.Item().AlignCenter().Text($"Nº {pedido.NumeroFormatado}").FontSize(12).Bold()
                                    .FontColor("#FFFFFF");
                            });

                        numCol.Item().Height(4);

                        numCol.Item().AlignRight().Text(t =>
                        {
                            t.Span("Emissão: ").FontSize(6).FontColor(CorTextoSecundario);
                            // In the "dd/MM/yyyy" pattern the "/" is the current culture's date
                            // separator, not a literal slash, so the output follows the machine's
                            // regional settings.
                            t.Span(pedido.DataEmissao.ToString("dd/MM/yyyy")).FontSize(7).Bold();
                        });

                        // The delivery date line appears only when DataEntrega has a value.
                        // Otherwise the block goes straight from the issue date to the status.
                        if (pedido.DataEntrega.HasValue)
                        {
                            numCol.Item().AlignRight().Text(t =>
                            {
                                t.Span("Entrega: ").FontSize(6).FontColor(CorTextoSecundario);
                                t.Span(pedido.DataEntrega.Value.ToString("dd/MM/yyyy")).FontSize(7).Bold();
                            });
                        }

                        numCol.Item().AlignRight().Text(t =>
                        {
                            t.Span("Status: ").FontSize(6).FontColor(CorTextoSecundario);
                            // The displayed text is StatusTexto upper-cased with the current
                            // culture. The colour, however, is decided by the raw Status field:
                            // red only when it equals exactly "cancelado", green for any other
                            // value.
                            t.Span(pedido.StatusTexto.ToUpper()).FontSize(7).Bold()
                                .FontColor(pedido.Status == "cancelado" ? CorVermelha : CorVerde);
                        });
                    });
                });

                col.Item().Height(1).Background(CorBorda);
            });
        }

        // ═══════════════════════════════════════════════════
        // CONTEÚDO — Seções do Pedido
        // ═══════════════════════════════════════════════════

        private static void CriarConteudo(IContainer container, PedidoVenda pedido)
        {
            // Body sections follow the printed order with 4pt spacers between them. Each optional
            // section adds its own spacer inside its if block, so a skipped section leaves no
            // extra gap.
            container.PaddingTop(5).Column(col =>
            {
                // ─── DADOS DO CLIENTE ───
                CriarSecaoCliente(col, pedido);
                col.Item().Height(4);

                // ─── DADOS COMERCIAIS ───
                CriarSecaoComercial(col, pedido);
                col.Item().Height(4);

                // ─── ITENS DO PEDIDO ───
                CriarTabelaItens(col, pedido);
                col.Item().Height(4);

                // ─── TOTAIS ───
                CriarSecaoTotais(col, pedido);

                // ─── ENDEREÇO DE ENTREGA (opcional) ───
                if (!string.IsNullOrWhiteSpace(pedido.EntregaCep))
                {
                    col.Item().Height(4);
                    CriarSecaoEntrega(col, pedido);
                }

                // ─── OBSERVAÇÕES (opcional) ───
                if (!string.IsNullOrWhiteSpace(pedido.Observacao))
                {
                    col.Item().Height(4);
                    CriarSecaoObservacoes(col, pedido);
                }

                // ─── ASSINATURAS ───
                col.Item().Height(16);
                // Signature lines come after a 16pt gap at the end of the content flow. They
                // follow wherever the content ends rather than being pinned to the bottom of the
                // page.
                CriarLinhasAssinatura(col);
            });
        }

        /// <summary>
        /// The customer box has a title bar, a thin rule and a single row with code, name and
        /// document in 1:4:2 width proportions.
        /// </summary>
        private static void CriarSecaoCliente(ColumnDescriptor col, PedidoVenda pedido)
        {
            col.Item().Border(1).BorderColor(CorBorda).Column(secao =>
            {
                secao.Item().Background(CorFundoClaro).Padding(4).Text("DADOS DO CLIENTE")
                    .FontSize(7).Bold().FontColor(CorPrimaria);
                secao.Item().Background(CorBorda).Height(0.5f);

                secao.Item().Padding(6).Row(row =>
                {
                    row.RelativeItem(1).Column(c =>
                    {
                        c.Item().Text(t =>
                        {
                            t.Span("Código: ").FontSize(6).FontColor(CorTextoSecundario);
                            // The customer code is zero-padded to six digits, for example 42 →
                            // "000042". Longer numbers print in full.
                            t.Span(pedido.ClienteCodigo.ToString("D6")).FontSize(7).Bold();
                        });
                    });
                    row.RelativeItem(4).Column(c =>
                    {
                        c.Item().Text(t =>
                        {
                            t.Span("Razão Social: ").FontSize(6).FontColor(CorTextoSecundario);
                            t.Span(pedido.ClienteNome).FontSize(7).Bold();
                        });
                    });
                    row.RelativeItem(2).Column(c =>
                    {
                        c.Item().Text(t =>
                        {
                            t.Span("CNPJ/CPF: ").FontSize(6).FontColor(CorTextoSecundario);
                            // FormatarCpfCnpj chooses the CPF or CNPJ mask from the digit count
                            // and leaves other inputs as they were.
                            t.Span(FormatarCpfCnpj(pedido.ClienteCpfCnpj)).FontSize(7).Bold();
                        });
                    });
                });
            });
        }

        /// <summary>
        /// Four equal-width columns of label/value pairs. The nullable descriptive fields fall back
        /// to an em dash, while TipoPedidoTexto, TipoFrete and Moeda are passed through as they
        /// are.
        /// </summary>
        private static void CriarSecaoComercial(ColumnDescriptor col, PedidoVenda pedido)
        {
            col.Item().Border(1).BorderColor(CorBorda).Column(secao =>
            {
                secao.Item().Background(CorFundoClaro).Padding(4).Text("INFORMAÇÕES COMERCIAIS")
                    .FontSize(7).Bold().FontColor(CorPrimaria);
                secao.Item().Background(CorBorda).Height(0.5f);

                secao.Item().Padding(6).Row(row =>
                {
                    row.RelativeItem(1).Column(c =>
                    {
                        CriarCampoInfo(c, "Tipo", pedido.TipoPedidoTexto);
                        CriarCampoInfo(c, "Frete", pedido.TipoFrete);
                    });
                    row.RelativeItem(1).Column(c =>
                    {
                        CriarCampoInfo(c, "Vendedor", pedido.VendedorNome ?? "—");
                        CriarCampoInfo(c, "Moeda", pedido.Moeda);
                    });
                    row.RelativeItem(1).Column(c =>
                    {
                        CriarCampoInfo(c, "Transportadora", pedido.TransportadoraNome ?? "—");
                        CriarCampoInfo(c, "Cond. Pagamento", pedido.CondicaoPagamento ?? "—");
                    });
                    row.RelativeItem(1).Column(c =>
                    {
                        CriarCampoInfo(c, "Tabela de Preço", pedido.TabelaPreco ?? "—");
                    });
                });
            });
        }

        /// <summary>
        /// Header row and item rows use the same fixed widths: 22, 48, 22, 40, 52, 38, 50 and 58pt,
        /// with Descrição taking the remaining width. A width change must be made in both places,
        /// or headings and values stop lining up.
        /// </summary>
        private static void CriarTabelaItens(ColumnDescriptor col, PedidoVenda pedido)
        {
            col.Item().Border(1).BorderColor(CorBorda).Column(secao =>
            {
                secao.Item().Background(CorFundoClaro).Padding(4).Text("ITENS DO PEDIDO")
                    .FontSize(7).Bold().FontColor(CorPrimaria);
                secao.Item().Background(CorBorda).Height(0.5f);

                // Header da tabela
                secao.Item().Background(CorPrimaria).Padding(4).Row(header =>
                {
                    header.ConstantItem(22).AlignCenter().Text("Item").FontSize(6).Bold().FontColor("#FFFFFF");
                    header.ConstantItem(48).Text("Código").FontSize(6).Bold().FontColor("#FFFFFF");
                    header.RelativeItem(4).Text("Descrição").FontSize(6).Bold().FontColor("#FFFFFF");
                    header.ConstantItem(22).AlignCenter().Text("UN").FontSize(6).Bold().FontColor("#FFFFFF");
                    header.ConstantItem(40).AlignRight().Text("Qtde").FontSize(6).Bold().FontColor("#FFFFFF");
                    header.ConstantItem(52).AlignRight().Text("Vlr. Unit.").FontSize(6).Bold().FontColor("#FFFFFF");
                    header.ConstantItem(38).AlignRight().Text("Desc.%").FontSize(6).Bold().FontColor("#FFFFFF");
                    header.ConstantItem(50).AlignRight().Text("Vlr. Desc.").FontSize(6).Bold().FontColor("#FFFFFF");
                    header.ConstantItem(58).AlignRight().Text("Vlr. Total").FontSize(6).Bold().FontColor("#FFFFFF");
                });

                // Linhas dos itens (apenas ativos)
                var itensAtivos = pedido.Itens?.Where(i => i.StatusItem != "cancelado").OrderBy(i => i.Item).ToList() ?? new List<PedidoVendaItem>();
                for (int i = 0; i < itensAtivos.Count; i++)
                {
                    var item = itensAtivos[i];
                    // Zebra striping uses the position after filtering. Rows therefore alternate
                    // evenly: even positions are white and odd positions use CorFundoTabela, even
                    // when cancelled items were removed.
                    var bgColor = i % 2 == 0 ? "#FFFFFF" : CorFundoTabela;

                    secao.Item().Background(bgColor).BorderBottom(0.5f).BorderColor(CorBorda).Padding(3).Row(row =>
                    {
                        row.ConstantItem(22).AlignCenter().Text(item.Item).FontSize(6);
                        row.ConstantItem(48).Text(item.ProdutoCodigo).FontSize(6);
                        row.RelativeItem(4).Text(item.ProdutoNome).FontSize(6);
                        row.ConstantItem(22).AlignCenter().Text(item.Unidade).FontSize(6);
                        // "N2" uses the current culture's grouping and decimal separators. For
                        // example, 1234.5 prints as "1.234,50" under pt-BR and as "1,234.50" under
                        // en-US.
                        row.ConstantItem(40).AlignRight().Text(item.Quantidade.ToString("N2")).FontSize(6);
                        row.ConstantItem(52).AlignRight().Text(item.PrecoUnitario.ToString("N2")).FontSize(6);
                        // Discount cells show a dash instead of a figure when the value is zero or
                        // negative, which keeps rows without discount visually quiet.
                        row.ConstantItem(38).AlignRight().Text(item.PercentualDesconto > 0 ? item.PercentualDesconto.ToString("N2") + "%" : "—").FontSize(6);
                        row.ConstantItem(50).AlignRight().Text(item.ValorDesconto > 0 ? item.ValorDesconto.ToString("N2") : "—").FontSize(6);
                        row.ConstantItem(58).AlignRight().Text(item.ValorTotal.ToString("N2")).FontSize(6).Bold();
                    });
                }

                // Contagem de itens
                secao.Item().Background(CorFundoClaro).Padding(3).AlignRight()
                    .Text($"Total de Itens: {itensAtivos.Count}").FontSize(6).FontColor(CorTextoSecundario);
            });
        }

        /// <summary>
        /// Two equal halves separated by an 8pt gap. The left half shows the payment condition only
        /// when it is filled, otherwise it stays empty but keeps its width. The right half holds
        /// the totals box. The payment condition therefore also appears in the commercial section
        /// above.
        /// </summary>
        private static void CriarSecaoTotais(ColumnDescriptor col, PedidoVenda pedido)
        {
            col.Item().Row(row =>
            {
                // Coluna esquerda vazia ou com info adicional
                row.RelativeItem(5).Column(infoCol =>
                {
                    // Condição de Pagamento (destaque)
                    if (!string.IsNullOrWhiteSpace(pedido.CondicaoPagamento))
                    {
                        infoCol.Item().Border(1).BorderColor(CorBorda).Padding(6).Column(c =>
                        {
                            c.Item().Text("CONDIÇÃO DE PAGAMENTO").FontSize(6).Bold().FontColor(CorPrimaria);
                            c.Item().Height(3);
                            c.Item().Text(pedido.CondicaoPagamento).FontSize(7).Bold();
                        });
                    }
                });

                row.ConstantItem(8);

                // Coluna direita: Totais
                row.RelativeItem(5).Border(1).BorderColor(CorBorda).Column(totais =>
                {
                    totais.Item().Background(CorFundoClaro).Padding(4).Text("TOTAIS")
                        .FontSize(7).Bold().FontColor(CorPrimaria);
                    totais.Item().Background(CorBorda).Height(0.5f);

                    totais.Item().Padding(6).Column(c =>
                    {
                        // The products value is always listed. Each other line appears only when
                        // its amount is positive, so zero charges are hidden. The final VALOR
                        // TOTAL is pedido.ValorTotal as stored and is not recomputed from these
                        // lines.
                        CriarLinhaTotal(c, "Valor dos Produtos", pedido.ValorProdutos);

                        if (pedido.ValorDesconto > 0)
                            CriarLinhaTotal(c, $"Desconto ({pedido.PercentualDesconto:N2}%)", -pedido.ValorDesconto, true);

                        if (pedido.ValorFrete > 0)
                            CriarLinhaTotal(c, "Frete", pedido.ValorFrete);

                        if (pedido.ValorSeguro > 0)
                            CriarLinhaTotal(c, "Seguro", pedido.ValorSeguro);

                        if (pedido.ValorOutras > 0)
                            CriarLinhaTotal(c, "Outras Despesas", pedido.ValorOutras);

                        if (pedido.ValorIpi > 0)
                            CriarLinhaTotal(c, "IPI", pedido.ValorIpi);

                        if (pedido.ValorIcmsSt > 0)
                            CriarLinhaTotal(c, "ICMS ST", pedido.ValorIcmsSt);

                        c.Item().Height(3);
                        c.Item().Background(CorPrimaria).Height(1.5f);
                        c.Item().Height(3);

                        c.Item().Row(r =>
                        {
                            r.RelativeItem(1).Text("VALOR TOTAL").FontSize(8.5f).Bold().FontColor(CorPrimariaEscura);
                            // The "R$" prefix is fixed text and does not follow the order's Moeda
                            // field. The same holds for every line built by CriarLinhaTotal.
                            r.RelativeItem(1).AlignRight().Text($"R$ {pedido.ValorTotal:N2}").FontSize(10).Bold().FontColor(CorPrimariaEscura);
                        });
                    });
                });
            });
        }

        /// <summary>
        /// Two equal columns 40pt apart. Each column has 28pt of blank space for writing, then a
        /// thin line and a centred caption below it.
        /// </summary>
        private static void CriarLinhasAssinatura(ColumnDescriptor col)
        {
            col.Item().Row(row =>
            {
                row.RelativeItem(1).Column(c =>
                {
                    c.Item().Height(28);
                    c.Item().Background(CorTextoSecundario).Height(0.5f);
                    c.Item().PaddingTop(2).AlignCenter().Text("Assinatura / Carimbo do Cliente")
                        .FontSize(6).FontColor(CorTextoSecundario);
                });
                row.ConstantItem(40);
                row.RelativeItem(1).Column(c =>
                {
                    c.Item().Height(28);
                    c.Item().Background(CorTextoSecundario).Height(0.5f);
                    c.Item().PaddingTop(2).AlignCenter().Text("Data de Recebimento")
                        .FontSize(6).FontColor(CorTextoSecundario);
                });
            });
        }

        // ═══════════════════════════════════════════════════
        // SEÇÕES OPCIONAIS
        // ═══════════════════════════════════════════════════

        private static void CriarSecaoEntrega(ColumnDescriptor col, PedidoVenda pedido)
        {
            // The delivery address is rendered as one wrapped line built by MontarEndereco from
            // the Entrega* fields, with the same joining rules as the issuer address.
            col.Item().Border(1).BorderColor(CorBorda).Column(secao =>
            {
                secao.Item().Background(CorFundoClaro).Padding(4).Text("ENDEREÇO DE ENTREGA")
                    .FontSize(7).Bold().FontColor(CorPrimaria);
                secao.Item().Background(CorBorda).Height(0.5f);

                var linhaEntrega = MontarEndereco(
                    pedido.EntregaLogradouro, pedido.EntregaNumero,
                    pedido.EntregaBairro, pedido.EntregaCidade,
                    pedido.EntregaUf, pedido.EntregaCep);

                secao.Item().Padding(6).Text(linhaEntrega).FontSize(7);
            });
        }

        private static void CriarSecaoObservacoes(ColumnDescriptor col, PedidoVenda pedido)
        {
            col.Item().Border(1).BorderColor(CorBorda).Column(secao =>
            {
                secao.Item().Background(CorFundoClaro).Padding(4).Text("OBSERVAÇÕES")
                    .FontSize(7).Bold().FontColor(CorPrimaria);
                secao.Item().Background(CorBorda).Height(0.5f);

                // Notes are printed verbatim at 7pt and wrap within the box, and the box grows
                // with the text.
                secao.Item().Padding(6).Text(pedido.Observacao).FontSize(7);
            });
        }

        // ═══════════════════════════════════════════════════
        // RODAPÉ
        // ═══════════════════════════════════════════════════

        private static void CriarRodape(IContainer container, PedidoVenda pedido)
        {
            // The footer, repeated on each page, has a divider and a row whose left half holds the
            // brand, print time and optional user, and whose right half holds page numbering.
            container.Column(col =>
            {
                col.Item().Height(1).Background(CorBorda);
                col.Item().PaddingTop(3).Row(row =>
                {
                    row.RelativeItem(1).Text(t =>
                    {
                        t.Span("ERP.Virtual").FontSize(5.5f).Bold().FontColor(CorPrimaria);
                        // The print time is read from DateTime.Now separately from the timestamp
                        // in the file name, so the two can differ slightly.
                        t.Span($"  |  Impresso em {DateTime.Now:dd/MM/yyyy HH:mm}").FontSize(5.5f).FontColor(CorTextoSecundario);
                        if (!string.IsNullOrWhiteSpace(pedido.CriadoPor))
                            t.Span($"  |  Usuário: {pedido.CriadoPor}").FontSize(5.5f).FontColor(CorTextoSecundario);
                    });

                    row.RelativeItem(1).AlignRight().Text(t =>
                    {
                        t.Span("Página ").FontSize(5.5f).FontColor(CorTextoSecundario);
                        // CurrentPageNumber and TotalPages are placeholders that QuestPDF fills at
                        // render time, giving "Página 2 de 3" style text on each page.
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

        private static void CriarCampoInfo(ColumnDescriptor col, string label, string valor)
        {
            // Writes a label in small grey with ": " appended, followed by the value in 7pt
            // semibold. Both go in one text block so they wrap together.
            col.Item().PaddingBottom(2).Text(t =>
            {
                t.Span(label + ": ").FontSize(6).FontColor(CorTextoSecundario);
                t.Span(valor).FontSize(7).SemiBold();
            });
        }

        /// <summary>
        /// Uses Math.Abs so the printed sign depends only on the negativo flag. A negative value
        /// passed without the flag prints with no minus sign and in normal colour.
        /// </summary>
        private static void CriarLinhaTotal(ColumnDescriptor col, string label, decimal valor, bool negativo = false)
        {
            col.Item().PaddingBottom(2).Row(r =>
            {
                r.RelativeItem(1).Text(label).FontSize(7).FontColor(CorTextoSecundario);
                r.RelativeItem(1).AlignRight().Text(
                    (negativo ? "- " : "") + $"R$ {Math.Abs(valor):N2}").FontSize(7).FontColor(negativo ? CorVermelha : CorTexto);
            });
        }

        /// <summary>
        /// Strips non-digits and, when exactly 14 remain, applies the 00.000.000/0000-00 mask, for
        /// example "12345678000190" → "12.345.678/0001-90". Any other length returns the input
        /// unchanged, and a blank input returns an em dash.
        /// </summary>
        private static string FormatarCnpj(string cnpj)
        {
            if (string.IsNullOrWhiteSpace(cnpj)) return "—";
            var d = new string(cnpj.Where(char.IsDigit).ToArray());
            if (d.Length == 14) return $"{d[..2]}.{d[2..5]}.{d[5..8]}/{d[8..12]}-{d[12..]}";
            return cnpj;
        }

        /// <summary>
        /// With 11 digits the CPF mask 000.000.000-00 is applied, for example "12345678901" →
        /// "123.456.789-01". With 14 digits the original string goes to FormatarCnpj, which strips
        /// it again. Other lengths return the input as is.
        /// </summary>
        private static string FormatarCpfCnpj(string doc)
        {
            if (string.IsNullOrWhiteSpace(doc)) return "—";
            var d = new string(doc.Where(char.IsDigit).ToArray());
            if (d.Length == 11) return $"{d[..3]}.{d[3..6]}.{d[6..9]}-{d[9..]}";
            if (d.Length == 14) return FormatarCnpj(doc);
            return doc;
        }

        /// <summary>
        /// Joins the non-blank parts with "  •  " in this order: street, neighbourhood, "city - UF"
        /// and CEP. For example, ("Rua A", "10", "Centro", "Cidade", "SP", "13000000") gives "Rua
        /// A, 10  •  Centro  •  Cidade - SP  •  CEP: 13000-000". When every argument is blank, the
        /// result is an empty string.
        /// </summary>
        private static string MontarEndereco(string logradouro, string numero, string bairro, string cidade, string uf, string cep)
        {
            var partes = new List<string>();
            if (!string.IsNullOrWhiteSpace(logradouro))
            {
                var rua = logradouro;
                // The number is appended only when a street exists, so a number without a street
                // is dropped.
                if (!string.IsNullOrWhiteSpace(numero)) rua += $", {numero}";
                partes.Add(rua);
            }
            if (!string.IsNullOrWhiteSpace(bairro)) partes.Add(bairro);
            var cidadeUf = "";
            if (!string.IsNullOrWhiteSpace(cidade)) cidadeUf = cidade;
            // The " - " separator is added only when a city precedes the UF. A UF alone prints
            // without the dash.
            if (!string.IsNullOrWhiteSpace(uf)) cidadeUf += (cidadeUf.Length > 0 ? " - " : "") + uf;
            if (cidadeUf.Length > 0) partes.Add(cidadeUf);
            if (!string.IsNullOrWhiteSpace(cep))
            {
                var cepFmt = new string(cep.Where(char.IsDigit).ToArray());
                // The CEP is masked as 00000-000 only when exactly 8 digits remain after
                // stripping. Otherwise the raw text is printed after "CEP: ".
                if (cepFmt.Length == 8) partes.Add($"CEP: {cepFmt[..5]}-{cepFmt[5..]}");
                else partes.Add($"CEP: {cep}");
            }
            return string.Join("  •  ", partes);
        }
    }
}
