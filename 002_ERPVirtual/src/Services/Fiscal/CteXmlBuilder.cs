/*
 * Builds the model 57 CT-e XML with an XmlWriter and signs it with the company's certificate.
 * BuildAndSign keeps the access key already on the ConhecimentoTransporte or generates one, writes
 * it back to the object, builds the unsigned string and passes it to SignCte. BuildXml writes the
 * CTe root and hands the writer down through WriteInfCte to one private writer per group, in the
 * fixed element order of the layout. Each of those writers emits namespaced leaf elements through
 * W. The infCte Id and several ide fields are cut from the same key string, so the key must be
 * settled before writing starts.
 */
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Xml;

using ERP.Virtual.Models.Cadastros;
using ERP.Virtual.Models.Fiscal;

namespace ERP.Virtual.Services.Fiscal;

/// <summary>
/// Constrói o XML do CT-e 4.0 conforme layout Portal Fiscal.
/// Modelo 57, versão 4.00.
/// </summary>
public static class CteXmlBuilder
{
    /// <summary>
    /// Every element is written in this namespace; being internal, the constant is also visible to
    /// the rest of the assembly.
    /// </summary>
    internal const string NS_CTE    = "http://www.portalfiscal.inf.br/cte";
    /// <summary>
    /// Written as xObs in place of the user's complementary text whenever the environment resolves
    /// to homologation.
    /// </summary>
    private const string XNOME_HOMOLOGACAO = "CT-E EMITIDO EM AMBIENTE DE HOMOLOGACAO - SEM VALOR FISCAL";

    /// <summary>
    /// Constrói e assina o CT-e, retornando o XML assinado como string.
    /// </summary>
    public static string BuildAndSign(ConhecimentoTransporte cte, Empresa empresa)
    {
        // An existing key is kept because GerarChaveAcesso draws a random cCT, so generating again
        // would yield a different key for the same CT-e.
        var chave = !string.IsNullOrWhiteSpace(cte.ChaveAcesso) ? cte.ChaveAcesso : GerarChaveAcesso(cte, empresa);
        // Stored on the entity so the caller holds the same key that appears in the signed XML.
        cte.ChaveAcesso = chave;

        var xml    = BuildXml(cte, empresa, chave);
        var signed = SignCte(xml, empresa, chave);
        return signed;
    }

    /// <summary>
    /// Builds the unsigned XML. A null key generates a fresh one, and the key is written to cte in
    /// either case, replacing any previous value.
    /// </summary>
    public static string BuildXml(ConhecimentoTransporte cte, Empresa empresa, string? chave = null)
    {
        chave ??= GerarChaveAcesso(cte, empresa);
        cte.ChaveAcesso = chave;

        var sb = new StringBuilder();
        // No declaration and no indentation: the result is reparsed by SignCte, and OmitDuplicates
        // keeps redundant namespace declarations out of the output.
        var settings = new XmlWriterSettings
        {
            Encoding        = new UTF8Encoding(false),
            OmitXmlDeclaration = true,
            Indent          = false,
            NamespaceHandling = NamespaceHandling.OmitDuplicates
        };

        using var xml = XmlWriter.Create(sb, settings);

        xml.WriteStartElement("CTe", NS_CTE);
        WriteInfCte(xml, cte, empresa, chave);
        xml.WriteEndElement(); // CTe

        // Flush and Close must run before reading sb, or buffered content may be missing from the
        // returned string.
        xml.Flush();
        xml.Close();

        return sb.ToString();
    }

    // ── Assinatura ────────────────────────────────────────────────────────

