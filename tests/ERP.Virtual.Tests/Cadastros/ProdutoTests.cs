/*
 * Exercises the product repository through products built by NovoProduto, which takes the next
 * code, applies an optional tweak and inserts. The tests cover updating and listing with filters,
 * main-barcode uniqueness, and duplication. They also cover status and physical deletion, extra
 * barcodes per product, and supplier links that keep a single principal. The last test copies an
 * image file into the application's product image folder with AppFolders, stores the returned
 * value on the product and then removes the copy.
 */
using ERP.Virtual.Helpers;
using ERP.Virtual.Models.Cadastros;
using ERP.Virtual.Repositories.Cadastros;
using Xunit;
using static ERP.Virtual.Tests.Apoio;
using static ERP.Virtual.Tests.Cadastros.CadastrosDados;

namespace ERP.Virtual.Tests.Cadastros;

[Collection("ERP")]
public class ProdutoTests(ErpFixture erp)
{
    /// <summary>
    /// Resolved for each test, since xUnit builds a new class instance per test.
    /// </summary>
    private readonly IProdutoRepository _produtos = erp.Obter<IProdutoRepository>();

    /// <summary>
    /// The adjustment runs after the base product is built and before Inserir, so any field it sets
    /// is saved by the same insert.
    /// </summary>
    private async Task<Produto> NovoProduto(Action<Produto>? ajuste = null)
    {
        var produto = Produto(erp, await _produtos.ObterProximoCodigo());
        ajuste?.Invoke(produto);
        await _produtos.Inserir(produto);
        return produto;
    }

    [Fact]
    public async Task Produto_IncluirEAlterar_ListaOGravado()
    {
        // Spaces are stripped from the unique text so the barcode is a single token.
        var produto = await NovoProduto(p => { p.CodigoBarras = Unico("789").Replace(" ", ""); p.Ncm = "38151210"; });

        produto.PrecoVenda = 25.90m;
        produto.Cest = "0100100";
        // UpdatedAt is set by the test itself before Atualizar.
        produto.UpdatedAt = DateTime.Now;
        await _produtos.Atualizar(produto);

        var lido = Assert.Single(await _produtos.ListarPorEmpresa(erp.Empresa.Id), p => p.Id == produto.Id);
        Assert.Equal((produto.Codigo, produto.Nome, 25.90m, "38151210", "0100100", "ativo", true),
            (lido.Codigo, lido.Nome, lido.PrecoVenda, lido.Ncm, lido.Cest, lido.Status, lido.IsAtivo));
        // Once this product is stored, the next code must be higher than its own.
        Assert.True(await _produtos.ObterProximoCodigo() > produto.Codigo);
        // Both the search text and the "ativo" status filter must let this product through.
        Assert.Contains(await _produtos.ListarComFiltros(erp.Empresa.Id, "ME", "ativo"), p => p.Id == produto.Id);
    }

    [Fact]
    public async Task Produto_CodigoBarrasRepetido_Recusado()
    {
        var produto = await NovoProduto(p => p.CodigoBarras = Unico("790").Replace(" ", ""));

        Assert.True(await _produtos.CodigoBarrasExiste(produto.CodigoBarras!));
        // Excluding the product's own Id means its barcode does not count as taken, which is the
        // check used when editing.
        Assert.False(await _produtos.CodigoBarrasExiste(produto.CodigoBarras!, produto.Id));
    }

    [Fact]
    public async Task Produto_Duplicar_CopiaAtivaComNovoCodigoSemCodigoDeBarras()
    {
        var origem = await NovoProduto(p => { p.CodigoBarras = Unico("791").Replace(" ", ""); p.Ncm = "84713012"; p.EstoqueAtual = 5; });

        // Duplicar returns the new product's Id, which is then read back.
        var copiaId = await _produtos.Duplicar(origem.Id, erp.Empresa.Id, "Sistema");

        var copia = (await _produtos.ObterPorId(copiaId))!;
        // The copy's name gets the "[CÓPIA] " prefix and its NCM is kept. Its stock starts at 0
        // although the original had 5, it is active, and it has no barcode.
        Assert.Equal(($"[CÓPIA] {origem.Nome}", "84713012", 0m, "ativo", (string?)null),
            (copia.Nome, copia.Ncm, copia.EstoqueAtual, copia.Status, copia.CodigoBarras));
        // The copy takes a new code, higher than the original's.
        Assert.True(copia.Codigo > origem.Codigo);
    }

    [Fact]
    public async Task Produto_StatusEExclusao_SoSemVinculos()
    {
        var (livre, vendido) = (await NovoProduto(), await NovoProduto());
        await _produtos.AlterarStatus(livre.Id, "inativo");
        Assert.False((await _produtos.ObterPorId(livre.Id))!.IsAtivo);
        // An inactive product must not pass the "ativo" status filter.
        Assert.DoesNotContain(await _produtos.ListarComFiltros(erp.Empresa.Id, status: "ativo"), p => p.Id == livre.Id);

        // A minimal pedidos_venda_itens row is enough to count as a sale that blocks deletion.
        await Sql(erp, "INSERT INTO pedidos_venda_itens (id, produto_id) VALUES (@Id, @P)", new { Id = Guid.NewGuid(), P = vendido.Id });
        Assert.True(await _produtos.PossuiVinculos(vendido.Id));
        Assert.False(await _produtos.PossuiVinculos(livre.Id));
        Assert.True(await _produtos.ExcluirFisico(livre.Id));
        Assert.Null(await _produtos.ObterPorId(livre.Id));
    }

