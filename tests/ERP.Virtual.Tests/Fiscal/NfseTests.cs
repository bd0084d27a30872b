/*
 * Exercises the national NFS-e flow: saving a draft with items, emitting, querying, cancelling,
 * and checking service status. A helper saves an NFS-e the way the screen does: it takes the next
 * number and DPS, sums the item values, then saves the header and the items. Emission results are
 * written back by the test through SalvarRetornoEmissor, and cancellation is marked locally with
 * MarcarCancelada after the service accepts it. Every test works on its own new branch, so
 * numbering starts at 1.
 */
using System.Xml;
using ERP.Virtual.Helpers;
using ERP.Virtual.Models.Cadastros;
using ERP.Virtual.Models.Fiscal;
using ERP.Virtual.Repositories.Fiscal;
using ERP.Virtual.Services.Fiscal;
using Xunit;
using static ERP.Virtual.Tests.Fiscal.FiscalDados;

namespace ERP.Virtual.Tests.Fiscal;

/// <summary>NFS-e Nacional (NfseViewModel): rascunho, emissão, consulta, cancelamento e status.</summary>
[Collection("ERP")]
public class NfseTests(ErpFixture erp)
{
    /// <summary>
    /// Both properties are resolved from the shared fixture on each access.
    /// </summary>
    private INfseRepository Repo => erp.Obter<INfseRepository>();
    private INfseNacionalService Servico => erp.Obter<INfseNacionalService>();

    [Fact]
    public async Task Salvar_NovaNfseComItens_GravaRascunhoComValorDosItensEIss()
    {
        // Without a certificate the draft can still be saved, because this test never emits.
        var empresa = await NovaFilialAsync(erp, certificado: false);

        var nfse = await NovaNfseAsync(empresa);

        var lida = (await Repo.ObterPorId(nfse.Id))!;
        // The service value is 1×1000 + 2×250 = 1500. The test never sets ValorIss; the 75 it
        // expects equals 5% of 1500, the AliquotaIss given in NovaNfseAsync.
        Assert.Equal(("digitacao", 1, 1L, 1500m, 75m), (lida.Status, lida.Numero, lida.NumeroDps, lida.ValorServico, lida.ValorIss));
        // The items come back in the order they were inserted, which is also their Ordem.
        Assert.Equal(new[] { "Instalação", "Manutenção" }, (await Repo.ListarItensPorNfse(nfse.Id)).Select(i => i.Descricao));
        // Once number 1 and DPS 1 are used, both sequences move to 2.
        Assert.Equal((2, 2L), (await Repo.ObterProximoNumero(empresa.Id, "1"), await Repo.ObterProximoNumeroDps(empresa.Id)));

        // Outra tela, aberta antes deste salvar, leu o mesmo número e DPS: recebe os seguintes.
        var outra = new NotaFiscalServico { EmpresaId = empresa.Id, Numero = nfse.Numero, NumeroDps = nfse.NumeroDps, Ambiente = empresa.AmbienteNfe, TomadorNome = "Outro", CriadoPor = "teste" };
        // This record copies number 1 and DPS 1, and the insert is expected to move both to 2.
        await Repo.Inserir(outra);
        var outraLida = (await Repo.ObterPorId(outra.Id))!;
        Assert.Equal((2, 2L), (outraLida.Numero, outraLida.NumeroDps));
    }

    [Fact]
    public async Task Emitir_ConsultarECancelar_EmissorNumeraGuardaXmlEMarcaCancelada()
    {
        var empresa = await NovaFilialAsync(erp);
        var nfse = await NovaNfseAsync(empresa);

        var r = await Servico.EmitirAsync(nfse, empresa);
        Assert.True(r.Sucesso, r.Mensagem);
        // The emitter's number, key, verification code, XML, QR code, URL and raw reply are stored
        // together with status "autorizada".
        await Repo.SalvarRetornoEmissor(nfse.Id, r.CodigoStatus, "autorizada", r.NumeroNfse, r.ChaveAcesso,
            r.CodigoVerificacao, r.XmlNfse, r.QrCode, r.UrlNfse, r.RetornoRaw);

        // The record is found again by the access key. That key is 50 characters long and the
        // emitter numbered this note "1".
        var emitida = (await Repo.ObterPorChave(r.ChaveAcesso!))!;
        Assert.Equal((nfse.Id, "autorizada", "1", 50), (emitida.Id, emitida.Status, emitida.NumeroNfse, emitida.ChaveAcesso!.Length));
        // An authorized NFS-e can be cancelled.
        Assert.True(emitida.PodeCancelar);
        // XML da NFS-e e a DPS assinada enviada, guardados na pasta de XMLs.
        Assert.Contains("<nNFSe>1</nNFSe>", File.ReadAllText(AppFolders.FindXmlNFe(r.ChaveAcesso!)!));
        var dps = new XmlDocument();
        // The DPS file name pads NumeroDps to 15 digits, so DPS 1 becomes DPS_000000000000001.xml.
        dps.Load(Path.Combine(AppFolders.NFeXml, $"DPS_{nfse.NumeroDps:D15}.xml"));
        // The first xDescServ in the signed DPS holds the DescricaoServico given to the header.
        Assert.Equal("Instalação e manutenção de rede", dps.GetElementsByTagName("xDescServ")[0]!.InnerText);

        // Mesma DPS de novo: o emissor recusa a duplicidade.
        Assert.Equal("E0014", (await Servico.EmitirAsync(nfse, empresa)).CodigoStatus);

        var cancelada = await Servico.CancelarAsync(r.ChaveAcesso!, "Serviço não foi prestado ao cliente", empresa);
        Assert.True(cancelada.Sucesso, cancelada.Mensagem);
        // The service call only cancels at the emitter. The local status changes only through this
        // call, as on the screen.
        await Repo.MarcarCancelada(nfse.Id, "Serviço não foi prestado ao cliente", DateTime.Now);
        Assert.Equal("cancelada", (await Repo.ObterPorId(nfse.Id))!.Status);

        var consulta = await Servico.ConsultarAsync(r.ChaveAcesso!, empresa);
        // A cancelled NFS-e still reports its number "1" alongside code "101".
        Assert.Equal(("101", "NFS-e cancelada", "1"), (consulta.CodigoStatus, consulta.Mensagem, consulta.NumeroNfse));
    }

