using System.Diagnostics;
using System.Net;
using System.Text.Json;
using ERP.Virtual.Models.Cobranca;
using ERP.Virtual.Repositories.Cobranca;
using ERP.Virtual.Services.Cobranca;

namespace ERP.Virtual.Tests;

/// <summary>
/// Configuração, cobranças e e-mails dos testes de Cobrança: o Asaas é o stand-in (HTTPS_PROXY), o SMTP é o
/// sink do tests/run.sh (cada mensagem um arquivo em ERP_TESTE_SMTP_PASTA/new).
/// </summary>
internal static class CobrancaDados
{
    public static CobrancaConfig NovaConfiguracao(Guid empresaId) => new()
    {
        EmpresaId = empresaId, Provider = "asaas", AsaasApiKey = "chave-asaas-testes", AsaasAmbiente = "sandbox",
        AsaasWebhookToken = "wh_" + Guid.NewGuid().ToString("N"),
        SmtpServidor = "127.0.0.1", SmtpPorta = int.Parse(ErpFixture.Variavel("ERP_TESTE_SMTP_PORTA")), SmtpUsarSsl = false,
        SmtpUsuario = "cobranca", SmtpSenha = "senha", SmtpRemetenteNome = "Empresa Testes", SmtpRemetenteEmail = "cobranca@empresa.example"
    };

    public static async Task<CobrancaConfig> Configurar(ErpFixture erp, Guid empresaId)
    {
        var cfg = NovaConfiguracao(empresaId);
        await erp.Obter<ICobrancaConfigRepository>().Inserir(cfg);
        return cfg;
    }

    /// <summary>Uma cobrança avulsa (boleto + PIX) para um título novo de contas a receber.</summary>
    public static async Task<ResultadoCriarCobranca> GerarParaContaReceber(ErpFixture erp, Guid empresaId, decimal valor,
        string cpfCnpj = "12345678909", int diasVencimento = 5)
    {
        var cr = await FinanceiroDados.NovaContaReceber(erp, empresaId, valor, diasVencimento);
        return await erp.Obter<ICobrancaService>().GerarAvulsaAsync(new Cobranca
        {
            EmpresaId = empresaId, ClienteId = cr.ClienteId!.Value, ClienteNome = cr.ClienteNome!, ClienteCpfCnpj = cpfCnpj,
            ClienteEmail = $"cliente-{Guid.NewGuid():N}@cliente.example", ValorTotal = valor, DataVencimento = cr.DataVencimento,
            Descricao = "Título " + cr.Titulo, ContaReceberId = cr.Id
        }, "Testes");
    }

    /// <summary>A chamada só de testes do stand-in: o pagador paga, e o evento vai para a fila do token.</summary>
    public static async Task<HttpStatusCode> Receber(string asaasPaymentId, string token)
    {
        using var http = new HttpClient();
        var url = $"{ErpFixture.Variavel("ERP_TESTE_SERVIDOR").TrimEnd('/')}/_teste/pagamentos/{asaasPaymentId}/receber?token={token}";
        return (await http.PostAsync(url, null)).StatusCode;
    }

    public record Email(string Assunto, string Para, string Corpo);

    /// <summary>As mensagens do sink, com assunto e corpo decodificados pelo módulo email do Python.</summary>
    public static List<Email> Emails()
    {
        var inicio = new ProcessStartInfo("python3") { RedirectStandardOutput = true };
        inicio.ArgumentList.Add("-c");
        inicio.ArgumentList.Add("""
            import email, email.policy, json, os, sys
            pasta = os.path.join(sys.argv[1], 'new')
            saida = []
            for nome in (os.listdir(pasta) if os.path.isdir(pasta) else []):
                with open(os.path.join(pasta, nome), 'rb') as f:
                    m = email.message_from_binary_file(f, policy=email.policy.default)
                corpo = m.get_body(('html', 'plain'))
                saida.append({'Assunto': str(m['subject']), 'Para': str(m['to']), 'Corpo': corpo.get_content() if corpo else ''})
            print(json.dumps(saida))
            """);
        inicio.ArgumentList.Add(ErpFixture.Variavel("ERP_TESTE_SMTP_PASTA"));
        using var processo = Process.Start(inicio)!;
        var json = processo.StandardOutput.ReadToEnd();
        processo.WaitForExit();
        return JsonSerializer.Deserialize<List<Email>>(json)!;
    }
}
