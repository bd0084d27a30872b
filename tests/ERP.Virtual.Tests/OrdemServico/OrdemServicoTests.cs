/*
 * Exercises the service-order flow through the same calls the form makes. The order is validated,
 * its totals are recalculated, it gets its next number and is inserted or updated through the
 * order repository, and then it is read back by company list and by id. Most tests start from the
 * data set that Oficina.Criar returns: company, client, part and order repository. Checklist tests
 * call the checklist repository directly with a throwaway company id. Later steps reuse ids and
 * numbers produced by earlier ones, so the calls inside each test must stay in order.
 */
using Dapper;
using ERP.Virtual.Data;
using ERP.Virtual.Helpers;
using ERP.Virtual.Models.OrdemServico;
using ERP.Virtual.Models.OrdemServico.Segmentos;
using ERP.Virtual.Repositories.OrdemServico.Segmentos;
using ERP.Virtual.Services.Reports;
using Xunit;
using OS = ERP.Virtual.Models.OrdemServico.OrdemServico;

namespace ERP.Virtual.Tests.OrdemServico;

/// <summary>
/// Cadastro, checklist, fotos, status, exclusão e impressão da OS: o OrdemServicoViewModel valida a OS, recalcula os
/// totais e chama o repositório (e o AppFolders e o OrdemServicoPdfService); os testes fazem as mesmas chamadas.
/// </summary>
[Collection("ERP")]
public class OrdemServicoTests(ErpFixture erp)
{
    /// <summary>
    /// Resolved once per class instance; xUnit builds a new instance for every test, so each test
    /// gets its own reference from the shared fixture.
    /// </summary>
    private readonly IChecklistItemOficinaRepository _checklist = erp.Obter<IChecklistItemOficinaRepository>();

    // PNG de 1x1 pixel
    private static readonly byte[] Foto = Convert.FromBase64String(
        "iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mP8z8BQDwAEhQGAhKmMIQAAAABJRU5ErkJggg==");

    [Fact]
    public async Task OrdemServico_CriarComPecasServicosChecklistEFoto_LidaDeVolta()
    {
        var oficina = await Oficina.Criar(erp);
        var pneus = await _checklist.Inserir(oficina.Empresa.Id, "Pneus");
        var estepe = await _checklist.Inserir(oficina.Empresa.Id, "Estepe");
        var os = new OS
        {
            EmpresaId = oficina.Empresa.Id, Tipo = TipoOrdemServico.AssistenciaTecnica, ClienteId = oficina.Cliente.Id,
            DefeitoRelatado = "Freio rangendo", Desconto = 30,
            DetalheOficina = new OrdemServicoDetalheOficina { Placa = "ABC1D23", KmAtual = 52000 },
        };
        os.DetalheOficina.ChecklistEntrada.Add(new ChecklistItemResposta { ItemId = pneus.Id, Nome = pneus.Nome, Marcado = true });
        os.DetalheOficina.ChecklistEntrada.Add(new ChecklistItemResposta { ItemId = estepe.Id, Nome = estepe.Nome });
        os.Itens.Add(new OrdemServicoItem { ProdutoId = oficina.Peca.Id, Quantidade = 2, ValorUnitario = 150 });
        os.Servicos.Add(new OrdemServicoServico { Descricao = "Troca de pastilhas", Quantidade = 1, ValorUnitario = 80 });
        // Validation runs before saving, as the form does; an invalid order would never reach
        // Inserir.
        Assert.True(os.Validar().valido);
        os.RecalcularValorTotal();
        // The company was just created, so its first number is expected to be 1.
        os.Numero = await oficina.Ordens.ObterProximoNumero(oficina.Empresa.Id);
        Assert.True(await oficina.Ordens.Inserir(os));

        // Assert.Single holds because the fresh company has exactly this one open order.
        var lida = Assert.Single(await oficina.Ordens.ListarPorEmpresa(oficina.Empresa.Id, StatusOrdemServico.Aberta));
        Assert.Equal((1, "Ana Cliente da Silva", 300m, 80m, 350m), (lida.Numero, lida.ClienteNome, lida.ValorPecas, lida.ValorServicos, lida.ValorTotal));
        var completa = await oficina.Ordens.BuscarPorId(os.Id);
        // The item was built with only ProdutoId, so ProdutoNome must be filled in when the order
        // is read; ValorTotal is 2 × 150 = 300.
        Assert.Equal(("PASTILHA DE FREIO", 2m, 300m), (completa!.Itens[0].ProdutoNome, completa.Itens[0].Quantidade, completa.Itens[0].ValorTotal));
        Assert.Equal("Troca de pastilhas", Assert.Single(completa.Servicos).Descricao);
        Assert.Equal(["Pneus:True", "Estepe:False"], completa.DetalheOficina!.ChecklistEntrada.Select(c => $"{c.Nome}:{c.Marcado}"));

        // Foto de entrada copiada para a pasta de arquivos, OS alterada com outro serviço
        var origem = Path.Combine(Path.GetTempPath(), $"entrada_{Guid.NewGuid():N}.PNG");
        await File.WriteAllBytesAsync(origem, Foto);
        // The copy helper returns the stored file name, which is saved on the detail and later
        // resolved back to a full path.
        completa.DetalheOficina.FotoEntradaArquivo = AppFolders.CopiarFotoOrdemServico(origem, os.Id);
        // Replacing the only service means the update must drop the old service row, not just add
        // one.
        completa.Servicos[0] = new OrdemServicoServico { Descricao = "Sangria do freio", Quantidade = 2, ValorUnitario = 40 };
        // Totals are recalculated before saving so that ValorServicos reflects 2 × 40 = 80.
        completa.RecalcularValorTotal();
        Assert.True(await oficina.Ordens.Atualizar(completa));

        var alterada = await oficina.Ordens.BuscarPorId(os.Id);
        Assert.Equal(("Sangria do freio", 80m), (Assert.Single(alterada!.Servicos).Descricao, alterada.ValorServicos));
        var copia = AppFolders.GetFotoOrdemServicoPath(os.Id, alterada.DetalheOficina!.FotoEntradaArquivo);
        // The copy lives in a per-order folder under AppFolders.Raiz/OrdensServico/<order id>.
        Assert.Equal(Path.Combine(AppFolders.Raiz, "OrdensServico", os.Id.ToString()), Path.GetDirectoryName(copia));
        Assert.EndsWith(".png", copia);
        // The copied bytes must equal the source image exactly.
        Assert.Equal(Foto, await File.ReadAllBytesAsync(copia!));
    }

