/*
 * Drives the inventory count workflow through IInventarioService and checks what it stores through
 * IInventarioRepository. Each test starts from Planejado, which stocks two products in a new
 * warehouse and opens a planned inventory there. The first test freezes the snapshot, exports and
 * reimports the CSV sheet, records one count on screen and processes the adjustments. The second
 * checks that each step is refused outside its status and that cancelling frees the warehouse. The
 * statuses seen are planejado, em_contagem, em_conferencia and ajustado, or cancelado.
 */
using System.Text;
using ERP.Virtual.Models.Cadastros;
using ERP.Virtual.Models.Estoque;
using ERP.Virtual.Repositories.Estoque;
using ERP.Virtual.Services.Estoque;
using Xunit;

namespace ERP.Virtual.Tests.Estoque;

[Collection("ERP")]
public class InventarioTests(ErpFixture erp)
{
    private IInventarioService Servico => erp.Obter<IInventarioService>();
    private IInventarioRepository Repo => erp.Obter<IInventarioRepository>();

    /// <summary>Armazém com dois produtos em estoque (10 a R$ 4 e 3 a R$ 7) e um inventário planejado nele.</summary>
    private async Task<(Inventario Inv, Armazem Arm, Produto P1, Produto P2)> Planejado()
    {
        // A fresh warehouse on every call keeps the one-open-inventory-per-warehouse rule from
        // clashing between tests.
        var arm = await Cenario.Armazem(erp);
        var p1 = await Cenario.Produto(erp);
        var p2 = await Cenario.Produto(erp);
        await Cenario.Movimentar(erp, "E", p1.Id, arm.Id, 10m, 4m);
        await Cenario.Movimentar(erp, "E", p2.Id, arm.Id, 3m, 7m);
        var inv = await Servico.CriarAsync(new Inventario
        {
            EmpresaId = erp.Empresa.Id, ArmazemId = arm.Id, Descricao = "Inventário mensal",
            DataInventario = DateTime.Today, Responsavel = "Ana",
        }, "teste");
        return (inv, arm, p1, p2);
    }

    [Fact]
    public async Task Inventario_CabecalhoSnapshotCsvContagemEAjustes_EstoqueFicaComOContado()
    {
        var (inv, arm, p1, p2) = await Planejado();
        Assert.Equal("planejado", inv.Status);
        Assert.True(inv.Numero > 0);

        inv.Descricao = "Inventário de março";
        inv.AlteradoPor = "teste";
        await Repo.AtualizarCabecalho(inv);
        var lista = await Repo.ListarPorEmpresa(erp.Empresa.Id, "planejado");
        Assert.Equal(("Inventário de março", arm.Descricao), lista.Where(i => i.Id == inv.Id).Select(i => (i.Descricao, i.ArmazemDescricao)).Single());

        // Returns how many items were frozen, here the two products stocked in Planejado, and
        // moves the inventory to em_contagem.
        Assert.Equal(2, await Servico.CongelarSnapshotAsync(inv.Id, "teste"));
        var congelado = (await Repo.ObterPorId(inv.Id))!;
        Assert.Equal(("em_contagem", 2), (congelado.Status, congelado.QtdTotalItens));
        Assert.NotNull(congelado.SnapshotEm);

        // Planilha exportada: uma linha por item, contagem vazia; preenchida e reimportada para o p1.
        var csv = await Servico.ExportarPlanilhaCsvAsync(inv.Id);
        // Split on Environment.NewLine because that is how the export separates lines; TrimEnd
        // removes the final break, so no empty last element appears.
        var linhas = csv.TrimEnd().Split(Environment.NewLine);
        Assert.Equal("codigo;descricao;unidade;lote;localizacao;qtd_sistema;qtd_contada", linhas[0]);
        // System quantities are exported with a dot and four decimals, and the counted column is
        // left empty.
        Assert.Contains($"{p1.Codigo};{p1.Descricao};UN;;;10.0000;", linhas);
        var arquivo = Path.GetTempFileName();
        // The file is rewritten with plain "\n" separators and a comma decimal "12,5" on the p1
        // line only. The header and the untouched p2 line then count as ignored, which gives (1,
        // 2, 0).
        File.WriteAllText(arquivo, string.Join("\n", linhas.Select(l => l.StartsWith($"{p1.Codigo};") ? l + "12,5" : l)), Encoding.UTF8);
        var importacao = await Servico.ImportarPlanilhaCsvAsync(inv.Id, arquivo, "teste");
        Assert.Equal((1, 2, 0), (importacao.Atualizados, importacao.Ignorados, importacao.Erros));

        // Contagem do p2 pela tela: 1 de 3.
        var item2 = (await Repo.ObterPorId(inv.Id))!.Itens.Single(i => i.ProdutoId == p2.Id);
        await Servico.RegistrarContagemItemAsync(inv.Id, item2.Id, 1m, "teste", "quebrados");
        var conferencia = (await Repo.ObterPorId(inv.Id))!;
        // Traced: p1 counted 12.5 against 10 at cost 4 gives +10; p2 counted 1 against 3 at cost 7
        // gives −14; the total is −4. Both items diverge, and with every item counted the status
        // becomes em_conferencia.
        Assert.Equal(("em_conferencia", 2, 12.5m * 4 - 10 * 4 - 2 * 7), (conferencia.Status, conferencia.QtdItensDivergentes, conferencia.ValorDiferencaTotal));

        // One adjustment per divergent item. Afterwards each item points to the stock movement
        // created for it, and the stock balances equal the counted quantities.
        Assert.Equal(2, await Servico.ProcessarAjustesAsync(inv.Id, "teste"));
        var ajustado = (await Repo.ObterPorId(inv.Id))!;
        Assert.Equal(("ajustado", "teste"), (ajustado.Status, ajustado.AjustadoPor));
        Assert.All(ajustado.Itens, i => Assert.NotNull(i.EstoqueMovimentoId));
        Assert.Equal(12.5m, (await Cenario.Saldo(erp, p1.Id, arm.Id))!.Quantidade);
        Assert.Equal(1m, (await Cenario.Saldo(erp, p2.Id, arm.Id))!.Quantidade);
        var movs = await erp.Obter<IEstoqueRepository>().ListarMovimentos(erp.Empresa.Id, p2.Id, tipo: "S");
        // The p2 loss is written as an exit of 2 at the snapshot cost of 7, with document type IN
        // and the inventory number as document.
        Assert.Equal(("IN", inv.Numero.ToString(), 2m, 7m), movs.Select(m => (m.DocumentoTipo, m.DocumentoNumero, m.Quantidade, m.CustoUnitario)).Single());
    }

