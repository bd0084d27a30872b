/*
 * Exercises the billing configuration repository, the SMTP test of the billing email service and
 * the per-unit contact history repository against the shared ERP fixture. xUnit builds a new
 * instance of the class for each test, so each test gets its own company id in _empresa and starts
 * with no configuration or history for it. The first test saves a configuration, reads it back and
 * switches provider. The second sends test emails to a sink and counts what arrived. The third
 * stores history entries, one of them with a copied attachment, then lists, opens and deletes
 * them.
 */
using ERP.Virtual.Helpers;
using ERP.Virtual.Models.Cadastros;
using ERP.Virtual.Models.Cobranca;
using ERP.Virtual.Repositories.Cobranca;
using ERP.Virtual.Services;
using ERP.Virtual.Services.Cobranca;
using Xunit;

namespace ERP.Virtual.Tests;

/// <summary>ConfiguracaoCobrancaViewModel (salvar, testar SMTP) e CobrancaHistoricoViewModel (histórico da unidade).</summary>
[Collection("ERP")]
public class ConfiguracaoEHistoricoTests(ErpFixture erp)
{
    private readonly Guid _empresa = Guid.NewGuid();

    [Fact]
    public async Task ConfiguracaoCobranca_SalvarETrocarProvedor_RelidaPorEmpresaComRegraDeConfigurada()
    {
        var repo = erp.Obter<ICobrancaConfigRepository>();
        // The company id is new, so the lookup finds nothing until CobrancaDados.Configurar stores
        // a row.
        Assert.Null(await repo.BuscarPorEmpresa(_empresa));
        var cfg = await CobrancaDados.Configurar(erp, _empresa);

        var lida = (await repo.BuscarPorEmpresa(_empresa))!;
        // The literals are the values CobrancaDados.Configurar writes: the asaas provider and its
        // key, SSL off, a 2.0% fine and 0.033% daily interest.
        Assert.Equal((cfg.Id, "asaas", "chave-asaas-testes", cfg.AsaasWebhookToken, cfg.SmtpPorta, false, 2.0m, 0.033m),
            (lida.Id, lida.Provider, lida.AsaasApiKey, lida.AsaasWebhookToken, lida.SmtpPorta, lida.SmtpUsarSsl, lida.MultaPct, lida.JurosDiaPct));
        Assert.True(lida.EstaConfigurado && lida.SmtpConfigurado);

        // Boleto próprio sem agência/conta/convênio não está configurado; com eles, está.
        lida.Provider = "cnab_bb";
        // The configured rule depends on the provider: the same row that counted as configured
        // under asaas stops counting once the provider is cnab_bb and the agency, account and
        // convênio are empty.
        Assert.True(await repo.Atualizar(lida));
        Assert.False((await repo.BuscarPorEmpresa(_empresa))!.EstaConfigurado);
        lida.CnabAgencia = "1234"; lida.CnabConta = "56789"; lida.CnabConvenio = "1234567";
        Assert.True(await repo.Atualizar(lida));
        var cnab = (await repo.BuscarPorEmpresa(_empresa))!;
        Assert.Equal(("cnab_bb", "1234567", true), (cnab.Provider, cnab.CnabConvenio, cnab.EstaConfigurado));
        // Updating an id with no stored row reports false instead of throwing.
        Assert.False(await repo.Atualizar(new CobrancaConfig { Id = Guid.NewGuid() }));
    }

    [Fact]
    public async Task TestarSmtp_ConfiguracaoCompletaChegaAoSink_IncompletaOuSemServidorFalha()
    {
        var emails = erp.Obter<ICobrancaEmailService>();
        // The configuration exists only in memory; TestarSmtpAsync takes it as an argument and
        // reads nothing from the repository.
        var cfg = CobrancaDados.NovaConfiguracao(_empresa);
        // A unique recipient lets the Single filters below ignore mail that other tests leave in
        // the shared sink.
        var destino = $"teste-{Guid.NewGuid():N}@empresa.example";

        Assert.True(await emails.TestarSmtpAsync(cfg, destino));
        Assert.Equal("Teste de configuração SMTP — ERP.Virtual", Assert.Single(CobrancaDados.Emails(), e => e.Para == destino).Assunto);

        // No server answers on port 1, so the send fails and the method returns false instead of
        // throwing.
        cfg.SmtpPorta = 1;
        Assert.False(await emails.TestarSmtpAsync(cfg, destino));
        // The port comes back from the environment, so the next failure can only come from the
        // blank user name.
        cfg.SmtpPorta = int.Parse(ErpFixture.Variavel("ERP_TESTE_SMTP_PORTA"));
        cfg.SmtpUsuario = " ";
        Assert.False(await emails.TestarSmtpAsync(cfg, destino));
        // Still exactly one message: neither failed attempt reached the sink.
        Assert.Single(CobrancaDados.Emails(), e => e.Para == destino);
    }

    [Fact]
    public async Task HistoricoDaUnidade_RegistrosComAnexo_ListaDoMaisNovoAbreAnexoEExclui()
    {
        var repo = erp.Obter<ICobrancaHistoricoRepository>();
        var unidade = new ClienteUnidade { ClienteId = Guid.NewGuid(), Identificacao = "AP 101", NomeMorador = "Morador Testes", Ativo = true };
        unidade.Id = await erp.Obter<IClienteUnidadeService>().InserirAsync(unidade);
        var print = Path.Combine(Path.GetTempPath(), $"print-{Guid.NewGuid():N}.jpg");
        // The bytes matter only for the byte-for-byte comparison with the copy further down.
        await File.WriteAllBytesAsync(print, [0xFF, 0xD8, 0xFF, 9, 8, 7]);

        // SalvarCommand copia o anexo para a pasta da unidade e grava só o nome da cópia.
        var anexo = AppFolders.CopiarAnexoHistorico(print, unidade.Id);
        var comAnexo = await repo.Inserir(new CobrancaHistorico
        {
            EmpresaId = _empresa, ClienteUnidadeId = unidade.Id, DataContato = DateTime.Now, Canal = "whatsapp",
            Observacao = "Enviado print do boleto", AnexoArquivo = anexo, CriadoPor = "Testes"
        });
        await repo.Inserir(new CobrancaHistorico
        {
            EmpresaId = _empresa, ClienteUnidadeId = unidade.Id, DataContato = DateTime.Now.AddDays(-2), Canal = "telefone",
            Observacao = "Prometeu pagar", CriadoPor = "Testes"
        });

        var lista = (await repo.ListarPorUnidade(unidade.Id)).ToList();
        // The list comes newest first, and CanalExibicao turns the stored lowercase channel into
        // its display label.
        Assert.Equal(new[] { ("WhatsApp", true), ("Telefone", false) }, lista.Select(h => (h.CanalExibicao, h.TemAnexo)));
        Assert.Equal(comAnexo, lista[0].Id);
        // AbrirAnexoCommand abre este caminho.
        var caminho = AppFolders.GetAnexoHistoricoPath(lista[0].AnexoArquivo!, unidade.Id);
        // The copy in the unit's folder must hold the same bytes as the temporary source file.
        Assert.Equal(await File.ReadAllBytesAsync(print), await File.ReadAllBytesAsync(caminho!));

        await repo.Excluir(comAnexo);
        // Deleting one entry leaves only the older, attachment-free one.
        Assert.Equal("Prometeu pagar", Assert.Single(await repo.ListarPorUnidade(unidade.Id)).Observacao);
    }
}
