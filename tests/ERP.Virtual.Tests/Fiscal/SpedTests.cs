/*
 * Tests the SPED Fiscal export and the obligation check against the ERP fixture. The export test
 * seeds March 2025 notes of one branch in several states, opens and closes that month's period,
 * and generates the file. It then checks record counts, the cancelled note's C100, the E110 totals
 * and every closing count. The obligation test evaluates regimes in memory, then a per-company
 * exception saved and reread through the repository.
 */
using ERP.Virtual.Models.Cadastros;
using ERP.Virtual.Models.Fiscal.Sped;
using ERP.Virtual.Repositories.Cadastros;
using ERP.Virtual.Repositories.Fiscal;
using ERP.Virtual.Services.Fiscal;
using Xunit;
using static ERP.Virtual.Tests.Fiscal.FiscalDados;

namespace ERP.Virtual.Tests.Fiscal;

/// <summary>SPED Fiscal (SpedViewModel): período aberto e fechado, arquivo do período, obrigatoriedade.</summary>
[Collection("ERP")]
public class SpedTests(ErpFixture erp)
{
    [Fact]
    public async Task GerarArquivo_PeriodoFechado_TrazNotasAutorizadasDoMesComBlocosEContagensCertas()
    {
        var empresa = await NovaFilialAsync(erp, certificado: false);
        var cliente = await NovoClienteAsync(erp, empresa.Id);
        var marco = new DateTime(2025, 3, 10, 10, 0, 0);
        // Two units of 500 here and one of 1000 below each carry the 180 debit noted, so the E110
        // expects 360,00 in debits.
        await Autorizada(await NovaNotaAsync(erp, empresa, cliente, 2, 500, marco));            // débito 180
        await Autorizada(await NovaNotaAsync(erp, empresa, cliente, 1, 1000, marco.AddDays(5))); // débito 180
        // With no client and CFOP 1102 this is the credit side: 90 in the E110, so 360 − 90 gives
        // the 270,00 balance asserted below.
        await Autorizada(await NovaNotaAsync(erp, empresa, null, 1, 500, marco, cfop: "1102"));  // crédito 90
        // This note is never authorized, so it stays out of the file. The four C100s are the two
        // sales, the purchase and the cancelled note.
        await NovaNotaAsync(erp, empresa, cliente, 1, 700, marco);                                // em digitação
        var cancelada = await NovaNotaAsync(erp, empresa, cliente, 1, 800, marco.AddDays(2));     // só o C100, COD_SIT 02
        await Autorizada(cancelada);
        // The note is cancelled after authorization, so it keeps its key and appears as a C100. It
        // adds no C170 or C190 line, so both of those count 3.
        await erp.Obter<INotaFiscalRepository>().AlterarStatus(cancelada.Id, "cancelada", "135250000000002", null, "Cliente desistiu", "teste");
        await Autorizada(await NovaNotaAsync(erp, empresa, cliente, 1, 900, marco.AddMonths(1))); // outro mês
        var periodos = erp.Obter<ISpedPeriodoApuracaoRepository>();
        var periodo = await periodos.AbrirPeriodo(empresa.Id, 2025, 3, PerfilApresentacaoSped.A);
        // Opening the same company, year and month again returns the same period. Its profile
        // stays A, as checked after closing.
        Assert.Equal(periodo.Id, (await periodos.AbrirPeriodo(empresa.Id, 2025, 3, PerfilApresentacaoSped.B)).Id);
        await periodos.FecharPeriodo(periodo.Id, "teste");
        periodo = (await periodos.ObterPorId(periodo.Id))!;
        Assert.Equal(("fechado", "teste", "A"), (periodo.Status, periodo.FechadoPor, periodo.Perfil));

        var sped = erp.Obter<ISpedFiscalExportService>();
        // RemoveEmptyEntries drops any empty piece, such as one after a trailing CRLF, so
        // linhas[^1] is the 9999 record.
        var linhas = (await sped.GerarArquivoCompletoAsync(empresa, periodo)).Split("\r\n", StringSplitOptions.RemoveEmptyEntries);

        Assert.Equal($"SPED_{empresa.Cnpj}_032025.txt", sped.GerarNomeArquivo(empresa, periodo));
        Assert.StartsWith($"|0000|017|0|01032025|31032025|{empresa.RazaoSocial}|{empresa.Cnpj}||SP|", linhas[0]);
        Assert.EndsWith("|A|1|", linhas[0]);
        int Qtd(string reg) => linhas.Count(l => l.StartsWith($"|{reg}|"));
        // There is a single 0150 participant, because the purchase has no client and the cancelled
        // C100 has no COD_PART.
        Assert.Equal((4, 3, 3, 1), (Qtd("C100"), Qtd("C170"), Qtd("C190"), Qtd("0150")));
        // Cancelada: de REG a CHV_NFE, sem COD_PART, e os 20 campos seguintes vazios
        Assert.Contains($"|C100|1|0||55|02|1|{cancelada.Numero}|3525031122233300018155001{cancelada.Numero:D9}100000001|{new string('|', 20)}", linhas);
        // The first C100 is an authorized sale: its participant is "C" plus the client code, and
        // COD_SIT is 00.
        Assert.Contains($"|C100|1|0|C{cliente.Codigo}|55|00|1|", linhas.First(l => l.StartsWith("|C100|")));
        Assert.Contains("|E110|360,00|0,00|0,00|0,00|90,00|0,00|0,00|0,00|0,00|270,00|0,00|270,00|0,00|0,00|", linhas);
        // Cada bloco fecha com a própria contagem; o 9900 conta cada registro; o 9999, o arquivo.
        foreach (var (bloco, fim) in new[] { ("0", "0990"), ("C", "C990"), ("E", "E990"), ("9", "9990") })
            Assert.Contains($"|{fim}|{linhas.Count(l => l[1].ToString() == bloco)}|", linhas);
        // Each distinct register, 0000 and 9999 included, needs a 9900 line with exactly its line
        // count.
        foreach (var reg in linhas.Select(l => l.Split('|')[1]).Distinct())
            Assert.Contains($"|9900|{reg}|{Qtd(reg)}|", linhas);
        // The last line is 9999 and carries the total line count of the file.
        Assert.Equal($"|9999|{linhas.Length}|", linhas[^1]);
    }

