/*
 * Turns a NotaFiscal and its issuing Empresa into an NF-e layout 4.00 XML string. It builds the
 * 44-digit access key with a modulo-11 check digit, then signs the result with XMLDSIG using the
 * company certificate. BuildAndSign drives the flow: it reuses or generates the key, and BuildXml
 * writes the NFe root and passes one XmlWriter through WriteInfNFe to the group writers in a fixed
 * order. Sign then loads that string, signs the infNFe element by its Id, appends the Signature
 * and strips the namespace declaration from the root tag. The only outside state changed is
 * nf.ChaveAcesso, which both entry methods overwrite with the key they use, so ide, the Id
 * attribute and the signature reference all carry the same key.
 */
using ERP.Virtual.Models.Cadastros;
using ERP.Virtual.Models.Fiscal;
using System.Globalization;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Xml;

namespace ERP.Virtual.Services.Fiscal
{
    /// <summary>
    /// Every member is static and no per-call data is kept in fields; each call carries its data
    /// through parameters and the single XmlWriter passed down the writers.
    /// </summary>
    public static class NfeXmlBuilder
    {
        /// <summary>
        /// Every element is written in this default namespace, either through W or directly; after
        /// signing, RemoverXmlnsDoNFe removes a declaration of exactly this text from the root
        /// start tag, so the two must stay identical.
        /// </summary>
        internal const string NS = "http://www.portalfiscal.inf.br/nfe";

        private static readonly HashSet<string> CstTributado = new() { "00", "10", "20", "51", "70", "90" };
        /// <summary>
        /// CSOSN codes that carry pCredSN and vCredICMSSN; inside the ST branch of WriteIcmsSimples
        /// only 201 matches, while 101 has its own branch.
        /// </summary>
        private static readonly HashSet<string> CsosnComCredito = new() { "101", "201" };
        /// <summary>
        /// CSOSN codes sent to the ST branch of WriteIcmsSimples; 202 and 203 both end up in
        /// ICMSSN202.
        /// </summary>
        private static readonly HashSet<string> CsosnComSt = new() { "201", "202", "203" };

        /// <summary>
        /// Replaces the recipient name in dest whenever the environment is "2" or unset, so the
        /// real name is written only when AmbienteNfe holds another value.
        /// </summary>
        const string XNOME_HOMOLOGACAO = "NF-E EMITIDA EM AMBIENTE DE HOMOLOGACAO - SEM VALOR FISCAL";

        // =====================================================
        // ENTRADA PRINCIPAL
        // =====================================================

        public static string BuildAndSign(NotaFiscal nf, Empresa empresa)
        {
            // A key already stored on the note is reused, so rebuilding and re-signing the same
            // note keeps its key and its random cNF; only a null, empty or blank key triggers
            // generation.
            var chave = string.IsNullOrWhiteSpace(nf.ChaveAcesso)
                ? GerarChaveAcesso(nf, empresa)
                : nf.ChaveAcesso;

            // The key is stored before building and the same value goes to both BuildXml and Sign,
            // because Sign references the infNFe Id that is built from it.
            nf.ChaveAcesso = chave;
            var xmlStr = BuildXml(nf, empresa, chave);
            return Sign(xmlStr, empresa, chave);
        }

        /// <summary>
        /// Passing no key generates a fresh one with a new random cNF and overwrites whatever
        /// nf.ChaveAcesso held; callers that need a stable key go through BuildAndSign or pass the
        /// key in.
        /// </summary>
        public static string BuildXml(NotaFiscal nf, Empresa empresa, string? chave = null)
        {
            chave ??= GerarChaveAcesso(nf, empresa);
            nf.ChaveAcesso = chave;

            var sb = new StringBuilder();
            // The output has no XML declaration and no indentation, so the string holds only the
            // element tree that Sign later loads; OmitDuplicates keeps child elements from
            // repeating the NS declaration already made by their parent.
            var settings = new XmlWriterSettings
            {
                Encoding = new UTF8Encoding(false),
                OmitXmlDeclaration = true,
                Indent = false,
                NamespaceHandling = NamespaceHandling.OmitDuplicates
            };
            using var xml = XmlWriter.Create(sb, settings);

            xml.WriteStartElement("NFe", NS);
            WriteInfNFe(xml, nf, empresa, chave);
            xml.WriteEndElement();
            xml.Flush();
            // Flush and Close run before ToString so that every end tag and buffered character has
            // reached the StringBuilder.
            xml.Close();

            return sb.ToString();
        }

        // =====================================================
        // ASSINATURA DIGITAL (XMLDSIG)
        // =====================================================

        public static string Sign(string xmlNaoAssinado, Empresa empresa, string chave)
        {
            // The certificate supplies both the RSA private key used to sign and the public X.509
            // data embedded in KeyInfo.
            var cert = CertificadoService.ObterCertificado(empresa);

            // With PreserveWhitespace false, whitespace-only text between elements is dropped on
            // load, so the canonical form that is digested depends only on elements, attributes
            // and text.
            var doc = new XmlDocument { PreserveWhitespace = false };
            doc.LoadXml(xmlNaoAssinado);

            var signedXml = new SignedXml(doc)
            {
                SigningKey = cert.GetRSAPrivateKey()
            };
            // SignedInfo is signed with RSA-SHA1 and canonicalized with inclusive C14N without
            // comments, matching the SHA-1 digest and C14N transform set on the reference.
            signedXml.SignedInfo.SignatureMethod = SignedXml.XmlDsigRSASHA1Url;
            signedXml.SignedInfo.CanonicalizationMethod = SignedXml.XmlDsigC14NTransformUrl;

            // This points at the Id of the element signed, the first child of the root: infNFe
            // ("NFe" + 44 digits) or, for an event, infEvento ("ID" + tpEvento + chave + nSeq).
            var reference = new Reference("#" + ((XmlElement)doc.DocumentElement!.FirstChild!).GetAttribute("Id"));
            reference.DigestMethod = SignedXml.XmlDsigSHA1Url;
            // The enveloped transform drops any Signature element inside the referenced content,
            // and the C14N transform then fixes the exact byte form that is hashed.
            reference.AddTransform(new XmlDsigEnvelopedSignatureTransform());
            reference.AddTransform(new XmlDsigC14NTransform());
            signedXml.AddReference(reference);

            var ki = new KeyInfo();
            // KeyInfoX509Data puts the encoded certificate into the signature, so a verifier reads
            // the public key from the document itself.
            ki.AddClause(new KeyInfoX509Data(cert));
            signedXml.KeyInfo = ki;

            signedXml.ComputeSignature();

            var sig = signedXml.GetXml();
            // ImportNode copies the Signature element produced by SignedXml into doc so it can be
            // appended; it becomes the root's last child, after infNFe.
            doc.DocumentElement!.AppendChild(doc.ImportNode(sig, true));

            var xmlAssinado = doc.OuterXml;
            // The declaration is stripped from the serialized text only after ComputeSignature, so
            // the digest and signature value were computed over the document while the declaration
            // was still present.
            return RemoverXmlnsDoNFe(xmlAssinado);
        }