    [Fact]
    public async Task Checklist_AdicionarRepetidoERemover_MantemUmItemPorNome()
    {
        // A random company id with no other checklist rows keeps the listing limited to the two
        // items created here.
        var empresaId = Guid.NewGuid();
        // Leading and trailing spaces are expected to be trimmed, since the list reads back
        // "Farol".
        var farol = await _checklist.Inserir(empresaId, " Farol ");
        var macaco = await _checklist.Inserir(empresaId, "Macaco");
        // Inserting a name that differs only in case returns the existing item instead of a
        // duplicate, and the first item got Ordem 1.
        Assert.Equal((farol.Id, 1), ((await _checklist.Inserir(empresaId, "FAROL")).Id, farol.Ordem));
        Assert.Equal(["Farol", "Macaco"], (await _checklist.ListarAtivosPorEmpresa(empresaId)).Select(c => c.Nome));

        Assert.True(await _checklist.Inativar(farol.Id));
        Assert.Equal([macaco.Id], (await _checklist.ListarAtivosPorEmpresa(empresaId)).Select(c => c.Id));
        // Adicionar de novo reativa o mesmo item
        Assert.Equal(farol.Id, (await _checklist.Inserir(empresaId, "farol")).Id);
        // The reactivated item joins Macaco again: two active items and no duplicate.
        Assert.Equal(2, (await _checklist.ListarAtivosPorEmpresa(empresaId)).Count());
    }

