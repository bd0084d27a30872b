// Stand-in for the outside servers ERP.Virtual calls, which cannot be reached here: the SEFAZ NF-e and CT-e
// web services and the national DF-e distribution, the NFS-e Nacional emitter, the CNPJ/CEP/NCM lookups, Asaas,
// and the licence server (licence, billing-events relay, webhook token) with its update server.
// It listens on loopback only: a plain HTTP port, a TLS port for the HTTPS hosts (leaf certificates from a CA
// made at start, chosen by SNI) and a CONNECT forwarder to that TLS port for HTTPS_PROXY. Requests are answered
// by Host header and path (SOAP by the action of the Content-Type), from state kept in memory.
//
//   dotnet ServidoresExternos.dll [--porta-http 5101] [--porta-proxy 5102] [--porta-https 5103]
//       [--ca ca-servidores-externos.pem] [--dados <pasta>] [--atualizacoes <pasta>]     (port 0: any free one)
using System.Net;
using System.Security.Authentication;
using System.Text.Encodings.Web;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Server.Kestrel.Https;
using ServidoresExternos;

var opcoes = Opcoes.Ler(args);
var autoridade = new AutoridadeCertificadora();
autoridade.GravarPem(opcoes.CaminhoCa);

var builder = WebApplication.CreateBuilder(new WebApplicationOptions { ContentRootPath = AppContext.BaseDirectory });
builder.Logging.SetMinimumLevel(LogLevel.Warning);
// Accented text goes out as UTF-8, as the real services send it (PedidoVenda reads ViaCEP by text search).
builder.Services.ConfigureHttpJsonOptions(o => o.SerializerOptions.Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping);
builder.WebHost.ConfigureKestrel(k =>
{
    k.Listen(IPAddress.Loopback, opcoes.PortaHttp);
    k.Listen(IPAddress.Loopback, opcoes.PortaHttps, l => l.UseHttps(h =>
    {
        h.SslProtocols = SslProtocols.Tls12 | SslProtocols.Tls13;
        h.ServerCertificateSelector = (_, nome) => autoridade.CertificadoPara(nome ?? "127.0.0.1");
        // SEFAZ and NFS-e calls carry the company's certificate when one is configured.
        h.ClientCertificateMode = ClientCertificateMode.AllowCertificate;
        h.AllowAnyClientCertificate();
    }));
});

var app = builder.Build();
var licencas = new ServidorLicencas();
var sefaz = new Sefaz(Path.Combine(opcoes.PastaDados, "dfe"));

app.UsePathBase("/licmensal");
app.UseRouting();
app.Use(async (ctx, proximo) =>
{
    if (HttpMethods.IsPost(ctx.Request.Method) && (ctx.Request.ContentType ?? "").StartsWith("application/soap+xml"))
        await sefaz.Atender(ctx);
    else
        await proximo();
});

licencas.Mapear(app);
new ServidorAtualizacoes(opcoes.PastaAtualizacoes).Mapear(app);
new Consultas(Path.Combine(opcoes.PastaDados, "consultas.json")).Mapear(app);
new NfseNacional().Mapear(app);
new Asaas(licencas).Mapear(app);

await app.StartAsync();

var enderecos = app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses;
int Porta(string esquema) => new Uri(enderecos.First(e => e.StartsWith(esquema + "://"))).Port;
var portaHttps = Porta("https");
var proxy = EncaminhadorConnect.Iniciar(opcoes.PortaProxy, portaHttps, app.Lifetime.ApplicationStopping);

Console.WriteLine($"ServidoresExternos pronto: http=http://127.0.0.1:{Porta("http")} " +
                  $"proxy=http://127.0.0.1:{proxy} https=127.0.0.1:{portaHttps} ca={opcoes.CaminhoCa}");
Console.Out.Flush();

await app.WaitForShutdownAsync();

sealed record Opcoes(int PortaHttp, int PortaProxy, int PortaHttps, string CaminhoCa, string PastaDados, string? PastaAtualizacoes)
{
    public static Opcoes Ler(string[] args)
    {
        string? Valor(string nome)
        {
            var i = Array.IndexOf(args, nome);
            return i >= 0 && i + 1 < args.Length ? args[i + 1] : null;
        }

        var desconhecida = args.Where((a, i) => i % 2 == 0 && a is not ("--porta-http" or "--porta-proxy"
            or "--porta-https" or "--ca" or "--dados" or "--atualizacoes")).FirstOrDefault();
        if (desconhecida != null || args.Length % 2 != 0)
            throw new ArgumentException("Opções: --porta-http N --porta-proxy N --porta-https N --ca arquivo " +
                                        "--dados pasta --atualizacoes pasta (porta 0 = qualquer livre)");

        return new Opcoes(
            int.Parse(Valor("--porta-http") ?? "5101"),
            int.Parse(Valor("--porta-proxy") ?? "5102"),
            int.Parse(Valor("--porta-https") ?? "5103"),
            Path.GetFullPath(Valor("--ca") ?? "ca-servidores-externos.pem"),
            Path.GetFullPath(Valor("--dados") ?? Path.Combine(AppContext.BaseDirectory, "dados")),
            Valor("--atualizacoes") is { } a ? Path.GetFullPath(a) : null);
    }
}
