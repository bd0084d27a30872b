/*
 * Looks up a CNPJ on two public web services and maps whichever one answers successfully into a
 * single CnpjResult. ConsultarAsync reduces the input to digits and rejects anything that is not
 * 14 digits without making a network call. It then tries BrasilAPI and falls back to CNPJ.ws only
 * when the first attempt fails. Each provider method turns HTTP errors, timeouts and exceptions
 * into a failed result instead of throwing, so callers inspect Sucesso and MensagemErro. The
 * shared HttpClient and JSON options are built once in the static constructor, private mapping
 * classes mirror each provider's JSON, and helpers format CEP, phone and complement text.
 */
using System;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using System.Globalization;

namespace ERP.Virtual.Services
{
    public class CnpjService
    {
        /// <summary>
        /// One client and one set of options are shared by every call to both providers. They are
        /// created once in the static constructor and never changed afterwards.
        /// </summary>
        private static readonly HttpClient _httpClient;
        private static readonly JsonSerializerOptions _jsonOptions;

        static CnpjService()
        {
            // The 15-second limit applies to each request separately, so a lookup that falls back
            // to the second provider can take up to about 30 seconds. When the limit is hit,
            // HttpClient throws TaskCanceledException, which both provider methods catch.
            _httpClient = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
            _httpClient.DefaultRequestHeaders.Add("User-Agent", "VirtualERP/1.0");
            _httpClient.DefaultRequestHeaders.Add("Accept", "application/json");

            // Case-insensitive matching tolerates differences in property casing, and
            // AllowReadingFromString lets numeric fields such as codigo_municipio_ibge,
            // cnae_fiscal or capital_social parse even when the service sends them as quoted
            // strings.
            _jsonOptions = new JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true,
                NumberHandling = JsonNumberHandling.AllowReadingFromString
            };
        }

        /// <summary>
        /// Formatting in the input is ignored: "12.345.678/0001-90" becomes "12345678000190", which
        /// has 14 digits and is queried. Null, blank or wrong-length input returns a failed result
        /// at once. Only when both providers fail does the result carry both error messages, one
        /// per line, so the caller can see why each failed.
        /// </summary>
        public static async Task<CnpjResult> ConsultarAsync(string cnpj)
        {
            cnpj = LimparCnpj(cnpj);
            if (string.IsNullOrWhiteSpace(cnpj) || cnpj.Length != 14)
                return new CnpjResult { Sucesso = false, MensagemErro = "CNPJ deve conter 14 dígitos." };

            // 1a tentativa: BrasilAPI
            var resultado = await ConsultarBrasilApiAsync(cnpj);
            // The fallback runs only when BrasilAPI reports failure. A successful BrasilAPI result
            // is returned without contacting CNPJ.ws.
            if (resultado.Sucesso) return resultado;

            // 2a tentativa: CNPJ.ws
            var resultado2 = await ConsultarCnpjWsAsync(cnpj);
            if (resultado2.Sucesso) return resultado2;

            return new CnpjResult { Sucesso = false, MensagemErro = $"Nenhuma API retornou dados.\nBrasilAPI: {resultado.MensagemErro}\nCNPJ.ws: {resultado2.MensagemErro}" };
        }