        // =====================================================
        // CHAVE DE ACESSO (MÓDULO 11)
        // =====================================================

        public static string GerarChaveAcesso(NotaFiscal nf, Empresa empresa)
        {
            // The key's 43 digits before the check digit are: cUF 2, yyMM 4, CNPJ 14, model 2,
            // series 3, number 9, emission type 1 and cNF 8.
            var cUF = SefazEndpoints.GetCodUf(empresa.Uf);
            var aaMm = nf.DataEmissao.ToString("yyMM");
            // Only digits are kept, padded on the left to 14 and cut to the first 14, so an
            // 11-digit CPF becomes 000 followed by the CPF, and a longer value loses its trailing
            // digits.
            var cnpj = ApenasDigitos(empresa.Cnpj ?? "").PadLeft(14, '0')[..14];
            // PadLeft never truncates, so the key stays at 44 digits only while the model fits in
            // 2 characters, the series in 3 and the number in 9.
            var mod = nf.Modelo.PadLeft(2, '0');
            var serie = nf.Serie.PadLeft(3, '0');
            var nNF = nf.Numero.ToString().PadLeft(9, '0');
            var tpEmis = "1";
            // GetInt32 excludes its upper bound, so cNF is a random integer from 10000000 to
            // 99999998 and always has exactly 8 digits without padding.
            var cNF = RandomNumberGenerator.GetInt32(10_000_000, 99_999_999).ToString();

            var semDV = $"{cUF}{aaMm}{cnpj}{mod}{serie}{nNF}{tpEmis}{cNF}";

            // Modulo 11 reads the digits from right to left with weights cycling 2, 3, up to 9 and
            // then back to 2, adding each digit times its weight to soma.
            int soma = 0;
            int peso = 2;
            for (int i = 42; i >= 0; i--)
            {
                // Example with the last three digits 5, 0, 7: reading from the right gives 7*2 +
                // 0*3 + 5*4 = 34, and the next digit to the left takes weight 5.
                soma += (semDV[i] - '0') * peso;
                peso = peso == 9 ? 2 : peso + 1;
            }
            var resto = soma % 11;
            // A remainder of 0 or 1 gives check digit 0; any other remainder gives 11 minus the
            // remainder. So soma 100 (remainder 1) gives 0 and soma 105 (remainder 6) gives 5. The
            // result is always one digit, which makes the key 44 characters long.
            var dv = resto < 2 ? 0 : 11 - resto;
            return semDV + dv;
        }

        // =====================================================
        // WRITERS POR GRUPO
        // =====================================================

        private static void WriteInfNFe(XmlWriter xml, NotaFiscal nf, Empresa empresa, string chave)
        {
            xml.WriteStartElement("infNFe", NS);
            // The Id is "NFe" followed by the 44-digit key. Sign reads this attribute from the
            // root's first child and signs by reference to it, so infNFe must stay the first
            // element written under NFe.
            xml.WriteAttributeString("Id", "NFe" + chave);
            xml.WriteAttributeString("versao", "4.00");

            WriteIde(xml, nf, empresa, chave);
            WriteEmit(xml, empresa);
            WriteDest(xml, nf, empresa);

            // The item list is built once, so the 1-based nItem numbering and the det loop use the
            // same order.
            var itens = nf.Itens.ToList();
            for (int i = 0; i < itens.Count; i++)
                WriteDet(xml, itens[i], i + 1, empresa);

            // These calls write the groups in the order ide, emit, dest, each det, total, transp,
            // pag and infAdic; changing the order of the calls changes the element order in the
            // output.
            WriteTotal(xml, nf, empresa);
            WriteTransp(xml, nf);
            WritePag(xml, nf);
            WriteInfAdic(xml, nf);

            xml.WriteEndElement();
        }

        private static void WriteIde(XmlWriter xml, NotaFiscal nf, Empresa empresa, string chave)
        {
            xml.WriteStartElement("ide", NS);
            W(xml, "cUF", SefazEndpoints.GetCodUf(empresa.Uf ?? "SP"));

            const int qtdDigitosNumeros = 9;

            // The range ^9..^1 takes the 8 characters before the check digit, which for a 44-digit
            // key are exactly the random cNF that GerarChaveAcesso placed at the end.
            W(xml, "cNF", chave[^qtdDigitosNumeros..^1]);
            W(xml, "natOp", nf.NaturezaOperacao);
            W(xml, "mod", nf.Modelo);
            // Leading zeros are dropped and an all-zero series becomes "0": "001" gives "1", while
            // "000" gives "" and then "0".
            W(xml, "serie", nf.Serie.TrimStart('0').PadLeft(1, '0'));
            W(xml, "nNF", nf.Numero.ToString());

            // The zzz specifier appends the UTC offset with a colon, such as -03:00, after the
            // seconds.
            W(xml, "dhEmi", nf.DataEmissao.ToString("yyyy-MM-ddTHH:mm:sszzz"));
            W(xml, "dhSaiEnt", nf.DataSaida.ToString("yyyy-MM-ddTHH:mm:sszzz"));
            W(xml, "tpNF", nf.TipoOperacao);

            // idDest: 1=interna, 2=interestadual, 3=exterior
            var idDest = (nf.DestinatarioUf ?? empresa.Uf) == empresa.Uf ? "1" : "2";
            W(xml, "idDest", idDest);

            // When the company has no municipality code, a fixed IBGE code is used instead;
            // enderEmit's cMun uses the same fallback.
            W(xml, "cMunFG", empresa.CodigoIbge ?? "3557105");
            W(xml, "tpImp", "1");
            W(xml, "tpEmis", "1");
            // cDV repeats the last character of the key, the check digit computed by
            // GerarChaveAcesso.
            W(xml, "cDV", chave.Substring(chave.Length - 1));
            W(xml, "tpAmb", empresa.AmbienteNfe ?? "2");
            W(xml, "finNFe", nf.FinalidadeEmissao);
            // The final-consumer flag is 1 only when the recipient document has 11 digits (a CPF);
            // a CNPJ or an empty document gives 0.
            W(xml, "indFinal", ApenasDigitos(nf.DestinatarioCpfCnpj ?? "").Length == 11 ? "1" : "0");
            W(xml, "indPres", "1"); // 1=operação presencial
            W(xml, "indIntermed", "0");
            W(xml, "procEmi", "0");
            W(xml, "verProc", "ERP.Virtual 1.0");

            xml.WriteEndElement();
        }

