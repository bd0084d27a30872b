/*
 * Covers suppliers, carriers, salespeople and services through their repositories. Each test
 * follows the same path: build a record, validate it, insert it, change a field or two, change its
 * status and read it back. It then checks the link query that decides whether physical deletion is
 * allowed. Links are made either by inserting a minimal row straight into a dependent table with
 * Sql, or by saving a customer that refers to the partner by its six-digit code.
 */
using ERP.Virtual.Models.Cadastros;
using ERP.Virtual.Repositories.Cadastros;
using Xunit;
using static ERP.Virtual.Tests.Apoio;
using static ERP.Virtual.Tests.Cadastros.CadastrosDados;

namespace ERP.Virtual.Tests.Cadastros;

/// <summary>Fornecedores, transportadoras, vendedores e o catálogo de serviços.</summary>
[Collection("ERP")]
public class ParceirosTests(ErpFixture erp)
{
    [Fact]
    public async Task Fornecedor_IncluirAlterarEStatus_ListaOGravado()
    {
        var repo = erp.Obter<IFornecedorRepository>();
        var fornecedor = Fornecedor(erp);
        // The supplier code is assigned from the repository's next-code query before validation
        // and insertion.
        fornecedor.Codigo = await repo.ObterProximoCodigo();
        Assert.True(fornecedor.Validar().ok);
        Assert.True(await repo.Inserir(fornecedor));

        fornecedor.ChavePix = "pix@fornecedor.example";
        fornecedor.PrazoMedio = 28;
        Assert.True(await repo.Atualizar(fornecedor));
        // The supplier repository takes the status as text; the carrier, salesperson and service
        // repositories below take a bool instead.
        Assert.True(await repo.AlterarStatus(fornecedor.Id, "inativo"));

        // The company's list also holds suppliers from other tests, so the predicate picks out
        // this one.
        var lido = Assert.Single(await repo.ListarPorEmpresa(erp.Empresa.Id), f => f.Id == fornecedor.Id);
        Assert.Equal((fornecedor.Codigo, "pix@fornecedor.example", 28, "inativo"), (lido.Codigo, lido.ChavePix, lido.PrazoMedio, lido.Status));
        Assert.True(await repo.CpfCnpjExiste(fornecedor.CpfCnpj!));
        // Excluding the supplier's own Id keeps its document from counting as a duplicate, which
        // is the check an edit needs.
        Assert.False(await repo.CpfCnpjExiste(fornecedor.CpfCnpj!, fornecedor.Id));
    }

    [Fact]
    public async Task Fornecedor_Excluir_SoSemVinculos()
    {
        var repo = erp.Obter<IFornecedorRepository>();
        var (livre, comConta) = (Fornecedor(erp), Fornecedor(erp));
        await repo.Inserir(livre);
        await repo.Inserir(comConta);
        // A contas_pagar row with just its id, company and supplier filled is enough for
        // PossuiVinculos to see a link.
        await Sql(erp, "INSERT INTO contas_pagar (id, empresa_id, fornecedor_id) VALUES (@Id, @E, @F)",
            new { Id = Guid.NewGuid(), E = erp.Empresa.Id, F = comConta.Id });

        Assert.True(await repo.PossuiVinculos(comConta.Id));
        Assert.False(await repo.PossuiVinculos(livre.Id));
        Assert.True(await repo.ExcluirFisico(livre.Id));
        Assert.Null(await repo.BuscarPorId(livre.Id));
    }

    [Fact]
    public async Task Transportadora_IncluirAlterarStatusEExclusao()
    {
        var repo = erp.Obter<ITransportadoraRepository>();
        var transportadora = new Transportadora
        {
            Id = Guid.NewGuid(), EmpresaId = erp.Empresa.Id, RazaoSocial = Unico("Transportes"), Cnpj = NovoCnpj(),
            Uf = "SP", Municipio = "Votuporanga", Placa = "ABC1D23", CriadoPor = "Sistema",
        };
        Assert.True(transportadora.Validar().Valido);
        // Inserir returns the carrier's numeric code, which is used both for BuscarPorCodigo and
        // for the customer link below.
        var codigo = await repo.Inserir(transportadora);

        transportadora.Rntrc = "12345678";
        Assert.True(await repo.Atualizar(transportadora));
        // Passing false deactivates the carrier; the read-back shows it stored as the text
        // "inativo".
        Assert.True(await repo.AlterarStatus(transportadora.Id, false));

        var lida = (await repo.BuscarPorCodigo(codigo))!;
        Assert.Equal((transportadora.Id, "12345678", "inativo"), (lida.Id, lida.Rntrc, lida.Status));
        // ListarAtivas must leave the inactive carrier out.
        Assert.DoesNotContain(await repo.ListarAtivas(erp.Empresa.Id), t => t.Id == transportadora.Id);

        Assert.False(await repo.PossuiVinculos(transportadora.Id));
        // Cliente com a transportadora pelo código, como ClienteViewModel a grava.
        var cliente = Cliente(erp);
        // The customer holds the carrier code as zero-padded text, for example 42 as "000042".
        // PossuiVinculos must match it in that form.
        cliente.CodigoTransportadora = codigo.ToString("D6");
        await erp.Obter<IClienteRepository>().Inserir(cliente);
        Assert.True(await repo.PossuiVinculos(transportadora.Id));
    }

