/*
 * Tests the monthly package sent to the accountant: a ZIP of fiscal XMLs for the chosen types, a
 * sales report in PDF, the e-mail and the send log. A private helper seeds a branch with February
 * 2026 activity through raw SQL and the XML folder. That data includes documents outside the
 * month, cancellations and a return. The tests preview the package, send it through a local SMTP
 * sink, and send it with no accountant address, no SMTP settings and a closed port. Each failure
 * is checked for its message, log row and the files kept on disk.
 */
using System.IO.Compression;
using System.Text.RegularExpressions;
using ERP.Virtual.Helpers;
using ERP.Virtual.Models.Cadastros;
using ERP.Virtual.Models.Configuracoes;
using ERP.Virtual.Models.Contador;
using ERP.Virtual.Repositories.Cadastros;
using ERP.Virtual.Repositories.Configuracoes;
using ERP.Virtual.Services.Contador;
using Xunit;
using static ERP.Virtual.Tests.Apoio;
using static ERP.Virtual.Tests.Contabil.ContabilDados;

namespace ERP.Virtual.Tests.Contador;

[Collection("ERP")]
public class ContadorEnvioTests(ErpFixture erp)
{
    /// <summary>
    /// These two types are sent in the send tests. The preview adds a second NFe and CupomFiscal,
    /// to check repeated types are collapsed and an empty type is reported.
    /// </summary>
    private static readonly TipoDocumentoContador[] Tipos = [TipoDocumentoContador.NFe, TipoDocumentoContador.NFSe];