        /// <summary>
        /// A non-success status, a null deserialisation, a timeout or any other exception all
        /// become Sucesso = false with a message. Nothing propagates to ConsultarAsync.
        /// </summary>
        private static async Task<CnpjResult> ConsultarBrasilApiAsync(string cnpj)
        {
            try
            {
                var url = $"https://brasilapi.com.br/api/cnpj/v1/{cnpj}";
                var response = await _httpClient.GetAsync(url);

                if (!response.IsSuccessStatusCode)
                    return new CnpjResult { Sucesso = false, MensagemErro = $"HTTP {(int)response.StatusCode} ({response.ReasonPhrase})" };

                var json = await response.Content.ReadAsStringAsync();
                // BrasilAPI returns a flat object, so every field is read directly from
                // BrasilApiResponse. CNPJ.ws instead nests most fields under estabelecimento.
                var r = JsonSerializer.Deserialize<BrasilApiResponse>(json, _jsonOptions);

                if (r == null)
                    return new CnpjResult { Sucesso = false, MensagemErro = "Resposta vazia." };

                // BrasilAPI gives the area code and number in one string, so they are split before
                // formatting. The CNPJ.ws path receives them as separate fields.
                var telefone = FormatarTelefoneBrasilApi(r.DddTelefone1);

                return new CnpjResult
                {
                    Sucesso = true,
                    FonteApi = "BrasilAPI",
                    Cnpj = r.Cnpj ?? cnpj,
                    RazaoSocial = (r.RazaoSocial ?? "").Trim(),
                    NomeFantasia = (r.NomeFantasia ?? "").Trim(),
                    Cep = FormatarCep(r.Cep),
                    TipoLogradouro = (r.DescricaoTipoDeLogradouro ?? "").Trim(),
                    Logradouro = (r.Logradouro ?? "").Trim(),
                    Numero = (r.Numero ?? "").Trim(),
                    Complemento = (r.Complemento ?? "").Trim(),
                    Bairro = (r.Bairro ?? "").Trim(),
                    Cidade = (r.Municipio ?? "").Trim(),
                    Uf = (r.Uf ?? "").Trim().ToUpper(),
                    CodigoIbge = r.CodigoMunicipioIbge?.ToString() ?? "",
                    Telefone = telefone,
                    Email = (r.Email ?? "").Trim().ToLower(),
                    CnaePrincipal = r.CnaeFiscal?.ToString() ?? "",
                    CnaeDescricao = (r.CnaeFiscalDescricao ?? "").Trim(),
                    NaturezaJuridica = (r.NaturezaJuridica ?? "").Trim(),
                    Porte = (r.Porte ?? "").Trim(),
                    SituacaoCadastral = r.DescricaoSituacaoCadastral ?? "",
                    DataAbertura = r.DataInicioAtividade ?? "",
                    OptanteSimples = r.OpcaoPeloSimples == true,
                    OptanteMei = r.OpcaoPeloMei == true,
                    CapitalSocial = r.CapitalSocial ?? 0
                };
            }
            catch (TaskCanceledException)
            {
                // A timeout surfaces as TaskCanceledException. Catching it before the general
                // handler gives the caller a fixed timeout message instead of the exception text.
                return new CnpjResult { Sucesso = false, MensagemErro = "Timeout na consulta." };
            }
            catch (Exception ex)
            {
                return new CnpjResult { Sucesso = false, MensagemErro = ex.Message };
            }
        }

