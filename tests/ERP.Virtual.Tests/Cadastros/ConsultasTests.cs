/*
 * Checks the CNPJ lookup and the CEST table file. The lookup must fill the data from the first
 * source that knows a number, report the source in FonteApi, and turn HTTP failures or a wrong
 * digit count into a message. The CEST test reads cest.json from the program folder and applies
 * the same prefix filter as the lookup window.
 */
using ERP.Virtual.Models.Fiscal;
using ERP.Virtual.Services;
using Newtonsoft.Json;
using Xunit;

namespace ERP.Virtual.Tests.Cadastros;

/// <summary>
/// A consulta de CNPJ que ClienteView, FornecedorView e TransportadoraView chamam ao sair do campo, e a
/// tabela CEST da pasta do programa que LookupCestWindow lê.
/// </summary>
[Collection("ERP")]
public class ConsultasTests
{
    [Fact]
    public async Task Cnpj_ConhecidoPelaBrasilApiOuSoPeloCnpjWs_PreencheOsDados()
    {
        // The masked form is accepted; the second call passes bare digits.
        var primeira = await CnpjService.ConsultarAsync("11.222.333/0001-81");
        Assert.True(primeira.Sucesso, primeira.MensagemErro);
        Assert.Equal(("BrasilAPI", "EMPRESA EXEMPLO COMERCIO LTDA", "AVENIDA PAULISTA", "01310-100", "SAO PAULO", "SP", "3550308", "(11) 3333-4444"),
            (primeira.FonteApi, primeira.RazaoSocial, primeira.LogradouroCompleto, primeira.Cep, primeira.Cidade, primeira.Uf, primeira.CodigoIbge, primeira.Telefone));

        var segunda = await CnpjService.ConsultarAsync("44555666000181");
        Assert.True(segunda.Sucesso, segunda.MensagemErro);
        // FonteApi shows that this number was answered by the second source.
        Assert.Equal(("CNPJ.ws", "FORNECEDORA MODELO INDUSTRIA S.A.", "RJ", "3304557", "2542000", false),
            (segunda.FonteApi, segunda.RazaoSocial, segunda.Uf, segunda.CodigoIbge, segunda.CnaePrincipal, segunda.OptanteSimples));
    }

    [Fact]
    public async Task Cnpj_DesconhecidoInvalidoOuIncompleto_Recusado()
    {
        var desconhecido = await CnpjService.ConsultarAsync("11444777000161");
        Assert.False(desconhecido.Sucesso);
        Assert.Contains("HTTP 404", desconhecido.MensagemErro);

        var invalido = await CnpjService.ConsultarAsync("11222333000182");
        Assert.False(invalido.Sucesso);
        Assert.Contains("HTTP 400", invalido.MensagemErro);

        // Thirteen digits are refused with a message before any HTTP status appears.
        var incompleto = await CnpjService.ConsultarAsync("1122233300018");
        Assert.Equal((false, "CNPJ deve conter 14 dígitos."), (incompleto.Sucesso, incompleto.MensagemErro));
    }

    [Fact]
    public void TabelaCest_NaPastaDoPrograma_DaOCestDoNcmDoProduto()
    {
        // cest.json must be copied to the output folder; the test fails there if it is missing.
        var tabela = JsonConvert.DeserializeObject<List<CestItem>>(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "cest.json")))!;
        Assert.All(tabela, c => Assert.Matches(@"^\d\d\.\d{3}\.\d\d$", c.CestFormatado));

        // O filtro de LookupCestWindow: o NCM da tabela é o começo do NCM do produto.
        string[] DoNcm(string ncm) => tabela.Where(c => ncm.Replace(".", "").StartsWith(c.Ncm)).Select(c => c.CestFormatado).ToArray();
        Assert.Equal(["01.001.00"], DoNcm("3815.12.10"));
        Assert.Equal(["01.002.00"], DoNcm("3917.40.00"));
        // An NCM that no table entry starts is given no CEST.
        Assert.Empty(DoNcm("8471.30.12"));
    }
}
