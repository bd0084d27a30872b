/*
 * Exercises the CT-e flow through the repository and the fiscal service of the shared ERP fixture.
 * A helper builds a CT-e the way the screen does: it picks the sender and recipient from the
 * company's client list, takes the next number, and saves the header and then its value components
 * and transported document. Each test starts from a fresh branch made by FiscalDados, so its
 * listing holds only its own CT-e and numbering starts at 1. Around each service call the test
 * writes the status changes itself, in the screen's order: transmitted, authorized with protocol
 * and key, the authorized XML, and later canceled.
 */
using System.Xml.Linq;
using ERP.Virtual.Models.Cadastros;
using ERP.Virtual.Models.Fiscal;
using ERP.Virtual.Repositories.Cadastros;
using ERP.Virtual.Repositories.Fiscal;
using ERP.Virtual.Services.Fiscal;
using Xunit;
using static ERP.Virtual.Tests.Fiscal.FiscalDados;

namespace ERP.Virtual.Tests.Fiscal;

/// <summary>CT-e (CteViewModel): inclusão com remetente e destinatário do cadastro, transmissão, consulta, cancelamento e status.</summary>
[Collection("ERP")]
public class CteTests(ErpFixture erp)
{
    /// <summary>
    /// Both properties resolve from the fixture on every access. The fixture is shared by the whole
    /// "ERP" collection, so xUnit does not run these tests in parallel with the rest of that
    /// collection.
    /// </summary>
    private ICteRepository Repo => erp.Obter<ICteRepository>();
    private ICteService Servico => erp.Obter<ICteService>();

    [Fact]
    public async Task Salvar_CteComClientesDoCadastro_GravaParticipantesComponentesEDocumentos()
    {
        // No certificate is needed because this test only saves and reads back and never calls the
        // service.
        var empresa = await NovaFilialAsync(erp, certificado: false);

        var cte = await NovoCteAsync(empresa);

        // Single holds because the branch is new and NovoCteAsync inserted exactly one CT-e for
        // it.
        var lido = Assert.Single(await Repo.ListarPorEmpresa(empresa.Id));
        // A freshly inserted CT-e starts in "digitacao", takes number 1 on the new branch and
        // keeps ValorPrestacao 350.
        Assert.Equal((1, "digitacao", 350m), (lido.Numero, lido.Status, lido.ValorPrestacao));
        // The stored address is the one Preencher built from the client's "Avenida Brasil" and
        // "55".
        Assert.Equal((cte.Remetente.Nome, cte.Remetente.CpfCnpj, "Avenida Brasil, 55"), (lido.Remetente.Nome, lido.Remetente.CpfCnpj, lido.Remetente.Endereco));
        Assert.Equal((cte.Destinatario.Nome, "3557105"), (lido.Destinatario.Nome, lido.Destinatario.CodMunicipio));
        // Sorting by name makes the check independent of the order the repository returns, and
        // "FRETE PESO" sorts before "PEDAGIO".
        Assert.Equal(new[] { ("FRETE PESO", 300m), ("PEDAGIO", 50m) }, (await Repo.ListarComponentes(cte.Id)).Select(c => (c.Nome, c.Valor)).OrderBy(c => c.Nome));
        Assert.Equal("NFe", Assert.Single(await Repo.ListarDocumentos(cte.Id)).TipoDocumento);
        // After number 1 is saved, the next number for series "1" is 2.
        Assert.Equal(2, await Repo.ObterProximoNumero(empresa.Id, "1"));

        // Outra tela que leu o número antes deste salvar recebe o seguinte.
        var outro = new ConhecimentoTransporte { EmpresaId = empresa.Id, Numero = lido.Numero, CriadoPor = "teste" };
        // The copied Numero 1 is already taken, so the stored record is expected to come back with
        // 2 instead.
        await Repo.Inserir(outro);
        Assert.Equal(2, (await Repo.ObterPorId(outro.Id))!.Numero);
    }

