/*
 * Covers the per-company system configuration repository, the e-mail service that sends with a
 * company's saved SMTP settings, the shared files folder, and the update service's check and
 * download. Each test uses fresh company ids so its rows do not collide with others. The first
 * test saves two companies, re-saves one under a new object id, then sends a real message and
 * finds it in the captured mailbox. The second checks that the folder setter leaves other fields
 * alone and that AppFolders tests a root before use. The third places a versioned zip and its
 * notes in the updates folder and downloads it.
 */
using System.IO.Compression;
using ERP.Virtual.Helpers;
using ERP.Virtual.Models.Configuracoes;
using ERP.Virtual.Repositories.Configuracoes;
using ERP.Virtual.Services.Atualizacao;
using ERP.Virtual.Services.Email;
using Xunit;

namespace ERP.Virtual.Tests.Shell;

/// <summary>
/// A tela de configurações do sistema (ConfiguracaoSistemaViewModel): configuração por empresa e o SMTP dela,
/// a pasta de arquivos compartilhados, e a verificação e o download de uma atualização.
/// </summary>
[Collection("ERP")]
public class ConfiguracaoTests(ErpFixture erp)
{
    [Fact]
    public async Task ConfiguracaoDoSistema_SalvaPorEmpresa_SmtpSalvoEntregaNoServidorDeEmail()
    {
        var repo = erp.Obter<IConfiguracaoSistemaRepository>();
        var empresa = Guid.NewGuid();
        var outra = Guid.NewGuid();
        // The SMTP port is read through ErpFixture.Variavel, so the message goes to the local test
        // mail server with SSL off.
        var config = new ConfiguracaoSistema
        {
            EmpresaId = empresa, SmtpHost = "127.0.0.1", SmtpPorta = int.Parse(ErpFixture.Variavel("ERP_TESTE_SMTP_PORTA")),
            SmtpUsaSsl = false, SmtpUsuario = "erp", SmtpSenha = "senha", SmtpRemetente = "erp@empresa.test",
            SmtpNomeRemetente = "ERP Testes", AlertaVencimentoDias = 9,
        };
        await repo.Salvar(config);
        // A second company with different values shows that rows are kept per company: MenuFixo
        // ends false for the first and true for the second.
        await repo.Salvar(new ConfiguracaoSistema { EmpresaId = outra, SmtpHost = "smtp.outra.test", MenuFixo = true });
        var primeiroId = (await repo.ObterPorEmpresa(empresa))!.Id;
        // Changing the object's Id before saving again shows that Salvar matches on the company:
        // the row keeps its first id and takes the new value of 15.
        config.Id = Guid.NewGuid();
        config.LogoutInativiadadMin = 15;
        await repo.Salvar(config);

        var lida = await repo.ObterPorEmpresa(empresa);
        Assert.Equal(primeiroId, lida!.Id);
        Assert.Equal(15, lida.LogoutInativiadadMin);
        Assert.Equal(9, lida.AlertaVencimentoDias);
        Assert.False(lida.SmtpUsaSsl);
        Assert.False(lida.MenuFixo);
        Assert.True((await repo.ObterPorEmpresa(outra))!.MenuFixo);

        // Unico yields the prefix, an underscore and 12 hex digits, so the recipient is unique and
        // Assert.Single finds only this message.
        var destino = $"{ShellDados.Unico("destino")}@cliente.test";
        var envio = await erp.Obter<IEmailService>().EnviarPorEmpresaAsync(empresa, [destino], "Teste de SMTP — ERP.Virtual", "<p>ok</p>");
        Assert.True(envio.Sucesso, envio.MensagemErro);
        Assert.Single(Apoio.Emails(), m => m.Contains(destino));
    }