    public static string SignCte(string xmlNaoAssinado, Empresa empresa, string chave)
    {
        // The certificate's RSA private key signs the document, and its X.509 data is embedded in
        // KeyInfo.
        var cert = CertificadoService.ObterCertificado(empresa);

        // Whitespace is not preserved, so the digest covers the document as reparsed here, and
        // OuterXml returns that same form.
        var doc = new System.Xml.XmlDocument { PreserveWhitespace = false };
        doc.LoadXml(xmlNaoAssinado);

        var signedXml = new System.Security.Cryptography.Xml.SignedXml(doc);
        signedXml.SigningKey = cert.GetRSAPrivateKey()!;
        // Signature and canonicalization methods are set by URI rather than left to the SignedXml
        // defaults.
        signedXml.SignedInfo!.SignatureMethod = "http://www.w3.org/2000/09/xmldsig#rsa-sha1";
        signedXml.SignedInfo.CanonicalizationMethod = "http://www.w3.org/TR/2001/REC-xml-c14n-20010315";

        // The Id of the element signed, the first child of the root: infCte ("CTe" + key) or, for
        // an event, infEvento ("ID" + tpEvento + key + nSeq).
        var reference = new System.Security.Cryptography.Xml.Reference("#" + ((XmlElement)doc.DocumentElement!.FirstChild!).GetAttribute("Id"));
        // The digest also uses SHA-1, matching the signature method.
        reference.DigestMethod = "http://www.w3.org/2000/09/xmldsig#sha1";
        // Transforms are applied in the order added: enveloped signature removal first, then C14N.
        reference.AddTransform(new System.Security.Cryptography.Xml.XmlDsigEnvelopedSignatureTransform());
        reference.AddTransform(new System.Security.Cryptography.Xml.XmlDsigC14NTransform());
        signedXml.AddReference(reference);

        var keyInfo = new System.Security.Cryptography.Xml.KeyInfo();
        keyInfo.AddClause(new System.Security.Cryptography.Xml.KeyInfoX509Data(cert));
        signedXml.KeyInfo = keyInfo;

        // Computes the digest and the signature value; the reference and KeyInfo must already be
        // attached.
        signedXml.ComputeSignature();

        // The element from GetXml belongs to another document, so it is imported before being
        // appended as the last child of the root, after infCte.
        var signature = doc.ImportNode(signedXml.GetXml(), true);
        doc.DocumentElement!.AppendChild(signature);

        return doc.OuterXml;
    }

    // ── Chave de acesso: cUF + AAMM + CNPJ + mod(57) + serie + nCT + tpEmis + cCT + DV
    public static string GerarChaveAcesso(ConhecimentoTransporte cte, Empresa empresa)
    {
        // Uses the state code from SefazEndpoints with SP as fallback; WriteIde applies the same
        // fallback, so cUF in ide matches the key.
        var cuf    = SefazEndpoints.GetCodUf(empresa.Uf ?? "SP");
        var aamm   = cte.DataEmissao.ToString("yyMM");
        // Keeps only digits, left-pads to 14 and truncates anything longer, so a punctuated CNPJ
        // contributes just its 14 digits.
        var cnpj   = Digits(empresa.Cnpj ?? "").PadLeft(14, '0').Substring(0, 14);
        var mod    = "57";
        // Series 1 becomes 001 and number 123 becomes 000000123.
        var serie  = cte.Serie.PadLeft(3, '0');
        var nCT    = cte.Numero.ToString().PadLeft(9, '0');
        var tpEmis = cte.TipoEmissao;
        // A random eight-digit code from a cryptographic generator; each call produces a different
        // key.
        var cCT    = System.Security.Cryptography.RandomNumberGenerator.GetInt32(10_000_000, 99_999_999).ToString();

        // 2 + 4 + 14 + 2 + 3 + 9 + 1 + 8 = 43 characters when tpEmis is one character, which is
        // the length the check-digit loop reads.
        var chave43 = $"{cuf}{aamm}{cnpj}{mod}{serie}{nCT}{tpEmis}{cCT}";

        // Modulo 11 check digit: digits are weighted from the rightmost with 2, 3, …, 9, then back
        // to 2, and summed.
        int soma = 0;
        int peso = 2;
        for (int i = 42; i >= 0; i--)
        {
            soma += (chave43[i] - '0') * peso;
            peso = peso == 9 ? 2 : peso + 1;
        }
        // Remainders 0 and 1 give DV 0; otherwise DV is 11 minus the remainder. For example, soma
        // 250 gives 250 % 11 = 8, so DV is 3.
        int dv = soma % 11 < 2 ? 0 : 11 - soma % 11;

        return chave43 + dv.ToString();
    }

    // ── Monta <infCte> ────────────────────────────────────────────────────

