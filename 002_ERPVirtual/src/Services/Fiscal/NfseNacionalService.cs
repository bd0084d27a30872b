/*
 * Talks to the national NFS-e API for four operations: emit posts a signed DPS XML, cancel sends a
 * DELETE with a JSON reason, query does a GET by access key, and status pings a status path. Each
 * call builds its own HttpClient with the company's client certificate, chooses the base address
 * through IsHomologacao, and logs the exchange through NfseLogger. Success bodies are mapped by
 * ParseRespostaJson and error bodies by ParseErroJson into an NfseResult. Exceptions are caught
 * and returned as failed results with a short code, so callers receive a result instead of an
 * exception.
 */
using ERP.Virtual.Models.Cadastros;
using ERP.Virtual.Models.Fiscal;
using System;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Authentication;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace ERP.Virtual.Services.Fiscal
{
    /// <summary>
    /// Emissor SOMENTE pela API Nacional oficial da Receita Federal (ADN/Sefin Nacional).
    /// Endpoints:
    ///   Produção  : https://www.nfse.gov.br
    ///   Homolog.  : https://hml.nfse.gov.br
    ///
    /// NÃO utiliza: NFE.io, Focus NFe, SEFAZ estadual, provedores municipais.
    /// </summary>
    public class NfseNacionalService : INfseNacionalService
    {
        /// <summary>
        /// Each operation appends its own path to one of these bases. Production is used only when
        /// IsHomologacao returns false.
        /// </summary>
        private const string URL_HML = "https://hml.nfse.gov.br";
        private const string URL_PROD = "https://www.nfse.gov.br";
        /// <summary>
        /// When this limit passes, HttpClient raises TaskCanceledException. EmitirAsync turns that
        /// into the TIMEOUT result, whose message quotes the same 90 seconds.
        /// </summary>
        private static readonly TimeSpan _timeout = TimeSpan.FromSeconds(90);

        // ─────────────────────────────────────────────────────────────────────
        // EMITIR
        // ─────────────────────────────────────────────────────────────────────
        public async Task<NfseResult> EmitirAsync(NotaFiscalServico nfse, Empresa empresa)
        {
            try
            {
                // These checks run before anything is built or sent, so a missing certificate or
                // CNPJ makes no network call and writes no log.
                if (!CertificadoService.TemCertificadoConfigurado(empresa))
                    return new NfseResult(false,
                        "Certificado digital não configurado. Acesse Cadastros → Empresa → aba Fiscal/NF-e.",
                        "CERT_AUSENTE");

                if (string.IsNullOrWhiteSpace(empresa.Cnpj))
                    return new NfseResult(false, "CNPJ da empresa não informado.", "CNPJ_AUSENTE");

                string dpsXml;
                // Any build or signing failure stops here with ERRO_DPS, before the DPS is saved
                // or posted.
                try { dpsXml = NfseDpsBuilder.BuildAndSign(nfse, empresa); }
                catch (Exception exBuild)
                { return new NfseResult(false, "Erro ao gerar/assinar DPS: " + exBuild.Message, "ERRO_DPS"); }

                // The local copy of the DPS is best-effort, and a failure does not block emission.
                // The "D15" format pads the number to 15 digits, so DPS 42 is saved under
                // DPS_000000000000042.
                try { ERP.Virtual.Helpers.AppFolders.SalvarXmlNFe("DPS_" + nfse.NumeroDps.ToString("D15"), dpsXml); } catch { }

                string base_ = IsHomologacao(empresa) ? URL_HML : URL_PROD;
                string endpoint = base_ + "/api/v1/nfse";

                var content = new StringContent(dpsXml, System.Text.Encoding.UTF8, "application/xml");
                using var client = BuildHttpClient(empresa);
                var response = await client.PostAsync(endpoint, content);
                string raw = await response.Content.ReadAsStringAsync();

                // The log is written before the status is checked, so rejected and successful
                // emissions alike leave the sent XML and the raw reply on disk.
                NfseLogger.Gravar("EmitirNFSe", endpoint, (int)response.StatusCode, dpsXml, raw);

                if (response.IsSuccessStatusCode)
                {
                    var resultado = ParseRespostaJson(raw);
                    // The returned XML is saved under its access key only when both values came
                    // back. A partly parsed reply is still returned without being saved.
                    if (!string.IsNullOrWhiteSpace(resultado.ChaveAcesso) &&
                        !string.IsNullOrWhiteSpace(resultado.XmlNfse))
                    {
                        try { ERP.Virtual.Helpers.AppFolders.SalvarXmlNFe(resultado.ChaveAcesso, resultado.XmlNfse); }
                        catch { }
                    }
                    return resultado;
                }
                else
                {
                    var (msg, code) = ParseErroJson(raw, (int)response.StatusCode);
                    // The raw body is kept in the result, and the error message is passed again
                    // after it.
                    return new NfseResult(false, msg, code, null, null, null, null, null, null, raw, msg);
                }
            }
            catch (TaskCanceledException)
            { return new NfseResult(false, "Timeout: o Emissor Nacional não respondeu em 90 segundos.", "TIMEOUT"); }
            catch (HttpRequestException httpEx)
            { return new NfseResult(false, "Erro de conexão com o Emissor Nacional: " + httpEx.Message, "ERRO_HTTP"); }
            catch (Exception ex)
            { return new NfseResult(false, "Erro inesperado ao emitir NFS-e: " + ex.Message, "ERRO_LOCAL"); }
        }

        // ─────────────────────────────────────────────────────────────────────
        // CANCELAR
        // ─────────────────────────────────────────────────────────────────────
        public async Task<NfseResult> CancelarAsync(string chaveAcesso, string motivo, Empresa empresa)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(chaveAcesso))
                    return new NfseResult(false, "Chave de acesso não informada.", "CHAVE_AUSENTE");

                // The reason must be at least 15 characters long. For example, "Valor incorreto"
                // has exactly 15 and passes, while "Erro no valor" has 13 and is rejected.
                if (string.IsNullOrWhiteSpace(motivo) || motivo.Length < 15)
                    return new NfseResult(false, "Motivo de cancelamento deve ter no mínimo 15 caracteres.", "MOTIVO_INVALIDO");

                string base_ = IsHomologacao(empresa) ? URL_HML : URL_PROD;
                // Cancel and query share this URL and differ only in HTTP method, DELETE here and
                // GET in ConsultarAsync.
                string endpoint = base_ + "/api/v1/nfse/" + chaveAcesso;

                // Serializing the anonymous object gives a body of the form {"motivo":"..."}, and
                // this same string is what gets logged.
                string payloadJson = System.Text.Json.JsonSerializer.Serialize(new { motivo });
                var req = new HttpRequestMessage(HttpMethod.Delete, endpoint)
                { Content = new StringContent(payloadJson, System.Text.Encoding.UTF8, "application/json") };

                using var client = BuildHttpClient(empresa);
                var response = await client.SendAsync(req);
                string raw = await response.Content.ReadAsStringAsync();

                NfseLogger.Gravar("CancelarNFSe", endpoint, (int)response.StatusCode, payloadJson, raw);

                if (response.IsSuccessStatusCode)
                    return new NfseResult(true, "NFS-e cancelada com sucesso.", "100", null, chaveAcesso, null, null, null, null, raw);

                var (msg, code) = ParseErroJson(raw, (int)response.StatusCode);
                return new NfseResult(false, msg, code, null, null, null, null, null, null, raw);
            }
            catch (Exception ex) { return new NfseResult(false, "Erro ao cancelar NFS-e: " + ex.Message, "ERRO_LOCAL"); }
        }

        // ─────────────────────────────────────────────────────────────────────
        // CONSULTAR
        // ─────────────────────────────────────────────────────────────────────
        public async Task<NfseResult> ConsultarAsync(string chaveAcesso, Empresa empresa)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(chaveAcesso))
                    return new NfseResult(false, "Chave de acesso não informada.", "CHAVE_AUSENTE");

                string base_ = IsHomologacao(empresa) ? URL_HML : URL_PROD;
                string endpoint = base_ + "/api/v1/nfse/" + chaveAcesso;

                using var client = BuildHttpClient(empresa);
                var response = await client.GetAsync(endpoint);
                string raw = await response.Content.ReadAsStringAsync();
                // No body is sent, so the empty string makes the logger leave out the sent
                // section.
                NfseLogger.Gravar("ConsultarNFSe", endpoint, (int)response.StatusCode, "", raw);

                // A successful query goes through the same parser as emission, so it yields the
                // number, key, verification code and XML when the reply has them.
                if (response.IsSuccessStatusCode) return ParseRespostaJson(raw);
                var (msg, code) = ParseErroJson(raw, (int)response.StatusCode);
                return new NfseResult(false, msg, code, null, null, null, null, null, null, raw);
            }
            catch (Exception ex) { return new NfseResult(false, "Erro na consulta: " + ex.Message, "ERRO_LOCAL"); }
        }

        // ─────────────────────────────────────────────────────────────────────
        // STATUS DO SERVIÇO
        // ─────────────────────────────────────────────────────────────────────
        public async Task<NfseResult> ConsultarStatusServicoAsync(Empresa empresa)
        {
            try
            {
                bool hmg = IsHomologacao(empresa);
                string base_ = hmg ? URL_HML : URL_PROD;
                string endpoint = base_ + "/api/v1/status";

                using var client = BuildHttpClient(empresa);
                var response = await client.GetAsync(endpoint);
                string raw = await response.Content.ReadAsStringAsync();
                NfseLogger.Gravar("StatusServico", endpoint, (int)response.StatusCode, "", raw);

                // The codes "107" and "108" are set here from the HTTP status alone, and the
                // response body is only kept as raw text.
                return response.IsSuccessStatusCode
                    ? new NfseResult(true, $"Emissor Nacional operacional. Ambiente: {(hmg ? "HOMOLOGAÇÃO" : "PRODUÇÃO")}", "107", null, null, null, null, null, null, raw)
                    : new NfseResult(false, $"Serviço indisponível — HTTP {(int)response.StatusCode}", "108", null, null, null, null, null, null, raw);
            }
            catch (HttpRequestException httpEx)
            { return new NfseResult(false, "Sem conexão com o Emissor Nacional: " + httpEx.Message, "ERRO_CONN"); }
            catch (Exception ex) { return new NfseResult(false, "Erro ao verificar status: " + ex.Message, "ERRO_LOCAL"); }
        }

        // ─────────────────────────────────────────────────────────────────────
        // INFRA
        // ─────────────────────────────────────────────────────────────────────
        private static HttpClient BuildHttpClient(Empresa empresa)
        {
            // The handler limits the TLS versions it negotiates to 1.2 and 1.3.
            var handler = new HttpClientHandler
            {
                SslProtocols = SslProtocols.Tls12 | SslProtocols.Tls13
            };

            // Without a configured certificate the client is still built but carries no client
            // certificate. Only EmitirAsync refuses earlier in that case.
            if (CertificadoService.TemCertificadoConfigurado(empresa))
            {
                try
                {
                    var cert = CertificadoService.ObterCertificado(empresa);
                    handler.ClientCertificates.Add(cert);
                }
                catch (Exception certEx)
                { throw new InvalidOperationException($"Erro ao carregar certificado digital: {certEx.Message}. Verifique a configuração em Cadastros → Empresa → aba Fiscal/NF-e.", certEx); }
            }

            // Callers dispose this client with using, and the client also disposes the handler it
            // was built with. No connection is reused between calls.
            return new HttpClient(handler)
            {
                Timeout = _timeout,
                DefaultRequestHeaders =
                {
                    { "Accept",     "application/json" },
                    { "User-Agent", "ERP.Virtual/1.0 NFS-eNacional" }
                }
            };
        }

        private static NfseResult ParseRespostaJson(string json)
        {
            try
            {
                using var doc = System.Text.Json.JsonDocument.Parse(json);
                var root = doc.RootElement;

                // Str tries the keys in order and returns the first one whose value is a JSON
                // string. Numbers or objects under a key are skipped. For example,
                // {"nNFSe":5,"numero":"12"} yields "12".
                string Str(params string[] keys) => keys.Select(k => {
                    if (root.TryGetProperty(k, out var el) && el.ValueKind == System.Text.Json.JsonValueKind.String)
                        return el.GetString();
                    return null;
                }).FirstOrDefault(v => v != null);

                string numero = Str("nNFSe", "numeroNFSe", "numero");
                string chave = Str("chNFSe", "chaveAcesso");
                string codVer = Str("nVerif", "codigoVerificacao");
                string xmlB64 = Str("xmlNFSe", "xmlNfse");
                string qrCode = Str("urlQrCode", "qrCode");
                string linkNfse = Str("urlNFSe", "linkNFSe", "url");
                // When the reply has no status or message, success defaults to code "100" and a
                // standard authorization message.
                string statusC = Str("cStat", "codigoStatus") ?? "100";
                string motivoC = Str("xMotivo", "mensagem", "descricao") ?? "NFS-e autorizada com sucesso.";

                // A value that does not start with "<" after trimming is treated as Base64 and
                // decoded as UTF-8 text. If decoding fails, the original string is kept.
                if (!string.IsNullOrWhiteSpace(xmlB64) && !xmlB64.TrimStart().StartsWith("<"))
                {
                    try { xmlB64 = System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(xmlB64)); }
                    catch { }
                }

                return new NfseResult(true, motivoC, statusC, numero, chave, codVer, xmlB64, qrCode, linkNfse, json);
            }
            catch
            {
                // If the body is not valid JSON, or its root is not an object, the result is still
                // reported as success with code "100" and only the raw body.
                return new NfseResult(true, "Autorizada — parse parcial do retorno.", "100", null, null, null, null, null, null, json);
            }
        }

        private static (string msg, string code) ParseErroJson(string raw, int httpStatus)
        {
            // An empty body gives a message built from the status, for example "Erro HTTP 503 sem
            // corpo de resposta." with code "503".
            if (string.IsNullOrWhiteSpace(raw))
                return ($"Erro HTTP {httpStatus} sem corpo de resposta.", httpStatus.ToString());
            try
            {
                using var doc = System.Text.Json.JsonDocument.Parse(raw);
                var root = doc.RootElement;
                string Str(params string[] keys) => keys.Select(k => {
                    if (root.TryGetProperty(k, out var el) && el.ValueKind == System.Text.Json.JsonValueKind.String)
                        return el.GetString();
                    return null;
                }).FirstOrDefault(v => v != null);
                // When none of these keys holds a string, the whole raw body becomes the message
                // and the HTTP status becomes the code.
                string msg = Str("xMotivo", "mensagem", "message", "error", "detail") ?? raw;
                string code = Str("cStat", "codigo", "code") ?? httpStatus.ToString();
                return (msg, code);
            }
            catch { return (raw.Length > 300 ? raw[..300] : raw, httpStatus.ToString()); }
        }

        /// <summary>
        /// A null setting counts as "2". Any value other than "1", including an empty string,
        /// selects homologation, so production needs exactly "1".
        /// </summary>
        private static bool IsHomologacao(Empresa empresa)
            => (empresa.AmbienteNfe ?? "2") != "1";
    }
}