    [Fact]
    public async Task PastaDeArquivos_SalvaSemApagarOSmtpETestadaAntesDeUsar()
    {
        var repo = erp.Obter<IConfiguracaoSistemaRepository>();
        var empresa = Guid.NewGuid();
        var semConfiguracao = Guid.NewGuid();
        var pasta = Path.Combine(Path.GetTempPath(), ShellDados.Unico("arquivos"));
        await repo.Salvar(new ConfiguracaoSistema { EmpresaId = empresa, SmtpHost = "smtp.empresa.test" });

        await repo.SalvarPastaArquivosBase(empresa, pasta);
        // A company with no saved configuration gets a row holding just the folder, as the read
        // below shows.
        await repo.SalvarPastaArquivosBase(semConfiguracao, pasta);

        Assert.Equal(pasta, await repo.ObterPastaArquivosBase(empresa));
        // The SMTP host saved earlier is still there, so setting the folder does not overwrite the
        // rest of the row.
        Assert.Equal("smtp.empresa.test", (await repo.ObterPorEmpresa(empresa))!.SmtpHost);
        Assert.Equal(pasta, (await repo.ObterPorEmpresa(semConfiguracao))!.PastaArquivosBase);
        var arquivo = Path.GetTempFileName();
        try
        {
            AppFolders.DefinirRaiz(pasta);
            // Null means the root is usable, and the check creates the folder, which is why it
            // exists afterwards.
            Assert.Null(AppFolders.TestarAcessoRaiz());
            Assert.True(Directory.Exists(pasta));
            // A path under a regular file cannot become a directory, so the check returns an error
            // message instead of null.
            AppFolders.DefinirRaiz(Path.Combine(arquivo, "sub"));
            Assert.NotNull(AppFolders.TestarAcessoRaiz());
        }
        finally
        {
            // Clears the global root so later tests do not use this temporary folder.
            AppFolders.DefinirRaiz(null);
            File.Delete(arquivo);
            Directory.Delete(pasta, true);
        }
        // A blank path is stored as no folder, so the read returns null.
        await repo.SalvarPastaArquivosBase(empresa, "  ");
        Assert.Null(await repo.ObterPastaArquivosBase(empresa));
    }

    [Fact]
    public async Task Atualizacao_VersaoNovaBaixadaComHashConferido_HashDiferenteRecusado()
    {
        var atualizacao = erp.Obter<IAtualizacaoService>();
        var zip = Path.Combine(ErpFixture.Variavel("ERP_TESTE_ATUALIZACOES"), "ERP.Virtual_99.0.0.zip");
        // The zip name carries version 99.0.0, and the .txt beside it holds the notes the service
        // returns.
        using (var arquivo = ZipFile.Open(zip, ZipArchiveMode.Create))
        using (var escrita = new StreamWriter(arquivo.CreateEntry("app/LEIAME.txt").Open()))
            escrita.Write("versão 99");
        File.WriteAllText(Path.ChangeExtension(zip, ".txt"), "Notas da 99.0.0");
        try
        {
            // Null when the running version is already 99.0.0; from 1.0.0 the same package is
            // offered.
            Assert.Null(await atualizacao.VerificarAsync("99.0.0", erp.Empresa.Cnpj));
            var versao = await atualizacao.VerificarAsync("1.0.0", erp.Empresa.Cnpj);
            Assert.Equal("99.0.0", versao!.Versao);
            Assert.Equal("Notas da 99.0.0", versao.Notas);

            var baixado = await atualizacao.BaixarAsync(versao, erp.Empresa.Cnpj, new Progress<int>(), CancellationToken.None);

            // Byte-for-byte equality with the source zip shows the download passed its hash check
            // intact.
            Assert.Equal(File.ReadAllBytes(zip), File.ReadAllBytes(baixado));
            // Uma estação só instala quando o servidor já gravou a versão em app_versao ao iniciar.
            Assert.Null(await atualizacao.LerVersaoServidorNoBancoAsync());
            // With the expected hash replaced by a different 64-character value, the download
            // fails and no file is left at the earlier download path.
            versao.ArquivoHash = new string('0', 64);
            var erro = await Assert.ThrowsAsync<InvalidOperationException>(() =>
                atualizacao.BaixarAsync(versao, erp.Empresa.Cnpj, new Progress<int>(), CancellationToken.None));
            Assert.Contains("hash não confere", erro.Message);
            Assert.False(File.Exists(baixado));
        }
        finally
        {
            File.Delete(zip);
            File.Delete(Path.ChangeExtension(zip, ".txt"));
        }
    }
}