        private static void WriteEmit(XmlWriter xml, Empresa empresa)
        {
            xml.WriteStartElement("emit", NS);
            var cnpj = ApenasDigitos(empresa.Cnpj ?? "");
            // The tag is chosen by length: 14 digits write CNPJ, and any other length, including
            // empty, writes CPF.
            W(xml, cnpj.Length == 14 ? "CNPJ" : "CPF", cnpj);
            // Truncar cuts at a character count, so a 75-character company name keeps its first 60
            // characters.
            W(xml, "xNome", Truncar(empresa.RazaoSocial ?? "", 60));

            xml.WriteStartElement("enderEmit", NS);
            W(xml, "xLgr", Truncar(empresa.Logradouro ?? "N/I", 60));
            W(xml, "nro", Truncar(empresa.Numero ?? "S/N", 60));
            if (!string.IsNullOrWhiteSpace(empresa.Complemento))
                W(xml, "xCpl", Truncar(empresa.Complemento, 60));
            W(xml, "xBairro", Truncar(empresa.Bairro ?? "N/I", 60));
            W(xml, "cMun", empresa.CodigoIbge ?? "3557105");
            W(xml, "xMun", Truncar(empresa.Cidade ?? "N/I", 60));
            W(xml, "UF", empresa.Uf ?? "SP");
            // Only the digits of the CEP are kept, padded on the left to 8; an empty CEP becomes
            // eight zeros.
            W(xml, "CEP", ApenasDigitos(empresa.Cep ?? "").PadLeft(8, '0'));
            W(xml, "cPais", "1058");
            W(xml, "xPais", "BRASIL");
            xml.WriteEndElement();

            var ie = ApenasDigitos(empresa.InscricaoEstadual ?? "");
            // Throwing here stops BuildXml partway through; the partly filled StringBuilder is
            // discarded, so no XML is returned and nothing is signed.
            if (ie.Length == 0)
                throw new System.InvalidOperationException(
                    "Empresa sem Inscrição Estadual cadastrada. Cadastre a IE em Empresas/Filiais antes de emitir NF-e.");
            W(xml, "IE", ie);

            // A null regime defaults to "3", and regime 4 (Lucro Real) is the layout's CRT 3.
            // WriteIcms uses CST for both, so the CRT written here and the ICMS variant agree.
            W(xml, "CRT", empresa.RegimeTributario == "4" ? "3" : empresa.RegimeTributario ?? "3");
            xml.WriteEndElement();
        }

        private static void WriteDest(XmlWriter xml, NotaFiscal nf, Empresa empresa)
        {
            xml.WriteStartElement("dest", NS);
            // With no recipient document, no CNPJ or CPF element is written; otherwise 14 digits
            // pick CNPJ and any other length picks CPF.
            var doc = ApenasDigitos(nf.DestinatarioCpfCnpj ?? "");
            if (doc.Length > 0)
                W(xml, doc.Length == 14 ? "CNPJ" : "CPF", doc);

            // In environment "2" the fixed homologation text replaces the recipient name; in any
            // other environment the name is required, because a null name would throw inside
            // Truncar.
            W(xml, "xNome", (empresa.AmbienteNfe ?? "2") == "2" ? XNOME_HOMOLOGACAO : Truncar(nf.DestinatarioNome!, 60));

            xml.WriteStartElement("enderDest", NS);

            string enderecoFormatado = nf.DestinatarioEndereco ?? "N/I";
            string numeroFormatado = nf.DestinatarioNumero ?? "S/N";

            // A street containing a comma is split at the first comma. For example, "Rua A, 123"
            // gives xLgr "Rua A" and, if the number was missing or "S/N", nro "123". Any further
            // commas are ignored, and "Rua A," gives an empty number.
            if (enderecoFormatado.Contains(','))
            {
                var divisaoEnderecoPorVirgula = enderecoFormatado.Split(',');
                enderecoFormatado = divisaoEnderecoPorVirgula[0].Trim();
                if (numeroFormatado == "S/N")
                {
                    numeroFormatado = divisaoEnderecoPorVirgula[1].Trim();
                }
            }


            W(xml, "xLgr", Truncar(enderecoFormatado, 60));
            W(xml, "nro", Truncar(numeroFormatado, 60));
            W(xml, "xBairro", Truncar(nf.DestinatarioBairro ?? "N/I", 60));
            // An empty or blank IBGE code becomes 9999999; the other fields here fall back only on
            // null.
            W(xml, "cMun", !string.IsNullOrWhiteSpace(nf.DestinatarioCodigoIbge) ? nf.DestinatarioCodigoIbge : "9999999");
            W(xml, "xMun", Truncar(nf.DestinatarioCidade ?? "N/I", 60));
            W(xml, "UF", nf.DestinatarioUf ?? "SP");
            W(xml, "CEP", ApenasDigitos(nf.DestinatarioCep ?? "").PadLeft(8, '0'));
            W(xml, "cPais", "1058");
            W(xml, "xPais", "BRASIL");
            xml.WriteEndElement();

            // A blank IE gives 9, the word ISENTO in any letter case gives 2, and anything else
            // gives 1, in which case only the IE's digits are written.
            var indIEDest = string.IsNullOrWhiteSpace(nf.DestinatarioIe) ? "9"
                          : nf.DestinatarioIe.ToUpper() == "ISENTO" ? "2" : "1";
            W(xml, "indIEDest", indIEDest);
            if (indIEDest == "1")
                W(xml, "IE", ApenasDigitos(nf.DestinatarioIe!));

            xml.WriteEndElement();
        }