    [Fact]
    public async Task Transmitir_ConsultarECancelar_SefazAutorizaEDepoisHomologaOCancelamento()
    {
        var empresa = await NovaFilialAsync(erp);
        var cte = await NovoCteAsync(empresa);
        // NovoCteAsync saved components and documents only as separate rows, so the in-memory CT-e
        // gets them reloaded here before it is sent for authorization.
        cte.Componentes = new(await Repo.ListarComponentes(cte.Id));
        cte.Documentos = new(await Repo.ListarDocumentos(cte.Id));

        // O Transmitir da tela.
        await Repo.AlterarStatus(cte.Id, "transmitida", null, null, null, "teste");
        var r = await Servico.AutorizarAsync(cte, empresa);
        Assert.True(r.Sucesso, r.Mensagem);
        // Protocol and access key from the service response are stored with the status, and the
        // authorized XML is saved in a separate call.
        await Repo.AlterarStatus(cte.Id, "autorizada", r.Protocolo, r.ChaveAcesso, null, "teste");
        await Repo.SalvarXmlAutorizado(cte.Id, r.XmlAutorizado);

        var autorizado = (await Repo.ObterPorId(cte.Id))!;
        // The access key read back is expected to be 44 characters long.
        Assert.Equal(("autorizada", r.Protocolo, 44), (autorizado.Status, autorizado.Protocolo, autorizado.ChaveAcesso.Length));
        Assert.Contains(r.Protocolo, autorizado.XmlAutorizado);
        // O XML autorizado é o cteProc: o CT-e assinado e o protCTe.
        var proc = XElement.Parse(autorizado.XmlAutorizado);
        // The sequence is the root followed by its direct children, so the order is checked too:
        // CTe comes before protCTe.
        Assert.Equal(new[] { "cteProc", "CTe", "protCTe" }, new[] { proc }.Concat(proc.Elements()).Select(e => e.Name.LocalName));
        var carga = proc.Descendants().Single(e => e.Name.LocalName == "infCarga");
        // Cargo info children must appear in exactly this order, and proPred carries the TipoCarga
        // set in NovoCteAsync.
        Assert.Equal(new[] { "vCarga", "proPred", "infQ" }, carga.Elements().Select(e => e.Name.LocalName));
        Assert.Equal("SOJA EM GRAOS", carga.Elements().Single(e => e.Name.LocalName == "proPred").Value);
        // Querying an authorized CT-e by its key answers code "100".
        Assert.Equal("100", (await Servico.ConsultarAsync(autorizado.ChaveAcesso, empresa)).CodigoStatus);

        var c = await Servico.CancelarAsync(autorizado.ChaveAcesso, autorizado.Protocolo, "Carga não foi embarcada", empresa);
        Assert.True(c.Sucesso, c.Mensagem);
        // The cancellation protocol is 15 digits beginning with 1.
        Assert.Matches("^1[0-9]{14}$", c.Protocolo);
        await Repo.AlterarStatus(cte.Id, "cancelada", c.Protocolo, null, "Carga não foi embarcada", "teste");

        var cancelado = (await Repo.ObterPorId(cte.Id))!;
        // Cancelling keeps the authorization protocol and stores the new one in
        // ProtocoloCancelamento, along with the reason. MotivoRejeicao stays null because the
        // fifth argument was passed as null.
        Assert.Equal(("cancelada", autorizado.Protocolo, c.Protocolo, "Carga não foi embarcada", (string?)null),
            (cancelado.Status, cancelado.Protocolo, cancelado.ProtocoloCancelamento, cancelado.MotivoCancelamento, cancelado.MotivoRejeicao));
        var consulta = await Servico.ConsultarAsync(autorizado.ChaveAcesso, empresa);
        // After cancellation the query reports failure with code "101".
        Assert.Equal((false, "101"), (consulta.Sucesso, consulta.CodigoStatus));
    }

    [Fact]
    public async Task CancelarEExcluir_ProtocoloErradoOuCteNaoDigitacao_RecusaENaoApaga()
    {
        var empresa = await NovaFilialAsync(erp);
        var cte = await NovoCteAsync(empresa);
        var r = await Servico.AutorizarAsync(cte, empresa);
        await Repo.AlterarStatus(cte.Id, "autorizada", r.Protocolo, r.ChaveAcesso, null, "teste");

        // A protocol that is not the one returned at authorization makes the cancel fail with
        // "222".
        var c = await Servico.CancelarAsync(r.ChaveAcesso, "135000000000000", "Carga não foi embarcada", empresa);
        Assert.Equal((false, "222"), (c.Sucesso, c.CodigoStatus));
        // Authorizing the same CT-e a second time answers "204".
        Assert.Equal("204", (await Servico.AutorizarAsync(cte, empresa)).CodigoStatus);

        await Repo.Excluir(cte.Id);
        // The CT-e is authorized, not in "digitacao", so the delete leaves the row in place.
        Assert.NotNull(await Repo.ObterPorId(cte.Id));
    }

