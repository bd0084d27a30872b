/*
 * Tests bank reconciliation from imported files. OFX and CNAB return files are written to temp
 * paths and parsed by OFXParserService and CNABParserService, which are created directly rather
 * than taken from the container. The resulting movements are stored through
 * IMovimentacaoBancariaRepository, whose batch insert returns (inserted, skipped) and skips
 * repeats. All dates are relative to today so the period filters keep matching. The reconciliation
 * test marks one movement, then the rest in a loop, and then clears the whole period.
 */
using ERP.Virtual.Repositories.Financeiro;
using ERP.Virtual.Services.Financeiro;
using Xunit;

namespace ERP.Virtual.Tests;

/// <summary>
/// Conciliação bancária: os arquivos que ImportarOFXCommand / ImportarCNABCommand leem, o lote que gravam, e as
/// chamadas de ConciliarCommand, ConciliarTodosCommand e DesconciliarCommand.
/// </summary>
[Collection("ERP")]
public class ConciliacaoTests(ErpFixture erp)
{
    private readonly Guid _empresa = Guid.NewGuid();

    /// <summary>
    /// Formats a day offset from today as yyyyMMdd, the form the OFX date tags carry.
    /// </summary>
    private static string Data(int dias) => DateTime.Today.AddDays(dias).ToString("yyyyMMdd");

    [Fact]
    public void ExtratoOfx_TransferenciaPeloSinal_RecebidaCreditoEnviadaDebito()
    {
        var arquivo = Path.Combine(Path.GetTempPath(), $"extrato-{Guid.NewGuid():N}.ofx");
        File.WriteAllText(arquivo, $"""
            OFXHEADER:100
            <OFX><BANKMSGSRSV1><STMTTRNRS><STMTRS><CURDEF>BRL
            <BANKACCTFROM><BANKID>341<BRANCHID>1234<ACCTID>56789</BANKACCTFROM>
            <BANKTRANLIST><DTSTART>{Data(-5)}<DTEND>{Data(0)}
            <STMTTRN><TRNTYPE>XFER<DTPOSTED>{Data(-2)}<TRNAMT>300.00<FITID>X1<MEMO>PIX RECEBIDO</STMTTRN>
            <STMTTRN><TRNTYPE>XFER<DTPOSTED>{Data(-1)}<TRNAMT>-50.00<FITID>X2<MEMO>PIX ENVIADO</STMTTRN>
            </BANKTRANLIST></STMTRS></STMTTRNRS></BANKMSGSRSV1></OFX>
            """);
        // XFER has no direction, so the sign decides it: +300 becomes credit C, and −50 becomes
        // debit D stored as a positive 50.
        var resultado = new OFXParserService().Parse(arquivo, _empresa, Guid.NewGuid());
        Assert.Equal(new[] { ("X1", "C", 300m), ("X2", "D", 50m) }, resultado.Movimentos.Select(m => (m.Documento!, m.Tipo, m.Valor)));
    }

