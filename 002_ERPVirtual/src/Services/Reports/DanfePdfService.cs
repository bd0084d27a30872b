/*
 * Builds a one-page-layout DANFE PDF from a NotaFiscal and its issuing Empresa with QuestPDF,
 * writes it to disk and returns the file path. GerarEAbrir calls GerarPdf and then asks the
 * operating system shell to open the written file. GerarPdf stacks bordered blocks in one column:
 * stub, issuer and access key, operation and protocol, registrations, recipient, invoice, taxes,
 * carrier, and an item table. The tax-service, additional-data and page-number blocks go in the
 * page footer. The private helpers format digit strings and build repeated label/value cells, and
 * Digits is the shared first step of every formatter.
 */
using ERP.Virtual.Models.Cadastros;
using ERP.Virtual.Models.Fiscal;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using System.Diagnostics;
using System.Globalization;
using System.IO;

namespace ERP.Virtual.Services.Reports;

public static class DanfePdfService
{
    /// <summary>
    /// Colour, border width and font constants shared by every block; BORDA (0.5 pt) is used both
    /// as the border thickness and as the width of the black ConstantItem strips that act as
    /// vertical rules between cells.
    /// </summary>
    private const string PRETO    = "#000000";
    private const string BRANCO   = "#FFFFFF";
    private const string CINZA_L  = "#F0F0F0";
    private const float  BORDA    = 0.5f;
    private const string FONTE    = "Times New Roman";

    /// <summary>
    /// Returns the same path as GerarPdf even when the viewer could not be launched, so callers
    /// always learn where the file was written; exceptions thrown while generating the PDF itself
    /// are not caught here and reach the caller.
    /// </summary>
    public static string GerarEAbrir(NotaFiscal nf, Empresa empresa)
    {
        var path = GerarPdf(nf, empresa);
        // UseShellExecute must be true for a .pdf path to open in the associated viewer instead of
        // being started as an executable; any failure to launch is discarded.
        try { Process.Start(new ProcessStartInfo { FileName = path, UseShellExecute = true }); }
        catch { }
        return path;
    }