    [Fact]
    public async Task EmitirECancelar_SemCertificadoOuMotivoCurtoOuChaveDesconhecida_Recusa()
    {
        var semCertificado = await NovaFilialAsync(erp, certificado: false);
        var empresa = await NovaFilialAsync(erp);

        // A branch without a certificate gets CERT_AUSENTE when emitting.
        Assert.Equal("CERT_AUSENTE", (await Servico.EmitirAsync(await NovaNfseAsync(semCertificado), semCertificado)).CodigoStatus);
        // A five-character reason gets MOTIVO_INVALIDO, even with the bogus key "123", so the
        // reason check answers before anything about the key.
        Assert.Equal("MOTIVO_INVALIDO", (await Servico.CancelarAsync("123", "curto", empresa)).CodigoStatus);
        // A key of the right length (50) that the emitter never issued fails with E0404.
        var desconhecida = await Servico.CancelarAsync(new string('9', 50), "Motivo longo o bastante aqui", empresa);
        Assert.Equal((false, "E0404"), (desconhecida.Sucesso, desconhecida.CodigoStatus));
    }

    [Fact]
    public async Task StatusServico_EmissorNacional_RespondeOperacionalEmHomologacao()
    {
        var empresa = await NovaFilialAsync(erp);

        var r = await Servico.ConsultarStatusServicoAsync(empresa);

        Assert.True(r.Sucesso, r.Mensagem);
        // In homologation the status message names that environment.
        Assert.Equal(("107", "Emissor Nacional operacional. Ambiente: HOMOLOGAÇÃO"), (r.CodigoStatus, r.Mensagem));
    }

    /// <summary>Como o Salvar da tela: número e DPS seguintes, valor pela soma dos itens, cabeçalho e itens.</summary>
    private async Task<NotaFiscalServico> NovaNfseAsync(Empresa empresa)
    {
        // The taker's data is copied from a new client of the same branch.
        var cliente = await NovoClienteAsync(erp, empresa.Id);
        var nfse = new NotaFiscalServico
        {
            EmpresaId = empresa.Id,
            Numero = await Repo.ObterProximoNumero(empresa.Id, "1"),
            NumeroDps = await Repo.ObterProximoNumeroDps(empresa.Id),
            Ambiente = empresa.AmbienteNfe,
            ClienteId = cliente.Id, TomadorNome = cliente.RazaoSocial, TomadorCpfCnpj = cliente.CpfCnpj,
            TomadorLogradouro = cliente.Logradouro, TomadorCidade = cliente.Cidade, TomadorUf = cliente.Uf,
            CodigoTributacaoNacional = "010701", DescricaoServico = "Instalação e manutenção de rede",
            CodigoIbgeLocalPrestacao = empresa.CodigoIbge, AliquotaIss = 5m, CriadoPor = "teste",
        };
        // Two items: 1 × 1000 and 2 × 250.
        nfse.Itens.Add(new ItemServico { Ordem = 1, Descricao = "Instalação", Quantidade = 1, ValorUnitario = 1000 });
        nfse.Itens.Add(new ItemServico { Ordem = 2, Descricao = "Manutenção", Quantidade = 2, ValorUnitario = 250 });
        // The service value is the sum of the item totals, 1500, and must be set before the header
        // is saved.
        nfse.ValorServico = nfse.Itens.Sum(i => i.ValorTotal);
        // The header goes first; each item is then linked to its Id and inserted in list order.
        await Repo.Inserir(nfse);
        foreach (var item in nfse.Itens)
        {
            item.NfseId = nfse.Id;
            await Repo.InserirItem(item);
        }
        return nfse;
    }
}