    [Fact]
    public async Task ExtratoOfx_ImportadoDuasVezes_UmaSoCopia_ConciliaUmTodosEDesfaz()
    {
        var repo = erp.Obter<IMovimentacaoBancariaRepository>();
        var banco = await FinanceiroDados.NovoBanco(erp, _empresa);
        var arquivo = Path.Combine(Path.GetTempPath(), $"extrato-{Guid.NewGuid():N}.ofx");
        await File.WriteAllTextAsync(arquivo, $"""
            OFXHEADER:100
            DATA:OFXSGML
            CHARSET:1252

            <OFX>
            <BANKMSGSRSV1><STMTTRNRS><STMTRS><CURDEF>BRL
            <BANKACCTFROM><BANKID>341<BRANCHID>1234<ACCTID>56789</BANKACCTFROM>
            <BANKTRANLIST><DTSTART>{Data(-5)}<DTEND>{Data(0)}
            <STMTTRN>
            <TRNTYPE>CREDIT
            <DTPOSTED>{Data(-4)}120000[-3:BRT]
            <TRNAMT>1500.00
            <FITID>F0001
            <MEMO>PIX RECEBIDO CLIENTE
            </STMTTRN>
            <STMTTRN>
            <TRNTYPE>DEBIT
            <DTPOSTED>{Data(-2)}
            <TRNAMT>-230.45
            <FITID>F0002
            <MEMO>PAGTO BOLETO
            </STMTTRN>
            <STMTTRN>
            <TRNTYPE>FEE
            <DTPOSTED>{Data(-1)}
            <TRNAMT>12.90
            <FITID>F0003
            <MEMO>TARIFA
            </STMTTRN>
            </BANKTRANLIST><LEDGERBAL><BALAMT>1256.65<DTASOF>{Data(0)}</LEDGERBAL>
            </STMTRS></STMTTRNRS></BANKMSGSRSV1>
            </OFX>
            """);

        var resultado = new OFXParserService().Parse(arquivo, _empresa, banco.Id);
        Assert.True(resultado.Sucesso, resultado.Erro);
        // The bank name is derived from BANKID, the account from ACCTID and the current balance
        // from LEDGERBAL's BALAMT.
        Assert.Equal(("Itaú", "56789", 1256.65m), (resultado.BancoNome, resultado.Conta, resultado.SaldoAtual));
        Assert.Equal((3, 0), await repo.InserirLote(resultado.Movimentos));
        // A second parse of the same file yields the same FITIDs, and the batch insert skips all 3
        // instead of storing them twice.
        Assert.Equal((0, 3), await repo.InserirLote(new OFXParserService().Parse(arquivo, _empresa, banco.Id).Movimentos));

        var inicio = DateTime.Today.AddDays(-5);
        var movimentos = (await repo.ListarPorBanco(banco.Id, inicio, DateTime.Today)).ToList();
        // Newest first: fee (1 day ago), boleto (2), credit (4). The FEE entry has a positive
        // 12.90 and is still stored as debit, so here TRNTYPE decides, not the sign.
        Assert.Equal(new[] { ("D", 12.90m, "F0003", "TARIFA"), ("D", 230.45m, "F0002", "PAGTO BOLETO"), ("C", 1500m, "F0001", "PIX RECEBIDO CLIENTE") },
            movimentos.Select(m => (m.Tipo, m.Valor, m.Documento!, m.Historico!)));
        Assert.All(movimentos, m => Assert.Equal(("ofx", false), (m.Origem, m.Conciliado)));

        // Index 2 is the oldest movement, the 1500 credit.
        await repo.Conciliar(movimentos[2].Id, DateTime.Today);
        var conciliado = Assert.Single(await repo.ListarPorBanco(banco.Id, inicio, DateTime.Today, conciliado: true));
        Assert.Equal((movimentos[2].Id, DateTime.Today), (conciliado.Id, conciliado.DataConciliacao));

        foreach (var m in await repo.ListarPorBanco(banco.Id, inicio, DateTime.Today, conciliado: false))
            await repo.Conciliar(m.Id, DateTime.Today);
        Assert.Empty(await repo.ListarPorBanco(banco.Id, inicio, DateTime.Today, conciliado: false));

        // Clears both the flag and the date for every movement in the range; the check that
        // follows lists the bank without a date filter.
        await repo.DesconciliarPorPeriodo(banco.Id, inicio, DateTime.Today);
        Assert.All(await repo.ListarPorBanco(banco.Id), m => Assert.Equal((false, (DateTime?)null), (m.Conciliado, m.DataConciliacao)));
    }

    /// <summary>Uma linha de largura fixa com cada campo na posição (base zero) do leiaute.</summary>
    private static string Linha(int largura, params (int Posicao, string Texto)[] campos)
    {
        // Starts from all spaces and overwrites each field at its position; for example, Linha(10,
        // (2, "AB")) gives "  AB      ". A field running past the width makes CopyTo throw.
        var linha = new string(' ', largura).ToCharArray();
        foreach (var (posicao, texto) in campos) texto.CopyTo(0, linha, posicao, texto.Length);
        return new string(linha);
    }

