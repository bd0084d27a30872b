/*
 * Exercises the client repository and the condominium-unit service against the fixture's database.
 * Each test builds its own client with CadastrosDados.Cliente, so document numbers and names are
 * unique and tests do not depend on each other's rows. Where a rule needs a record from another
 * module, the test inserts a bare row with Apoio.Sql instead of going through that module.
 * Assertions always read back from the repository or service, so they check what was stored, not
 * the objects held in memory.
 */
using ERP.Virtual.Helpers;
using ERP.Virtual.Models.Cadastros;
using ERP.Virtual.Models.Cobranca;
using ERP.Virtual.Repositories.Cadastros;
using ERP.Virtual.Repositories.Cobranca;
using ERP.Virtual.Services;
using Xunit;
using static ERP.Virtual.Tests.Apoio;
using static ERP.Virtual.Tests.Cadastros.CadastrosDados;

namespace ERP.Virtual.Tests.Cadastros;

/// <summary>
/// xUnit does not run this class in parallel with other classes of the "ERP" collection.
/// </summary>
[Collection("ERP")]
public class ClienteTests(ErpFixture erp)
{
    /// <summary>
    /// xUnit creates a new class instance per test, so these are resolved again for every test.
    /// </summary>
    private readonly IClienteRepository _clientes = erp.Obter<IClienteRepository>();
    private readonly IClienteUnidadeService _unidades = erp.Obter<IClienteUnidadeService>();

    [Fact]
    public async Task Cliente_IncluirEAlterar_ListaComOsDadosGravados()
    {
        var cliente = Cliente(erp);
        // The code is taken before inserting, as the screen does; Inserir needs it set.
        cliente.Codigo = await _clientes.ObterProximoCodigo();
        Assert.True(await _clientes.Inserir(cliente));

        cliente.Cidade = "Fernandópolis";
        cliente.LimiteCredito = 1500.50m;
        cliente.UpdatedAt = DateTime.Now;
        Assert.True(await _clientes.Atualizar(cliente));

        // The company's list also holds clients from other tests, so the predicate picks this one,
        // and Single fails if it appears twice.
        var lido = Assert.Single(await _clientes.ListarPorEmpresa(erp.Empresa.Id), c => c.Id == cliente.Id);
        Assert.Equal((cliente.Codigo, cliente.RazaoSocial, "Fernandópolis", 1500.50m, "ativo"),
            (lido.Codigo, lido.RazaoSocial, lido.Cidade, lido.LimiteCredito, lido.Status));
        Assert.True(await _clientes.ObterProximoCodigo() > cliente.Codigo);

        // Outro cadastro aberto antes desta gravação, com o mesmo código, grava com o seguinte livre.
        var outro = Cliente(erp);
        outro.Codigo = cliente.Codigo;
        Assert.True(await _clientes.Inserir(outro));
        // Only the value read back by BuscarPorId shows the stored code; outro.Codigo in memory
        // still holds the repeated value.
        Assert.NotEqual(cliente.Codigo, (await _clientes.BuscarPorId(outro.Id))!.Codigo);
    }

    [Fact]
    public async Task Cliente_CpfCnpjRepetidoOuInvalido_Recusado()
    {
        var cliente = Cliente(erp);
        await _clientes.Inserir(cliente);

        // Inclusão de outro com o mesmo documento: recusada; alteração do próprio: aceita.
        Assert.True(await _clientes.CpfCnpjExiste(cliente.CpfCnpj!));
        // Passing the record's own Id leaves it out of the check, which is the edit case.
        Assert.False(await _clientes.CpfCnpjExiste(cliente.CpfCnpj!, cliente.Id));
        Assert.False(await _clientes.CpfCnpjExiste(NovoCnpj()));

        // Keeps the first 13 digits and swaps the last check digit for 9, or for 0 when it is
        // already 9, so the result always differs from the valid number; for example, a number
        // ending in 81 becomes one ending in 89.
        var invalido = Cliente(erp, cliente.CpfCnpj![..13] + (cliente.CpfCnpj[13] == '9' ? '0' : '9'));
        Assert.Equal((false, "O CPF/CNPJ informado é inválido."), invalido.Validar());
        invalido.CpfCnpj = null;
        invalido.RazaoSocial = "AB";
        // With no document and a two-letter name, only the flag is checked, since the test does
        // not fix which message comes first.
        Assert.False(invalido.Validar().isValid);
    }

    [Fact]
    public async Task Cliente_AlternarStatus_InativaEReativa()
    {
        var cliente = Cliente(erp);
        await _clientes.Inserir(cliente);

        Assert.True(await _clientes.AlterarStatus(cliente.Id, "inativo"));
        Assert.Equal("inativo", (await _clientes.BuscarPorId(cliente.Id))!.Status);
        Assert.True(await _clientes.AlterarStatus(cliente.Id, "ativo"));
        Assert.Equal("ativo", (await _clientes.BuscarPorId(cliente.Id))!.Status);
    }