        /// <summary>
        /// Follows the same failure contract as the BrasilAPI method, with one extra status check.
        /// The response is read from a nested shape: company-level data at the root, and address,
        /// contact and activity data under estabelecimento.
        /// </summary>
        private static async Task<CnpjResult> ConsultarCnpjWsAsync(string cnpj)
        {
            try
            {
                var url = $"https://publica.cnpj.ws/cnpj/{cnpj}";
                var response = await _httpClient.GetAsync(url);

                // HTTP 429 is checked before the generic status test so the caller gets a message
                // telling them to wait instead of a bare status code.
                if (response.StatusCode == System.Net.HttpStatusCode.TooManyRequests)
                    return new CnpjResult { Sucesso = false, MensagemErro = "Limite de consultas atingido (3/min). Aguarde." };

                if (!response.IsSuccessStatusCode)
                    return new CnpjResult { Sucesso = false, MensagemErro = $"HTTP {(int)response.StatusCode} ({response.ReasonPhrase})" };

                var json = await response.Content.ReadAsStringAsync();
                var r = JsonSerializer.Deserialize<CnpjWsResponse>(json, _jsonOptions);

                // A body that deserialises to null, or one without an estabelecimento object,
                // counts as empty, because almost every mapped field comes from that object.
                if (r?.Estabelecimento == null)
                    return new CnpjResult { Sucesso = false, MensagemErro = "Resposta vazia." };

                var est = r.Estabelecimento;
                var telefone = "";
                // A phone is built only when both the area code and the number are present.
                // Otherwise Telefone stays an empty string.
                if (!string.IsNullOrWhiteSpace(est.Ddd1) && !string.IsNullOrWhiteSpace(est.Telefone1))
                    telefone = FormatarTelefone(est.Ddd1, est.Telefone1);

                // The Simples and MEI flags are true only when the text equals "sim" ignoring
                // case. Capital is parsed with the invariant culture, so "1000.00" gives 1000.00,
                // and unparsable or missing text gives 0.
                return new CnpjResult
                {
                    Sucesso = true,
                    FonteApi = "CNPJ.ws",
                    Cnpj = est.Cnpj ?? cnpj,
                    RazaoSocial = (r.RazaoSocial ?? "").Trim(),
                    NomeFantasia = (est.NomeFantasia ?? "").Trim(),
                    Cep = FormatarCep(est.Cep),
                    TipoLogradouro = (est.TipoLogradouro ?? "").Trim(),
                    Logradouro = (est.Logradouro ?? "").Trim(),
                    Numero = (est.Numero ?? "").Trim(),
                    Complemento = LimparComplemento(est.Complemento),
                    Bairro = (est.Bairro ?? "").Trim(),
                    Cidade = est.Cidade?.Nome ?? "",
                    Uf = est.Estado?.Sigla ?? "",
                    CodigoIbge = est.Cidade?.IbgeId?.ToString() ?? "",
                    Telefone = telefone,
                    Email = (est.Email ?? "").Trim().ToLower(),
                    CnaePrincipal = est.AtividadePrincipal?.Id ?? "",
                    CnaeDescricao = est.AtividadePrincipal?.Descricao ?? "",
                    NaturezaJuridica = r.NaturezaJuridica?.Descricao ?? "",
                    Porte = r.Porte?.Descricao ?? "",
                    SituacaoCadastral = est.SituacaoCadastral ?? "",
                    DataAbertura = est.DataInicioAtividade ?? "",
                    OptanteSimples = r.Simples?.Simples?.ToLower() == "sim",
                    OptanteMei = r.Simples?.Mei?.ToLower() == "sim",
                    CapitalSocial = decimal.TryParse(r.CapitalSocial, NumberStyles.Any, CultureInfo.InvariantCulture, out var cs) ? cs : 0
                };
            }
            catch (TaskCanceledException)
            {
                return new CnpjResult { Sucesso = false, MensagemErro = "Timeout na consulta." };
            }
            catch (Exception ex)
            {
                return new CnpjResult { Sucesso = false, MensagemErro = ex.Message };
            }
        }

        /// <summary>
        /// Keeps only characters for which char.IsDigit is true and drops everything else. Null or
        /// blank input gives "". The CEP and phone helpers reuse it for the same digit-only
        /// cleanup.
        /// </summary>
        private static string LimparCnpj(string cnpj)
        {
            if (string.IsNullOrWhiteSpace(cnpj)) return "";
            var sb = new StringBuilder();
            foreach (var c in cnpj) { if (char.IsDigit(c)) sb.Append(c); }
            return sb.ToString();
        }

        private static string FormatarCep(string cep)
        {
            if (string.IsNullOrWhiteSpace(cep)) return "";
            var limpo = LimparCnpj(cep);
            // Only exactly 8 digits get the hyphen, so "12345678" becomes "12345-678". Any other
            // length is returned as bare digits, and a digit-free value becomes "".
            return limpo.Length == 8 ? $"{limpo[..5]}-{limpo[5..]}" : limpo;
        }

        private static string FormatarTelefoneBrasilApi(string? dddTelefone)
        {
            if (string.IsNullOrWhiteSpace(dddTelefone)) return "";
            var limpo = LimparCnpj(dddTelefone);
            // With fewer than 10 digits, there is not enough for a 2-digit area code plus an
            // 8-digit number, so the digits are returned without formatting. For example,
            // "1133334444" splits into "11" and "33334444".
            if (limpo.Length < 10) return limpo;

            var ddd = limpo[..2];
            var numero = limpo[2..];
            return FormatarTelefone(ddd, numero);
        }