    /// <summary>
    /// Builds the whole page in one Document.Create call and writes it straight to the chosen path;
    /// the returned string is that file path, which callers such as GerarEAbrir use to locate the
    /// result.
    /// </summary>
    public static string GerarPdf(NotaFiscal nf, Empresa empresa)
    {
        // QuestPDF refuses to generate documents until a license type is set; this is a
        // process-wide static setting, so assigning it on every call is harmless and keeps
        // GerarPdf usable without separate start-up code.
        QuestPDF.Settings.License = LicenseType.Community;

        // Despite its name this variable holds the output file path. With a non-blank access key
        // the path comes from AppFolders.GetDanfePath; otherwise the name is built from number,
        // series and a timestamp to the second, so two calls for the same number and series within
        // one second produce the same file name.
        string chaveAcesso = !string.IsNullOrWhiteSpace(nf.ChaveAcesso)
            ? Helpers.AppFolders.GetDanfePath(nf.ChaveAcesso)
            : Path.Combine(Helpers.AppFolders.NFeDanfeMes,
                           $"DANFE_{nf.NumeroFormatado}_{nf.Serie}_{DateTime.Now:yyyyMMdd_HHmmss}.pdf");

        // A single page descriptor is declared, but content that overflows continues onto further
        // pages, and the Footer section is repeated on each of them.
        Document.Create(c => c.Page(p =>
        {
            p.Size(PageSizes.A4);
            p.Margin(10, Unit.Millimetre);
            // Every Text call below inherits this 7 pt black font unless it sets its own size,
            // which is why most labels only override FontSize.
            p.DefaultTextStyle(s => s.FontFamily(FONTE).FontSize(7f).FontColor(PRETO));

            p.Content().Column(col =>
            {
                // Status
                if (nf.Status != "autorizada")
                    col.Item().Border(BORDA).BorderColor(PRETO).Background(CINZA_L)
                       .PaddingVertical(2).AlignCenter()
                       .Text("EMITIDA EM AMBIENTE DE HOMOLOGAÇÃO — SEM VALOR FISCAL")
                       .Bold().FontSize(7);

                // ══ BLOCO 1: Canhoto ══════════════════════════════════════════
                col.Item().Border(BORDA).BorderColor(PRETO).Row(row =>
                {
                    // The stub's left part takes all width left over after the fixed 95-point
                    // number box and the 0.5-point rule at its right.
                    row.RelativeItem(1).Padding(3).Column(a =>
                    {
                        a.Item().Text(t =>
                        {
                            t.DefaultTextStyle(s => s.FontSize(6.5f));
                            t.Span("RECEBEMOS DE ").Bold();
                            t.Span(empresa.RazaoSocial ?? "").Bold();
                            t.Span(" OS PRODUTOS/SERVIÇOS CONSTANTES DA NOTA FISCAL ELETRÔNICA INDICADA AO LADO");
                        });
                        a.Item().Height(2);
                        // The date column gets one share and the signature column three shares of
                        // this row, with an 8-point gap between; each field is a label over an
                        // empty 10-point box whose only visible part is its bottom border, giving
                        // a line to sign on.
                        a.Item().Row(rc =>
                        {
                            rc.RelativeItem(1).Column(cx =>
                            {
                                cx.Item().Text("DATA DE RECEBIMENTO").Bold().FontSize(5.5f);
                                cx.Item().BorderBottom(BORDA).BorderColor(PRETO).Height(10);
                            });
                            rc.ConstantItem(8);
                            rc.RelativeItem(3).Column(cx =>
                            {
                                cx.Item().Text("IDENTIFICAÇÃO E ASSINATURA DO RECEBEDOR").Bold().FontSize(5.5f);
                                cx.Item().BorderBottom(BORDA).BorderColor(PRETO).Height(10);
                            });
                        });
                    });
                    // A ConstantItem with black background and BORDA width draws a vertical rule;
                    // the same trick separates the cells of every block that follows.
                    row.ConstantItem(BORDA).Background(PRETO);
                    row.ConstantItem(95).Padding(3).Column(b =>
                    {
                        b.Item().AlignCenter().Text("NF-e").Bold().FontSize(8);
                        b.Item().AlignCenter().Text("N. " + nf.NumeroFormatado).Bold().FontSize(7.5f);
                        b.Item().AlignCenter().Text("SÉRIE " + nf.Serie).Bold().FontSize(7);
                    });
                });

                // ══ BLOCO 2: Empresa + DANFE + Chave ═════════════════════════
                col.Item().Border(BORDA).BorderColor(PRETO).BorderTop(0).Row(rw =>
                {
                    // Logo
                    rw.ConstantItem(95).Border(0).Padding(4).Column(d =>
                    {
                        // The property pattern rejects both a null and a zero-length byte array,
                        // so the image path runs only when logo bytes are present.
                        if (empresa.Logotipo is { Length: > 0 })
                            d.Item().Width(87).Height(87).Image(empresa.Logotipo).FitArea();
                        else
                            d.Item().Width(87).Height(87).Border(BORDA).BorderColor(PRETO)
                             .AlignCenter().AlignMiddle()
                             .Text(empresa.RazaoSocial?.Length > 0 ? empresa.RazaoSocial[..Math.Min(6, empresa.RazaoSocial.Length)] : "ERP")
                             .Bold().FontSize(8);
                    });
                    rw.ConstantItem(BORDA).Background(PRETO);

                    // Emitente
                    rw.RelativeItem(3).Padding(4).Column(e =>
                    {
                        e.Item().Text("Identificação do emitente").Italic().FontSize(6.5f);
                        e.Item().Text(empresa.RazaoSocial ?? "").Bold().FontSize(8);
                        // The trade name is printed only when it is present and differs from the
                        // legal name, so the same text never appears twice.
                        if (!string.IsNullOrWhiteSpace(empresa.NomeFantasia) && empresa.NomeFantasia != empresa.RazaoSocial)
                            e.Item().Text(empresa.NomeFantasia).FontSize(7);
                        // The street line adds ", number" only when a number exists; with street
                        // "Rua A" and number "10" it reads "Rua A, 10", and with no street it can
                        // start with the comma.
                        var end = empresa.Logradouro ?? "";
                        if (!string.IsNullOrWhiteSpace(empresa.Numero)) end += $", {empresa.Numero}";
                        e.Item().Text(end).FontSize(7);
                        if (!string.IsNullOrWhiteSpace(empresa.Complemento)) e.Item().Text("Complemento: " + empresa.Complemento).FontSize(7);
                        // String concatenation turns a null Bairro, Cidade or Uf into an empty
                        // string, so missing parts leave only the separators such as " Cep:" or
                        // "/".
                        e.Item().Text(empresa.Bairro + " Cep:" + FormatCep(empresa.Cep ?? "")).FontSize(7);
                        e.Item().Text(empresa.Cidade + "/" + empresa.Uf).FontSize(7);
                        if (!string.IsNullOrWhiteSpace(empresa.Telefone)) e.Item().Text("Fone: " + empresa.Telefone).FontSize(7);
                    });

                    rw.ConstantItem(BORDA).Background(PRETO);

                    // DANFE central
                    rw.ConstantItem(130).Padding(4).Column(f =>
                    {
                        f.Item().AlignCenter().Text("DANFE").Bold().FontSize(13);
                        f.Item().AlignCenter().Text("DOCUMENTO AUXILIAR DA").FontSize(6);
                        f.Item().AlignCenter().Text("NOTA FISCAL ELETRÔNICA").FontSize(6);
                        f.Item().Height(4);
                        f.Item().Row(r2 =>
                        {
                            r2.RelativeItem(1).Column(cx =>
                            {
                                cx.Item().Text("0-ENTRADA").FontSize(6.5f);
                                cx.Item().Text("1-SAÍDA").FontSize(6.5f);
                            });
                            // TipoOperacao is printed in an 18-point box beside the printed
                            // legend, so it is expected to be a single character code that fits in
                            // 28 points.
                            r2.ConstantItem(28).Border(BORDA).BorderColor(PRETO)
                              .AlignCenter().AlignMiddle().Text(nf.TipoOperacao).Bold().FontSize(18);
                        });
                        f.Item().Height(4);
                        f.Item().Text("N. " + nf.NumeroFormatado).Bold().FontSize(9.5f);
                        f.Item().Text("SÉRIE " + nf.Serie).Bold().FontSize(8.5f);
                        f.Item().Text("FOLHA 01/01").FontSize(7);
                    });

                    rw.ConstantItem(BORDA).Background(PRETO);

                    // Chave + barras
                    rw.RelativeItem(3).Padding(4).Column(g =>
                    {
                        g.Item().Height(16).Row(br =>
                        {
                            br.ConstantItem(2).Background(BRANCO);
                            // The array gives relative widths for alternating stripes: even
                            // indexes are black and odd indexes are white, and each stripe's width
                            // is its value divided by the sum of all values times the space left
                            // between the two 2-point white margins.
                            var barras = new[]{2,1,1,2,3,2,2,2,1,2,1,3,2,4,1,2,1,1,1,1,4,2,1,2,1,1,1,4,2,2,3,1,3,1,2,1,2,3,3,1,1,1,2,1,1,2,2,2,1,1,3,2,2,2,1,3,1,2,2,1,3,2,2,2,3,1,1,2,1,2,1,3,2,4,1,2,1,1,1,1,4,2,1,2,1,1,1,4,2,2,3,1};
                            for (int i = 0; i < barras.Length; i++)
                                br.RelativeItem(barras[i]).Background((i % 2 == 0) ? PRETO : BRANCO);
                            br.ConstantItem(2).Background(BRANCO);
                        });
                        g.Item().Height(1);
                        g.Item().Text("CHAVE DE ACESSO DA NF-E").Bold().FontSize(5.5f);
                        // A null key becomes 44 '0' characters; empty or short keys are also
                        // padded by FormatChave, so the formatted line always has eleven groups of
                        // four digits in a monospaced font.
                        g.Item().Text(FormatChave(nf.ChaveAcesso ?? new string('0', 44))).Bold().FontSize(6).FontFamily("Courier New");
                        g.Item().Height(2);
                        g.Item().Text("Consulta de autenticidade no portal nacional da NF-e").FontSize(5.5f);
                        g.Item().Text("www.nfe.fazenda.gov.br/portal ou no site da SEFAZ Autorizada").FontSize(5.5f);
                    });
                });

                // ══ BLOCO 3: Natureza + Protocolo ════════════════════════════
                col.Item().Border(BORDA).BorderColor(PRETO).BorderTop(0).Row(rw =>
                {
                    rw.RelativeItem(3).Padding(3).Column(i =>
                    {
                        i.Item().Text("NATUREZA DA OPERAÇÃO").Bold().FontSize(5.5f);
                        // Only null falls back to "VENDA"; an empty string is printed as it is.
                        i.Item().Text(nf.NaturezaOperacao ?? "VENDA").FontSize(7);
                    });
                    rw.ConstantItem(BORDA).Background(PRETO);
                    rw.RelativeItem(4).Padding(3).Column(j =>
                    {
                        j.Item().Text("PROTOCOLO DE AUTORIZAÇÃO DE USO").Bold().FontSize(5.5f);
                        // A blank protocol prints "Não autorizada"; otherwise the protocol is
                        // followed by two spaces and the authorization time, whose zzz part
                        // appends a UTC offset such as -03:00 right after the seconds.
                        j.Item().Text(string.IsNullOrWhiteSpace(nf.Protocolo)
                            ? "Não autorizada"
                            : $"{nf.Protocolo}  {nf.DataAutorizacao:dd/MM/yyyy HH:mm:sszzz}").FontSize(7);
                    });
                });

                // ══ BLOCO 4: IE / CNPJ ════════════════════════════════════════
                col.Item().Border(BORDA).BorderColor(PRETO).BorderTop(0).Row(rw =>
                {
                    rw.RelativeItem(1).Padding(3).Column(k =>
                    {
                        k.Item().Text("INSCRIÇÃO ESTADUAL").Bold().FontSize(5.5f);
                        k.Item().Text(empresa.InscricaoEstadual ?? "").FontSize(7);
                    });
                    rw.ConstantItem(BORDA).Background(PRETO);
                    rw.RelativeItem(1).Padding(3).Column(l =>
                    {
                        l.Item().Text("INSC.ESTADUAL DO SUBST.TRIB.").Bold().FontSize(5.5f);
                        // This field and several below print an empty string on purpose of layout
                        // only: the labelled box stays at its normal height so the grid keeps the
                        // same shape whether or not data exists.
                        l.Item().Text("").FontSize(7);
                    });
                    rw.ConstantItem(BORDA).Background(PRETO);
                    rw.RelativeItem(1).Padding(3).Column(m =>
                    {
                        m.Item().Text("CNPJ/CPF").Bold().FontSize(5.5f);
                        m.Item().Text(FormatCnpj(empresa.Cnpj ?? "")).FontSize(7);
                    });
                });

                // ══ BLOCO 5: Destinatário ════════════════════════════════════
                col.Item().Border(BORDA).BorderColor(PRETO).BorderTop(0).Column(dest =>
                {
                    dest.Item().Background(CINZA_L).PaddingHorizontal(3).PaddingVertical(1)
                        .Text("DESTINATARIO/REMETENTE").Bold().FontSize(6.5f);

                    // Linha 1: Nome / CNPJ CPF / Data Emissão
                    dest.Item().Row(rw =>
                    {
                        rw.RelativeItem(4).Padding(3).Column(n =>
                        {
                            n.Item().Text("NOME/RAZÃO SOCIAL").Bold().FontSize(5.5f);
                            n.Item().Text(nf.DestinatarioNome ?? "").FontSize(7);
                        });
                        rw.ConstantItem(BORDA).Background(PRETO);
                        rw.ConstantItem(115).Padding(3).Column(o =>
                        {
                            o.Item().Text("CNPJ/CPF").Bold().FontSize(5.5f);
                            // Recipient documents go through FormatCnpjCpf, which masks either 14
                            // or 11 digits, while the issuer's document above uses FormatCnpj,
                            // which handles only 14.
                            o.Item().Text(FormatCnpjCpf(nf.DestinatarioCpfCnpj ?? "")).FontSize(7);
                        });
                        rw.ConstantItem(BORDA).Background(PRETO);
                        rw.ConstantItem(75).Padding(3).Column(r =>
                        {
                            r.Item().Text("DATA DE EMISSÃO").Bold().FontSize(5.5f);
                            // Both dates use a fixed dd/MM/yyyy pattern, so only the separators,
                            // not the field order, could vary with culture; entry/exit date and
                            // time below both come from the same DataSaida value.
                            r.Item().Text(nf.DataEmissao.ToString("dd/MM/yyyy")).FontSize(7);
                        });
                    });

                    dest.Item().BorderTop(BORDA).BorderColor(PRETO).Row(rw =>
                    {
                        rw.RelativeItem(4).Padding(3).Column(u =>
                        {
                            u.Item().Text("ENDEREÇO").Bold().FontSize(5.5f);
                            u.Item().Text(nf.DestinatarioEndereco ?? "").FontSize(7);
                        });
                        rw.ConstantItem(BORDA).Background(PRETO);
                        rw.RelativeItem(2).Padding(3).Column(v =>
                        {
                            v.Item().Text("BAIRRO/DISTRITO").Bold().FontSize(5.5f);
                            v.Item().Text(nf.DestinatarioBairro ?? "").FontSize(7);
                        });
                        rw.ConstantItem(BORDA).Background(PRETO);
                        rw.ConstantItem(65).Padding(3).Column(w =>
                        {
                            w.Item().Text("CEP").Bold().FontSize(5.5f);
                            w.Item().Text(FormatCep(nf.DestinatarioCep ?? "")).FontSize(7);
                        });
                        rw.ConstantItem(BORDA).Background(PRETO);
                        rw.ConstantItem(75).Padding(3).Column(x =>
                        {
                            x.Item().Text("DATA ENTRADA/SAÍDA").Bold().FontSize(5.5f);
                            x.Item().Text(nf.DataSaida.ToString("dd/MM/yyyy")).FontSize(7);
                        });
                    });

                    dest.Item().BorderTop(BORDA).BorderColor(PRETO).Row(rw =>
                    {
                        rw.RelativeItem(3).Padding(3).Column(aS =>
                        {
                            aS.Item().Text("MUNICIPIO").Bold().FontSize(5.5f);
                            aS.Item().Text(nf.DestinatarioCidade ?? "").FontSize(7);
                        });
                        rw.ConstantItem(BORDA).Background(PRETO);
                        rw.ConstantItem(80).Padding(3).Column(bg =>
                        {
                            bg.Item().Text("FONE/FAX").Bold().FontSize(5.5f);
                            bg.Item().Text(nf.DestinatarioFone ?? "").FontSize(7);
                        });
                        rw.ConstantItem(BORDA).Background(PRETO);
                        rw.ConstantItem(26).Padding(3).Column(by =>
                        {
                            by.Item().Text("UF").Bold().FontSize(5.5f);
                            by.Item().Text(nf.DestinatarioUf ?? "").FontSize(7);
                        });
                        rw.ConstantItem(BORDA).Background(PRETO);
                        rw.ConstantItem(120).Padding(3).Column(cb =>
                        {
                            cb.Item().Text("INSCRIÇÃO ESTADUAL").Bold().FontSize(5.5f);
                            // A blank or null registration prints "ISENTO" rather than leaving the
                            // box empty.
                            cb.Item().Text(string.IsNullOrWhiteSpace(nf.DestinatarioIe) ? "ISENTO" : nf.DestinatarioIe).FontSize(7);
                        });
                        rw.ConstantItem(BORDA).Background(PRETO);
                        rw.ConstantItem(75).Padding(3).Column(cc =>
                        {
                            cc.Item().Text("HORA ENTRADA/SAÍDA").Bold().FontSize(5.5f);
                            cc.Item().Text(nf.DataSaida.ToString("HH:mm:ss")).FontSize(7);
                        });
                    });
                });

                // ══ BLOCO 6: Fatura ══════════════════════════════════════════
                col.Item().Border(BORDA).BorderColor(PRETO).BorderTop(0).Column(fat =>
                {
                    fat.Item().Background(CINZA_L).PaddingHorizontal(3).PaddingVertical(1)
                       .Text("FATURA").Bold().FontSize(6.5f);
                    // The invoice block has a fixed 14-point body with an empty text, so it keeps
                    // a consistent height even with no installments to show.
                    fat.Item().Height(14).PaddingHorizontal(3).PaddingVertical(2).Text("").FontSize(7);
                });

                // ══ BLOCO 7: Impostos ════════════════════════════════════════
                col.Item().Border(BORDA).BorderColor(PRETO).BorderTop(0).Column(imp =>
                {
                    imp.Item().Background(CINZA_L).PaddingHorizontal(3).PaddingVertical(1)
                       .Text("CALCULO DO IMPOSTO").Bold().FontSize(6.5f);
                    // Every CmpImp call adds a relative item of weight one, so the five fields of
                    // this row split the width equally after the four 0.5-point separators, and
                    // the six fields of the next row do the same.
                    imp.Item().Row(row =>
                    {
                        // The ICMS base is the sum of the items' ICMS bases. For example, a base
                        // of 950.00 prints as 950.00. N2 uses the
                        // current culture, so under pt-BR this prints "950,00", and a value of
                        // 1234.5 prints "1.234,50".
                        CmpImp(row, "BASE DE CALCULO DO ICMS",           $" {nf.Itens.Sum(i => i.BaseIcms):N2}");
                        Sep(row);
                        // The ICMS and ST values come from the note totals, while both bases are
                        // summed over the items here, so the two sources are not checked against
                        // each other in this method.
                        CmpImp(row, "VALOR DO ICMS",                     $" {nf.ValorIcms:N2}");
                        Sep(row);
                        // The ST base is the sum of the items' ST bases, as in the XML.
                        CmpImp(row, "BASE DE CALCULO DO ICMS SUBSTITUIÇÃO",$" {nf.Itens.Sum(i => i.BaseIcmsSt):N2}");
                        Sep(row);
                        CmpImp(row, "VALOR DO ICMS SUBSTITUIÇÃO",        $" {nf.ValorIcmsSt:N2}");
                        Sep(row);
                        CmpImp(row, "VALOR TOTAL DOS PRODUTOS",          $" {nf.ValorProdutos:N2}");
                    });
                    imp.Item().BorderTop(BORDA).BorderColor(PRETO).Row(row =>
                    {
                        CmpImp(row, "VALOR DO FRETE",          $" {nf.ValorFrete:N2}");
                        Sep(row);
                        CmpImp(row, "VALOR DO SEGURO",         $" {nf.ValorSeguro:N2}");
                        Sep(row);
                        CmpImp(row, "DESCONTO",                $" {nf.ValorDesconto:N2}");
                        Sep(row);
                        CmpImp(row, "OUTRAS DESPESAS ACESSÓRIAS",$" {nf.ValorOutras:N2}");
                        Sep(row);
                        CmpImp(row, "VALOR DO IPI",            $" {nf.ValorIpi:N2}");
                        Sep(row);
                        // Only the grand total passes bold: true, so it is the one value in the
                        // tax grid printed in bold.
                        CmpImp(row, "VALOR TOTAL DA NOTA",     $" {nf.ValorTotal:N2}", bold: true);
                    });
                });

                // ══ BLOCO 8: Transportador ════════════════════════════════════
                col.Item().Border(BORDA).BorderColor(PRETO).BorderTop(0).Column(tr =>
                {
                    tr.Item().Background(CINZA_L).PaddingHorizontal(3).PaddingVertical(1)
                       .Text("TRANSPORTADOR/VOLUMES TRANSPORTADOS").Bold().FontSize(6.5f);
                    tr.Item().Row(rw =>
                    {
                        rw.RelativeItem(4).Padding(3).Column(cp =>
                        {
                            cp.Item().Text("RAZÃO SOCIAL").Bold().FontSize(5.5f);
                            cp.Item().Text(nf.TransportadoraNome ?? "").FontSize(7);
                        });
                        Sep(rw);
                        rw.ConstantItem(120).Padding(3).Column(cr =>
                        {
                            cr.Item().Text("FRETE POR CONTA").Bold().FontSize(5.5f);
                            // Codes 0 to 4 and 9 get their descriptive label; any other value,
                            // including null, falls to the discard arm and is printed unchanged,
                            // so "5" shows as "5".
                            cr.Item().Text(nf.ModalidadeFrete switch
                            {
                                "0" => "0-REMETENTE", "1" => "1-DESTINATÁRIO",
                                "2" => "2-TERCEIROS", "3" => "3-PROP.REMETENTE",
                                "4" => "4-PROP.DESTINATÁRIO", "9" => "9-SEM TRANSPORTE",
                                _ => nf.ModalidadeFrete
                            }).FontSize(7);
                        });
                        Sep(rw);
                        rw.ConstantItem(75).Padding(3).Column(ct =>
                        {
                            ct.Item().Text("CÓDIGO ANTT").Bold().FontSize(5.5f);
                            ct.Item().Text("").FontSize(7);
                        });
                        Sep(rw);
                        rw.ConstantItem(65).Padding(3).Column(cy =>
                        {
                            cy.Item().Text("PLACA DO VEÍCULO").Bold().FontSize(5.5f);
                            cy.Item().Text("").FontSize(7);
                        });
                        Sep(rw);
                        rw.ConstantItem(26).Padding(3).Column(db =>
                        {
                            db.Item().Text("UF").Bold().FontSize(5.5f);
                            db.Item().Text("").FontSize(7);
                        });
                        Sep(rw);
                        rw.ConstantItem(90).Padding(3).Column(de =>
                        {
                            de.Item().Text("CNPJ/CPF").Bold().FontSize(5.5f);
                            de.Item().Text("").FontSize(7);
                        });
                    });
                    tr.Item().BorderTop(BORDA).BorderColor(PRETO).Row(rw =>
                    {
                        rw.RelativeItem(3).Padding(3).Column(@do =>
                        {
                            @do.Item().Text("ENDEREÇO").Bold().FontSize(5.5f);
                            @do.Item().Text("").FontSize(7);
                        });
                        Sep(rw);
                        rw.RelativeItem(2).Padding(3).Column(dt =>
                        {
                            dt.Item().Text("MUNICIPIO").Bold().FontSize(5.5f);
                            dt.Item().Text("").FontSize(7);
                        });
                        Sep(rw);
                        rw.ConstantItem(26).Padding(3).Column(el =>
                        {
                            el.Item().Text("UF").Bold().FontSize(5.5f);
                            el.Item().Text("").FontSize(7);
                        });
                        Sep(rw);
                        rw.ConstantItem(90).Padding(3).Column(ev =>
                        {
                            ev.Item().Text("INSCRIÇÃO ESTADUAL").Bold().FontSize(5.5f);
                            // The carrier's registration is a constant "ISENTO" and does not read
                            // any field of the note.
                            ev.Item().Text("ISENTO").FontSize(7);
                        });
                    });
                    tr.Item().BorderTop(BORDA).BorderColor(PRETO).Row(rw =>
                    {
                        rw.ConstantItem(70).Padding(3).Column(ex =>
                        {
                            ex.Item().Text("QUANTIDADE").Bold().FontSize(5.5f);
                            ex.Item().Text("").FontSize(7);
                        });
                        Sep(rw);
                        rw.ConstantItem(70).Padding(3).Column(fn =>
                        {
                            fn.Item().Text("ESPECIE").Bold().FontSize(5.5f);
                            fn.Item().Text("").FontSize(7);
                        });
                        Sep(rw);
                        rw.RelativeItem(1).Padding(3).Column(id =>
                        {
                            id.Item().Text("MARCA").Bold().FontSize(5.5f);
                            id.Item().Text("").FontSize(7);
                        });
                        Sep(rw);
                        rw.RelativeItem(1).Padding(3).Column(@if =>
                        {
                            @if.Item().Text("NUMERAÇÃO").Bold().FontSize(5.5f);
                            @if.Item().Text("").FontSize(7);
                        });
                        Sep(rw);
                        rw.ConstantItem(80).Padding(3).Column(@in =>
                        {
                            @in.Item().Text("PESO BRUTO").Bold().FontSize(5.5f);
                            @in.Item().Text("").FontSize(7);
                        });
                        Sep(rw);
                        rw.ConstantItem(80).Padding(3).Column(ip =>
                        {
                            ip.Item().Text("PESO LIQUIDO").Bold().FontSize(5.5f);
                            ip.Item().Text("").FontSize(7);
                        });
                    });
                });

                // ══ BLOCO 9: Produtos ════════════════════════════════════════
                col.Item().Border(BORDA).BorderColor(PRETO).BorderTop(0).Column(itCol =>
                {
                    itCol.Item().Background(CINZA_L).PaddingHorizontal(3).PaddingVertical(1)
                         .Text("DADOS DO PRODUTO / SERVIÇO").Bold().FontSize(6.5f);

                    // The table has 14 columns; 13 have fixed widths summing to 466 points and the
                    // description column takes the rest, roughly 72 points on an A4 page with 10
                    // mm margins.
                    itCol.Item().Table(table =>
                    {
                        table.ColumnsDefinition(cols =>
                        {
                            cols.ConstantColumn(38);
                            cols.RelativeColumn(1);
                            cols.ConstantColumn(44);
                            cols.ConstantColumn(24);
                            cols.ConstantColumn(28);
                            cols.ConstantColumn(22);
                            cols.ConstantColumn(38);
                            cols.ConstantColumn(50);
                            cols.ConstantColumn(46);
                            cols.ConstantColumn(44);
                            cols.ConstantColumn(38);
                            cols.ConstantColumn(36);
                            cols.ConstantColumn(30);
                            cols.ConstantColumn(28);
                        });
                        // The header row repeats at the top of each page the table spills onto,
                        // and its 14 HeaderCell calls must stay in the same order as the column
                        // definitions above.
                        table.Header(h =>
                        {
                            HeaderCell("COD. PROD", true);
                            HeaderCell("DESCRIÇÃO DO PROD./SERV.", true);
                            HeaderCell("NCM/SH"); HeaderCell("CST"); HeaderCell("CFOP"); HeaderCell("UN");
                            HeaderCell("QUANT."); HeaderCell("V.UNITARIO"); HeaderCell("V.TOTAL");
                            HeaderCell("BC.ICMS"); HeaderCell("V.ICMS"); HeaderCell("V.IPI");
                            HeaderCell("A.ICMS"); HeaderCell("A.IPI");

                            // Local function that closes over h, so every call appends the next
                            // header cell; text columns are left-aligned and numeric ones
                            // right-aligned, matching the body cells.
                            void HeaderCell(string txt, bool left = false)
                            {
                                var cell = h.Cell().BorderBottom(BORDA).BorderColor(PRETO).Background(CINZA_L)
                                            .PaddingHorizontal(2).PaddingVertical(1);
                                if (left) cell.AlignLeft().Text(txt).Bold().FontSize(5.5f);
                                else      cell.AlignRight().Text(txt).Bold().FontSize(5.5f);
                            }
                        });

                        // Starts false so the first item row is white, the second grey, the third
                        // white again, alternating with each item.
                        bool rowAlt = false;
                        foreach (var item in nf.Itens)
                        {
                            // Because bg is declared inside the loop, each iteration's BodyCell
                            // calls capture that row's colour, and changing rowAlt afterwards does
                            // not repaint cells already added.
                            string bg = rowAlt ? CINZA_L : BRANCO;
                            // Cells are placed left to right and wrap to a new row after 14, so
                            // exactly 14 BodyCell calls per item are needed; skipping or adding
                            // one would shift every following cell into the wrong column.
                            BodyCell(item.ProdutoCodigo ?? "",    left:true);
                            BodyCell(item.ProdutoNome ?? "",      left:true);
                            // Dots are stripped from the NCM, so "8471.30.12" prints as
                            // "84713012"; a null NCM prints empty, while null CST and unit fall
                            // back to "000" and "UN".
                            BodyCell(item.Ncm?.Replace(".","") ?? "");
                            BodyCell(item.Cst ?? "000");
                            BodyCell(item.Cfop ?? "");
                            BodyCell(item.Unidade ?? "UN");
                            BodyCell(item.Quantidade.ToString("N2"));
                            // The unit price keeps four decimals, so 2.5 prints as "2.5000" under
                            // an invariant culture or "2,5000" under pt-BR, while quantity and
                            // money columns use two.
                            BodyCell(item.ValorUnitario.ToString("N4"));
                            BodyCell(item.ValorTotal.ToString("N2"));
                            BodyCell(item.BaseIcms.ToString("N2"));
                            BodyCell(item.ValorIcms.ToString("N2"));
                            BodyCell(item.ValorIpi.ToString("N2"));
                            // Rates get a literal percent sign after the number, so 18 prints as
                            // "18.00%" or "18,00%" depending on the current culture.
                            BodyCell($"{item.AliquotaIcms:N2}%");
                            BodyCell($"{item.AliquotaIpi:N2}%");
                            rowAlt = !rowAlt;

                            // Local function that appends one cell to the table with the row
                            // colour captured from bg; left aligns text columns, all others are
                            // right aligned.
                            void BodyCell(string txt, bool left = false)
                            {
                                var cell = table.Cell().BorderBottom(BORDA).BorderColor(PRETO).Background(bg)
                                                .PaddingHorizontal(2).PaddingVertical(1);
                                if (left) cell.AlignLeft().Text(txt).FontSize(6.5f);
                                else      cell.AlignRight().Text(txt).FontSize(6.5f);
                            }
                        }
                    });

                    // Área extra
                    itCol.Item().MinHeight(30).Svg(size => string.Create(CultureInfo.InvariantCulture,
                        $"<svg xmlns='http://www.w3.org/2000/svg' width='{size.Width}' height='{size.Height}'>" +
                        $"<line x1='0' y1='0' x2='0' y2='{size.Height}' stroke='black' stroke-width='{BORDA}'/>" +
                        $"<line x1='{size.Width}' y1='0' x2='{size.Width}' y2='{size.Height}' stroke='black' stroke-width='{BORDA}'/>" +
                        $"<line x1='0' y1='{size.Height}' x2='{size.Width}' y2='{size.Height}' stroke='black' stroke-width='{BORDA}'/>" +
                        $"</svg>"));
                });
            });

            // ══ BLOCO 10: ISSQN ══════════════════════════════════════════
            p.Footer().Column(footer =>
            {
                // Everything inside Footer is drawn at the bottom of each page, so the ISSQN grid,
                // additional data and page numbering repeat on every page the items spill onto.
                footer.Item().Border(BORDA).BorderColor(PRETO).Column(iss =>
                {
                    iss.Item().Background(CINZA_L).PaddingHorizontal(3).PaddingVertical(1)
                       .Text("CALCULO DO ISSQN").Bold().FontSize(6.5f);
                    // The four ISSQN fields are equal weight and always empty, so this block is
                    // layout only.
                    iss.Item().Row(rw =>
                    {
                        rw.RelativeItem(1).Padding(3).Column(kv =>
                        {
                            kv.Item().Text("INSCRIÇÃO MUNICIPAL").Bold().FontSize(5.5f);
                            kv.Item().Text("").FontSize(7);
                        });
                        rw.ConstantItem(BORDA).Background(PRETO);
                        rw.RelativeItem(1).Padding(3).Column(ni =>
                        {
                            ni.Item().Text("VALOR TOTAL DOS SERVIÇOS").Bold().FontSize(5.5f);
                            ni.Item().Text("").FontSize(7);
                        });
                        rw.ConstantItem(BORDA).Background(PRETO);
                        rw.RelativeItem(1).Padding(3).Column(ok =>
                        {
                            ok.Item().Text("BASE DE CÁLCULO DO ISSQN").Bold().FontSize(5.5f);
                            ok.Item().Text("").FontSize(7);
                        });
                        rw.ConstantItem(BORDA).Background(PRETO);
                        rw.RelativeItem(1).Padding(3).Column(on =>
                        {
                            on.Item().Text("VALOR DO ISSQN").Bold().FontSize(5.5f);
                            on.Item().Text("").FontSize(7);
                        });
                    });
                });

                footer.Item().Border(BORDA).BorderColor(PRETO).BorderTop(0).Column(adic =>
                {
                    adic.Item().Background(CINZA_L).PaddingHorizontal(3).PaddingVertical(1)
                        .Text("DADOS ADICIONAIS").Bold().FontSize(6.5f);
                    adic.Item().Row(rw =>
                    {
                        rw.RelativeItem(3).Padding(3).Column(or =>
                        {
                            or.Item().Text("INFORMAÇÕES COMPLEMENTARES").Bold().FontSize(5.5f);
                            or.Item().Height(1);
                            // Each line of complementary information is added only when its source
                            // is non-blank, so the box can be just the heading when no data
                            // exists, with at most four lines beneath it.
                            if (!string.IsNullOrWhiteSpace(nf.Protocolo))
                                or.Item().Text("Protocolo: " + nf.Protocolo).FontSize(6.5f);
                            if (!string.IsNullOrWhiteSpace(nf.InformacoesComplementares))
                                or.Item().Text(nf.InformacoesComplementares).FontSize(6.5f);
                            if (!string.IsNullOrWhiteSpace(nf.DocumentoNumero))
                                or.Item().Text("Pedido de venda: " + nf.DocumentoNumero).FontSize(6.5f);
                            if (nf.Status != "autorizada")
                                or.Item().Text("*** SEM VALOR FISCAL ***").FontSize(6.5f).Bold();
                        });
                        rw.ConstantItem(BORDA).Background(PRETO);
                        rw.ConstantItem(135).Padding(3).Column(os =>
                        {
                            os.Item().Text("RESERVADO AO FISCO").Bold().FontSize(5.5f);
                            // MinHeight reserves at least 30 points of blank space in the fiscal
                            // area whatever the text at its left needs.
                            os.Item().MinHeight(30);
                        });
                    });
                });

                // Rodapé da página
                footer.Item().BorderTop(BORDA).BorderColor(PRETO).PaddingVertical(2).Row(rw =>
                {
                    rw.RelativeItem(1).AlignLeft().Text(txt =>
                    {
                        txt.DefaultTextStyle(s => s.FontSize(6).FontColor(PRETO));
                        txt.Span("ERP.Virtual ");
                        txt.Span($"| NF-e {nf.NumeroFormatado}/{nf.Serie} ");
                        txt.Span($"| Emissão: {nf.DataEmissao:dd/MM/yyyy HH:mm}");
                    });
                    rw.ConstantItem(80).AlignRight().Text(txt =>
                    {
                        txt.DefaultTextStyle(s => s.FontSize(6).FontColor(PRETO));
                        // CurrentPageNumber and TotalPages are filled in by QuestPDF at render
                        // time, so this reads "Página 2 de 3" on the second of three pages.
                        txt.Span("Página "); txt.CurrentPageNumber();
                        txt.Span(" de "); txt.TotalPages();
                    });
                });
            });
        })).GeneratePdf(chaveAcesso);

        return chaveAcesso;
    }

