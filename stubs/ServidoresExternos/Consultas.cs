// Stands in for the public lookups the ERP calls: CNPJ on BrasilAPI (brasilapi.com.br/api/cnpj/v1) and on
// CNPJ.ws (publica.cnpj.ws/cnpj), CEP on ViaCEP (viacep.com.br/ws/{cep}/json/) and on BrasilAPI
// (/api/cep/v1), NCM on BrasilAPI (/api/ncm/v1?search=). Records come from consultas.json in the data folder
// (CNPJ in BrasilAPI's shape, CEP in ViaCEP's; an optional "fontes" list limits which services know a record);
// an invalid or unknown code is answered as each real service answers it.
using System.Globalization;
using System.Text.Json.Nodes;

namespace ServidoresExternos;

public sealed class Consultas
{
    private readonly JsonArray _cnpj, _cep, _ncm;

    /// <summary>
    /// Only the records in this file exist here: a CNPJ or CEP that is valid but not in it gets the
    /// not-found reply, where the real services answer from their full registries. A missing file
    /// leaves all three lists empty.
    /// </summary>
    public Consultas(string arquivo)
    {
        var dados = File.Exists(arquivo) ? JsonNode.Parse(File.ReadAllText(arquivo))!.AsObject() : new JsonObject();
        _cnpj = dados["cnpj"]?.AsArray() ?? [];
        _cep = dados["cep"]?.AsArray() ?? [];
        _ncm = dados["ncm"]?.AsArray() ?? [];
    }

    public void Mapear(WebApplication app)
    {
        app.MapGet("/api/cnpj/v1/{cnpj}", (string cnpj) =>
            !Documentos.CpfCnpjValido(Digitos(cnpj)) || Digitos(cnpj).Length != 14
                ? Results.Json(new { message = $"CNPJ {cnpj} inválido.", type = "bad_request", name = "BadRequestError" }, statusCode: 400)
            : Registro(_cnpj, "cnpj", Digitos(cnpj), "brasilapi") is { } r ? Results.Json(r)
            : Results.Json(new { message = $"CNPJ {Digitos(cnpj)} não encontrado.", type = "not_found", name = "NotFoundError" }, statusCode: 404))
            .RequireHost("brasilapi.com.br");

        // No request limit is applied here, unlike the public CNPJ.ws API, which limits how many
        // lookups a client may make per minute.
        app.MapGet("/cnpj/{cnpj}", (string cnpj) =>
            !Documentos.CpfCnpjValido(Digitos(cnpj)) || Digitos(cnpj).Length != 14
                ? Results.Json(new { status = 400, titulo = "Requisição inválida", detalhes = "CNPJ inválido", validacao = Array.Empty<object>() }, statusCode: 400)
            : Registro(_cnpj, "cnpj", Digitos(cnpj), "cnpjws") is { } r ? Results.Json(ComoCnpjWs(r))
            : Results.Json(new { status = 404, titulo = "Não Encontrado", detalhes = "CNPJ não encontrado", validacao = Array.Empty<object>() }, statusCode: 404))
            .RequireHost("publica.cnpj.ws");

        app.MapGet("/ws/{cep}/json", (string cep) =>
            cep.Length != 8 || !cep.All(char.IsAsciiDigit)
                ? Results.Content("<h2>Bad Request (400)</h2>", "text/html; charset=utf-8", statusCode: 400)
            : Results.Json((JsonNode?)Registro(_cep, "cep", cep, "viacep") ?? new JsonObject { ["erro"] = "true" }))
            .RequireHost("viacep.com.br");

        // The service field of the reply is always viacep here, whereas the real API names
        // whichever CEP provider answered.
        app.MapGet("/api/cep/v1/{cep}", (string cep) =>
            Digitos(cep).Length != 8
                ? Results.Json(new { name = "CepPromiseError", message = "CEP deve conter exatamente 8 caracteres.", type = "validation_error", errors = Array.Empty<object>() }, statusCode: 400)
            : Registro(_cep, "cep", Digitos(cep), "brasilapi") is { } r
                ? Results.Json(new { cep = Digitos(cep), state = (string?)r["uf"], city = (string?)r["localidade"],
                                     neighborhood = (string?)r["bairro"], street = (string?)r["logradouro"], service = "viacep" })
            : Results.Json(new { name = "CepPromiseError", message = "Todos os serviços de CEP retornaram erro.", type = "service_error", errors = Array.Empty<object>() }, statusCode: 404))
            .RequireHost("brasilapi.com.br");

        app.MapGet("/api/ncm/v1", (string? search) =>
        {
            var termo = (search ?? "").Trim();
            var digitos = termo.Replace(".", "");
            return Results.Json(new JsonArray(_ncm.Where(n => termo.Length == 0
                    || Digitos((string?)n!["codigo"] ?? "").Contains(digitos)
                    || CultureInfo.InvariantCulture.CompareInfo.IndexOf((string?)n["descricao"] ?? "", termo,
                           CompareOptions.IgnoreCase | CompareOptions.IgnoreNonSpace) >= 0)
                .Select(n => n!.DeepClone()).ToArray()));
        }).RequireHost("brasilapi.com.br");
    }