    [Fact]
    public async Task RetornoCnab400E240_SoLiquidacoesViramCreditosEmReais_LarguraDesconhecidaRecusada()
    {
        var banco = await FinanceiroDados.NovoBanco(erp, _empresa);
        // A private temp folder per run, so the two return files do not clash with other tests.
        var pasta = Directory.CreateTempSubdirectory("cnab").FullName;
        var ontem = DateTime.Today.AddDays(-1);
        var cnab400 = Path.Combine(pasta, "retorno400.ret");
        // CNAB 400: a header, details with occurrences 06 and 02, and a trailer counting 4
        // records. Only the 06 line is expected to become a movement, its 0000000015000 read as
        // cents, which is 150.00.
        await File.WriteAllLinesAsync(cnab400, [
            Linha(400, (0, "02RETORNO"), (46, "EMPRESA TESTES LTDA"), (76, "001"), (94, ontem.ToString("ddMMyy"))),
            Linha(400, (0, "1"), (62, "00012345"), (108, "06"), (110, ontem.ToString("ddMMyy")), (116, "DOC123"), (253, "0000000015000")),
            Linha(400, (0, "1"), (62, "00012346"), (108, "02"), (110, ontem.ToString("ddMMyy")), (116, "DOC124"), (253, "0000000099900")),
            Linha(400, (0, "9"), (1, "000004"))]);
        var cnab240 = Path.Combine(pasta, "retorno240.ret");
        // CNAB 240: each T segment holds occurrence, number, date, amount and document, and a U
        // segment may follow. DOC240 has T 200.00 and U 198.50 and is stored at 198.50. DOC241 has
        // occurrence 02 and is dropped. DOC242 has no U line and keeps its T amount of 640.00.
        await File.WriteAllLinesAsync(cnab240, [
            Linha(240, (0, "00100000"), (72, "EMPRESA TESTES LTDA"), (143, ontem.ToString("ddMMyyyy"))),
            Linha(240, (0, "00100013"), (13, "T"), (15, "06"), (37, "NN777"), (73, ontem.ToString("ddMMyyyy")), (81, "000000000020000"), (105, "DOC240")),
            Linha(240, (0, "00100013"), (13, "U"), (77, "000000000019850")),
            Linha(240, (0, "00100013"), (13, "T"), (15, "02"), (37, "NN778"), (73, ontem.ToString("ddMMyyyy")), (81, "000000000030000"), (105, "DOC241")),
            Linha(240, (0, "00100013"), (13, "U"), (77, "000000000030000")),
            Linha(240, (0, "00100013"), (13, "T"), (15, "06"), (37, "NN779"), (73, ontem.ToString("ddMMyyyy")), (81, "000000000064000"), (96, "001"), (105, "DOC242"))]);

        var parser = new CNABParserService();
        // The same parser handles both files; the format is reported back as CNAB400 or CNAB240.
        var r400 = parser.Parse(cnab400, _empresa, banco.Id);
        var r240 = parser.Parse(cnab240, _empresa, banco.Id);
        Assert.True(r400.Sucesso, r400.Erro);
        Assert.True(r240.Sucesso, r240.Erro);
        Assert.Equal(("CNAB400", "001", "EMPRESA TESTES LTDA", 4), (r400.Formato, r400.CodigoBanco, r400.NomeEmpresa, r400.TotalRegistros));
        Assert.Equal(("CNAB240", "001", ontem), (r240.Formato, r240.CodigoBanco, r240.DataGeracao));

        var repo = erp.Obter<IMovimentacaoBancariaRepository>();
        // 1 movement from the 400 file plus 2 from the 240 file gives 3, with nothing skipped.
        Assert.Equal((3, 0), await repo.InserirLote(r400.Movimentos.Concat(r240.Movimentos)));
        var movimentos = await repo.ListarPorBanco(banco.Id);
        // Order sorts the tuples by document first, so the comparison does not depend on the
        // list's own order.
        Assert.Equal(new[] { ("DOC123", 150m), ("DOC240", 198.50m), ("DOC242", 640m) }, movimentos.Select(m => (m.Documento!, m.Valor)).Order());
        Assert.Equal("CNAB 240 Retorno — Ocorr. 06 — NN779", movimentos.Single(m => m.Documento == "DOC242").Historico);
        // Every settlement becomes a credit with origin cnab, dated on the settlement day written
        // in the file.
        Assert.All(movimentos, m => Assert.Equal(("C", "cnab", ontem), (m.Tipo, m.Origem, m.DataMovimento)));

        var outro = Path.Combine(pasta, "outro.txt");
        // A 100-character line matches neither layout width and is refused with an error message
        // instead of an exception.
        await File.WriteAllLinesAsync(outro, [new string('0', 100)]);
        var recusado = parser.Parse(outro, _empresa, banco.Id);
        Assert.False(recusado.Sucesso);
        Assert.Contains("Formato CNAB não reconhecido", recusado.Erro);
    }
}
