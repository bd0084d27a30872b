/*
 * Persists romaneios the way the romaneio view model does. SalvarNovo builds a header with summed
 * totals, inserts it, then inserts numbered items through GravarItens. One test saves, lists,
 * edits by rewriting the items, and prints the PDF. The other walks status changes: an expedited
 * romaneio can no longer be changed or deleted, while a cancelled one is deleted along with its
 * items.
 */
using ERP.Virtual.Models.Logistica;
using ERP.Virtual.Repositories.Logistica;
using ERP.Virtual.Services.Logistica;
using Xunit;

namespace ERP.Virtual.Tests.Logistica;

/// <summary>
/// Romaneios: o RomaneioViewModel numera os itens, soma volumes e peso e chama o repositório; os testes fazem
/// as mesmas chamadas numa empresa própria.
/// </summary>
[Collection("ERP")]
public class RomaneioTests(ErpFixture erp)
{
    private readonly IRomaneioRepository _romaneios = erp.Obter<IRomaneioRepository>();
    /// <summary>
    /// xUnit builds a new instance per test, so each test has its own company id and numbering
    /// starts at 1; the first test asserts 1 and then 2.
    /// </summary>
    private readonly Guid _empresaId = Guid.NewGuid();

    /// <summary>O ExecutarSalvar de um romaneio novo: totais dos itens, cabeçalho, itens numerados de 1 a n.</summary>
    private async Task<Romaneio> SalvarNovo(params (string cliente, int volumes, decimal peso)[] itens)
    {
        var romaneio = new Romaneio
        {
            Numero = await _romaneios.ObterProximoNumero(_empresaId), EmpresaId = _empresaId,
            Motorista = "Carlos", Veiculo = "Furgão", TransportadoraNome = "Transportes Rápidos"
        };
        foreach (var (cliente, volumes, peso) in itens)
            romaneio.Itens.Add(new RomaneioItem { RomaneioId = romaneio.Id, ClienteNome = cliente, Cidade = "Jales", QuantidadeVolumes = volumes, PesoKg = peso });
        // Totals come from the items: in the first test, 2 + 3 = 5 volumes and 10.5 + 4.25 = 14.75
        // kg.
        romaneio.TotalVolumes = romaneio.Itens.Sum(i => i.QuantidadeVolumes);
        romaneio.PesoTotalKg = romaneio.Itens.Sum(i => i.PesoKg);
        // The header is inserted before the items that point to it.
        await _romaneios.Inserir(romaneio);
        await GravarItens(romaneio);
        return romaneio;
    }

    private async Task GravarItens(Romaneio romaneio)
    {
        // The sequence restarts at 1 on every call and follows list order, so after an edit the
        // remaining items are renumbered 1..n.
        int seq = 1;
        foreach (var item in romaneio.Itens) { item.Sequencia = seq++; await _romaneios.InserirItem(item); }
    }