    /// <summary>Filial própria com o mês de fevereiro/2026: NF-e, NFS-e, OS faturada, cancelamentos e devolução.</summary>
    private async Task<(Empresa empresa, string chave)> EmpresaComMovimento(string? emailContador)
    {
        // The CNPJ is a random 14-digit number and the code comes from the repository, so repeated
        // runs do not clash. The copy address is derived only when an accountant address is given.
        var empresa = new Empresa
        {
            Id = Guid.NewGuid(), Codigo = await erp.Obter<IEmpresaRepository>().ObterProximoCodigo(), TipoUnidade = "F",
            RazaoSocial = "Filial Contador Ltda", NomeFantasia = "Filial Contador", Cnpj = Random.Shared.NextInt64(10_000_000_000_000, 99_999_999_999_999).ToString(),
            Uf = "SP", Cidade = "Votuporanga", ContadorNome = "Dra. Contadora", ContadorEmail = emailContador,
            ContadorEmailCopia = emailContador is null ? null : "copia-" + emailContador,
        };
        await erp.Obter<IEmpresaRepository>().Inserir(empresa);
        // A fixed prefix plus a random 18-digit suffix forms the key root, with 1, 2 or 3 appended
        // per note. Only the key ending in 1 gets an XML saved, so note 102 counts as missing its
        // XML.
        var raiz = "3526021122233300018155001" + Random.Shared.NextInt64(100_000_000_000_000_000, 999_999_999_999_999_999);
        var chave = raiz + "1";
        AppFolders.SalvarXmlNFe(chave, "<nfeProc>101</nfeProc>");
        // Notes 101 and 102 are authorised in February; 102, with Fin "4", is the one the report
        // lists as a return. Note 103 was issued in January but cancelled on 3 February. Note 104
        // is dated March and falls outside the period.
        var notas = new[]
        {
            new { Id = Guid.NewGuid(), Numero = 101, Status = "autorizada", Emissao = new DateTime(2026, 2, 10), Chave = (string?)chave, Total = 1000m, Fin = "1", Canc = (DateTime?)null },
            new { Id = Guid.NewGuid(), Numero = 102, Status = "autorizada", Emissao = new DateTime(2026, 2, 15), Chave = (string?)(raiz + "2"), Total = 500m, Fin = "4", Canc = (DateTime?)null },
            new { Id = Guid.NewGuid(), Numero = 103, Status = "cancelada", Emissao = new DateTime(2026, 1, 20), Chave = (string?)null, Total = 300m, Fin = "1", Canc = (DateTime?)new DateTime(2026, 2, 3) },
            new { Id = Guid.NewGuid(), Numero = 104, Status = "autorizada", Emissao = new DateTime(2026, 3, 1), Chave = (string?)(raiz + "3"), Total = 50m, Fin = "1", Canc = (DateTime?)null },
        };
        foreach (var n in notas)
            await Sql(erp, @"INSERT INTO notas_fiscais (id, empresa_id, numero, serie, modelo, status, data_emissao, chave_acesso,
                    valor_produtos, valor_total, finalidade_emissao, destinatario_nome, data_cancelamento, motivo_cancelamento)
                VALUES (@Id, @Empresa, @Numero, '1', '55', @Status, @Emissao, @Chave, @Total, @Total, @Fin, 'Cliente ' || @Numero, @Canc, 'Erro de digitação')",
                new { n.Id, Empresa = empresa.Id, n.Numero, n.Status, n.Emissao, n.Chave, n.Total, n.Fin, n.Canc });
        // Note 101 is split into 600 under 5102 and 400 under 5405, and note 102 has one 500 item
        // under 1202. The report groups these by CFOP and CST.
        foreach (var (nota, cfop, cst, valor) in new[] { (0, "5102", "00", 600m), (0, "5405", "60", 400m), (1, "1202", "00", 500m) })
            await Sql(erp, "INSERT INTO notas_fiscais_itens (id, nota_fiscal_id, cfop, cst, valor_total) VALUES (@Id, @Nota, @Cfop, @Cst, @Valor)",
                new { Id = Guid.NewGuid(), Nota = notas[nota].Id, Cfop = cfop, Cst = cst, Valor = valor });
        // NFS-e 7 has its own XML, while 8 has only a DPS XML, which ends up in the ZIP in its
        // place. Number 9 was issued in January and cancelled on 20 February.
        await Sql(erp, @"INSERT INTO nfse (id, empresa_id, numero, status, data_emissao, valor_servico, valor_iss, xml_nfse, xml_dps, data_cancelamento, motivo_cancelamento) VALUES
                (@A, @Empresa, 7, 'autorizada', '2026-02-11', 250, 12.50, '<NFSe>7</NFSe>', NULL, NULL, NULL),
                (@B, @Empresa, 8, 'autorizada', '2026-02-12', 100, 5, NULL, '<DPS>8</DPS>', NULL, NULL),
                (@C, @Empresa, 9, 'cancelada', '2026-01-30', 80, 4, NULL, NULL, '2026-02-20', 'Serviço não prestado')",
            new { A = Guid.NewGuid(), B = Guid.NewGuid(), C = Guid.NewGuid(), Empresa = empresa.Id });
        // One invoiced service order with 150 in parts, which the report shows as the non-fiscal
        // value.
        await Sql(erp, "INSERT INTO ordens_servico (id, empresa_id, numero, status, data_faturamento, valor_pecas) VALUES (@Id, @Empresa, 1, 'faturada', '2026-02-25', 150)",
            new { Id = Guid.NewGuid(), Empresa = empresa.Id });
        return (empresa, chave);
    }

    [Fact]
    public async Task PreVisualizar_MesDaEmpresa_ZipComXmlsDoPeriodoEResumoDeVendas()
    {
        var (empresa, chave) = await EmpresaComMovimento("contador@teste.local");

        // NFe is requested twice, yet the preview returns one row per distinct type, in order of
        // first appearance.
        var preview = await erp.Obter<IContadorEnvioService>().PreVisualizarAsync(empresa.Id, 2026, 2,
            [.. Tipos, TipoDocumentoContador.NFe, TipoDocumentoContador.CupomFiscal]);

        // NFe finds 101 and 102, with 102 missing its XML. NFSe finds 7 and 8 with none missing,
        // since 8 falls back to its DPS. CupomFiscal finds nothing, and its notice names NFC-e
        // model 65.
        Assert.Equal([(TipoDocumentoContador.NFe, 2, 1), (TipoDocumentoContador.NFSe, 2, 0), (TipoDocumentoContador.CupomFiscal, 0, 0)],
            preview.Xml.PorTipo.Select(t => (t.Tipo, t.QuantidadeEncontrada, t.QuantidadeXmlAusente)));
        Assert.Contains("1 nota(s) autorizada(s)", preview.Xml.PorTipo[0].Aviso);
        Assert.Contains("NFC-e (modelo 65)", preview.Xml.PorTipo[2].Aviso);
        using (var zip = ZipFile.OpenRead(preview.Xml.CaminhoZip))
        {
            // NF-e entries are named number-series-key and NFS-e entries by number. Note 103
            // without a key, March note 104 and cancelled NFS-e 9 are absent.
            Assert.Equal([$"NFe/101-1-{chave}.xml", "NFSe/7.xml", "NFSe/8.xml"], zip.Entries.Select(e => e.FullName));
            Assert.Equal("<DPS>8</DPS>", new StreamReader(zip.GetEntry("NFSe/8.xml")!.Open()).ReadToEnd());
        }
        Assert.Equal(new FileInfo(preview.Xml.CaminhoZip).Length, preview.Xml.TamanhoBytes);

        var r = preview.Relatorio;
        // Totals traced: NF-e 1000 + 500 = 1500, NFS-e 250 + 100 = 350, ISS 12.50 + 5 = 17.50. The
        // grand total is 1500 + 350 = 1850, so the 150 in parts is reported but not added.
        Assert.Equal((2, 1500m, 2, 350m, 17.50m, 1, 150m, 1850m),
            (r.QtdNFe, r.ValorTotalNFe, r.QtdNFSe, r.ValorServicoNFSe, r.ValorIssNFSe, r.QtdOsFaturadas, r.ValorPecasNaoFiscalizado, r.ValorTotalGeral));
        // The expected CFOP order follows descending value: 600, 500, 400.
        Assert.Equal([("5102", "00", 600m), ("1202", "00", 500m), ("5405", "60", 400m)], r.ResumoPorCfop.Select(c => (c.Cfop, c.CstOuCsosn, c.ValorTotal)));
        // Both cancellations dated in February are listed even though the documents were issued in
        // January. The NF-e is shown as number/series.
        Assert.Equal([("NF-e", "103/1", 300m), ("NFS-e", "9", 80m)], r.Cancelamentos.Select(c => (c.Tipo, c.Numero, c.ValorTotal)));
        Assert.Equal(("102/1", "Cliente 102"), (Assert.Single(r.Devolucoes).Numero, r.Devolucoes[0].Cliente));
        // A preview writes no send log.
        Assert.Empty(await erp.Obter<IContadorEnvioService>().ObterHistoricoAsync(empresa.Id));
    }

    [Fact]
    public async Task Enviar_ComSmtpDaEmpresa_EmailComZipEPdfNoSinkLogEPastaDeArtefatos()
    {
        var destinatario = $"contador-{Guid.NewGuid():N}@teste.local";
        var (empresa, chave) = await EmpresaComMovimento(destinatario);
        // SMTP points at the local sink on the port from ERP_TESTE_SMTP_PORTA. The per-run
        // recipient lets the one matching message be picked from Emails().
        await erp.Obter<IConfiguracaoSistemaRepository>().Salvar(new ConfiguracaoSistema
        {
            EmpresaId = empresa.Id, SmtpHost = "127.0.0.1", SmtpPorta = int.Parse(ErpFixture.Variavel("ERP_TESTE_SMTP_PORTA")),
            SmtpUsaSsl = false, SmtpUsuario = "erp", SmtpSenha = "x", SmtpRemetente = "erp@teste.local", SmtpNomeRemetente = "ERP Testes",
        });
        var servico = erp.Obter<IContadorEnvioService>();

        var res = await servico.EnviarAsync(empresa.Id, 2026, 2, Tipos, "Maria");

        Assert.True(res.Sucesso, res.MensagemErro);
        Assert.Equal(AppFolders.ContadorEnvios(empresa.Id, 2026, 2), res.PastaArtefatos);
        // The artifacts folder is expected to hold exactly the ZIP and the PDF, compared as a
        // sorted listing against those two paths.
        Assert.Equal([res.CaminhoZip, res.CaminhoPdf], Directory.GetFiles(res.PastaArtefatos).Order());
        var mensagem = Emails().Single(m => m.Contains(destinatario));
        Assert.Contains("copia-" + destinatario, mensagem);
        // Attachments are taken from the raw MIME text: each name parameter is followed, after a
        // blank line, by a base64 body. Repeats of a name are dropped, and the decoded bytes must
        // match the files on disk.
        var anexos = Regex.Matches(mensagem, @"name=""?(?<nome>[\w.-]+)""?[\s\S]*?\r?\n\r?\n(?<b64>[A-Za-z0-9+/=\r\n]+)")
            .DistinctBy(m => m.Groups["nome"].Value)
            .ToDictionary(m => m.Groups["nome"].Value, m => Convert.FromBase64String(Regex.Replace(m.Groups["b64"].Value, @"\s", "")));
        Assert.Equal(File.ReadAllBytes(res.CaminhoZip), anexos[Path.GetFileName(res.CaminhoZip)]);
        Assert.Equal(File.ReadAllBytes(res.CaminhoPdf), anexos[Path.GetFileName(res.CaminhoPdf)]);
        var pdf = TextoPdf(res.CaminhoPdf);
        Assert.Contains(empresa.RazaoSocial, pdf);
        Assert.Contains("RELATÓRIO DE VENDAS — CONTADOR", pdf);
        // 1850 is formatted with the current culture's N2, the same way the PDF is expected to
        // print it.
        Assert.Contains($"R$ {1850m:N2}", pdf);
        Assert.Matches(@"NF-e nº 103/1 — cancelada em 03/02/2026", pdf);

        // The log stores the types as a comma-joined list, the recipients joined by "; ", and a
        // subject built from the company name and the MM/yyyy period.
        var log = Assert.Single(await servico.ObterHistoricoAsync(empresa.Id));
        Assert.Equal((true, 2026, 2, "NFe,NFSe", "Maria", res.CaminhoZip, res.CaminhoPdf),
            (log.Sucesso, log.PeriodoAno!.Value, log.PeriodoMes!.Value, log.TiposIncluidos, log.CriadoPor, log.CaminhoZip, log.CaminhoPdf));
        Assert.Equal($"{destinatario}; copia-{destinatario}", log.Destinatarios);
        Assert.Equal($"Documentos fiscais — {empresa.RazaoSocial} — 02/2026", log.Assunto);
        // The last successful send is looked up per month: February returns this log and March
        // returns null.
        Assert.Equal(log.Id, (await servico.ObterUltimoEnvioComSucessoAsync(empresa.Id, 2026, 2))!.Id);
        Assert.Null(await servico.ObterUltimoEnvioComSucessoAsync(empresa.Id, 2026, 3));
    }

    [Fact]
    public async Task Enviar_SemEmailDoContadorOuSemSmtp_FalhaRegistradaEArtefatosPreservados()
    {
        var servico = erp.Obter<IContadorEnvioService>();
        var (semContador, _) = await EmpresaComMovimento(null);
        // With no accountant address, the send fails without writing any log row.
        var semEmail = await servico.EnviarAsync(semContador.Id, 2026, 2, Tipos, "Maria");
        Assert.False(semEmail.Sucesso);
        Assert.Contains("Nenhum e-mail de contador", semEmail.MensagemErro);
        Assert.Empty(await servico.ObterHistoricoAsync(semContador.Id));

        var (semSmtp, _) = await EmpresaComMovimento("contador@teste.local");
        // With an address but no SMTP settings, the ZIP and PDF are still produced and a failed
        // log row is written.
        var res = await servico.EnviarAsync(semSmtp.Id, 2026, 2, Tipos, "Maria");
        Assert.False(res.Sucesso);
        Assert.Equal("SMTP não configurado para esta empresa.", res.MensagemErro);
        Assert.True(File.Exists(res.CaminhoZip) && File.Exists(res.CaminhoPdf));
        var log = Assert.Single(await servico.ObterHistoricoAsync(semSmtp.Id));
        Assert.Equal((false, res.MensagemErro), (log.Sucesso, log.MensagemErro));
        Assert.Null(await servico.ObterUltimoEnvioComSucessoAsync(semSmtp.Id, 2026, 2));

        // Servidor SMTP fora do ar: a exceção do envio vira falha registrada.
        var porta = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        // Binding to port 0 makes the OS pick a free port. Stopping the listener leaves that port
        // closed, so the SMTP connection is refused.
        porta.Start();
        var portaFechada = ((System.Net.IPEndPoint)porta.LocalEndpoint).Port;
        porta.Stop();
        await erp.Obter<IConfiguracaoSistemaRepository>().Salvar(new ConfiguracaoSistema
        {
            EmpresaId = semSmtp.Id, SmtpHost = "127.0.0.1", SmtpPorta = portaFechada, SmtpUsaSsl = false, SmtpUsuario = "erp", SmtpRemetente = "erp@teste.local",
        });
        var foraDoAr = await servico.EnviarAsync(semSmtp.Id, 2026, 2, Tipos, "Maria");
        Assert.False(foraDoAr.Sucesso);
        // The connection failure comes back as a result rather than an exception and is logged,
        // which leaves two failed rows for this company.
        Assert.Equal([false, false], (await servico.ObterHistoricoAsync(semSmtp.Id)).Select(l => l.Sucesso));

        // An unknown company id throws InvalidOperationException instead of returning a failed
        // result.
        await Assert.ThrowsAsync<InvalidOperationException>(() => servico.EnviarAsync(Guid.NewGuid(), 2026, 2, Tipos, "Maria"));
    }
}