    [Fact]
    public async Task Vendedor_IncluirAlterarStatusEExclusao()
    {
        var repo = erp.Obter<IVendedorRepository>();
        // Two salespeople: one gets linked to a customer, and the other stays free so it can be
        // deleted physically.
        var (vendedor, livre) = (NovoVendedor(), NovoVendedor());
        Assert.True(vendedor.Validar().valido);
        var codigo = await repo.Inserir(vendedor);
        await repo.Inserir(livre);

        vendedor.PercentualComissao = 3.5m;
        vendedor.Regiao = "Noroeste";
        Assert.True(await repo.Atualizar(vendedor));
        Assert.True(await repo.AlterarStatus(vendedor.Id, false));

        var lido = (await repo.BuscarPorCodigo(codigo))!;
        Assert.Equal((vendedor.Id, 3.5m, "Noroeste", "inativo"), (lido.Id, lido.PercentualComissao, lido.Regiao, lido.Status));
        // Once deactivated, the salesperson must drop out of ListarAtivos.
        Assert.DoesNotContain(await repo.ListarAtivos(erp.Empresa.Id), v => v.Id == vendedor.Id);

        // Cliente com o vendedor pelo código, como ClienteViewModel o grava.
        var cliente = Cliente(erp);
        cliente.CodigoVendedor = codigo.ToString("D6");
        await erp.Obter<IClienteRepository>().Inserir(cliente);
        Assert.True(await repo.PossuiVinculos(vendedor.Id));
        Assert.False(await repo.PossuiVinculos(livre.Id));
        Assert.True(await repo.ExcluirFisico(livre.Id));
        Assert.Null(await repo.BuscarPorId(livre.Id));

        // A maximum commission of 2 below the stored 3.5 commission must fail Validar; only the
        // model is checked here, nothing is saved.
        vendedor.PercentualComissaoMaxima = 2m;
        Assert.False(vendedor.Validar().valido);

        // Each call builds a new Id, a unique name and a fresh CPF, so both salespeople pass any
        // uniqueness checks on insert.
        Vendedor NovoVendedor() => new()
        {
            Id = Guid.NewGuid(), EmpresaId = erp.Empresa.Id, Nome = Unico("Vendedor"), Cpf = NovoCpf(),
            PercentualComissao = 2m, TipoComissao = "P", CriadoPor = "Sistema",
        };
    }

    [Fact]
    public async Task Servico_IncluirAlterarStatusEExclusaoSoSemOrdemDeServico()
    {
        // Services follow the same pattern, and the free one is used for the deletion check.
        var repo = erp.Obter<IServicoRepository>();
        var (servico, livre) = (NovoServico(), NovoServico());
        Assert.True(await repo.Inserir(servico));
        await repo.Inserir(livre);

        servico.Preco = 180m;
        servico.TempoEstimadoMinutos = 90;
        Assert.True(await repo.Atualizar(servico));
        Assert.True(await repo.AlterarStatus(servico.Id, false));

        var lido = (await repo.BuscarPorId(servico.Id))!;
        // The read-back expects the new price and time, and a bool status change stored as
        // "inativo" with IsAtivo false.
        Assert.Equal((180m, 90, "inativo", false), (lido.Preco, lido.TempoEstimadoMinutos!.Value, lido.Status, lido.IsAtivo));
        Assert.DoesNotContain(await repo.ListarAtivos(erp.Empresa.Id), s => s.Id == servico.Id);

        // A bare itens_servico_os row referring to the service is what makes PossuiVinculos true
        // for it; the free service has none.
        await Sql(erp, "INSERT INTO itens_servico_os (id, servico_id) VALUES (@Id, @S)", new { Id = Guid.NewGuid(), S = servico.Id });
        Assert.True(await repo.PossuiVinculos(servico.Id));
        Assert.False(await repo.PossuiVinculos(livre.Id));
        Assert.True(await repo.ExcluirFisico(livre.Id));
        Assert.Null(await repo.BuscarPorId(livre.Id));

        // Codes and names come from Unico, so the two services created in one test never share
        // them.
        Servico NovoServico() => new() { EmpresaId = erp.Empresa.Id, Codigo = Unico("S"), Nome = Unico("Instalação"), Preco = 150m, Status = "ativo", IsAtivo = true };
    }
}
