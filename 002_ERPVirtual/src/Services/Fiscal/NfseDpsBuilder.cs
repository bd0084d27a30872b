/*
 * Builds the unsigned DPS XML for a service invoice from the invoice and company records, then
 * signs it with the company's certificate and returns the signed text. BuildAndSign is the only
 * public entry: it gets the certificate first, then runs BuildDpsXml and SignDps in that order.
 * BuildDpsXml writes the elements in a fixed sequence straight to a string, applying defaults,
 * digit-only cleanup, zero padding and truncation as it goes. SignDps reloads that string, signs
 * the infDPS element by its Id attribute, and appends the signature under the DPS root.
 */
using System;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Xml;
using ERP.Virtual.Models.Cadastros;
using ERP.Virtual.Models.Fiscal;

namespace ERP.Virtual.Services.Fiscal
{
    /// <summary>
    /// Constrói e assina o XML do DPS (Declaração de Prestação de Serviços) no padrão NFSe Nacional v1.00.
    /// Elementos principais do DPS:
    ///   infDPS → emit (emitente), toma (tomador), serv (serviço), valores (tributação)
    /// A assinatura XMLDSig é aplicada sobre o elemento infDPS.
    /// </summary>
    public static class NfseDpsBuilder
    {
        private const string NS = "http://www.sped.fazenda.gov.br/nfse/v1";
        private const string VERSAO = "1.00";

        /// <summary>
        /// Monta e assina o DPS para envio ao ADN NFSe.
        /// </summary>
        public static string BuildAndSign(NotaFiscalServico nfse, Empresa empresa)
        {
            // The certificate is obtained before any XML is built, so a certificate failure stops
            // the process early, and the `using` disposes it only after SignDps has finished with
            // it.
            using var cert = CertificadoService.ObterCertificado(empresa);
            var xmlUnsigned = BuildDpsXml(nfse, empresa);
            return SignDps(xmlUnsigned, cert);
        }