    /// <summary>The record whose code has these digits, if the given service knows it; "fontes" is left out.</summary>
    private static JsonObject? Registro(JsonArray lista, string campo, string digitos, string fonte)
    {
        var r = lista.OfType<JsonObject>().FirstOrDefault(o => Digitos((string?)o[campo] ?? "") == digitos
            && (o["fontes"] is not JsonArray f || f.Any(x => (string?)x == fonte)));
        if (r == null) return null;
        var copia = r.DeepClone().AsObject();
        copia.Remove("fontes");
        return copia;
    }

    /// <summary>The same company in CNPJ.ws's nested shape.</summary>
    private static JsonObject ComoCnpjWs(JsonObject r)
    {
        string? S(string k) => r[k]?.ToString();
        var ibge = S("codigo_municipio_ibge") ?? "";
        var telefone = Digitos(S("ddd_telefone_1") ?? "");
        var sim = (string k) => r[k]?.GetValue<bool>() == true ? "Sim" : "Não";
        // Only these fields are built. The real CNPJ.ws reply also carries partners, state
        // registrations and secondary activities, which a caller will not find here.
        return new JsonObject
        {
            ["razao_social"] = S("razao_social"),
            ["capital_social"] = ((decimal?)r["capital_social"] ?? 0).ToString("F2", CultureInfo.InvariantCulture),
            ["porte"] = new JsonObject { ["descricao"] = S("porte") },
            ["natureza_juridica"] = new JsonObject { ["descricao"] = S("natureza_juridica") },
            ["simples"] = new JsonObject { ["simples"] = sim("opcao_pelo_simples"), ["mei"] = sim("opcao_pelo_mei") },
            ["estabelecimento"] = new JsonObject
            {
                ["cnpj"] = S("cnpj"),
                ["nome_fantasia"] = S("nome_fantasia"),
                ["situacao_cadastral"] = S("descricao_situacao_cadastral"),
                ["data_inicio_atividade"] = S("data_inicio_atividade"),
                ["tipo_logradouro"] = S("descricao_tipo_de_logradouro"),
                ["logradouro"] = S("logradouro"),
                ["numero"] = S("numero"),
                ["complemento"] = S("complemento"),
                ["bairro"] = S("bairro"),
                ["cep"] = S("cep"),
                ["ddd1"] = telefone.Length >= 10 ? telefone[..2] : null,
                ["telefone1"] = telefone.Length >= 10 ? telefone[2..] : null,
                ["email"] = S("email"),
                ["atividade_principal"] = new JsonObject { ["id"] = S("cnae_fiscal"), ["descricao"] = S("cnae_fiscal_descricao") },
                ["estado"] = new JsonObject { ["sigla"] = S("uf"), ["ibge_id"] = ibge.Length >= 2 ? int.Parse(ibge[..2]) : null },
                ["cidade"] = new JsonObject { ["nome"] = S("municipio"), ["ibge_id"] = ibge.Length > 0 ? int.Parse(ibge) : null },
            },
        };
    }

    private static string Digitos(string s) => new(s.Where(char.IsAsciiDigit).ToArray());
}