    private static void WriteInfCte(XmlWriter xml, ConhecimentoTransporte cte, Empresa empresa, string chave)
    {
        // SignCte builds its reference URI from this Id, looking it up on the first child of CTe,
        // so infCte must stay first.
        xml.WriteStartElement("infCte", NS_CTE);
        xml.WriteAttributeString("versao", "4.00");
        xml.WriteAttributeString("Id", "CTe" + chave);

        // The call order here is the element order inside infCte, so reordering these calls
        // changes the output sequence.
        WriteIde(xml, cte, empresa, chave);
        WriteCompl(xml, cte, empresa);
        WriteEmit(xml, empresa);
        WriteRem(xml, cte.Remetente);
        WriteExped(xml, cte.Expedidor);
        WriteReceb(xml, cte.Recebedor);
        WriteDest(xml, cte.Destinatario);

        WriteVPrest(xml, cte);
        WriteImp(xml, cte, empresa);
        WriteInfCTeNorm(xml, cte);

        xml.WriteEndElement(); // infCte
    }

    private static void WriteIde(XmlWriter xml, ConhecimentoTransporte cte, Empresa empresa, string chave)
    {
        xml.WriteStartElement("ide", NS_CTE);
        W(xml, "cUF",        SefazEndpoints.GetCodUf(empresa.Uf ?? "SP"));
        // cCT is recovered from the key as the 8 characters before the final check digit, so it
        // matches the code embedded in the key.
        W(xml, "cCT",        chave.Substring(chave.Length - 9, 8));
        W(xml, "CFOP",       cte.Cfop);
        W(xml, "natOp",      cte.NaturezaOperacao);
        W(xml, "mod",        "57");
        // Leading zeros are dropped but at least one digit is kept: "001" becomes "1" and "000"
        // becomes "0".
        W(xml, "serie",      cte.Serie.TrimStart('0').PadLeft(1, '0'));
        W(xml, "nCT",        cte.Numero.ToString());
        // The zzz specifier appends the UTC offset to the local time, such as -03:00.
        W(xml, "dhEmi",      cte.DataEmissao.ToString("yyyy-MM-ddTHH:mm:sszzz"));
        W(xml, "tpImp",      "1");
        W(xml, "tpEmis",     cte.TipoEmissao);
        // cDV is the key's last character, the check digit computed by GerarChaveAcesso.
        W(xml, "cDV",        chave.Substring(chave.Length - 1));
        // A null environment counts as 2, the same default WriteCompl uses to pick the
        // homologation text.
        W(xml, "tpAmb",      empresa.AmbienteNfe ?? "2");
        W(xml, "tpCTe",      cte.TipoCte);
        W(xml, "procEmi",    "0");        // 0 = emissão por aplicativo do contribuinte
        W(xml, "verProc",    "1.0.0");
        W(xml, "cMunEnv",    empresa.CodigoIbge ?? "3550308");
        W(xml, "xMunEnv",    empresa.Cidade ?? "SAO PAULO");
        W(xml, "UFEnv",      empresa.Uf ?? "SP");
        W(xml, "modal",      cte.Modal);          // 01=Rodoviário
        W(xml, "tpServ",     cte.TipoServico);    // 0=Normal
        // Start and end locations fall back field by field when the CT-e value is empty: the start
        // uses the company's address and the end uses the destinatário's, each with fixed defaults
        // if those are null too.
        W(xml, "cMunIni",    cte.MunicipioIniCodigo.Length > 0 ? cte.MunicipioIniCodigo : (empresa.CodigoIbge ?? "3550308"));
        W(xml, "xMunIni",    cte.MunicipioIniNome.Length > 0   ? cte.MunicipioIniNome   : (empresa.Cidade ?? "SAO PAULO"));
        W(xml, "UFIni",      cte.UfIni.Length > 0              ? cte.UfIni              : (empresa.Uf ?? "SP"));
        W(xml, "cMunFim",    cte.MunicipioFimCodigo.Length > 0 ? cte.MunicipioFimCodigo : (cte.Destinatario.CodMunicipio ?? "3550308"));
        W(xml, "xMunFim",    cte.MunicipioFimNome.Length > 0   ? cte.MunicipioFimNome   : (cte.Destinatario.Cidade ?? "SAO PAULO"));
        W(xml, "UFFim",      cte.UfFim.Length > 0              ? cte.UfFim              : (cte.Destinatario.Uf ?? "SP"));
        W(xml, "retira",     cte.Retira);     // 0=retira, 1=não retira
        // Tomador tipo 4 (outros) — tomador diferente do destinatário/remetente
        if (cte.Tomador == 4)
            WriteToma4(xml, cte);
        // Closing ide after the optional toma4 group keeps toma4 nested inside ide.
        xml.WriteEndElement();
    }

