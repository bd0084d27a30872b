/*
 * Tests company records through branches built like the company screen builds them, all placed
 * under the fixture's company as their head office. Each test creates its own branch with
 * NovaFilial, so changes, the certificate, the logo and the SMTP settings never touch the
 * fixture's company. The certificate tests save an A1 PFX with its password, or an A3 thumbprint
 * found in the user's certificate store, and then load the certificate through CertificadoService.
 * The SMTP test sends through the test mail server, then checks both the delivered message files
 * and the send log.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using ERP.Virtual.Models.Cadastros;
using ERP.Virtual.Models.Configuracoes;
using ERP.Virtual.Repositories.Cadastros;
using ERP.Virtual.Repositories.Configuracoes;
using ERP.Virtual.Repositories.Fiscal;
using ERP.Virtual.Services.Email;
using ERP.Virtual.Services.Fiscal;
using Xunit;
using static ERP.Virtual.Tests.Apoio;
using static ERP.Virtual.Tests.Cadastros.CadastrosDados;

namespace ERP.Virtual.Tests.Cadastros;

[Collection("ERP")]
public class EmpresaTests(ErpFixture erp)
{
    /// <summary>
    /// Resolved again for each test, since xUnit creates a new instance per test.
    /// </summary>
    private readonly IEmpresaRepository _empresas = erp.Obter<IEmpresaRepository>();

    /// <summary>Como EmpresaViewModel.ExecutarIncluirAsync monta uma filial quando já há matriz.</summary>
    private async Task<Empresa> NovaFilial()
    {
        // Both codes come from the repository before the insert, and MatrizId ties the branch to
        // the fixture's company.
        var filial = new Empresa
        {
            Id = Guid.NewGuid(), Codigo = await _empresas.ObterProximoCodigo(),
            CodigoFilial = await _empresas.ObterProximoCodigoFilial(), TipoUnidade = "F", MatrizId = erp.Empresa.Id,
            AmbienteNfe = "2", SerieNfe = 1, ProximoNumeroNfe = 1, SerieNfce = 1, ProximoNumeroNfce = 1,
            Pais = "BRASIL", Status = "ativo", IsAtivo = true, RazaoSocial = Unico("Filial"), Cnpj = NovoCnpj(),
            Uf = "SP", Cidade = "Votuporanga", CreatedAt = DateTime.Now, CriadoPor = "Sistema",
        };
        // The branch must pass validation before it is saved, as on the screen.
        Assert.True(filial.Validar().IsValid);
        Assert.True(await _empresas.Inserir(filial));
        return filial;
    }

    [Fact]
    public async Task Empresa_IncluirFilialEAlterar_ListadaSobAMatrizComCatalogoCfop()
    {
        var filial = await NovaFilial();
        // The default CFOP catalog loads for the new branch; the returned count must be positive.
        Assert.True(await erp.Obter<ICfopTributoRepository>().CarregarCatalogoPadrao(filial.Id) > 0);

        filial.NomeFantasia = "Filial Centro";
        filial.UpdatedAt = DateTime.Now;
        Assert.True(await _empresas.Atualizar(filial));

        var lida = Assert.Single(await _empresas.ListarFiliais(erp.Empresa.Id), e => e.Id == filial.Id);
        // "Filial Centro" comes back as "FILIAL CENTRO", so the stored or read name is in upper
        // case.
        Assert.Equal(("F", "FILIAL CENTRO", filial.CodigoFilial), (lida.TipoUnidade, lida.NomeFantasia, lida.CodigoFilial));
        // The fixture's company stays the head office after a branch is added.
        Assert.Equal(erp.Empresa.Id, (await _empresas.BuscarMatriz())!.Id);
        Assert.NotEmpty(await erp.Obter<ICfopTributoRepository>().ListarPorEmpresa(filial.Id));
    }

    [Fact]
    public async Task Empresa_CnpjRepetidoOuInvalido_Recusado()
    {
        Assert.True(await _empresas.CnpjExiste(erp.Empresa.Cnpj));
        // Leaving out its own Id lets a company keep its CNPJ when edited.
        Assert.False(await _empresas.CnpjExiste(erp.Empresa.Cnpj, erp.Empresa.Id));
        var sem = new Empresa { RazaoSocial = "Empresa Sem CNPJ" };
        Assert.Equal((false, "O CNPJ é obrigatório."), sem.Validar());
        sem.Cnpj = "11222333000182";
        // A missing CNPJ is reported before a wrong check digit, since the order of these two
        // calls fixes which message each case gives.
        Assert.Equal((false, "O CNPJ informado é inválido."), sem.Validar());
    }

    [Fact]
    public async Task Empresa_StatusEExclusao_SoSemVinculos()
    {
        var filial = await NovaFilial();
        Assert.True(await _empresas.AlterarStatus(filial.Id, "inativo"));
        Assert.Equal("inativo", (await _empresas.BuscarPorId(filial.Id))!.Status);
        // A new branch has no links, so it can be deleted outright.
        Assert.False(await _empresas.PossuiVinculos(filial.Id));
        Assert.True(await _empresas.ExcluirFisico(filial.Id));
        Assert.Null(await _empresas.BuscarPorId(filial.Id));

        // The fixture's own company is reported as having links.
        Assert.True(await _empresas.PossuiVinculos(erp.Empresa.Id));
    }

    [Fact]
    public async Task CertificadoA1_GravadoNaEmpresa_CarregaComASenhaERecusaOutra()
    {
        using var gerado = CertificadoAutoassinado("EMPRESA TESTES LTDA:11222333000181");
        // The PFX bytes and their password are what get stored in the company record.
        var pfx = gerado.Export(X509ContentType.Pfx, "senha-a1");
        Assert.Equal(0x30, pfx[0]); // a checagem de EmpresaViewModel.ExecutarSelecionarCertificado

        var filial = await NovaFilial();
        filial.CertificadoDigitalConteudo = pfx;
        filial.CertificadoDigitalNomeArquivo = "empresa.pfx";
        filial.CertificadoDigitalTipo = "A1";
        filial.CertificadoDigitalSenha = "senha-a1";
        // The validity date is read from the same PFX with the same password.
        filial.CertificadoDigitalValidade = X509CertificateLoader.LoadPkcs12(pfx, "senha-a1").NotAfter;
        await _empresas.Atualizar(filial);

        var lida = (await _empresas.BuscarPorId(filial.Id))!;
        // The description starts with the valid mark because the certificate is good for a year.
        Assert.True(CertificadoService.TemCertificadoConfigurado(lida));
        Assert.StartsWith("✓ Válido até", lida.CertificadoStatusDescricao);
        using var certificado = CertificadoService.ObterCertificado(lida);
        Assert.Equal(gerado.Thumbprint, certificado.Thumbprint);
        // Same thumbprint and a private key show that the stored bytes and password load back into
        // the full certificate.
        Assert.True(certificado.HasPrivateKey);

        lida.CertificadoDigitalSenha = "outra";
        // ThrowsAny also accepts subclasses of CryptographicException raised for a wrong password.
        Assert.ThrowsAny<CryptographicException>(() => CertificadoService.ObterCertificado(lida));
        lida.CertificadoDigitalConteudo = null;
        // With no stored content, loading an A1 fails with InvalidOperationException.
        Assert.Throws<InvalidOperationException>(() => CertificadoService.ObterCertificado(lida));
    }

    [Fact]
    public async Task CertificadoA3_LocalizadoPeloThumbprintNoRepositorioDoUsuario()
    {
        using var token = CertificadoAutoassinado("TOKEN A3 TESTES");
        using var loja = new X509Store(StoreName.My, StoreLocation.CurrentUser);
        loja.Open(OpenFlags.ReadWrite);
        // A3 lookups search the current user's personal store, so the certificate is added there
        // for the test.
        loja.Add(token);
        try
        {
            var filial = await NovaFilial();
            filial.CertificadoDigitalTipo = "A3";
            filial.CertificadoDigitalThumbprint = token.Thumbprint;
            await _empresas.Atualizar(filial);
            var lida = (await _empresas.BuscarPorId(filial.Id))!;

            Assert.True(CertificadoService.TemCertificadoConfigurado(lida));
            Assert.Equal(token.Thumbprint, CertificadoService.ObterCertificado(lida).Thumbprint);
            // A lowercase thumbprint still finds the certificate, so the lookup ignores case.
            Assert.Equal(token.Thumbprint, CertificadoService.LocalizarA3PorThumbprint(token.Thumbprint.ToLowerInvariant()).Thumbprint);
            // A thumbprint of forty 'A' characters matches nothing in the store and throws.
            Assert.Throws<InvalidOperationException>(() => CertificadoService.LocalizarA3PorThumbprint(new string('A', 40)));
        }
        finally
        {
            // Runs even when an assertion fails, so the certificate does not stay in the user's
            // store.
            loja.Remove(token);
        }
    }

    [Fact]
    public async Task Logo_GravadoLidoERemovido()
    {
        var filial = await NovaFilial();
        byte[] logo = [0x89, 0x50, 0x4E, 0x47, 1, 2, 3];
        filial.Logotipo = logo;
        await _empresas.Atualizar(filial);
        // The bytes come back unchanged, and setting null clears the stored logo.
        Assert.Equal(logo, (await _empresas.BuscarPorId(filial.Id))!.Logotipo);

        filial.Logotipo = null;
        await _empresas.Atualizar(filial);
        Assert.Null((await _empresas.BuscarPorId(filial.Id))!.Logotipo);
    }

    [Fact]
    public async Task TesteSmtp_ComAConfiguracaoDaEmpresa_ChegaAoServidorERegistraNoLog()
    {
        var filial = await NovaFilial();
        var configuracoes = erp.Obter<IConfiguracaoSistemaRepository>();
        // The branch's settings point at the local test SMTP server, whose port comes from an
        // environment variable.
        await configuracoes.Salvar(new ConfiguracaoSistema
        {
            EmpresaId = filial.Id, SmtpHost = "127.0.0.1", SmtpPorta = int.Parse(ErpFixture.Variavel("ERP_TESTE_SMTP_PORTA")),
            SmtpUsaSsl = false, SmtpUsuario = "erp", SmtpSenha = "x", SmtpRemetente = "erp@empresa.example",
            SmtpNomeRemetente = "Filial",
        });
        var cfg = (await configuracoes.ObterPorEmpresa(filial.Id))!;
        var destino = $"{Guid.NewGuid():N}@cliente.example";
        var email = erp.Obter<IEmailService>();

        // Como EmpresaViewModel.ExecutarTestarEmailSmtpAsync monta o envio com os campos carregados.
        var smtp = new ConfiguracaoSmtp
        {
            Host = cfg.SmtpHost, Porta = cfg.SmtpPorta, UsaSsl = cfg.SmtpUsaSsl, Usuario = cfg.SmtpUsuario,
            Senha = cfg.SmtpSenha, Remetente = cfg.SmtpRemetente, NomeRemetente = cfg.SmtpNomeRemetente,
        };
        var resultado = await email.EnviarAsync(smtp, filial.Id, [destino], "Teste de conexão SMTP — ERP.Virtual",
            "<p>ok</p>", null, "teste", "Sistema");
        smtp.Usuario = "";
        // The same settings with an empty user must fail.
        var incompleto = await email.EnviarAsync(smtp, filial.Id, [destino], "Incompleto", "<p/>", null, "teste");

        Assert.True(resultado.Sucesso, resultado.MensagemErro);
        Assert.False(incompleto.Sucesso);
        // Both sends used the same address, yet one message arrived, so the incomplete send never
        // reached the server.
        Assert.Single(Emails(), m => m.Contains(destino));
        var log = (await erp.Obter<IEmailEnvioLogRepository>().ListarPorEmpresaAsync(filial.Id)).ToList();
        // Ordering by success puts the failed entry first; both sends were logged, with their
        // subjects.
        Assert.Equal([("Incompleto", false), ("Teste de conexão SMTP — ERP.Virtual", true)],
            log.Select(l => (l.Assunto!, l.Sucesso)).OrderBy(l => l.Item2));
    }
}
