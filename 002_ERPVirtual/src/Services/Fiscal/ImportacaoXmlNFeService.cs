/*
 * Checks an uploaded NF-e XML and builds a manually sourced DfeDocumento from it without
 * contacting any web service. ParsearXml loads the text and requires an infNFe element. It then
 * derives the 44-character access key and the issuer CNPJ, and fills in the total value and issue
 * date when they are present. Every failure comes back as an unsuccessful ImportacaoXmlResult with
 * a message instead of an exception.
 */
using System.Globalization;
using System.Xml;
using ERP.Virtual.Models.Fiscal;

namespace ERP.Virtual.Services.Fiscal;

/// <summary>
/// On failure only Mensagem is set; on success only Documento is set.
/// </summary>
public record ImportacaoXmlResult(bool Sucesso, string? Mensagem, DfeDocumento? Documento);

public class ImportacaoXmlNFeService : IImportacaoXmlNFeService
{
    public ImportacaoXmlResult ParsearXml(string xmlContent, Guid empresaId)
    {
        if (string.IsNullOrWhiteSpace(xmlContent))
            return new(false, "Arquivo XML vazio.", null);
        try
        {
            var doc = new XmlDocument();
            doc.LoadXml(xmlContent);

            // Detect NFe structure
            var infNFe = doc.GetElementsByTagName("infNFe");
            if (infNFe.Count == 0)
                return new(false, "Não é um XML de NF-e (elemento infNFe não encontrado).", null);

            // The key normally sits in infNFe's Id attribute as "NFe" followed by 44 digits.
            // Removing the prefix cuts a 47-character Id down to 44 characters.
            string chave = infNFe[0]!.Attributes?["Id"]?.Value ?? "";

            // Normalize chave (remove NFe prefix)
            if (chave.StartsWith("NFe"))
                chave = chave[3..];

            // Fallback: chave in chNFe
            if (chave.Length != 44)
            {
                // When the Id is missing or has another length, the text of the first chNFe
                // element is used as the key instead.
                var chNFe = doc.GetElementsByTagName("chNFe");
                if (chNFe.Count > 0)
                    chave = chNFe[0]!.InnerText?.Trim() ?? "";
            }

            // The check is on length only: any 44-character value is accepted as the key.
            if (chave.Length != 44)
                return new(false, "Chave de acesso não encontrada ou inválida (deve ter 44 dígitos).", null);

            string? emitCnpj = Select(doc, "//*[local-name()='emit']/*[local-name()='CNPJ']");
            string? emitNome = Select(doc, "//*[local-name()='emit']/*[local-name()='xNome']");
            // vNF is read under ICMSTot so the invoice total is taken. dEmi is used only when
            // there is no dhEmi element.
            string? valorStr = Select(doc, "//*[local-name()='ICMSTot']/*[local-name()='vNF']");
            string? dhEmi = Select(doc, "//*[local-name()='dhEmi']")
                         ?? Select(doc, "//*[local-name()='dEmi']");

            // The issuer CNPJ is required; the value and the date may be null.
            if (string.IsNullOrEmpty(emitCnpj))
                return new(false, "CNPJ do emitente não encontrado no XML.", null);

            // An imported document has no NSU, is marked completo and manual, stores the original
            // input text as its full XML and is set to autorizada.
            var doc2 = new DfeDocumento
            {
                Id = Guid.NewGuid(),
                EmpresaId = empresaId,
                Nsu = null,
                Chave = chave,
                Tipo = "completo",
                CnpjEmitente = emitCnpj,
                NomeEmitente = emitNome,
                Valor = ParseDecimal(valorStr),
                DataEmissao = ParseData(dhEmi),
                SituacaoNfe = "autorizada",
                SituacaoManifesto = "nenhuma",
                XmlCompleto = xmlContent,
                StatusInterno = "novo",
                Origem = "manual",
                CriadoEm = DateTime.Now
            };

            return new(true, null, doc2);
        }
        catch (XmlException xex)
        {
            // XmlException is caught before the general case so that malformed input gets its own
            // message.
            return new(false, "XML malformado: " + xex.Message, null);
        }
        catch (Exception ex)
        {
            return new(false, "Erro ao processar: " + ex.Message, null);
        }
    }

    private static string? Select(XmlDocument doc, string xpath)
        => doc.SelectSingleNode(xpath)?.InnerText?.Trim();

    private static decimal? ParseDecimal(string? s)
    {
        if (string.IsNullOrEmpty(s)) return null;
        return decimal.TryParse(s, System.Globalization.NumberStyles.Any,
            CultureInfo.InvariantCulture, out var d) ? d : null;
    }

    private static DateTime? ParseData(string? s)
    {
        if (string.IsNullOrEmpty(s)) return null;
        // The date is taken as written in the timestamp's own offset, so late-evening emissions
        // keep their local issue date.
        return DateTimeOffset.TryParse(s, CultureInfo.InvariantCulture,
            DateTimeStyles.None, out var d) ? d.Date : null;
    }
}