    private static void WriteCompl(XmlWriter xml, ConhecimentoTransporte cte, Empresa empresa)
    {
        // Homologation applies when AmbienteNfe is null or "2"; in that case the fixed notice
        // replaces the user's text entirely.
        bool homol = (empresa.AmbienteNfe ?? "2") == "2";
        string? xObs = homol ? XNOME_HOMOLOGACAO : cte.InformacoesComplementares;
        // Outside homologation, empty text omits the compl element altogether.
        if (string.IsNullOrWhiteSpace(xObs) && !homol) return;

        xml.WriteStartElement("compl", NS_CTE);
        if (!string.IsNullOrWhiteSpace(xObs))
            W(xml, "xObs", xObs.Length > 2000 ? xObs[..2000] : xObs!);
        xml.WriteEndElement();
    }

    private static void WriteEmit(XmlWriter xml, Empresa empresa)
    {
        xml.WriteStartElement("emit", NS_CTE);
        // CNPJ, IE, CEP and phone pass through Digits, so punctuation is stripped before writing.
        W(xml, "CNPJ",   Digits(empresa.Cnpj ?? ""));
        W(xml, "IE",     Digits(empresa.InscricaoEstadual ?? ""));
        W(xml, "xNome",  empresa.RazaoSocial);
        if (!string.IsNullOrWhiteSpace(empresa.NomeFantasia))
            W(xml, "xFant", empresa.NomeFantasia);
        xml.WriteStartElement("enderEmit", NS_CTE);
        W(xml, "xLgr",    empresa.Logradouro ?? "");
        W(xml, "nro",     empresa.Numero ?? "S/N");
        if (!string.IsNullOrWhiteSpace(empresa.Complemento))
            W(xml, "xCpl",  empresa.Complemento);
        W(xml, "xBairro", empresa.Bairro ?? "");
        W(xml, "cMun",    empresa.CodigoIbge ?? "3550308");
        W(xml, "xMun",    empresa.Cidade ?? "SAO PAULO");
        W(xml, "CEP",     Digits(empresa.Cep ?? ""));
        W(xml, "UF",      empresa.Uf ?? "SP");
        W(xml, "cPais",   "1058");
        W(xml, "xPais",   "BRASIL");
        if (!string.IsNullOrWhiteSpace(empresa.Telefone))
            W(xml, "fone", Digits(empresa.Telefone));
        xml.WriteEndElement(); // enderEmit
        // Regime defaults to "3" when not set; regime 4 (Lucro Real) is the layout's CRT 3.
        W(xml, "CRT", empresa.RegimeTributario == "4" ? "3" : empresa.RegimeTributario ?? "3");
        xml.WriteEndElement();
    }

    /// <summary>
    /// A party without a name is skipped entirely, which makes rem and dest optional as well. The
    /// document is written as CPF at 11 digits, as CNPJ at 14, and omitted for any other length.
    /// </summary>
    private static void WriteParticipante(XmlWriter xml, string tag, string enderTag, ParticipanteCte p)
    {
        if (string.IsNullOrWhiteSpace(p.Nome)) return;
        xml.WriteStartElement(tag, NS_CTE);
        bool isCpf = Digits(p.CpfCnpj ?? "").Length == 11;
        if (isCpf)  W(xml, "CPF",  Digits(p.CpfCnpj ?? ""));
        else if (Digits(p.CpfCnpj ?? "").Length == 14) W(xml, "CNPJ", Digits(p.CpfCnpj ?? ""));
        if (!string.IsNullOrWhiteSpace(p.Ie)) W(xml, "IE", p.Ie);
        W(xml, "xNome", p.Nome);
        if (!string.IsNullOrWhiteSpace(p.Telefone)) W(xml, "fone", Digits(p.Telefone));
        xml.WriteStartElement(enderTag, NS_CTE);
        // Missing address fields become empty elements rather than being omitted; only xCpl is
        // optional.
        W(xml, "xLgr",    p.Endereco ?? "");
        W(xml, "nro",     p.Numero ?? "S/N");
        if (!string.IsNullOrWhiteSpace(p.Complemento)) W(xml, "xCpl", p.Complemento);
        W(xml, "xBairro", p.Bairro ?? "");
        W(xml, "cMun",    p.CodMunicipio ?? "3550308");
        W(xml, "xMun",    p.Cidade ?? "");
        W(xml, "CEP",     Digits(p.Cep ?? ""));
        W(xml, "UF",      p.Uf ?? "");
        W(xml, "cPais",   "1058");
        W(xml, "xPais",   "BRASIL");
        xml.WriteEndElement(); // ender*
        xml.WriteEndElement(); // tag
    }