    [Fact]
    public async Task CodigosBarrasAdicionais_AdicionarRepetidoERemover()
    {
        var (produto, outro) = (await NovoProduto(), await NovoProduto());
        // Space-free and upper-cased, so the codes read back match exactly.
        var codigo = Unico("EAN").Replace(" ", "").ToUpperInvariant();
        // The first code is principal and has a known Id, which is used for the own-Id exclusion
        // check and for the removal.
        var item = new ProdutoCodigoBarras { Id = Guid.NewGuid(), ProdutoId = produto.Id, EmpresaId = erp.Empresa.Id, Codigo = codigo, Tipo = "EAN13", Principal = true };
        await _produtos.InserirCodigoBarras(item);
        // The second code is not principal; the listing below expects it after the principal one.
        await _produtos.InserirCodigoBarras(new ProdutoCodigoBarras { ProdutoId = produto.Id, EmpresaId = erp.Empresa.Id, Codigo = codigo + "2", Tipo = "DUN14" });

        // O mesmo código em outro produto da empresa: recusado na tela e ignorado pelo banco.
        Assert.True(await _produtos.CodigoBarrasAdicionalExiste(codigo, erp.Empresa.Id));
        Assert.False(await _produtos.CodigoBarrasAdicionalExiste(codigo, erp.Empresa.Id, item.Id));
        // The same code on another product of the company raises no error, but nothing is stored,
        // as the empty list shows.
        await _produtos.InserirCodigoBarras(new ProdutoCodigoBarras { ProdutoId = outro.Id, EmpresaId = erp.Empresa.Id, Codigo = codigo, Tipo = "EAN13" });
        Assert.Empty(await _produtos.ListarCodigosBarras(outro.Id));

        // Listed with the principal code first, then the extra one.
        Assert.Equal([(codigo, true), (codigo + "2", false)], (await _produtos.ListarCodigosBarras(produto.Id)).Select(c => (c.Codigo, c.Principal)));
        await _produtos.ExcluirCodigoBarras(item.Id);
        Assert.Equal(codigo + "2", Assert.Single(await _produtos.ListarCodigosBarras(produto.Id)).Codigo);
    }

    [Fact]
    public async Task FornecedoresDoProduto_VincularDefinirPrincipalERemover()
    {
        var produto = await NovoProduto();
        var fornecedores = erp.Obter<IFornecedorRepository>();
        var (a, b) = (Fornecedor(erp), Fornecedor(erp));
        // Fixed codes make the listing assertable; ListarFornecedores returns them as the text
        // "901" and "902".
        a.Codigo = 901; b.Codigo = 902;
        await fornecedores.Inserir(a);
        await fornecedores.Inserir(b);
        var vinculoA = new ProdutoFornecedor { ProdutoId = produto.Id, FornecedorId = a.Id, EmpresaId = erp.Empresa.Id, CodigoNoFornecedor = "A-1", PrecoCusto = 7m, Principal = true };
        await _produtos.SalvarFornecedor(vinculoA);
        await _produtos.SalvarFornecedor(new ProdutoFornecedor { ProdutoId = produto.Id, FornecedorId = b.Id, EmpresaId = erp.Empresa.Id, CodigoNoFornecedor = "B-1", PrecoCusto = 6m });

        // Making b principal must clear a's flag, so exactly one link stays principal.
        await _produtos.DefinirFornecedorPrincipal(produto.Id, b.Id);

        var lista = (await _produtos.ListarFornecedores(produto.Id)).ToList();
        // The principal supplier is listed first.
        Assert.Equal([("902", "B-1", true), ("901", "A-1", false)], lista.Select(f => (f.FornecedorCodigo, f.CodigoNoFornecedor, f.Principal)));
        await _produtos.ExcluirFornecedor(vinculoA.Id);
        Assert.Equal(b.Id, Assert.Single(await _produtos.ListarFornecedores(produto.Id)).FornecedorId);
    }

    [Fact]
    public async Task Imagem_CopiadaParaAPastaDeArquivosEGravadaNoProduto()
    {
        // A unique temporary name, so runs do not overwrite one another's source file.
        var origem = Path.Combine(Path.GetTempPath(), $"{Guid.NewGuid():N}.png");
        // A few bytes are enough, since the test compares file contents and never decodes the
        // image.
        File.WriteAllBytes(origem, [0x89, 0x50, 0x4E, 0x47]);
        var produto = Produto(erp, await _produtos.ObterProximoCodigo());

        // CopiarImagemProduto copies the file and returns the value kept in ImagemUrl.
        // GetImagemProdutoPath turns that value back into a path under ProdutosImagens.
        produto.ImagemUrl = AppFolders.CopiarImagemProduto(origem, produto.Id);
        await _produtos.Inserir(produto);

        var imagem = (await _produtos.ObterPorId(produto.Id))!.ImagemUrl!;
        var copia = AppFolders.GetImagemProdutoPath(imagem)!;
        Assert.StartsWith(AppFolders.ProdutosImagens, copia);
        Assert.Equal(File.ReadAllBytes(origem), File.ReadAllBytes(copia));
        // Removing the image through its stored value must delete the copied file.
        AppFolders.RemoverImagemProduto(imagem);
        Assert.False(File.Exists(copia));
    }
}