        private static void WriteDet(XmlWriter xml, NotaFiscalItem item, int nItem, Empresa empresa)
        {
            xml.WriteStartElement("det", NS);
            // nItem comes from the 1-based counter in WriteInfNFe.
            xml.WriteAttributeString("nItem", nItem.ToString());

            xml.WriteStartElement("prod", NS);
            W(xml, "cProd", item.ProdutoCodigo);
            W(xml, "cEAN", "SEM GTIN");
            W(xml, "xProd", Truncar(item.ProdutoNome, 120));
            // A missing NCM writes 00000000; CEST is written only when it contains digits, and is
            // then padded to 7.
            W(xml, "NCM", ApenasDigitos(item.Ncm ?? "").PadLeft(8, '0'));
            var cestDigits = ApenasDigitos(item.Cest ?? "");
            if (cestDigits.Length > 0)
                W(xml, "CEST", cestDigits.PadLeft(7, '0'));
            W(xml, "CFOP", item.Cfop ?? "5102");
            W(xml, "uCom", item.Unidade);
            // Invariant culture keeps a dot as the decimal separator whatever the server locale.
            // Quantities get 4 decimals, unit values 10 and totals 2; for example, a quantity of
            // 1.5 becomes 1.5000.
            W(xml, "qCom", item.Quantidade.ToString("F4", CultureInfo.InvariantCulture));
            W(xml, "vUnCom", item.ValorUnitario.ToString("F10", CultureInfo.InvariantCulture));
            W(xml, "vProd", item.ValorTotal.ToString("F2", CultureInfo.InvariantCulture));
            W(xml, "cEANTrib", "SEM GTIN");
            // The taxable unit, quantity and unit value repeat the commercial ones, so no unit
            // conversion is expressed.
            W(xml, "uTrib", item.Unidade);
            W(xml, "qTrib", item.Quantidade.ToString("F4", CultureInfo.InvariantCulture));
            W(xml, "vUnTrib", item.ValorUnitario.ToString("F10", CultureInfo.InvariantCulture));
            // A discount of zero or less writes no vDesc element.
            if (item.ValorDesconto > 0)
                W(xml, "vDesc", item.ValorDesconto.ToString("F2", CultureInfo.InvariantCulture));
            W(xml, "indTot", "1");
            xml.WriteEndElement();

            xml.WriteStartElement("imposto", NS);
            // Inside imposto the groups follow the order ICMS, IPI, PIS, COFINS; IPI is skipped
            // when it has no CST.
            WriteIcms(xml, item, empresa);
            WriteIpi(xml, item, empresa);
            WritePis(xml, item);
            WriteCofins(xml, item);
            // The interstate sharing group is written inside imposto, after COFINS.
            if (item.TemDifal)
                WriteICMSUFDest(xml, item);
            xml.WriteEndElement();

            xml.WriteEndElement();
        }

        private static void WriteIcms(XmlWriter xml, NotaFiscalItem item, Empresa empresa)
        {
            xml.WriteStartElement("ICMS", NS);

            // CSOSN or CST is chosen from the company regime, not the item: under regime 1 or 2
            // the item's Cst is ignored, and under any other regime its Csosn is ignored.
            var regime = empresa.RegimeTributario ?? "3";
            // CRT=1: Simples Nacional | CRT=2: Simples Nacional – excesso de sublimite de receita bruta
            // Regimes 1 e 2 (Simples, como nas telas) usam CSOSN; 3 e 4 (Regime Normal) usam CST.
            bool usaCsosn = regime == "1" || regime == "2";

            if (usaCsosn)
            {
                WriteIcmsSimples(xml, item);
            }
            else
            {
                WriteIcmsNormal(xml, item);
            }

            xml.WriteEndElement();
        }

        private static void WriteIcmsSimples(XmlWriter xml, NotaFiscalItem item)
        {
            var csosn = item.Csosn ?? "400"; // default: Isenta SN

            // Only 201, 202 and 203 reach this branch; each writes the ST mode, MVA, base, rate
            // and value, and adds FCP ST only when its rate is above zero.
            if (CsosnComSt.Contains(csosn))
            {
                // CSOSN 201 → ICMSSN201; 202/203 → ICMSSN202
                var tag = csosn == "203" ? "ICMSSN202"
                        : csosn == "201" ? "ICMSSN201"
                        : "ICMSSN202";
                xml.WriteStartElement(tag, NS);
                W(xml, "orig", OrigemValida(item.Origem));
                W(xml, "CSOSN", csosn);
                W(xml, "modBCST", item.ModalidadeBcSt ?? "4");
                W(xml, "pMVAST", item.Mva.ToString("F2", CultureInfo.InvariantCulture));
                if (item.ReducaoBaseSt > 0)
                    W(xml, "pRedBCST", item.ReducaoBaseSt.ToString("F2", CultureInfo.InvariantCulture));
                W(xml, "vBCST", item.BaseIcmsSt.ToString("F2", CultureInfo.InvariantCulture));
                W(xml, "pICMSST", item.AliquotaIcmsSt.ToString("F2", CultureInfo.InvariantCulture));
                W(xml, "vICMSST", item.ValorIcmsSt.ToString("F2", CultureInfo.InvariantCulture));
                if (item.AliquotaFcpSt > 0)
                {
                    // The FCP ST base repeats the ICMS ST base rather than using a separate field.
                    W(xml, "vBCFCPST", item.BaseIcmsSt.ToString("F2", CultureInfo.InvariantCulture));
                    W(xml, "pFCPST", item.AliquotaFcpSt.ToString("F2", CultureInfo.InvariantCulture));
                    W(xml, "vFCPST", item.ValorFcpSt.ToString("F2", CultureInfo.InvariantCulture));
                }
                // Within this branch only 201 passes the check, adding a Simples credit rate and
                // value taken from the item's ICMS rate and value.
                if (CsosnComCredito.Contains(csosn))
                {
                    W(xml, "pCredSN", item.AliquotaIcms.ToString("F2", CultureInfo.InvariantCulture));
                    W(xml, "vCredICMSSN", item.ValorIcms.ToString("F2", CultureInfo.InvariantCulture));
                }
                xml.WriteEndElement();
            }
            else if (csosn == "101")
            {
                xml.WriteStartElement("ICMSSN101", NS);
                W(xml, "orig", OrigemValida(item.Origem));
                W(xml, "CSOSN", csosn);
                W(xml, "pCredSN", item.AliquotaIcms.ToString("F2", CultureInfo.InvariantCulture));
                W(xml, "vCredICMSSN", item.ValorIcms.ToString("F2", CultureInfo.InvariantCulture));
                xml.WriteEndElement();
            }
            else if (csosn == "500")
            {
                xml.WriteStartElement("ICMSSN500", NS);
                W(xml, "orig", OrigemValida(item.Origem));
                W(xml, "CSOSN", csosn);
                // Retained ST values are written only when the item has a positive ST base, and
                // they reuse the ST base, rate and value fields.
                if (item.BaseIcmsSt > 0)
                {
                    W(xml, "vBCSTRet", item.BaseIcmsSt.ToString("F2", CultureInfo.InvariantCulture));
                    W(xml, "pST", item.AliquotaIcmsSt.ToString("F2", CultureInfo.InvariantCulture));
                    W(xml, "vICMSSTRet", item.ValorIcmsSt.ToString("F2", CultureInfo.InvariantCulture));
                }
                xml.WriteEndElement();
            }
            else if (csosn == "900")
            {
                xml.WriteStartElement("ICMSSN900", NS);
                W(xml, "orig", OrigemValida(item.Origem));
                W(xml, "CSOSN", csosn);
                // With a zero rate only orig and CSOSN are written; with a positive rate, the ICMS
                // rate and value are written both as ICMS and as the Simples credit.
                if (item.AliquotaIcms > 0)
                {
                    W(xml, "modBC", "3");
                    W(xml, "vBC", item.BaseIcms.ToString("F2", CultureInfo.InvariantCulture));
                    if (item.ReducaoBaseIcms > 0)
                        W(xml, "pRedBC", item.ReducaoBaseIcms.ToString("F2", CultureInfo.InvariantCulture));
                    W(xml, "pICMS", item.AliquotaIcms.ToString("F2", CultureInfo.InvariantCulture));
                    W(xml, "vICMS", item.ValorIcms.ToString("F2", CultureInfo.InvariantCulture));
                    W(xml, "pCredSN", item.AliquotaIcms.ToString("F2", CultureInfo.InvariantCulture));
                    W(xml, "vCredICMSSN", item.ValorIcms.ToString("F2", CultureInfo.InvariantCulture));
                }
                xml.WriteEndElement();
            }
            else
            {
                // 102, 103, 300, 400, qualquer código sem tributação
                xml.WriteStartElement("ICMSSN102", NS);
                // Every CSOSN not matched above, including the 400 default for a null code, lands
                // in ICMSSN102 with only orig and CSOSN.
                W(xml, "orig", OrigemValida(item.Origem));
                W(xml, "CSOSN", csosn);
                xml.WriteEndElement();
            }
        }