    [Fact]
    public async Task ConsultarStatus_SefazCte_RespondeOperando()
    {
        // The status query needs only the branch. This fresh one is in homologation (AmbienteNfe
        // "2").
        var r = await Servico.ConsultarStatusServicoAsync(await NovaFilialAsync(erp));

        Assert.True(r.Sucesso, r.Mensagem);
        Assert.Equal("107", r.CodigoStatus);
        Assert.StartsWith("HOMOLOGAÇÃO — OPERANDO", r.Mensagem);
    }

    /// <summary>
    /// Como a tela: remetente e destinatário escolhidos na lista de clientes da empresa (Buscar
    /// cliente), número seguinte da série, cabeçalho e depois componentes e documentos.
    /// </summary>
    private async Task<ConhecimentoTransporte> NovoCteAsync(Empresa empresa)
    {
        // Two new clients are created. The list is then read back from the repository, as the
        // screen's client search does, and each participant is taken from it by Id.
        var remetenteId = (await NovoClienteAsync(erp, empresa.Id)).Id;
        var destinatarioId = (await NovoClienteAsync(erp, empresa.Id)).Id;
        var clientes = (await erp.Obter<IClienteRepository>().ListarPorEmpresa(empresa.Id)).ToList();
        var cte = new ConhecimentoTransporte
        {
            EmpresaId = empresa.Id, CriadoPor = "teste", ValorPrestacao = 350m, ValorReceber = 350m, ValorCarga = 1000m, TipoCarga = "SOJA EM GRAOS",
            MunicipioIniCodigo = "3557105", MunicipioIniNome = "Votuporanga", UfIni = "SP",
            MunicipioFimCodigo = "3550308", MunicipioFimNome = "São Paulo", UfFim = "SP", Cfop = "5351",
        };
        // Each participant is filled from the stored client, not from the object that was created.
        Preencher(cte.Remetente, clientes.Single(c => c.Id == remetenteId));
        Preencher(cte.Destinatario, clientes.Single(c => c.Id == destinatarioId));
        // The number is taken before Inserir. If another record takes it first, the repository
        // hands out the next one, as the first test shows.
        cte.Numero = await Repo.ObterProximoNumero(empresa.Id, cte.Serie);
        await Repo.Inserir(cte);
        // Components and the document are inserted only after the header, because they reference
        // cte.Id.
        foreach (var (nome, valor) in new[] { ("FRETE PESO", 300m), ("PEDAGIO", 50m) })
            await Repo.InserirComponente(new ComponenteValorCte { CteId = cte.Id, Nome = nome, Valor = valor });
        await Repo.InserirDocumento(new DocumentoTransportadoCte
        {
            CteId = cte.Id, TipoDocumento = "NFe", ChaveNfe = "35250544555666000181550010000007771123456705",
            Valor = 1000m, DataEmissao = DateTime.Today,
        });
        return cte;
    }

    /// <summary>
    /// Copies a client into a CT-e participant and turns every null text field into "". The address
    /// joins street and number with ", ". For example, "Avenida Brasil" and "55" give "Avenida
    /// Brasil, 55", and a blank number gives just "Avenida Brasil".
    /// </summary>
    private static void Preencher(ParticipanteCte parte, Cliente c)
    {
        parte.Nome = c.RazaoSocial;
        parte.CpfCnpj = c.CpfCnpj ?? "";
        parte.Ie = c.InscricaoEstadual ?? "";
        parte.Endereco = ((c.Logradouro ?? "") + (string.IsNullOrWhiteSpace(c.Numero) ? "" : ", " + c.Numero)).Trim().TrimEnd(',');
        parte.Bairro = c.Bairro ?? "";
        parte.Cidade = c.Cidade ?? "";
        parte.Uf = c.Uf ?? "";
        parte.Cep = c.Cep ?? "";
        parte.CodMunicipio = c.CodigoIbge ?? "";
    }
}