        private static string BuildDpsXml(NotaFiscalServico nfse, Empresa empresa)
        {
            var sb = new StringBuilder();
            // Utf8StringWriter makes the XML declaration say utf-8 even though the text is
            // collected in a StringBuilder.
            var writer = new Utf8StringWriter(sb);
            var settings = new XmlWriterSettings { Indent = false, Encoding = Encoding.UTF8, OmitXmlDeclaration = false };
            // The writer is only disposed when the method exits, after `sb.ToString()` has already
            // run, so the explicit Flush before the return is what pushes buffered output into
            // `sb`.
            using var xml = XmlWriter.Create(writer, settings);

            // D15 pads the number to fifteen digits, so NumeroDps 42 gives Id
            // "DPS000000000000042", while nDPS below is written unpadded as "42".
            var idDps = $"DPS{nfse.NumeroDps:D15}";
            // `zzz` appends the local UTC offset with hours and minutes, such as "-03:00", after
            // the seconds.
            var dhEmi = nfse.DataEmissao.ToString("yyyy-MM-ddTHH:mm:sszzz");
            var ambiente = nfse.Ambiente; // "2" homologação, "1" produção

            // Código do município do prestador (IBGE 7 dígitos)
            var cMunEmit = (empresa.CodigoIbge ?? "3550308").PadLeft(7, '0');
            // When the service location is null, the already padded emitter code is reused, and a
            // short code such as "123" becomes "0000123".
            var cMunIncid = (nfse.CodigoIbgeLocalPrestacao ?? cMunEmit).PadLeft(7, '0');

            // CNPJ/CPF sem máscara
            var cnpjEmit = LimparNumerico(empresa.Cnpj ?? "");
            // Null becomes "", and the tomador block later writes CNPJ only for 14 digits, CPF
            // only for 11, and no document element for any other length.
            var docTomador = LimparNumerico(nfse.TomadorCpfCnpj ?? "");

            // Código de serviço – usa o campo do NFS-e se preenchido, senão um padrão
            var cTribNac = nfse.CodigoTributacaoNacional ?? "0107000"; // sem separadores

            xml.WriteStartDocument();
            xml.WriteStartElement("DPS", NS);
            xml.WriteStartElement("infDPS", NS);
            xml.WriteAttributeString("Id", idDps);
            xml.WriteAttributeString("versao", VERSAO);

            // ─ Identificação ─────────────────────────────────────────────────
            xml.WriteElementString("tpAmb", NS, ambiente);
            xml.WriteElementString("cLocEmi", NS, cMunEmit);
            // A series "1" is written as "00001".
            xml.WriteElementString("serie", NS, nfse.Serie.PadLeft(5, '0'));
            xml.WriteElementString("nDPS", NS, nfse.NumeroDps.ToString());
            // The same competence date is written twice, once as year-month and once as a full
            // date in dCompet.
            xml.WriteElementString("dComp", NS, nfse.DataCompetencia.ToString("yyyy-MM"));
            xml.WriteElementString("dhEmi", NS, dhEmi);
            xml.WriteElementString("verAplic", NS, "ERP.Virtual.v1.00");
            xml.WriteElementString("dCompet", NS, nfse.DataCompetencia.ToString("yyyy-MM-dd"));
            xml.WriteElementString("tpEmit", NS, "1"); // 1 = Prestador de serviço

            // ─ Emitente ──────────────────────────────────────────────────────
            xml.WriteStartElement("emit", NS);
            xml.WriteElementString("CNPJ", NS, cnpjEmit);
            if (!string.IsNullOrWhiteSpace(empresa.InscricaoMunicipal))
                xml.WriteElementString("IM", NS, LimparNumerico(empresa.InscricaoMunicipal));
            // Truncar keeps only the first 150 characters of longer names.
            xml.WriteElementString("xNome", NS, Truncar(empresa.RazaoSocial, 150));
            if (!string.IsNullOrWhiteSpace(empresa.NomeFantasia))
                xml.WriteElementString("xFant", NS, Truncar(empresa.NomeFantasia, 60));

            // Endereço do emitente
            xml.WriteStartElement("enderEmit", NS);
            xml.WriteElementString("xLgr", NS, Truncar(empresa.Logradouro ?? "", 125));
            // "S/N" replaces only a null number. An empty string stays empty.
            xml.WriteElementString("nro", NS, Truncar(empresa.Numero ?? "S/N", 10));
            if (!string.IsNullOrWhiteSpace(empresa.Complemento))
                xml.WriteElementString("xCpl", NS, Truncar(empresa.Complemento, 60));
            xml.WriteElementString("xBairro", NS, Truncar(empresa.Bairro ?? "", 72));
            // The code is padded to at least seven characters above, so Substring cannot fail for
            // being too short, and a longer code is cut to its first seven characters.
            xml.WriteElementString("cMun", NS, cMunEmit.Substring(0, 7));
            xml.WriteElementString("xMun", NS, Truncar(empresa.Cidade ?? "", 60));
            // An empty or null CEP is written as "00000000".
            xml.WriteElementString("CEP", NS, LimparNumerico(empresa.Cep ?? "").PadLeft(8, '0'));
            xml.WriteElementString("cPais", NS, "1058"); // Brasil
            xml.WriteElementString("xPais", NS, "Brasil");
            xml.WriteEndElement(); // enderEmit

            if (!string.IsNullOrWhiteSpace(empresa.Telefone))
                xml.WriteElementString("fone", NS, LimparNumerico(empresa.Telefone));
            if (!string.IsNullOrWhiteSpace(empresa.Email))
                xml.WriteElementString("email", NS, empresa.Email);

            // Regime tributário
            xml.WriteStartElement("regTrib", NS);
            // A null regime defaults to "1". Regimes "1" and "2" give opSimpNac "1" and also emit
            // regApTribSN. Any other value, such as "3", gives "2" and omits it.
            var regTrib = empresa.RegimeTributario ?? "1";
            var opSimpNac = (regTrib == "1" || regTrib == "2") ? "1" : "2";
            xml.WriteElementString("opSimpNac", NS, opSimpNac);
            if (opSimpNac == "1") xml.WriteElementString("regApTribSN", NS, "1"); // 1=Federal, Estadual e Municipal
            xml.WriteElementString("regTrib", NS, regTrib);
            xml.WriteEndElement(); // regTrib

            xml.WriteEndElement(); // emit

            // ─ Tomador ───────────────────────────────────────────────────────
            if (!string.IsNullOrWhiteSpace(nfse.TomadorNome))
            {
                xml.WriteStartElement("toma", NS);
                if (docTomador.Length == 14)
                    xml.WriteElementString("CNPJ", NS, docTomador);
                else if (docTomador.Length == 11)
                    xml.WriteElementString("CPF", NS, docTomador);

                if (!string.IsNullOrWhiteSpace(nfse.TomadorIm))
                    xml.WriteElementString("IM", NS, LimparNumerico(nfse.TomadorIm));

                xml.WriteElementString("xNome", NS, Truncar(nfse.TomadorNome, 150));

                // Endereço do tomador
                if (!string.IsNullOrWhiteSpace(nfse.TomadorLogradouro))
                {
                    xml.WriteStartElement("end", NS);
                    xml.WriteElementString("xLgr", NS, Truncar(nfse.TomadorLogradouro, 125));
                    xml.WriteElementString("nro", NS, Truncar(nfse.TomadorNumero ?? "S/N", 10));
                    if (!string.IsNullOrWhiteSpace(nfse.TomadorComplemento))
                        xml.WriteElementString("xCpl", NS, Truncar(nfse.TomadorComplemento, 60));
                    xml.WriteElementString("xBairro", NS, Truncar(nfse.TomadorBairro ?? "", 72));
                    if (!string.IsNullOrWhiteSpace(nfse.TomadorCodigoIbge))
                        xml.WriteElementString("cMun", NS, nfse.TomadorCodigoIbge.PadLeft(7, '0').Substring(0, 7));
                    xml.WriteElementString("xMun", NS, Truncar(nfse.TomadorCidade ?? "", 60));
                    xml.WriteElementString("CEP", NS, LimparNumerico(nfse.TomadorCep ?? "").PadLeft(8, '0'));
                    xml.WriteElementString("cPais", NS, "1058"); // Brasil
                    xml.WriteElementString("xPais", NS, "Brasil");
                    xml.WriteEndElement(); // end
                }

                if (!string.IsNullOrWhiteSpace(nfse.TomadorFone))
                    xml.WriteElementString("fone", NS, LimparNumerico(nfse.TomadorFone));
                if (!string.IsNullOrWhiteSpace(nfse.TomadorEmail))
                    xml.WriteElementString("email", NS, nfse.TomadorEmail);

                xml.WriteEndElement(); // toma
            }

            // ─ Serviço ───────────────────────────────────────────────────────
            xml.WriteStartElement("serv", NS);

            xml.WriteStartElement("locPrest", NS);
            xml.WriteElementString("cLocPrestacao", NS, cMunIncid.Substring(0, 7));
            xml.WriteElementString("cPaisPrestacao", NS, "1058");
            xml.WriteEndElement();

            xml.WriteStartElement("cServ", NS);
            // Dots, hyphens and slashes are removed before writing, so "1.07.01" becomes "10701".
            xml.WriteElementString("cTribNac", NS, cTribNac.Replace(".", "").Replace("-", "").Replace("/", ""));
            if (!string.IsNullOrWhiteSpace(nfse.CodigoTributacaoMunicipal))
                xml.WriteElementString("cTribMun", NS, nfse.CodigoTributacaoMunicipal);
            if (!string.IsNullOrWhiteSpace(nfse.Cnae))
                xml.WriteElementString("CNAE", NS, LimparNumerico(nfse.Cnae));
            xml.WriteElementString("xDescServ", NS, Truncar(nfse.DescricaoServico ?? "PRESTACAO DE SERVICOS", 2000));
            xml.WriteEndElement(); // cServ

            // Each item becomes one line, numbered with two digits (Ordem 3 gives "03."), and any
            // complementary text goes after the items. N2 uses the current culture's separators,
            // unlike the invariant formatting under valores. Trim drops the final line break
            // before the 2000-character cut.
            if (!string.IsNullOrWhiteSpace(nfse.InformacoesComplementares) || nfse.Itens.Count > 0)
            {
                xml.WriteStartElement("infoCompl", NS);
                var infoComplText = new StringBuilder();
                foreach (var item in nfse.Itens)
                    infoComplText.AppendLine($"{item.Ordem:D2}. {item.Descricao} - Qtd: {item.Quantidade:N2} x {item.ValorUnitario:N2} = R$ {item.ValorTotal:N2}");
                if (!string.IsNullOrWhiteSpace(nfse.InformacoesComplementares))
                    infoComplText.AppendLine(nfse.InformacoesComplementares);
                xml.WriteElementString("xInfComp", NS, Truncar(infoComplText.ToString().Trim(), 2000));
                xml.WriteEndElement();
            }

            xml.WriteEndElement(); // serv

            // ─ Valores / Tributação ───────────────────────────────────────────
            xml.WriteStartElement("valores", NS);

            // Invariant culture forces "." as the decimal separator whatever the server culture
            // is, so 1234.5 becomes "1234.50" with no grouping.
            var ci = System.Globalization.CultureInfo.InvariantCulture;

            xml.WriteStartElement("vServPrest", NS);
            xml.WriteElementString("vReceb", NS, nfse.ValorServico.ToString("F2", ci));
            // A zero or negative discount is left out entirely, and the same rule applies to
            // deductions below.
            if (nfse.ValorDesconto > 0)
                xml.WriteElementString("vDesc", NS, nfse.ValorDesconto.ToString("F2", ci));
            xml.WriteEndElement(); // vServPrest

            if (nfse.ValorDeducoes > 0)
            {
                xml.WriteStartElement("vDedRed", NS);
                xml.WriteElementString("vDR", NS, nfse.ValorDeducoes.ToString("F2", ci));
                xml.WriteEndElement();
            }

            xml.WriteStartElement("trib", NS);

            // Tributação municipal
            xml.WriteStartElement("tribMun", NS);
            // A retained ISS is written as "2", otherwise "1".
            xml.WriteElementString("tribISSQN", NS, nfse.IssRetido ? "2" : "1"); // 1=Normal, 2=Retido
            xml.WriteElementString("cLocIncid", NS, cMunIncid.Substring(0, 7));
            xml.WriteElementString("cPaisResult", NS, "1058");

            xml.WriteStartElement("BM", NS);
            xml.WriteElementString("vBC", NS, nfse.ValorBaseCalculo.ToString("F2", ci));
            // The rate is written with four decimals, so 5 becomes "5.0000" and 0.05 becomes
            // "0.0500".
            xml.WriteElementString("vAliq", NS, nfse.AliquotaIss.ToString("F4", ci));
            xml.WriteElementString("vISSQN", NS, nfse.ValorIss.ToString("F2", ci));
            xml.WriteEndElement(); // BM

            xml.WriteEndElement(); // tribMun

            // Totais tributários
            xml.WriteStartElement("totTrib", NS);
            // The total includes ISS plus the five federal values. For example, ISS 50, PIS 6.50
            // and COFINS 30 give "86.50".
            var totalTrib = nfse.ValorIss + nfse.ValorPis + nfse.ValorCofins + nfse.ValorCsll + nfse.ValorIrrf + nfse.ValorInss;
            xml.WriteElementString("vTotTrib", NS, totalTrib.ToString("F2", ci));
            // The breakdown appears only when the federal sum is positive. In the example above it
            // shows federal "36.50", municipal "50.00", and state always "0.00".
            if ((nfse.ValorPis + nfse.ValorCofins + nfse.ValorCsll + nfse.ValorIrrf + nfse.ValorInss) > 0)
            {
                xml.WriteStartElement("pTotTrib", NS);
                var totalFed = nfse.ValorPis + nfse.ValorCofins + nfse.ValorCsll + nfse.ValorIrrf + nfse.ValorInss;
                xml.WriteElementString("vTotTribFed", NS, totalFed.ToString("F2", ci));
                xml.WriteElementString("vTotTribEst", NS, "0.00");
                xml.WriteElementString("vTotTribMun", NS, nfse.ValorIss.ToString("F2", ci));
                xml.WriteEndElement(); // pTotTrib
            }
            xml.WriteEndElement(); // totTrib

            xml.WriteEndElement(); // trib
            xml.WriteEndElement(); // valores

            xml.WriteEndElement(); // infDPS
            xml.WriteEndElement(); // DPS

            xml.Flush();
            return sb.ToString();
        }