        private static void WriteIcmsNormal(XmlWriter xml, NotaFiscalItem item)
        {
            // A null CST defaults to 40, which falls through to the default case.
            var cst = item.Cst ?? "40";

            switch (cst)
            {
                case "00":
                    xml.WriteStartElement("ICMS00", NS);
                    W(xml, "orig", OrigemValida(item.Origem));
                    W(xml, "CST", cst);
                    // modBC is fixed at 3 in every group here that writes it.
                    W(xml, "modBC", "3");
                    W(xml, "vBC", item.BaseIcms.ToString("F2", CultureInfo.InvariantCulture));
                    W(xml, "pICMS", item.AliquotaIcms.ToString("F2", CultureInfo.InvariantCulture));
                    W(xml, "vICMS", item.ValorIcms.ToString("F2", CultureInfo.InvariantCulture));
                    xml.WriteEndElement();
                    break;

                case "10":
                    xml.WriteStartElement("ICMS10", NS);
                    W(xml, "orig", OrigemValida(item.Origem));
                    W(xml, "CST", cst);
                    W(xml, "modBC", "3");
                    W(xml, "vBC", item.BaseIcms.ToString("F2", CultureInfo.InvariantCulture));
                    W(xml, "pICMS", item.AliquotaIcms.ToString("F2", CultureInfo.InvariantCulture));
                    W(xml, "vICMS", item.ValorIcms.ToString("F2", CultureInfo.InvariantCulture));
                    // The ST base mode defaults to 4 when the item leaves it null, here and in CST
                    // 30 and 70.
                    W(xml, "modBCST", item.ModalidadeBcSt ?? "4");
                    W(xml, "pMVAST", item.Mva.ToString("F2", CultureInfo.InvariantCulture));
                    if (item.ReducaoBaseSt > 0)
                        W(xml, "pRedBCST", item.ReducaoBaseSt.ToString("F2", CultureInfo.InvariantCulture));
                    W(xml, "vBCST", item.BaseIcmsSt.ToString("F2", CultureInfo.InvariantCulture));
                    W(xml, "pICMSST", item.AliquotaIcmsSt.ToString("F2", CultureInfo.InvariantCulture));
                    W(xml, "vICMSST", item.ValorIcmsSt.ToString("F2", CultureInfo.InvariantCulture));
                    // FCP ST fields appear only with a positive FCP ST rate, and they use the ST
                    // base as their base.
                    if (item.AliquotaFcpSt > 0)
                    {
                        W(xml, "vBCFCPST", item.BaseIcmsSt.ToString("F2", CultureInfo.InvariantCulture));
                        W(xml, "pFCPST", item.AliquotaFcpSt.ToString("F2", CultureInfo.InvariantCulture));
                        W(xml, "vFCPST", item.ValorFcpSt.ToString("F2", CultureInfo.InvariantCulture));
                    }
                    xml.WriteEndElement();
                    break;

                case "20":
                    xml.WriteStartElement("ICMS20", NS);
                    W(xml, "orig", OrigemValida(item.Origem));
                    W(xml, "CST", cst);
                    W(xml, "modBC", "3");
                    // CST 20 always writes pRedBC, even when the reduction is zero, whereas CST 90
                    // writes it only when it is above zero.
                    W(xml, "pRedBC", item.ReducaoBaseIcms.ToString("F2", CultureInfo.InvariantCulture));
                    W(xml, "vBC", item.BaseIcms.ToString("F2", CultureInfo.InvariantCulture));
                    W(xml, "pICMS", item.AliquotaIcms.ToString("F2", CultureInfo.InvariantCulture));
                    W(xml, "vICMS", item.ValorIcms.ToString("F2", CultureInfo.InvariantCulture));
                    xml.WriteEndElement();
                    break;

                case "30":
                    xml.WriteStartElement("ICMS30", NS);
                    W(xml, "orig", OrigemValida(item.Origem));
                    W(xml, "CST", cst);
                    W(xml, "modBCST", item.ModalidadeBcSt ?? "4");
                    W(xml, "pMVAST", item.Mva.ToString("F2", CultureInfo.InvariantCulture));
                    if (item.ReducaoBaseSt > 0)
                        W(xml, "pRedBCST", item.ReducaoBaseSt.ToString("F2", CultureInfo.InvariantCulture));
                    W(xml, "vBCST", item.BaseIcmsSt.ToString("F2", CultureInfo.InvariantCulture));
                    W(xml, "pICMSST", item.AliquotaIcmsSt.ToString("F2", CultureInfo.InvariantCulture));
                    W(xml, "vICMSST", item.ValorIcmsSt.ToString("F2", CultureInfo.InvariantCulture));
                    if (item.AliquotaFcpSt > 0)
                    {
                        W(xml, "vBCFCPST", item.BaseIcmsSt.ToString("F2", CultureInfo.InvariantCulture));
                        W(xml, "pFCPST", item.AliquotaFcpSt.ToString("F2", CultureInfo.InvariantCulture));
                        W(xml, "vFCPST", item.ValorFcpSt.ToString("F2", CultureInfo.InvariantCulture));
                    }
                    xml.WriteEndElement();
                    break;

                case "51":
                    xml.WriteStartElement("ICMS51", NS);
                    W(xml, "orig", OrigemValida(item.Origem));
                    W(xml, "CST", cst);
                    W(xml, "modBC", "3");
                    W(xml, "pRedBC", item.ReducaoBaseIcms.ToString("F2", CultureInfo.InvariantCulture));
                    W(xml, "vBC", item.BaseIcms.ToString("F2", CultureInfo.InvariantCulture));
                    W(xml, "pICMS", item.AliquotaIcms.ToString("F2", CultureInfo.InvariantCulture));
                    // For CST 51 the item's ICMS value is written as the operation value. The
                    // deferral is fixed at 100%, so the deferred ICMS equals the operation value and
                    // the payable ICMS is 0.00.
                    W(xml, "vICMSOp", item.ValorIcms.ToString("F2", CultureInfo.InvariantCulture));
                    W(xml, "pDif", "100.00");
                    W(xml, "vICMSDif", item.ValorIcms.ToString("F2", CultureInfo.InvariantCulture));
                    W(xml, "vICMS", "0.00");
                    xml.WriteEndElement();
                    break;

                case "60":
                    xml.WriteStartElement("ICMS60", NS);
                    W(xml, "orig", OrigemValida(item.Origem));
                    W(xml, "CST", cst);
                    // As with CSOSN 500, retained ST values appear only when the ST base is
                    // positive.
                    if (item.BaseIcmsSt > 0)
                    {
                        W(xml, "vBCSTRet", item.BaseIcmsSt.ToString("F2", CultureInfo.InvariantCulture));
                        W(xml, "pST", item.AliquotaIcmsSt.ToString("F2", CultureInfo.InvariantCulture));
                        W(xml, "vICMSSTRet", item.ValorIcmsSt.ToString("F2", CultureInfo.InvariantCulture));
                    }
                    xml.WriteEndElement();
                    break;

                case "70":
                    xml.WriteStartElement("ICMS70", NS);
                    W(xml, "orig", OrigemValida(item.Origem));
                    W(xml, "CST", cst);
                    W(xml, "modBC", "3");
                    // Like CST 20, CST 70 always writes pRedBC, then its own base and the full ST
                    // block.
                    W(xml, "pRedBC", item.ReducaoBaseIcms.ToString("F2", CultureInfo.InvariantCulture));
                    W(xml, "vBC", item.BaseIcms.ToString("F2", CultureInfo.InvariantCulture));
                    W(xml, "pICMS", item.AliquotaIcms.ToString("F2", CultureInfo.InvariantCulture));
                    W(xml, "vICMS", item.ValorIcms.ToString("F2", CultureInfo.InvariantCulture));
                    W(xml, "modBCST", item.ModalidadeBcSt ?? "4");
                    W(xml, "pMVAST", item.Mva.ToString("F2", CultureInfo.InvariantCulture));
                    if (item.ReducaoBaseSt > 0)
                        W(xml, "pRedBCST", item.ReducaoBaseSt.ToString("F2", CultureInfo.InvariantCulture));
                    W(xml, "vBCST", item.BaseIcmsSt.ToString("F2", CultureInfo.InvariantCulture));
                    W(xml, "pICMSST", item.AliquotaIcmsSt.ToString("F2", CultureInfo.InvariantCulture));
                    W(xml, "vICMSST", item.ValorIcmsSt.ToString("F2", CultureInfo.InvariantCulture));
                    if (item.AliquotaFcpSt > 0)
                    {
                        W(xml, "vBCFCPST", item.BaseIcmsSt.ToString("F2", CultureInfo.InvariantCulture));
                        W(xml, "pFCPST", item.AliquotaFcpSt.ToString("F2", CultureInfo.InvariantCulture));
                        W(xml, "vFCPST", item.ValorFcpSt.ToString("F2", CultureInfo.InvariantCulture));
                    }
                    xml.WriteEndElement();
                    break;

                case "90":
                    xml.WriteStartElement("ICMS90", NS);
                    W(xml, "orig", OrigemValida(item.Origem));
                    W(xml, "CST", cst);
                    W(xml, "modBC", "3");
                    W(xml, "vBC", item.BaseIcms.ToString("F2", CultureInfo.InvariantCulture));
                    // Here pRedBC comes after vBC and is written only when the reduction is
                    // positive.
                    if (item.ReducaoBaseIcms > 0)
                        W(xml, "pRedBC", item.ReducaoBaseIcms.ToString("F2", CultureInfo.InvariantCulture));
                    W(xml, "pICMS", item.AliquotaIcms.ToString("F2", CultureInfo.InvariantCulture));
                    W(xml, "vICMS", item.ValorIcms.ToString("F2", CultureInfo.InvariantCulture));
                    xml.WriteEndElement();
                    break;

                default: // 40, 41, 50
                    // Any CST not matched above, not only 40, 41 and 50, produces ICMS40 with only
                    // orig and CST.
                    xml.WriteStartElement("ICMS40", NS);
                    W(xml, "orig", OrigemValida(item.Origem));
                    W(xml, "CST", cst);
                    xml.WriteEndElement();
                    break;
            }
        }