    private static void WriteRem(XmlWriter xml, ParticipanteCte rem)
        => WriteParticipante(xml, "rem", "enderReme", rem);

    private static void WriteExped(XmlWriter xml, ParticipanteCte? exped)
    {
        // Expedidor and recebedor may be null, while rem and dest are passed straight to
        // WriteParticipante.
        if (exped == null || string.IsNullOrWhiteSpace(exped.Nome)) return;
        WriteParticipante(xml, "exped", "enderExped", exped);
    }

    private static void WriteReceb(XmlWriter xml, ParticipanteCte? receb)
    {
        if (receb == null || string.IsNullOrWhiteSpace(receb.Nome)) return;
        WriteParticipante(xml, "receb", "enderReceb", receb);
    }

    private static void WriteDest(XmlWriter xml, ParticipanteCte dest)
        => WriteParticipante(xml, "dest", "enderDest", dest);

    /// <summary>
    /// Called only when Tomador is 4. Without a TomadorNome the group holds just toma. Otherwise
    /// the address takes a fixed nro, an empty xBairro and a fixed cMun, and the remaining fields
    /// come from the Tomador properties.
    /// </summary>
    private static void WriteToma4(XmlWriter xml, ConhecimentoTransporte cte)
    {
        xml.WriteStartElement("toma4", NS_CTE);
        W(xml, "toma", "4");
        if (!string.IsNullOrWhiteSpace(cte.TomadorNome))
        {
            var doc = Digits(cte.TomadorCpfCnpj ?? "");
            if (doc.Length == 11) W(xml, "CPF", doc);
            else if (doc.Length == 14) W(xml, "CNPJ", doc);
            if (!string.IsNullOrWhiteSpace(cte.TomadorIe)) W(xml, "IE", cte.TomadorIe);
            W(xml, "xNome", cte.TomadorNome);
            xml.WriteStartElement("enderToma", NS_CTE);
            W(xml, "xLgr",    cte.TomadorEndereco ?? "");
            W(xml, "nro",     "S/N");
            W(xml, "xBairro", "");
            W(xml, "cMun",    "3550308");
            W(xml, "xMun",    cte.TomadorCidade ?? "");
            W(xml, "CEP",     Digits(cte.TomadorCep ?? ""));
            W(xml, "UF",      cte.TomadorUf ?? "");
            W(xml, "cPais",   "1058");
            W(xml, "xPais",   "BRASIL");
            xml.WriteEndElement();
        }
        xml.WriteEndElement();
    }

    private static void WriteVPrest(XmlWriter xml, ConhecimentoTransporte cte)
    {
        xml.WriteStartElement("vPrest", NS_CTE);
        W(xml, "vTPrest", Fmt(cte.ValorPrestacao));
        // vRec falls back to the total when ValorReceber is zero or negative.
        W(xml, "vRec",    Fmt(cte.ValorReceber > 0 ? cte.ValorReceber : cte.ValorPrestacao));
        // With no listed components, a single FRETE PESO component carrying the full value is
        // written, so vPrest always has at least one Comp.
        if (cte.Componentes.Count > 0)
        {
            foreach (var comp in cte.Componentes)
            {
                xml.WriteStartElement("Comp", NS_CTE);
                W(xml, "xNome", comp.Nome);
                W(xml, "vComp", Fmt(comp.Valor));
                xml.WriteEndElement();
            }
        }
        else
        {
            xml.WriteStartElement("Comp", NS_CTE);
            W(xml, "xNome", "FRETE PESO");
            W(xml, "vComp", Fmt(cte.ValorPrestacao));
            xml.WriteEndElement();
        }
        xml.WriteEndElement();
    }