        private static string SignDps(string xmlStr, X509Certificate2 cert)
        {
            // Keeping whitespace means the signed content is exactly the text that BuildDpsXml
            // produced.
            var doc = new XmlDocument { PreserveWhitespace = true };
            doc.LoadXml(xmlStr);

            // The first element named infDPS, matched by name, is the one that gets signed.
            var infDpsElement = doc.GetElementsByTagName("infDPS")[0] as XmlElement
                ?? throw new InvalidOperationException("Elemento infDPS não encontrado no XML gerado.");

            // The "#" URI tells SignedXml to find the element whose Id attribute matches, which
            // here is the DPS Id built from the number.
            var reference = new Reference("#" + infDpsElement.GetAttribute("Id"));
            // The transforms run in the order they are added, enveloped-signature first and then
            // C14N canonicalization, before the digest is computed.
            reference.AddTransform(new XmlDsigEnvelopedSignatureTransform());
            reference.AddTransform(new XmlDsigC14NTransform());

            // Only an RSA private key is accepted. A certificate without one throws instead of
            // producing an unsigned document.
            var rsa = cert.GetRSAPrivateKey()
                ?? throw new InvalidOperationException("Não foi possível obter chave RSA do certificado.");

            var signedXml = new SignedXml(doc);
            signedXml.SigningKey = rsa;
            signedXml.SignedInfo.SignatureMethod = SignedXml.XmlDsigRSASHA1Url;
            signedXml.SignedInfo.CanonicalizationMethod = SignedXml.XmlDsigC14NTransformUrl;
            signedXml.AddReference(reference);

            var keyInfo = new KeyInfo();
            // The X509 data clause puts the certificate itself into the signature, so a receiver
            // can check it without looking the key up elsewhere.
            keyInfo.AddClause(new KeyInfoX509Data(cert));
            signedXml.KeyInfo = keyInfo;

            signedXml.ComputeSignature();
            var xmlSignatureNode = signedXml.GetXml();

            // GetXml returns a node that belongs to another document, so it must be imported
            // before appending. It goes in as the last child of DPS, after infDPS and outside the
            // signed element.
            doc.DocumentElement!.AppendChild(doc.ImportNode(xmlSignatureNode, true));
            return doc.OuterXml;
        }

        /// <summary>
        /// A null input gives an empty string. Every non-digit is removed, so "12.345.678/0001-90"
        /// becomes "12345678000190".
        /// </summary>
        /// <summary>O StringWriter padrão faz o XmlWriter declarar encoding="utf-16"; a DPS vai e fica em UTF-8.</summary>
        private sealed class Utf8StringWriter(StringBuilder sb) : StringWriter(sb)
        {
            /// <summary>
            /// This override is what the XmlWriter reads when it writes the encoding into the
            /// declaration.
            /// </summary>
            public override Encoding Encoding => Encoding.UTF8;
        }

        /// <summary>
        /// `\d` in .NET regex matches any Unicode decimal digit, so non-ASCII digits are kept along
        /// with 0–9.
        /// </summary>
        private static string LimparNumerico(string s) => System.Text.RegularExpressions.Regex.Replace(s ?? "", @"[^\d]", "");
        /// <summary>
        /// Strings at or under the limit are returned unchanged. Longer ones keep their first `max`
        /// UTF-16 characters, so "ABCDEF" with 4 gives "ABCD".
        /// </summary>
        private static string Truncar(string s, int max) => s.Length <= max ? s : s[..max];
    }
}