        private static void WriteICMSUFDest(XmlWriter xml, NotaFiscalItem item)
        {
            xml.WriteStartElement("ICMSUFDest", NS);
            // The item's total value is used as the destination base, and also as the FCP base
            // when the destination FCP rate is positive.
            W(xml, "vBCUFDest", item.ValorTotal.ToString("F2", CultureInfo.InvariantCulture));
            if (item.AliquotaFcpUfDest > 0)
            {
                W(xml, "vBCFCPUFDest", item.ValorTotal.ToString("F2", CultureInfo.InvariantCulture));
                W(xml, "pFCPUFDest", item.AliquotaFcpUfDest.ToString("F2", CultureInfo.InvariantCulture));
            }
            W(xml, "pICMSUFDest", item.AliquotaIcmsUfDest.ToString("F2", CultureInfo.InvariantCulture));
            W(xml, "pICMSInter", item.AliquotaIcmsInter.ToString("F2", CultureInfo.InvariantCulture));
            W(xml, "pICMSInterPart", item.PercentualPartilha.ToString("F2", CultureInfo.InvariantCulture));
            // vFCPUFDest is written only with a positive destination FCP rate, between
            // pICMSInterPart and vICMSUFDest.
            if (item.AliquotaFcpUfDest > 0)
                W(xml, "vFCPUFDest", item.ValorFcpUfDest.ToString("F2", CultureInfo.InvariantCulture));
            W(xml, "vICMSUFDest", item.ValorIcmsUfDest.ToString("F2", CultureInfo.InvariantCulture));
            W(xml, "vICMSUFRemet", item.ValorIcmsUfRemet.ToString("F2", CultureInfo.InvariantCulture));
            xml.WriteEndElement();
        }

