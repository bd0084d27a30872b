using System.IO;
using System.Xml;
using System.Xml.Schema;
using ERP.Virtual.Helpers;

namespace ERP.Virtual.Services.Fiscal;

/// <summary>
/// Valida um XML de NF-e contra os schemas XSD oficiais da SEFAZ (versão 4.00) fornecidos
/// na pasta <see cref="AppFolders.NFeSchemas"/>. Carrega o set lazy na primeira chamada,
/// para não recompilar os schemas a cada validação.
/// </summary>
/// <remarks>
/// Se a pasta não contiver XSDs, retorna <see cref="ValidacaoXsdResult"/> com <c>PularValidacao=true</c>
/// — quem chama decide o que fazer (tipicamente: loga aviso e segue).
/// </remarks>
public class NfeValidacaoService : INfeValidacaoService
{
    private readonly object _lock = new();
    private XmlSchemaSet? _schemaSet;
    private string? _erroCarga;
    private bool _carregado;

    /// <summary>
    /// Candidatos ordenados para a schema principal (raiz). O primeiro arquivo existente na pasta
    /// de schemas é usado como âncora; os demais XSDs são resolvidos a partir dele.
    /// </summary>
    private static readonly string[] _candidatosSchema = new[]
    {
        "nfe_v4.00.xsd",
        "leiauteNFe_v4.00.xsd",
        "enviNFe_v4.00.xsd",
    };

    /// <summary>Descarta o cache e força recarga dos XSDs na próxima validação.</summary>
    public void RecarregarSchemas()
    {
        lock (_lock)
        {
            _schemaSet = null;
            _erroCarga = null;
            _carregado = false;
        }
    }

    private XmlSchemaSet? ObterSchemas()
    {
        lock (_lock)
        {
            if (_carregado) return _schemaSet;
            // Set before loading so a failed or empty load is not retried on every call; only
            // RecarregarSchemas clears it, and until then null is returned with the cached
            // _erroCarga.
            _carregado = true;

            try
            {
                var dir = AppFolders.NFeSchemas;
                if (!Directory.Exists(dir) || !Directory.GetFiles(dir, "*.xsd").Any())
                {
                    _erroCarga = $"Pasta de schemas vazia ou inexistente: {dir}";
                    return null;
                }

                string? schemaPrincipal = null;
                // Order matters: the first existing candidate becomes the anchor, so nfe_v4.00.xsd
                // wins over the layout and envi files when several exist.
                foreach (var nome in _candidatosSchema)
                {
                    var p = Path.Combine(dir, nome);
                    if (File.Exists(p)) { schemaPrincipal = p; break; }
                }
                if (schemaPrincipal == null)
                {
                    _erroCarga = "Schema raiz não encontrado (esperado: nfe_v4.00.xsd ou leiauteNFe_v4.00.xsd).";
                    return null;
                }

                var xmlResolver = new LocalSchemaResolver(dir);
                var set = new XmlSchemaSet { XmlResolver = xmlResolver };
                set.Add("http://www.portalfiscal.inf.br/nfe", schemaPrincipal);
                // Compile surfaces broken imports here, inside the catch, so bad schemas become a
                // load error instead of failing during validation.
                set.Compile();
                _schemaSet = set;
            }
            catch (Exception ex)
            {
                _erroCarga = $"Erro ao carregar schemas XSD: {ex.Message}";
                _schemaSet = null;
            }

            return _schemaSet;
        }
    }

    public ValidacaoXsdResult Validar(string xmlNfe)
    {
        var set = ObterSchemas();
        // Missing or unloadable schemas yield valid=true with PularValidacao semantics and the
        // load error as the reason, so callers must check the skip flag rather than trusting
        // validity.
        if (set == null)
            return new ValidacaoXsdResult(true, Array.Empty<string>(), _erroCarga);

        var todos = new List<string>();
        int nErros = 0;

        var settings = new XmlReaderSettings
        {
            ValidationType = ValidationType.Schema,
            Schemas = set,
            ValidationFlags = XmlSchemaValidationFlags.ProcessInlineSchema
                              | XmlSchemaValidationFlags.ReportValidationWarnings,
        };

        settings.ValidationEventHandler += (_, e) =>
        {
            // Line and column fall back to 0 when the event carries no exception.
            var linha = e.Exception?.LineNumber ?? 0;
            var col = e.Exception?.LinePosition ?? 0;
            if (e.Severity == XmlSeverityType.Error)
            {
                // Counted inside the handler because with a handler attached, schema errors are
                // reported as events instead of exceptions; only malformed XML still throws as
                // XmlException.
                nErros++;
                todos.Add($"Erro (linha {linha}, col {col}): {e.Message}");
            }
            else
            {
                todos.Add($"Aviso (linha {linha}, col {col}): {e.Message}");
            }
        };

        try
        {
            // The signed NFe comes without its xmlns (NfeXmlBuilder drops it for the envelope), so
            // the NF-e namespace is the reader's default; otherwise no element matches the schema.
            var nsm = new XmlNamespaceManager(new NameTable());
            nsm.AddNamespace(string.Empty, "http://www.portalfiscal.inf.br/nfe");
            using var reader = XmlReader.Create(new StringReader(xmlNfe), settings, new XmlParserContext(null, nsm, null, XmlSpace.None));
            // Validation happens while reading, so the whole document must be consumed or later
            // errors would never be reported.
            while (reader.Read()) { /* percorre o documento inteiro para disparar eventos */ }
        }
        catch (XmlException ex)
        {
            nErros++;
            todos.Add($"Erro (XML malformado, linha {ex.LineNumber}): {ex.Message}");
        }

        // Warnings never make the result invalid; only errors count.
        return new ValidacaoXsdResult(
            nErros == 0,
            todos,
            null
        );
    }

    /// <summary>
    /// Resolve os imports do schema (que referenciam outros .xsd pelo nome relativo) dentro da
    /// pasta local, quando o arquivo existe nela.
    /// </summary>
    private sealed class LocalSchemaResolver : XmlUrlResolver
    {
        private readonly string _schemasDir;
        public LocalSchemaResolver(string schemasDir) { _schemasDir = schemasDir; }

        /// <summary>
        /// Relative names found in the folder become local file URIs; rooted paths, http references
        /// and names absent from the folder fall through to default resolution.
        /// </summary>
        public override Uri? ResolveUri(Uri? baseUri, string? relativeUri)
        {
            if (!string.IsNullOrEmpty(relativeUri) &&
                !Path.IsPathRooted(relativeUri) &&
                !relativeUri.StartsWith("http", StringComparison.OrdinalIgnoreCase))
            {
                var local = Path.Combine(_schemasDir, relativeUri);
                if (File.Exists(local))
                    return new Uri(local);
            }
            return base.ResolveUri(baseUri, relativeUri);
        }

        /// <summary>
        /// Maps any absolute URI back to a same-named file in the schema folder by file name alone,
        /// so imports resolved elsewhere still load locally; only when no such file exists does the
        /// base resolver fetch it.
        /// </summary>
        public override object GetEntity(Uri absoluteUri, string? role, Type? ofObjectToReturn)
        {
            var nome = Path.GetFileName(absoluteUri.LocalPath);
            var local = Path.Combine(_schemasDir, nome);
            if (File.Exists(local))
                return new FileStream(local, FileMode.Open, FileAccess.Read, FileShare.Read);
            return base.GetEntity(absoluteUri, role, ofObjectToReturn);
        }
    }
}