    [Fact]
    public async Task Inventario_ForaDoStatus_RecusaCadaPassoECancelaComMotivo()
    {
        var (inv, arm, p1, _) = await Planejado();

        // Um só inventário em andamento por armazém; descrição obrigatória.
        var outro = new Inventario { EmpresaId = erp.Empresa.Id, ArmazemId = arm.Id, Descricao = "Outro", DataInventario = DateTime.Today };
        // Throws because Planejado's inventory is still open on the same warehouse. The blank
        // description on the next call is refused too.
        await Assert.ThrowsAsync<InvalidOperationException>(() => Servico.CriarAsync(outro, "teste"));
        outro.Descricao = " ";
        await Assert.ThrowsAsync<InvalidOperationException>(() => Servico.CriarAsync(outro, "teste"));

        // Planejado: não conta, não importa, não ajusta.
        var arquivo = Path.GetTempFileName();
        // The temp file is empty; the test expects both calls to throw while the inventory is
        // still planejado.
        await Assert.ThrowsAsync<InvalidOperationException>(() => Servico.ImportarPlanilhaCsvAsync(inv.Id, arquivo, "teste"));
        await Assert.ThrowsAsync<InvalidOperationException>(() => Servico.ProcessarAjustesAsync(inv.Id, "teste"));

        await Servico.CongelarSnapshotAsync(inv.Id, "teste");
        // Freezing again is refused once the status has left planejado, and so is a negative
        // count.
        await Assert.ThrowsAsync<InvalidOperationException>(() => Servico.CongelarSnapshotAsync(inv.Id, "teste"));
        var item = (await Repo.ObterPorId(inv.Id))!.Itens.First();
        await Assert.ThrowsAsync<InvalidOperationException>(() => Servico.RegistrarContagemItemAsync(inv.Id, item.Id, -1m, "teste"));

        // Linhas ruins da planilha viram erros; nenhuma contagem muda.
        File.WriteAllText(arquivo, $"{p1.Codigo};x;UN;;;10;abc\n999999999;x;UN;;;1;2\n{p1.Codigo};x;UN;;;10;-3\ncurta;1\n");
        var r = await Servico.ImportarPlanilhaCsvAsync(inv.Id, arquivo, "teste");
        Assert.Equal((0, 4), (r.Atualizados, r.Erros));
        Assert.Equal("em_contagem", (await Repo.ObterPorId(inv.Id))!.Status);

        // An empty reason is refused, and a cancelled inventory cannot be cancelled again.
        await Assert.ThrowsAsync<InvalidOperationException>(() => Servico.CancelarAsync(inv.Id, "", "teste"));
        await Servico.CancelarAsync(inv.Id, "contagem refeita", "teste");
        var cancelado = (await Repo.ObterPorId(inv.Id))!;
        Assert.Equal(("cancelado", "contagem refeita"), (cancelado.Status, cancelado.MotivoCancelamento));
        await Assert.ThrowsAsync<InvalidOperationException>(() => Servico.CancelarAsync(inv.Id, "de novo", "teste"));
        // Cancelado libera o armazém para outro inventário.
        outro.Descricao = "Recontagem";
        // Reuses outro, whose earlier CriarAsync calls threw; with the first inventory cancelled,
        // the same warehouse now accepts a new one.
        Assert.Equal("planejado", (await Servico.CriarAsync(outro, "teste")).Status);
    }
}