        private static void WriteIpi(XmlWriter xml, NotaFiscalItem item, Empresa empresa)
        {
            // A blank IPI CST writes no IPI group at all, yet WriteTotal still adds the item's
            // ValorIpi into vIPI.
            if (string.IsNullOrWhiteSpace(item.CstIpi))
                return;

            xml.WriteStartElement("IPI", NS);
            // cEnq: código de enquadramento do IPI (3 dígitos).
            // 999 = outro (padrão para operações comuns).
            if (!string.IsNullOrWhiteSpace(item.EnquadramentoIpi))
                W(xml, "cEnq", item.EnquadramentoIpi);
            else
                W(xml, "cEnq", "999");

            // CST IPI: 50=trib normal | 52=alíq zero | 01-05=trib | 49/99=outras | 53-55=devol/saída
            var cstIpi = item.CstIpi!;

            // IPITrib needs CST 50 together with a positive rate and base; CST 50 with a zero rate
            // or base, and every other CST, is written as IPINT with only the CST.
            if (cstIpi == "50" && item.AliquotaIpi > 0 && item.BaseIpi > 0)
            {
                xml.WriteStartElement("IPITrib", NS);
                W(xml, "CST", cstIpi);
                W(xml, "vBC", item.BaseIpi.ToString("F2", CultureInfo.InvariantCulture));
                W(xml, "pIPI", item.AliquotaIpi.ToString("F2", CultureInfo.InvariantCulture));
                W(xml, "vIPI", item.ValorIpi.ToString("F2", CultureInfo.InvariantCulture));
                xml.WriteEndElement();
            }
            else
            {
                xml.WriteStartElement("IPINT", NS);
                W(xml, "CST", cstIpi);
                xml.WriteEndElement();
            }

            xml.WriteEndElement();
        }

        private static void WritePis(XmlWriter xml, NotaFiscalItem item)
        {
            xml.WriteStartElement("PIS", NS);
            // Usa o CST do item; fallback: PisAliq (01) se aliq>0, PisNt (07) caso contrário
            var cst = !string.IsNullOrWhiteSpace(item.CstPis) ? item.CstPis! : (item.AliquotaPis > 0 ? "01" : "07");
            // The group depends only on rate and base, and the CST from above is copied in as it
            // stands; the rate gets 4 decimals and the amounts 2.
            if (item.AliquotaPis > 0 && item.BasePis > 0)
            {
                xml.WriteStartElement("PISAliq", NS);
                W(xml, "CST", cst);
                W(xml, "vBC", item.BasePis.ToString("F2", CultureInfo.InvariantCulture));
                W(xml, "pPIS", item.AliquotaPis.ToString("F4", CultureInfo.InvariantCulture));
                W(xml, "vPIS", item.ValorPis.ToString("F2", CultureInfo.InvariantCulture));
                xml.WriteEndElement();
            }
            else
            {
                xml.WriteStartElement("PISNT", NS);
                W(xml, "CST", cst);
                xml.WriteEndElement();
            }
            xml.WriteEndElement();
        }

        private static void WriteCofins(XmlWriter xml, NotaFiscalItem item)
        {
            xml.WriteStartElement("COFINS", NS);
            // The CST fallback is the same as for PIS: the item's CST, otherwise 01 for a positive
            // rate, otherwise 07.
            var cst = !string.IsNullOrWhiteSpace(item.CstCofins) ? item.CstCofins! : (item.AliquotaCofins > 0 ? "01" : "07");
            // As with PIS, a positive rate and base select COFINSAliq whatever the CST.
            if (item.AliquotaCofins > 0 && item.BaseCofins > 0)
            {
                xml.WriteStartElement("COFINSAliq", NS);
                W(xml, "CST", cst);
                W(xml, "vBC", item.BaseCofins.ToString("F2", CultureInfo.InvariantCulture));
                W(xml, "pCOFINS", item.AliquotaCofins.ToString("F4", CultureInfo.InvariantCulture));
                W(xml, "vCOFINS", item.ValorCofins.ToString("F2", CultureInfo.InvariantCulture));
                xml.WriteEndElement();
            }
            else
            {
                xml.WriteStartElement("COFINSNT", NS);
                W(xml, "CST", cst);
                xml.WriteEndElement();
            }
            xml.WriteEndElement();
        }

