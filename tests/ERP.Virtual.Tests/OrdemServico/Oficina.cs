/*
 * Builds an isolated workshop company for service-order tests. Criar inserts a company with a
 * self-signed A1 certificate, a client, a part and a warehouse, then gives the part an opening
 * stock entry at cost 90. NovaOs saves an order with optional parts and a service. The saldo,
 * average-cost and status helpers read back the values the tests assert on.
 */
using System.Security.Cryptography.X509Certificates;
using ERP.Virtual.Models.Cadastros;
using ERP.Virtual.Models.Estoque;
using ERP.Virtual.Models.OrdemServico;
using ERP.Virtual.Repositories.Cadastros;
using ERP.Virtual.Repositories.Estoque;
using ERP.Virtual.Repositories.OrdemServico;
using Xunit;
using OS = ERP.Virtual.Models.OrdemServico.OrdemServico;

namespace ERP.Virtual.Tests.OrdemServico;

/// <summary>
/// Uma empresa própria dos testes de OS (oficina mecânica, com certificado A1 autoassinado para a NFS-e), com
/// um cliente, uma peça e um armazém com saldo dela; e a OS montada como o OrdemServicoViewModel a salva.
/// </summary>
internal sealed class Oficina
{
    public required ErpFixture Erp { get; init; }
    public required Empresa Empresa { get; init; }
    public required Cliente Cliente { get; init; }
    public required Produto Peca { get; init; }
    public required Armazem Armazem { get; init; }
    /// <summary>
    /// The repository is resolved from the fixture on each access.
    /// </summary>
    public IOrdemServicoRepository Ordens => Erp.Obter<IOrdemServicoRepository>();

    public static async Task<Oficina> Criar(ErpFixture erp, decimal saldoPeca = 10)
    {
        // "4" plus 13 random digits gives a 14-character CNPJ that is almost surely new on each
        // call. The same value goes into the certificate subject.
        var cnpj = "4" + Random.Shared.NextInt64(1_000_000_000_000, 9_999_999_999_999);
        // The certificate is disposed when Criar returns. Only its PFX export is kept, protected
        // by the password also stored on the company.
        using var cert = Apoio.CertificadoAutoassinado($"OFICINA TESTES:{cnpj}");
        var empresas = erp.Obter<IEmpresaRepository>();
        var empresa = new Empresa
        {
            Id = Guid.NewGuid(), Codigo = await empresas.ObterProximoCodigo(), RazaoSocial = "Oficina Testes Ltda",
            Cnpj = cnpj, InscricaoMunicipal = "12345", Uf = "SP", Cidade = "Votuporanga", CodigoIbge = "3557105",
            Logradouro = "Rua das Oficinas", Numero = "100", Bairro = "Centro", Cep = "15500000", TipoUnidade = "M",
            AmbienteNfe = "2", SegmentoEmpresaEnum = SegmentoEmpresa.OficinaMecanica, CertificadoDigitalTipo = "A1",
            CertificadoDigitalConteudo = cert.Export(X509ContentType.Pfx, "senha"), CertificadoDigitalSenha = "senha",
        };
        Assert.True(await empresas.Inserir(empresa));

        var clientes = erp.Obter<IClienteRepository>();
        var cliente = new Cliente
        {
            Id = Guid.NewGuid(), Codigo = await clientes.ObterProximoCodigo(), EmpresaId = empresa.Id, TipoPessoa = "F",
            RazaoSocial = "Ana Cliente da Silva", CpfCnpj = "52998224725", Cidade = "Jales", Uf = "SP", Logradouro = "Rua B",
        };
        Assert.True(await clientes.Inserir(cliente));

        var produtos = erp.Obter<IProdutoRepository>();
        var peca = new Produto { Id = Guid.NewGuid(), Codigo = await produtos.ObterProximoCodigo(), EmpresaId = empresa.Id, Nome = "Pastilha de freio", PrecoVenda = 150 };
        await produtos.Inserir(peca);

        var armazem = new Armazem { Id = Guid.NewGuid(), EmpresaId = empresa.Id, Descricao = "Depósito", Sigla = "DEP", Tipo = "proprio" };
        await erp.Obter<IArmazemRepository>().Inserir(armazem);
        // An "E" movement of saldoPeca units at cost 90 sets both the opening balance and the
        // average cost. The integration tests compare these after issue and reversal.
        await erp.Obter<IEstoqueRepository>().ProcessarMovimento(new EstoqueMovimento
        {
            EmpresaId = empresa.Id, ProdutoId = peca.Id, ArmazemId = armazem.Id, Tipo = "E", Quantidade = saldoPeca,
            CustoUnitario = 90, DocumentoTipo = "AJ", DataMovimento = DateTime.Now,
        });
        return new Oficina { Erp = erp, Empresa = empresa, Cliente = cliente, Peca = peca, Armazem = armazem };
    }

    /// <summary>Pastilhas (R$ 150 cada) e "Troca de pastilhas" (R$ 80), desconto de R$ 30, gravada como no SalvarAsync.</summary>
    public async Task<OS> NovaOs(decimal pecas = 1, bool comServico = true)
    {
        var os = new OS
        {
            EmpresaId = Empresa.Id, Tipo = TipoOrdemServico.AssistenciaTecnica, ClienteId = Cliente.Id,
            DefeitoRelatado = "Freio rangendo", EquipamentoTipo = "Carro", EquipamentoMarca = "Fiat", Desconto = 30, CriadoPor = "Técnico",
        };
        // With pecas 0 and comServico false the order has no lines, which the tests use to check
        // the refusal to conclude an empty order.
        if (pecas > 0) os.Itens.Add(new OrdemServicoItem { ProdutoId = Peca.Id, ProdutoNome = Peca.Nome, Quantidade = pecas, ValorUnitario = 150 });
        if (comServico) os.Servicos.Add(new OrdemServicoServico { Descricao = "Troca de pastilhas", Quantidade = 1, ValorUnitario = 80 });
        // The total is recalculated after the lines are added and before numbering and insertion.
        os.RecalcularValorTotal();
        // The number comes from the repository per company and is set before insertion.
        os.Numero = await Ordens.ObterProximoNumero(Empresa.Id);
        Assert.True(await Ordens.Inserir(os));
        return os;
    }

    /// <summary>
    /// A missing balance row reads as 0; CustoMedioPeca does the same.
    /// </summary>
    public async Task<decimal> SaldoPeca()
        => (await Erp.Obter<IEstoqueRepository>().ObterSaldo(Peca.Id, Armazem.Id))?.Quantidade ?? 0;

    public async Task<decimal> CustoMedioPeca()
        => (await Erp.Obter<IEstoqueRepository>().ObterSaldo(Peca.Id, Armazem.Id))?.CustoMedio ?? 0;

    public async Task<StatusOrdemServico> Status(Guid osId) => (await Ordens.BuscarPorId(osId))!.Status;
}