    [Fact]
    public async Task Obrigatoriedade_PorRegimeEExcecaoGravadaNaEmpresa()
    {
        var servico = erp.Obter<ISpedObrigatoriedadeService>();
        Assert.Equal(StatusObrigatoriedadeSped.Obrigado, servico.Avaliar(new Empresa { RegimeTributario = "3" }).Status);
        Assert.Equal(StatusObrigatoriedadeSped.Obrigado, servico.Avaliar(new Empresa { RegimeTributario = "4" }).Status);
        Assert.Equal(StatusObrigatoriedadeSped.Dispensado, servico.Avaliar(new Empresa { RegimeTributario = "1" }).Status);
        Assert.Contains("não configurado", servico.Avaliar(new Empresa { RegimeTributario = null }).Motivo);

        // Salvar exceção: Simples Nacional marcado como obrigado, gravado e relido.
        var empresa = await NovaFilialAsync(erp, certificado: false);
        empresa.RegimeTributario = "1";
        empresa.SpedFiscalObrigadoExcecao = true;
        empresa.SpedFiscalMotivoExcecao = "Exigência da SEFAZ estadual";
        var repo = erp.Obter<IEmpresaRepository>();
        // The exception flag and reason are evaluated after rereading with BuscarPorId, not from
        // the in-memory object.
        Assert.True(await repo.Atualizar(empresa));

        var r = servico.Avaliar((await repo.BuscarPorId(empresa.Id))!);
        Assert.Equal((StatusObrigatoriedadeSped.ObrigadoPorExcecao, "Exigência da SEFAZ estadual"), (r.Status, r.Motivo));
    }

    /// <summary>
    /// Sets the note to "autorizada" with a key made of a fixed prefix, the number padded to nine
    /// digits and a fixed suffix. The cancelled C100 assertion expects this same key.
    /// </summary>
    private async Task Autorizada(Models.Fiscal.NotaFiscal nf)
        => await erp.Obter<INotaFiscalRepository>().AlterarStatus(nf.Id, "autorizada", "135250000000001",
            "3525031122233300018155001" + nf.Numero.ToString("D9") + "10000000" + "1", usuario: "teste");
}