        private static void WriteTotal(XmlWriter xml, NotaFiscal nf, Empresa empresa)
        {
            xml.WriteStartElement("total", NS);
            xml.WriteStartElement("ICMSTot", NS);
            const string zero = "0.00";
            // Each total sums the item amounts once and formats them with 2 decimals; for example,
            // ICMS values of 10.50 and 7.25 give vICMS 17.75. vICMS adds ValorIcms from every
            // item, whichever ICMS group wrote it.
            var vBC = nf.Itens.Sum(i => i.BaseIcms).ToString("F2", CultureInfo.InvariantCulture);
            var vICMS = nf.Itens.Sum(i => i.ValorIcms).ToString("F2", CultureInfo.InvariantCulture);
            var vBCST = nf.Itens.Sum(i => i.BaseIcmsSt).ToString("F2", CultureInfo.InvariantCulture);
            var vICMSST = nf.Itens.Sum(i => i.ValorIcmsSt).ToString("F2", CultureInfo.InvariantCulture);
            var vFCPST = nf.Itens.Sum(i => i.ValorFcpSt).ToString("F2", CultureInfo.InvariantCulture);
            var vIPI = nf.Itens.Sum(i => i.ValorIpi).ToString("F2", CultureInfo.InvariantCulture);
            var vPIS = nf.Itens.Sum(i => i.ValorPis).ToString("F2", CultureInfo.InvariantCulture);
            var vCOFINS = nf.Itens.Sum(i => i.ValorCofins).ToString("F2", CultureInfo.InvariantCulture);
            var vDesc = nf.Itens.Sum(i => i.ValorDesconto).ToString("F2", CultureInfo.InvariantCulture);
            var vFCPUFDest = nf.Itens.Sum(i => i.ValorFcpUfDest).ToString("F2", CultureInfo.InvariantCulture);
            var vICMSUFDest = nf.Itens.Sum(i => i.ValorIcmsUfDest).ToString("F2", CultureInfo.InvariantCulture);
            var vICMSUFRemet = nf.Itens.Sum(i => i.ValorIcmsUfRemet).ToString("F2", CultureInfo.InvariantCulture);

            W(xml, "vBC", vBC);
            W(xml, "vICMS", vICMS);
            // Amounts this builder does not model are written as fixed zeros.
            W(xml, "vICMSDeson", zero);
            W(xml, "vFCPUFDest", vFCPUFDest);
            W(xml, "vICMSUFDest", vICMSUFDest);
            W(xml, "vICMSUFRemet", vICMSUFRemet);
            W(xml, "vFCP", zero);
            W(xml, "vBCST", vBCST);
            // vST carries the summed ICMS ST values of all items.
            W(xml, "vST", vICMSST);
            W(xml, "vFCPST", vFCPST);
            W(xml, "vFCPSTRet", zero);
            // Products, freight, insurance, other expenses and the note total come from the note
            // header, not from item sums, so they must already agree with the items.
            W(xml, "vProd", nf.ValorProdutos.ToString("F2", CultureInfo.InvariantCulture));
            W(xml, "vFrete", nf.ValorFrete.ToString("F2", CultureInfo.InvariantCulture));
            W(xml, "vSeg", nf.ValorSeguro.ToString("F2", CultureInfo.InvariantCulture));
            W(xml, "vDesc", vDesc);
            W(xml, "vII", zero);
            W(xml, "vIPI", vIPI);
            W(xml, "vIPIDevol", zero);
            W(xml, "vPIS", vPIS);
            W(xml, "vCOFINS", vCOFINS);
            W(xml, "vOutro", nf.ValorOutras.ToString("F2", CultureInfo.InvariantCulture));
            W(xml, "vNF", nf.ValorTotal.ToString("F2", CultureInfo.InvariantCulture));
            xml.WriteEndElement();
            xml.WriteEndElement();
        }

        private static void WriteTransp(XmlWriter xml, NotaFiscal nf)
        {
            xml.WriteStartElement("transp", NS);
            // A null freight mode writes 9.
            W(xml, "modFrete", nf.ModalidadeFrete ?? "9");
            xml.WriteEndElement();
        }

        private static void WritePag(XmlWriter xml, NotaFiscal nf)
        {
            xml.WriteStartElement("pag", NS);
            xml.WriteStartElement("detPag", NS);
            // A single payment entry with tPag 01 is written for the full note total.
            W(xml, "tPag", "01");
            W(xml, "vPag", nf.ValorTotal.ToString("F2", CultureInfo.InvariantCulture));
            xml.WriteEndElement();
            xml.WriteEndElement();
        }

        private static void WriteInfAdic(XmlWriter xml, NotaFiscal nf)
        {
            // Blank complementary text leaves out infAdic entirely; otherwise the text is cut to
            // 5000 characters.
            if (!string.IsNullOrWhiteSpace(nf.InformacoesComplementares))
            {
                xml.WriteStartElement("infAdic", NS);
                W(xml, "infCpl", Truncar(nf.InformacoesComplementares!, 5000));
                xml.WriteEndElement();
            }
        }

        // =====================================================
        // HELPERS
        // =====================================================

        private static string RemoverXmlnsDoNFe(string xml)
        {
            var startTag = "<NFe ";
            // An ordinal search finds the first "<NFe " in the signed text; if it is absent, the
            // string is returned unchanged.
            var nfeStart = xml.IndexOf(startTag, StringComparison.Ordinal);
            if (nfeStart < 0) return xml;
            var tagEnd = xml.IndexOf('>', nfeStart);
            var tagAttrs = xml[nfeStart..tagEnd];
            // Only the root start tag is edited: the exact NS declaration text is removed from it,
            // so <NFe xmlns="..."> becomes <NFe>, and declarations on later elements stay as they
            // are.
            var cleanAttrs = tagAttrs.Replace(" xmlns=\"http://www.portalfiscal.inf.br/nfe\"", "");
            return xml[..nfeStart] + cleanAttrs + xml[tagEnd..];
        }

        private static void W(XmlWriter xml, string tag, string val)
        {
            // Every leaf element goes into NS; WriteString escapes characters such as & and <, and
            // a null value produces an empty element.
            xml.WriteStartElement(tag, NS);
            xml.WriteString(val ?? "");
            xml.WriteEndElement();
        }

        /// <summary>
        /// char.IsDigit also accepts non-ASCII Unicode digits; "12.345.678/0001-90" becomes
        /// "12345678000190". Callers pass ?? "" because a null string would throw.
        /// </summary>
        private static string ApenasDigitos(string s) =>
            new string(s.Where(char.IsDigit).ToArray());

        /// <summary>
        /// The length is counted in UTF-16 characters, and a null string throws.
        /// </summary>
        private static string Truncar(string s, int m) =>
            s.Length <= m ? s : s[..m];

        /// <summary>
        /// Garante que o Orig do ICMS seja sempre um dígito válido ('0'–'8').
        /// Origens multi-char como '1d' ou '1h' (legado) são reduzidas para o dígito base.
        /// </summary>
        private static string OrigemValida(string? origem)
        {
            // For example, null or blank gives "0", " 2 " gives "2", "1d" gives "1", and "9" or
            // "x" gives "0".
            if (string.IsNullOrWhiteSpace(origem)) return "0";
            var c = origem.Trim()[0];
            return (char.IsDigit(c) && c >= '0' && c <= '8') ? c.ToString() : "0";
        }

    }
}