    [Fact]
    public async Task Status_TransicoesValidasGravamHistoricoEInvalidasSaoRecusadas()
    {
        var oficina = await Oficina.Criar(erp);
        var os = await oficina.NovaOs();

        await oficina.Ordens.AlterarStatus(os.Id, StatusOrdemServico.EmAnalise, usuarioNome: "Técnico", observacao: "Desmontado");
        await oficina.Ordens.AlterarStatus(os.Id, StatusOrdemServico.AguardandoAprovacao);
        // Jumping from Aguardando Aprovação to Em Execução is refused and leaves the status
        // unchanged, so the next call can still approve.
        await Assert.ThrowsAsync<InvalidOperationException>(() => oficina.Ordens.AlterarStatus(os.Id, StatusOrdemServico.EmExecucao));
        await oficina.Ordens.AlterarStatus(os.Id, StatusOrdemServico.Aprovada);

        var lida = await oficina.Ordens.BuscarPorId(os.Id);
        Assert.Equal(StatusOrdemServico.Aprovada, lida!.Status);
        // Moving to Aprovada stamps DataAprovacao.
        Assert.NotNull(lida.DataAprovacao);
        var historico = (await oficina.Ordens.ListarHistorico(os.Id)).ToList();
        // History entries read oldest first and use the display names of the statuses, joined by
        // an arrow.
        Assert.Equal(["Aberta → Em Análise", "Em Análise → Aguardando Aprovação", "Aguardando Aprovação → Aprovada"], historico.Select(h => h.Descricao));
        Assert.Equal("Desmontado", historico[0].Observacao);

        // Regras do formulário antes de salvar
        Assert.Equal("O cliente é obrigatório.", new OS { DefeitoRelatado = "x" }.Validar().mensagem);
        Assert.Equal("A descrição do problema/motivo do atendimento é obrigatória.", new OS { ClienteId = os.ClienteId }.Validar().mensagem);
        Assert.Equal("Informe o endereço de atendimento para Serviço Externo.",
            new OS { ClienteId = os.ClienteId, DefeitoRelatado = "x", Tipo = TipoOrdemServico.ServicoExterno }.Validar().mensagem);
    }

    [Fact]
    public async Task Excluir_OsAberta_SomemCabecalhoItensServicosEDetalhe()
    {
        var oficina = await Oficina.Criar(erp);
        var os = await oficina.NovaOs();
        // Adding a detail row means the delete must also remove ordem_servico_detalhe_oficina
        // rows.
        os.DetalheOficina = new OrdemServicoDetalheOficina { Placa = "ABC1D23" };
        Assert.True(await oficina.Ordens.Atualizar(os));
        // A second order in the same company shows that the delete touches only the chosen order.
        var outra = await oficina.NovaOs();

        Assert.True(await oficina.Ordens.Excluir(os.Id));

        Assert.Null(await oficina.Ordens.BuscarPorId(os.Id));
        using var conn = erp.Obter<IDbConnectionFactory>().CreateConnection();
        // Adds the child-row counts of the three tables; any leftover row makes the sum non-zero.
        Assert.Equal(0, await conn.ExecuteScalarAsync<int>(@"SELECT (SELECT COUNT(*) FROM itens_produto_os WHERE ordem_servico_id = @id)
            + (SELECT COUNT(*) FROM itens_servico_os WHERE ordem_servico_id = @id) + (SELECT COUNT(*) FROM ordem_servico_detalhe_oficina WHERE ordem_servico_id = @id)", new { id = os.Id }));
        Assert.Equal([outra.Id], (await oficina.Ordens.ListarPorEmpresa(oficina.Empresa.Id)).Select(o => o.Id));
        // Deleting an id that no longer exists returns false instead of throwing.
        Assert.False(await oficina.Ordens.Excluir(os.Id));
    }

    [Fact]
    public async Task Imprimir_PdfTrazOsClientePecasServicosTotaisEHistorico()
    {
        var oficina = await Oficina.Criar(erp);
        var os = await oficina.NovaOs(pecas: 2);
        await oficina.Ordens.AlterarStatus(os.Id, StatusOrdemServico.EmAnalise);
        var lida = await oficina.Ordens.BuscarPorId(os.Id);
        // The detail and checklist are set only in memory; the PDF renders whatever object it is
        // given, without reloading.
        lida!.DetalheOficina = new OrdemServicoDetalheOficina { OrdemServicoId = os.Id, Placa = "XYZ9A87" };
        lida.DetalheOficina.ChecklistEntrada.Add(new ChecklistItemResposta { Nome = "Triângulo", Marcado = true });

        // The history passed in supplies the "Aberta → Em Análise" line expected in the text.
        var pdf = OrdemServicoPdfService.GerarPdf(lida, oficina.Empresa, oficina.Cliente, await oficina.Ordens.ListarHistorico(os.Id));

        var texto = Apoio.TextoPdf(pdf);
        Assert.Contains("ORDEM DE SERVIÇO", texto);
        Assert.Contains($"Nº {os.Numero}", texto);
        // The amount is formatted with N2 in the current culture, the same way the expected PDF
        // text is produced.
        foreach (var esperado in new[] { "OFICINA TESTES LTDA", "Ana Cliente da Silva", "PASTILHA DE FREIO", "Troca de pastilhas",
                     "XYZ9A87", "Triângulo", "Freio rangendo", "Aberta → Em Análise", $"R$ {350m:N2}" })
            Assert.Contains(esperado, texto);
    }
}