    // ── Helpers ───────────────────────────────────────────────────────────────
    private static void CmpImp(RowDescriptor row, string label, string val, bool bold = false)
        => row.RelativeItem(1).Padding(3).Column(c =>
        {
            c.Item().Text(label).Bold().FontSize(5.5f);
            var t = c.Item().Text(val).FontSize(7);
            if (bold) t.Bold();
        });

    /// <summary>
    /// Draws a 0.5-point black vertical rule, the same width as BORDA, between the cells of a row.
    /// </summary>
    private static void Sep(RowDescriptor row)
        => row.ConstantItem(0.5f).Background(PRETO);

    /// <summary>
    /// Adds a fixed-width bold 5.5-point text cell to a row, right-aligned unless right is false.
    /// </summary>
    private static void Th(RowDescriptor row, string text, float width, bool right = true)
    {
        var s = right
            ? row.ConstantItem(width).AlignRight().Text(text)
            : row.ConstantItem(width).Text(text);
        s.Bold().FontSize(5.5f);
    }

    /// <summary>
    /// Adds a fixed-width 6.5-point text cell to a row, right-aligned unless right is false and
    /// bold on request.
    /// </summary>
    private static void Td(RowDescriptor row, string text, float width, bool right = true, bool bold = false)
    {
        var s = (right ? row.ConstantItem(width).AlignRight().Text(text)
                       : row.ConstantItem(width).Text(text)).FontSize(6.5f);
        if (bold) s.Bold();
    }