    private static void WriteImp(XmlWriter xml, ConhecimentoTransporte cte, Empresa empresa)
    {
        xml.WriteStartElement("imp", NS_CTE);

        xml.WriteStartElement("ICMS", NS_CTE);
        // The CST selects the ICMS group: 00 and 20 carry base, rate and value; 40, 41 and 51
        // share ICMS40 with only the CST; any other code, including null, is written as ICMS90
        // with CST 90.
        switch (cte.CstIcms)
        {
            case "00":
                xml.WriteStartElement("ICMS00", NS_CTE);
                W(xml, "CST", "00");
                // The base falls back to the service value when BaseIcms is not positive.
                W(xml, "vBC",   Fmt(cte.BaseIcms > 0 ? cte.BaseIcms : cte.ValorPrestacao));
                W(xml, "pICMS", Fmt(cte.AliquotaIcms));
                W(xml, "vICMS", Fmt(cte.ValorIcms));
                xml.WriteEndElement();
                break;
            case "20":
                xml.WriteStartElement("ICMS20", NS_CTE);
                W(xml, "CST", "20");
                // The reduction percentage is fixed at 0.00.
                W(xml, "pRedBC", "0.00");
                W(xml, "vBC",   Fmt(cte.BaseIcms > 0 ? cte.BaseIcms : cte.ValorPrestacao));
                W(xml, "pICMS", Fmt(cte.AliquotaIcms));
                W(xml, "vICMS", Fmt(cte.ValorIcms));
                xml.WriteEndElement();
                break;
            case "40":
            case "41":
            case "51":
                xml.WriteStartElement("ICMS40", NS_CTE);
                W(xml, "CST", cte.CstIcms);
                xml.WriteEndElement();
                break;
            default:
                xml.WriteStartElement("ICMS90", NS_CTE);
                W(xml, "CST", "90");
                W(xml, "pRedBC", "0.00");
                W(xml, "vBC",   Fmt(cte.BaseIcms > 0 ? cte.BaseIcms : cte.ValorPrestacao));
                W(xml, "pICMS", Fmt(cte.AliquotaIcms));
                W(xml, "vICMS", Fmt(cte.ValorIcms));
                xml.WriteEndElement();
                break;
        }
        xml.WriteEndElement(); // ICMS
        // vTotTrib repeats ValorIcms, even for the CSTs that write no vICMS.
        W(xml, "vTotTrib", Fmt(cte.ValorIcms));
        xml.WriteEndElement(); // imp
    }

    private static void WriteInfCTeNorm(XmlWriter xml, ConhecimentoTransporte cte)
    {
        xml.WriteStartElement("infCTeNorm", NS_CTE);

        // infCarga
        xml.WriteStartElement("infCarga", NS_CTE);
        // The cargo value falls back to the service value when it is not positive.
        W(xml, "vCarga",  Fmt(cte.ValorCarga > 0 ? cte.ValorCarga : cte.ValorPrestacao));
        // The cargo type typed on the form is the predominant product.
        W(xml, "proPred", cte.TipoCarga);
        xml.WriteStartElement("infQ", NS_CTE);
        W(xml, "cUnid",   cte.UnidadeMedida);
        // Unit code 01 maps to PESO BRUTO, 02 to TON, and any other code to M3.
        W(xml, "tpMed",   cte.UnidadeMedida == "01" ? "PESO BRUTO" : cte.UnidadeMedida == "02" ? "TON" : "M3");
        // Three decimals in invariant culture, so 1250.5 becomes 1250.500.
        W(xml, "qCarga",  Fmt3(cte.PesoBruto));
        xml.WriteEndElement();
        xml.WriteEndElement(); // infCarga

        // infDoc
        if (cte.Documentos.Count > 0)
        {
            // infDoc is written only when at least one document exists.
            xml.WriteStartElement("infDoc", NS_CTE);
            // A document becomes infNFe only when typed NFe and holding a key. An NFe without a
            // key falls through to infOutros, as does any type other than NF.
            foreach (var doc in cte.Documentos)
            {
                if (doc.TipoDocumento == "NFe" && !string.IsNullOrWhiteSpace(doc.ChaveNfe))
                {
                    xml.WriteStartElement("infNFe", NS_CTE);
                    W(xml, "chave", doc.ChaveNfe!);
                    xml.WriteEndElement();
                }
                else if (doc.TipoDocumento == "NF")
                {
                    xml.WriteStartElement("infNF", NS_CTE);
                    W(xml, "nDoc",   doc.NumeroNf ?? "");
                    W(xml, "serie",  doc.SerieNf ?? "1");
                    // A missing issue date falls back to today's local date.
                    W(xml, "dEmi",   doc.DataEmissao?.ToString("yyyy-MM-dd") ?? DateTime.Today.ToString("yyyy-MM-dd"));
                    W(xml, "vBC",    Fmt(doc.Valor));
                    // ICMS amounts and the rate for the referenced NF are written as zero, while
                    // vBC and vNF both take doc.Valor.
                    W(xml, "vICMS",  Fmt(0));
                    W(xml, "vBCSTRet", Fmt(0));
                    W(xml, "vICMSSTRet", Fmt(0));
                    W(xml, "vNF",    Fmt(doc.Valor));
                    W(xml, "CFOP",   doc.Cfop ?? cte.Cfop);
                    W(xml, "pICMS",  "0.00");
                    xml.WriteEndElement();
                }
                else
                {
                    xml.WriteStartElement("infOutros", NS_CTE);
                    // Every remaining document is written with tpDoc 99.
                    W(xml, "tpDoc",     "99");
                    W(xml, "descOutros", doc.DescricaoProduto ?? "OUTROS");
                    W(xml, "nDoc",      doc.NumeroNf ?? "");
                    W(xml, "dEmi",      doc.DataEmissao?.ToString("yyyy-MM-dd") ?? DateTime.Today.ToString("yyyy-MM-dd"));
                    W(xml, "vDocFisc",  Fmt(doc.Valor));
                    xml.WriteEndElement();
                }
            }
            xml.WriteEndElement(); // infDoc
        }

        // infModal — rodoviário
        WriteModalRodoviario(xml, cte);

        xml.WriteEndElement(); // infCTeNorm
    }