        /// <summary>
        /// The area code is inserted as given, without cleanup. A 9-digit number "987654321" gives
        /// "(11) 98765-4321", an 8-digit number "33334444" gives "(11) 3333-4444", and any other
        /// length gives "(11) " followed by the digits.
        /// </summary>
        private static string FormatarTelefone(string? ddd, string numero)
        {
            var limpo = LimparCnpj(numero);
            return limpo.Length switch
            {
                9 => $"({ddd}) {limpo[..5]}-{limpo[5..]}",
                8 => $"({ddd}) {limpo[..4]}-{limpo[4..]}",
                _ => $"({ddd}) {limpo}"
            };
        }

        private static string LimparComplemento(string? complemento)
        {
            // The value is trimmed, and any run of two or more whitespace characters becomes one
            // space, so "SALA  2   B" becomes "SALA 2 B". Null or blank input gives "".
            if (string.IsNullOrWhiteSpace(complemento)) return "";
            // Remove múltiplos espaços
            return System.Text.RegularExpressions.Regex.Replace(complemento.Trim(), @"\s{2,}", " ");
        }

        // ── Classes de mapeamento ──────────────────────────────────

        private class BrasilApiResponse
        {
            /// <summary>
            /// Each property maps one snake_case key of the BrasilAPI JSON. Any key that is absent
            /// stays null, and the mapping replaces it with "" or a default.
            /// </summary>
            [JsonPropertyName("cnpj")] public string? Cnpj { get; set; }
            [JsonPropertyName("razao_social")] public string? RazaoSocial { get; set; }
            [JsonPropertyName("nome_fantasia")] public string? NomeFantasia { get; set; }
            [JsonPropertyName("cep")] public string? Cep { get; set; }
            [JsonPropertyName("descricao_tipo_de_logradouro")] public string? DescricaoTipoDeLogradouro { get; set; }
            [JsonPropertyName("logradouro")] public string? Logradouro { get; set; }
            [JsonPropertyName("numero")] public string? Numero { get; set; }
            [JsonPropertyName("complemento")] public string? Complemento { get; set; }
            [JsonPropertyName("bairro")] public string? Bairro { get; set; }
            [JsonPropertyName("municipio")] public string? Municipio { get; set; }
            [JsonPropertyName("uf")] public string? Uf { get; set; }
            [JsonPropertyName("codigo_municipio_ibge")] public int? CodigoMunicipioIbge { get; set; }
            [JsonPropertyName("ddd_telefone_1")] public string? DddTelefone1 { get; set; }
            [JsonPropertyName("email")] public string? Email { get; set; }
            [JsonPropertyName("cnae_fiscal")] public int? CnaeFiscal { get; set; }
            [JsonPropertyName("cnae_fiscal_descricao")] public string? CnaeFiscalDescricao { get; set; }
            [JsonPropertyName("natureza_juridica")] public string? NaturezaJuridica { get; set; }
            [JsonPropertyName("porte")] public string? Porte { get; set; }
            [JsonPropertyName("descricao_situacao_cadastral")] public string? DescricaoSituacaoCadastral { get; set; }
            [JsonPropertyName("data_inicio_atividade")] public string? DataInicioAtividade { get; set; }
            /// <summary>
            /// The option fields are nullable and are read as false when null or absent.
            /// CapitalSocial is read as 0 when null or absent.
            /// </summary>
            [JsonPropertyName("opcao_pelo_simples")] public bool? OpcaoPeloSimples { get; set; }
            [JsonPropertyName("opcao_pelo_mei")] public bool? OpcaoPeloMei { get; set; }
            /// <summary>
            /// A decimal here, unlike the CNPJ.ws capital field, which arrives as text and is
            /// parsed during mapping.
            /// </summary>
            [JsonPropertyName("capital_social")] public decimal? CapitalSocial { get; set; }
        }

