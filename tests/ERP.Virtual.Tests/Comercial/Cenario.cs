/*
 * Creates the supporting records that the Comercial, Compras and Estoque tests need: products,
 * warehouses, an outgoing TES, stock movements and balance lookups. Each record goes straight
 * through its repository from the fixture under the fixture's company. A shared counter gives each
 * record distinct codes and names, so tests that use the same database do not clash.
 */
using ERP.Virtual.Models.Cadastros;
using ERP.Virtual.Models.Estoque;
using ERP.Virtual.Models.Fiscal;
using ERP.Virtual.Repositories.Cadastros;
using ERP.Virtual.Repositories.Estoque;
using ERP.Virtual.Repositories.Fiscal;
using Xunit;

namespace ERP.Virtual.Tests;

/// <summary>Cadastros de apoio dos testes de Comercial, Compras e Estoque, cada um com nomes únicos.</summary>
internal static class Cenario
{
    /// <summary>
    /// The counter starts at a random value from 100000 to 899999, and Interlocked.Increment gives
    /// concurrent callers distinct numbers.
    /// </summary>
    private static int _seq = Random.Shared.Next(100_000, 900_000);
    public static int Seq() => Interlocked.Increment(ref _seq);

    public static async Task<Produto> Produto(ErpFixture erp, decimal precoVenda = 10m)
    {
        // One sequence number serves as both the numeric code and the name suffix, so a product
        // can be told apart by either one.
        var n = Seq();
        var p = new Produto
        {
            Id = Guid.NewGuid(), Codigo = n, EmpresaId = erp.Empresa.Id, Nome = $"Produto {n}", Descricao = $"Produto {n} caixa",
            UnidadeMedida = "UN", Ncm = "84713012", PrecoVenda = precoVenda, OrigemMercadoria = "0",
        };
        await erp.Obter<IProdutoRepository>().Inserir(p);
        return p;
    }

    public static async Task<Armazem> Armazem(ErpFixture erp)
    {
        var a = new Armazem
        {
            Id = Guid.NewGuid(), EmpresaId = erp.Empresa.Id, Descricao = $"Armazém {Seq()}",
            Tipo = "proprio", Status = "ativo", CriadoPor = "teste",
        };
        await erp.Obter<IArmazemRepository>().Inserir(a);
        return a;
    }

    /// <summary>TES de saída com ICMS 18%, IPI 0, PIS/COFINS padrão.</summary>
    public static async Task<CfopTributo> Tes(ErpFixture erp)
    {
        // Codigo keeps the last three digits of the sequence, zero-padded: 123456 becomes "456".
        var t = new CfopTributo
        {
            Id = Guid.NewGuid(), EmpresaId = erp.Empresa.Id, Codigo = $"{Seq() % 1000:D3}", Cfop = "5102",
            Descricao = "VENDA DE MERCADORIA", TipoOperacao = "S", AliquotaIcms = 18m, CstIcmsRevenda = "00",
            CstPis = "01", CstCofins = "01", IsAtivo = true, Finalidade = "revenda",
        };
        await erp.Obter<ICfopTributoRepository>().Inserir(t);
        return t;
    }

    /// <summary>Um movimento de estoque pelo EstoqueRepository.ProcessarMovimento, como as telas o gravam.</summary>
    public static Task Movimentar(ErpFixture erp, string tipo, Guid produto, Guid armazem, decimal qtd, decimal custo,
        Guid? destino = null, string documentoTipo = "AJ", Guid? documentoId = null)
        => erp.Obter<IEstoqueRepository>().ProcessarMovimento(new EstoqueMovimento
        {
            EmpresaId = erp.Empresa.Id, ProdutoId = produto, ArmazemId = armazem, ArmazemDestinoId = destino, Tipo = tipo,
            Quantidade = qtd, CustoUnitario = custo, DocumentoTipo = documentoTipo, DocumentoId = documentoId,
            DataMovimento = DateTime.Now, UsuarioNome = "teste",
        });

    /// <summary>
    /// The balance is nullable, and callers either dereference it with ! or match it with a
    /// pattern.
    /// </summary>
    public static async Task<EstoqueSaldo?> Saldo(ErpFixture erp, Guid produtoId, Guid armazemId)
        => await erp.Obter<IEstoqueRepository>().ObterSaldo(produtoId, armazemId);
}