    [Fact]
    public async Task Romaneio_CriarAlterarEImprimir_GravaItensETotais()
    {
        var romaneio = await SalvarNovo(("Mercado A", 2, 10.5m), ("Mercado B", 3, 4.25m));

        // The lowercase filter "rápidos" must match the carrier "Transportes Rápidos".
        var lido = Assert.Single(await _romaneios.ListarPorEmpresa(_empresaId, filtro: "rápidos"));
        // No freight modality is set here, yet the description must read FOB.
        Assert.Equal((1, "aberto", 5, 14.75m, "FOB (Por conta do Destinatário)"),
            (lido.Numero, lido.Status, lido.TotalVolumes, lido.PesoTotalKg, lido.ModalidadeFreteDescricao));
        Assert.Equal(["Mercado A", "Mercado B"], (await _romaneios.ListarItensPorRomaneio(romaneio.Id)).Select(i => i.ClienteNome));

        // Alterar reescreve os itens na ordem da grade
        romaneio.Itens.RemoveAt(0);
        romaneio.Itens.Add(new RomaneioItem { RomaneioId = romaneio.Id, ClienteNome = "Mercado C", Endereco = "Rua das Flores, 10", QuantidadeVolumes = 1, PesoKg = 1, Conferido = true });
        romaneio.Motorista = "Pedro";
        // Totals are set by hand here: 3 + 1 = 4 volumes. PesoTotalKg keeps 14.75 rather than 4.25
        // + 1, and the PDF below prints that header value.
        romaneio.TotalVolumes = 4;
        await _romaneios.Atualizar(romaneio);
        // The items are deleted and rewritten after the header update, so the grid order decides
        // the new sequences.
        await _romaneios.RemoverItensPorRomaneio(romaneio.Id);
        await GravarItens(romaneio);

        // Imprimir: os itens salvos e os totais do cabeçalho
        var alterado = await _romaneios.ObterPorId(romaneio.Id);
        Assert.Equal(("Pedro", 4), (alterado!.Motorista, alterado.TotalVolumes));
        var itens = (await _romaneios.ListarItensPorRomaneio(romaneio.Id)).ToList();
        Assert.Equal([(1, "Mercado B", false), (2, "Mercado C", true)], itens.Select(i => (i.Sequencia, i.ClienteNome, i.Conferido)));
        // The PDF is built from this object, so the saved items are attached to it first.
        foreach (var item in itens) alterado.Itens.Add(item);
        var texto = Apoio.TextoPdf(RomaneioPdfService.GerarPdf(alterado));
        foreach (var esperado in new[] { "Nº 000001", "Transportes Rápidos", "Pedro", "Furgão", "Mercado B", "Jales/SP",
                     "Mercado C — Rua das Flores, 10", "Volumes: 4", $"Peso total: {14.75m:N2} kg" })
            Assert.Contains(esperado, texto);
        Assert.Equal(2, (await SalvarNovo(("Mercado D", 1, 1))).Numero);
    }

    [Fact]
    public async Task Romaneio_ConferirExpedirECancelar_SeguemAsRegrasDeStatus()
    {
        var expedido = await SalvarNovo(("Loja A", 1, 2));
        await _romaneios.AlterarStatus(expedido.Id, "conferido", "Conferente");
        // Conferido leaves DataFechamento null; only expedido fills it, below.
        Assert.Equal(("conferido", null), ((await _romaneios.ObterPorId(expedido.Id))!.Status, (await _romaneios.ObterPorId(expedido.Id))!.DataFechamento));
        await _romaneios.AlterarStatus(expedido.Id, "expedido", "Conferente");
        var lido = await _romaneios.ObterPorId(expedido.Id);
        Assert.Equal(("Expedido", "Conferente"), (lido!.StatusDescricao, lido.AlteradoPor));
        Assert.NotNull(lido.DataFechamento);

        // Expedido não muda mais nem é excluído
        expedido.Motorista = "Outro";
        // Both calls leave the expedited romaneio unchanged: Motorista is still Carlos and the row
        // still exists.
        await _romaneios.Atualizar(expedido);
        await _romaneios.Excluir(expedido.Id);
        Assert.Equal("Carlos", (await _romaneios.ObterPorId(expedido.Id))!.Motorista);

        var cancelado = await SalvarNovo(("Loja B", 1, 2));
        await _romaneios.AlterarStatus(cancelado.Id, "cancelado", "Conferente");
        Assert.Equal([cancelado.Id], (await _romaneios.ListarPorEmpresa(_empresaId, "cancelado")).Select(r => r.Id));
        // A cancelled romaneio can be deleted, and its items go with it.
        await _romaneios.Excluir(cancelado.Id);
        Assert.Null(await _romaneios.ObterPorId(cancelado.Id));
        Assert.Empty(await _romaneios.ListarItensPorRomaneio(cancelado.Id));
        Assert.Equal([expedido.Id], (await _romaneios.ListarPorEmpresa(_empresaId, "todos")).Select(r => r.Id));
    }
}