        /// <summary>
        /// Root of the CNPJ.ws payload. Only the company name and capital are plain values here;
        /// size, legal nature and tax regime arrive as nested objects.
        /// </summary>
        private class CnpjWsResponse
        {
            [JsonPropertyName("razao_social")] public string? RazaoSocial { get; set; }
            /// <summary>
            /// Kept as a string and converted with decimal.TryParse in the mapping, so a malformed
            /// value becomes 0 instead of failing the whole deserialisation.
            /// </summary>
            [JsonPropertyName("capital_social")] public string? CapitalSocial { get; set; }
            [JsonPropertyName("porte")] public CnpjWsItem? Porte { get; set; }
            [JsonPropertyName("natureza_juridica")] public CnpjWsItem? NaturezaJuridica { get; set; }
            [JsonPropertyName("simples")] public CnpjWsSimples? Simples { get; set; }
            [JsonPropertyName("estabelecimento")] public CnpjWsEstabelecimento? Estabelecimento { get; set; }
        }

        /// <summary>
        /// Shared shape for the porte and natureza_juridica objects. Only Descricao is copied into
        /// the result.
        /// </summary>
        private class CnpjWsItem
        {
            [JsonPropertyName("id")] public string? Id { get; set; }
            [JsonPropertyName("descricao")] public string? Descricao { get; set; }
        }

        /// <summary>
        /// Both flags come as text and are compared against "sim" during mapping, not read as
        /// booleans.
        /// </summary>
        private class CnpjWsSimples
        {
            [JsonPropertyName("simples")] public string? Simples { get; set; }
            [JsonPropertyName("mei")] public string? Mei { get; set; }
        }

        /// <summary>
        /// Holds the address, contact, status and activity data that the CNPJ.ws mapping reads.
        /// Without this object the lookup is treated as an empty response.
        /// </summary>
        private class CnpjWsEstabelecimento
        {
            [JsonPropertyName("cnpj")] public string? Cnpj { get; set; }
            [JsonPropertyName("nome_fantasia")] public string? NomeFantasia { get; set; }
            [JsonPropertyName("situacao_cadastral")] public string? SituacaoCadastral { get; set; }
            [JsonPropertyName("data_inicio_atividade")] public string? DataInicioAtividade { get; set; }
            [JsonPropertyName("tipo_logradouro")] public string? TipoLogradouro { get; set; }
            [JsonPropertyName("logradouro")] public string? Logradouro { get; set; }
            [JsonPropertyName("numero")] public string? Numero { get; set; }
            [JsonPropertyName("complemento")] public string? Complemento { get; set; }
            [JsonPropertyName("bairro")] public string? Bairro { get; set; }
            [JsonPropertyName("cep")] public string? Cep { get; set; }
            [JsonPropertyName("ddd1")] public string? Ddd1 { get; set; }
            [JsonPropertyName("telefone1")] public string? Telefone1 { get; set; }
            [JsonPropertyName("email")] public string? Email { get; set; }
            [JsonPropertyName("atividade_principal")] public CnpjWsAtividade? AtividadePrincipal { get; set; }
            [JsonPropertyName("estado")] public CnpjWsEstado? Estado { get; set; }
            [JsonPropertyName("cidade")] public CnpjWsCidade? Cidade { get; set; }
        }

        private class CnpjWsAtividade
        {
            [JsonPropertyName("id")] public string? Id { get; set; }
            [JsonPropertyName("descricao")] public string? Descricao { get; set; }
        }

        private class CnpjWsEstado
        {
            [JsonPropertyName("sigla")] public string? Sigla { get; set; }
            [JsonPropertyName("ibge_id")] public int? IbgeId { get; set; }
        }

        /// <summary>
        /// City name and IBGE code both come from this object. The state's IbgeId is deserialised
        /// but not used in the mapping.
        /// </summary>
        private class CnpjWsCidade
        {
            [JsonPropertyName("nome")] public string? Nome { get; set; }
            [JsonPropertyName("ibge_id")] public int? IbgeId { get; set; }
        }
    }
}