    private static void WriteModalRodoviario(XmlWriter xml, ConhecimentoTransporte cte)
    {
        xml.WriteStartElement("infModal", NS_CTE);
        // infModal carries its own versao 3.00, separate from the 4.00 on infCte.
        xml.WriteAttributeString("versao", "3.00");
        xml.WriteStartElement("rodo", NS_CTE);
        // A null RNTRC is written as eight zeros.
        W(xml, "RNTRC", cte.Rntrc ?? "00000000");

        // veic is written only when a plate exists; the plate loses hyphens and is upper-cased, so
        // abc-1d23 becomes ABC1D23.
        if (!string.IsNullOrWhiteSpace(cte.PlacaVeiculo))
        {
            xml.WriteStartElement("veic", NS_CTE);
            W(xml, "placa",  cte.PlacaVeiculo.Replace("-", "").ToUpper());
            if (!string.IsNullOrWhiteSpace(cte.UfVeiculo))   W(xml, "UF",   cte.UfVeiculo);
            if (!string.IsNullOrWhiteSpace(cte.Renavam))      W(xml, "RENAVAM", cte.Renavam);
            W(xml, "tara",   "0");      // Tara em KG
            W(xml, "capKG",  "0");      // Capacidade em KG
            W(xml, "tpCar",  cte.TipoCarroceria ?? "00");
            W(xml, "tpRod",  cte.TipoRodado     ?? "06");
            xml.WriteEndElement();
        }

        // moto is written only when a driver name exists; the CPF is reduced to digits and may
        // come out empty.
        if (!string.IsNullOrWhiteSpace(cte.MotoristaNome))
        {
            xml.WriteStartElement("moto", NS_CTE);
            W(xml, "CPF",   Digits(cte.MotoristaCpf ?? ""));
            W(xml, "xNome", cte.MotoristaNome);
            xml.WriteEndElement();
        }

        xml.WriteEndElement(); // rodo
        xml.WriteEndElement(); // infModal
    }

    // ── Helpers ───────────────────────────────────────────────────────────

    private static void W(XmlWriter xml, string tag, string value)
    {
        // Every element written through this helper is in NS_CTE, and WriteString escapes markup
        // characters in the value.
        xml.WriteStartElement(tag, NS_CTE);
        xml.WriteString(value);
        xml.WriteEndElement();
    }

    /// <summary>
    /// Invariant culture keeps a dot as the decimal separator regardless of server locale, so
    /// 1234.5 becomes 1234.50.
    /// </summary>
    private static string Fmt(decimal v)  => v.ToString("F2", System.Globalization.CultureInfo.InvariantCulture);
    private static string Fmt3(decimal v) => v.ToString("F3", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// Keeps only the characters for which char.IsDigit is true, so 01310-100 becomes 01310100.
    /// </summary>
    private static string Digits(string s) => new(s.Where(char.IsDigit).ToArray());
}