    /// <summary>
    /// Keeps only characters for which char.IsDigit is true and returns an empty string for null
    /// input, so every formatter below works on a non-null digit string.
    /// </summary>
    private static string Digits(string? s) => new(s?.Where(char.IsDigit).ToArray() ?? []);

    private static string FormatChave(string chave)
    {
        // The digits are padded with '0' on the right and cut to 44, then split into 11 groups of
        // 4; for example "1234567" becomes "1234 5670" followed by nine groups of "0000", and
        // anything after the 44th digit is dropped.
        chave = Digits(chave).PadRight(44, '0')[..44];
        return string.Join(" ", Enumerable.Range(0, 11).Select(i => chave.Substring(i*4, 4)));
    }

    private static string FormatCnpj(string? s)
    {
        s = Digits(s);
        // Only exactly 14 digits are masked, so "12345678000195" becomes "12.345.678/0001-95"; any
        // other length returns the bare digits, for example "12.345" gives "12345".
        return s.Length != 14 ? s : $"{s[..2]}.{s[2..5]}.{s[5..8]}/{s[8..12]}-{s[12..]}";
    }

    private static string FormatCnpjCpf(string? s)
    {
        var d = Digits(s);
        // Fourteen digits are handed to FormatCnpj and eleven become a CPF mask, so "12345678901"
        // gives "123.456.789-01"; any other length returns the input unchanged, punctuation
        // included, and null returns an empty string.
        return d.Length == 14 ? FormatCnpj(d)
             : d.Length == 11 ? $"{d[..3]}.{d[3..6]}.{d[6..9]}-{d[9..]}"
             : s ?? "";
    }

    private static string FormatCep(string? s)
    {
        s = Digits(s);
        // Eight digits are split as five, hyphen, three, so "01310100" or "01310.100" both give
        // "01310-100"; other lengths return just the digits.
        return s.Length != 8 ? s : s[..5] + "-" + s[5..];
    }
}