    [Fact]
    public async Task Cliente_Excluir_SoSemVinculos()
    {
        var livre = Cliente(erp);
        var comPedido = Cliente(erp);
        await _clientes.Inserir(livre);
        await _clientes.Inserir(comPedido);
        // Os vínculos ficam em outra empresa: as listas da empresa dos testes não veem essas linhas incompletas.
        await Sql(erp, "INSERT INTO orcamentos (id, empresa_id, cliente_id) VALUES (@Id, @E, @C)",
            new { Id = Guid.NewGuid(), E = Guid.NewGuid(), C = comPedido.Id });

        // The client with no linked rows can be deleted, and BuscarPorId then returns null.
        Assert.False(await _clientes.PossuiVinculos(livre.Id));
        Assert.True(await _clientes.ExcluirFisico(livre.Id));
        Assert.Null(await _clientes.BuscarPorId(livre.Id));

        // The single orcamentos row that points at this client is enough to report links.
        Assert.True(await _clientes.PossuiVinculos(comPedido.Id));
    }

    [Fact]
    public async Task Unidades_SalvarEditarExcluir_ListaDoCondominio()
    {
        var condominio = Cliente(erp);
        condominio.EhCondominio = true;
        await _clientes.Inserir(condominio);
        Assert.True((await _clientes.BuscarPorId(condominio.Id))!.EhCondominio);

        var apto = new ClienteUnidade { ClienteId = condominio.Id, Identificacao = "Apto 11", NomeMorador = "Ana", Ativo = true };
        // InserirAsync returns the new Id, which is stored back so that AtualizarAsync and
        // ExcluirAsync target the right row.
        apto.Id = await _unidades.InserirAsync(apto);
        var sala = new ClienteUnidade { ClienteId = condominio.Id, Identificacao = "Sala 2", Ativo = false };
        sala.Id = await _unidades.InserirAsync(sala);
        apto.NomeMorador = "Ana Souza";
        await _unidades.AtualizarAsync(apto);

        var lista = await _unidades.ListarPorClienteAsync(condominio.Id);
        Assert.Equal(["Apto 11", "Sala 2"], lista.Select(u => u.Identificacao));
        Assert.Equal("Ana Souza", lista[0].NomeMorador);
        // Two units exist but the count is 1, matching the only unit with Ativo true; the inactive
        // "Sala 2" is listed but not counted.
        Assert.Equal(1, await _unidades.ContarPorClienteAsync(condominio.Id));

        await _unidades.ExcluirAsync(sala.Id);
        // After deleting "Sala 2", only the apartment remains.
        Assert.Equal(apto.Id, Assert.Single(await _unidades.ListarPorClienteAsync(condominio.Id)).Id);
    }

    [Fact]
    public async Task Unidades_GerarLote_InsereTodasComOClienteDoCondominio()
    {
        var condominio = Cliente(erp);
        await _clientes.Inserir(condominio);
        // O que GerarUnidadesLoteWindow monta para o prefixo "Bloco A - " de 101 a 103.
        var lote = Enumerable.Range(101, 3).Select(n => new ClienteUnidade
            { Identificacao = $"Bloco A - {n}", Cidade = condominio.Cidade, Uf = condominio.Uf, Ativo = true }).ToList();

        // The batch items carry no ClienteId; the condominium Id passed here must reach every one
        // of them, which the last assertion checks.
        await _unidades.InserirLoteAsync(condominio.Id, lote);

        var lista = await _unidades.ListarPorClienteAsync(condominio.Id);
        Assert.Equal(["Bloco A - 101", "Bloco A - 102", "Bloco A - 103"], lista.Select(u => u.Identificacao));
        // "Votuporanga" is the city that the Cliente builder sets, copied into each unit.
        Assert.All(lista, u => Assert.Equal(("Votuporanga", condominio.Id), (u.Cidade!, u.ClienteId)));
    }

    [Fact]
    public async Task HistoricoCobranca_RegistroComPrintDaUnidade_ListadoEAnexoEncontrado()
    {
        var condominio = Cliente(erp);
        await _clientes.Inserir(condominio);
        var unidadeId = await _unidades.InserirAsync(new ClienteUnidade { ClienteId = condominio.Id, Identificacao = "Casa 7", Ativo = true });
        var print = Path.GetTempFileName();
        File.WriteAllText(print, "print");
        var historico = erp.Obter<ICobrancaHistoricoRepository>();

        // The temporary file is copied into the unit's attachment folder, and the returned name is
        // what AnexoArquivo stores.
        var anexo = AppFolders.CopiarAnexoHistorico(print, unidadeId);
        await historico.Inserir(new CobrancaHistorico
        {
            EmpresaId = erp.Empresa.Id, ClienteUnidadeId = unidadeId, DataContato = DateTime.Now.AddDays(-1),
            Canal = "email", Observacao = "Primeiro aviso",
        });
        await historico.Inserir(new CobrancaHistorico
        {
            EmpresaId = erp.Empresa.Id, ClienteUnidadeId = unidadeId, DataContato = DateTime.Now,
            Canal = "whatsapp", Observacao = "Segundo aviso", AnexoArquivo = anexo,
        });

        var lista = (await historico.ListarPorUnidade(unidadeId)).ToList();
        // Newest contact first: the entry dated now comes before the one dated yesterday.
        Assert.Equal(["Segundo aviso", "Primeiro aviso"], lista.Select(h => h.Observacao));
        // The stored name is resolved with the same unit Id, and the copy still holds the original
        // text.
        Assert.Equal("print", File.ReadAllText(AppFolders.GetAnexoHistoricoPath(lista[0].AnexoArquivo!, unidadeId)!));

        // lista[1] is the older entry, so one entry remains.
        await historico.Excluir(lista[1].Id);
        Assert.Single(await historico.ListarPorUnidade(unidadeId));
    }
}
