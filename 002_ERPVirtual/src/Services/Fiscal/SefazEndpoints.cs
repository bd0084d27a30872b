/*
 * Returns NF-e 4.00 web service endpoints and the IBGE state code for a UF. Each public endpoint
 * getter calls Urls with the same UF and environment flag. Urls upper-cases the UF, picks that
 * state's pair of tuples, and takes the test or production tuple by the homologacao flag. The
 * getter then returns one element of that tuple. The class holds no state, so calls can come in
 * any order. An unknown UF does not fail the same way everywhere: GetCodUf throws
 * ArgumentException, while Urls silently falls to its catch-all set.
 */
namespace ERP.Virtual.Services.Fiscal;

/// <summary>
/// Endereços dos web services da NF-e 4.00 por UF e ambiente, e o código IBGE da UF.
/// UFs que não têm autorizador próprio usam a SVRS, como em DerivarUrlStatusServico.
/// </summary>
public static class SefazEndpoints
{
    /// <summary>
    /// Builds the whole three-endpoint tuple on each call and keeps only Autorizacao. For example,
    /// "sp" with homologacao true is upper-cased and matches the "SP" arm, so the SP test
    /// authorization endpoint comes back.
    /// </summary>
    public static string GetAutorizacao(string uf, bool homologacao) => Urls(uf, homologacao).Autorizacao;

    /// <summary>
    /// Same lookup as GetAutorizacao, but returns the event-reception element, the second position
    /// of the tuple.
    /// </summary>
    public static string GetRecepcaoEvento(string uf, bool homologacao) => Urls(uf, homologacao).RecepcaoEvento;

    /// <summary>
    /// Same lookup, returning the third tuple position. Its value comes from the same state arm and
    /// environment flag as the other two getters, so all three stay consistent for one UF.
    /// </summary>
    public static string GetConsultaProtocolo(string uf, bool homologacao) => Urls(uf, homologacao).ConsultaProtocolo;

    /// <summary>
    /// Código IBGE da UF (cUF / cOrgao), por exemplo "SP" → "35".
    /// </summary>
    public static string GetCodUf(string uf) => uf.ToUpperInvariant() switch
    {
        "RO" => "11", "AC" => "12", "AM" => "13", "RR" => "14", "PA" => "15", "AP" => "16", "TO" => "17",
        "MA" => "21", "PI" => "22", "CE" => "23", "RN" => "24", "PB" => "25", "PE" => "26", "AL" => "27",
        "SE" => "28", "BA" => "29",
        "MG" => "31", "ES" => "32", "RJ" => "33", "SP" => "35",
        "PR" => "41", "SC" => "42", "RS" => "43",
        "MS" => "50", "MT" => "51", "GO" => "52", "DF" => "53",
        _ => throw new ArgumentException($"UF inválida: {uf}", nameof(uf))
    };

    /// <summary>
    /// The tuples are positional: each arm must list authorization, event reception and protocol
    /// consultation in that order. Swapping two of them would compile, but calls would go to the
    /// wrong service. Eleven states have their own arm. Every other string, including an invalid
    /// code, an empty string, or " SP" with a space (the code does not trim), falls to the discard
    /// arm without error. A null UF throws at ToUpperInvariant. Nothing here checks that the UF is
    /// real, so GetCodUf on the same input is where a bad code is rejected.
    /// </summary>
    private static (string Autorizacao, string RecepcaoEvento, string ConsultaProtocolo) Urls(string uf, bool homologacao)
        => uf.ToUpperInvariant() switch
        {
            "SP" => homologacao
                ? ("https://homologacao.nfe.fazenda.sp.gov.br/ws/nfeautorizacao4.asmx",
                   "https://homologacao.nfe.fazenda.sp.gov.br/ws/nferecepcaoevento4.asmx",
                   "https://homologacao.nfe.fazenda.sp.gov.br/ws/nfeconsultaprotocolo4.asmx")
                : ("https://nfe.fazenda.sp.gov.br/ws/nfeautorizacao4.asmx",
                   "https://nfe.fazenda.sp.gov.br/ws/nferecepcaoevento4.asmx",
                   "https://nfe.fazenda.sp.gov.br/ws/nfeconsultaprotocolo4.asmx"),
            "RS" => homologacao
                ? ("https://nfe-homologacao.sefazrs.rs.gov.br/ws/NfeAutorizacao/NFeAutorizacao4.asmx",
                   "https://nfe-homologacao.sefazrs.rs.gov.br/ws/recepcaoevento/recepcaoevento4.asmx",
                   "https://nfe-homologacao.sefazrs.rs.gov.br/ws/NfeConsulta/NfeConsulta4.asmx")
                : ("https://nfe.sefazrs.rs.gov.br/ws/NfeAutorizacao/NFeAutorizacao4.asmx",
                   "https://nfe.sefazrs.rs.gov.br/ws/recepcaoevento/recepcaoevento4.asmx",
                   "https://nfe.sefazrs.rs.gov.br/ws/NfeConsulta/NfeConsulta4.asmx"),
            "MG" => homologacao
                ? ("https://hnfe.fazenda.mg.gov.br/nfe2/services/NFeAutorizacao4",
                   "https://hnfe.fazenda.mg.gov.br/nfe2/services/NFeRecepcaoEvento4",
                   "https://hnfe.fazenda.mg.gov.br/nfe2/services/NFeConsultaProtocolo4")
                : ("https://nfe.fazenda.mg.gov.br/nfe2/services/NFeAutorizacao4",
                   "https://nfe.fazenda.mg.gov.br/nfe2/services/NFeRecepcaoEvento4",
                   "https://nfe.fazenda.mg.gov.br/nfe2/services/NFeConsultaProtocolo4"),
            "MT" => homologacao
                ? ("https://homologacao.sefaz.mt.gov.br/nfews/v2/services/NfeAutorizacao4",
                   "https://homologacao.sefaz.mt.gov.br/nfews/v2/services/RecepcaoEvento4",
                   "https://homologacao.sefaz.mt.gov.br/nfews/v2/services/NfeConsulta4")
                : ("https://nfe.sefaz.mt.gov.br/nfews/v2/services/NfeAutorizacao4",
                   "https://nfe.sefaz.mt.gov.br/nfews/v2/services/RecepcaoEvento4",
                   "https://nfe.sefaz.mt.gov.br/nfews/v2/services/NfeConsulta4"),
            "AM" => homologacao
                ? ("https://homnfe.sefaz.am.gov.br/services2/services/NfeAutorizacao4",
                   "https://homnfe.sefaz.am.gov.br/services2/services/RecepcaoEvento4",
                   "https://homnfe.sefaz.am.gov.br/services2/services/NfeConsulta4")
                : ("https://nfe.sefaz.am.gov.br/services2/services/NfeAutorizacao4",
                   "https://nfe.sefaz.am.gov.br/services2/services/RecepcaoEvento4",
                   "https://nfe.sefaz.am.gov.br/services2/services/NfeConsulta4"),
            "BA" => homologacao
                ? ("https://hnfe.sefaz.ba.gov.br/webservices/NFeAutorizacao4/NFeAutorizacao4.asmx",
                   "https://hnfe.sefaz.ba.gov.br/webservices/NFeRecepcaoEvento4/NFeRecepcaoEvento4.asmx",
                   "https://hnfe.sefaz.ba.gov.br/webservices/NFeConsultaProtocolo4/NFeConsultaProtocolo4.asmx")
                : ("https://nfe.sefaz.ba.gov.br/webservices/NFeAutorizacao4/NFeAutorizacao4.asmx",
                   "https://nfe.sefaz.ba.gov.br/webservices/NFeRecepcaoEvento4/NFeRecepcaoEvento4.asmx",
                   "https://nfe.sefaz.ba.gov.br/webservices/NFeConsultaProtocolo4/NFeConsultaProtocolo4.asmx"),
            "CE" => homologacao
                ? ("https://nfeh.sefaz.ce.gov.br/nfe4/services/NFeAutorizacao4",
                   "https://nfeh.sefaz.ce.gov.br/nfe4/services/NFeRecepcaoEvento4",
                   "https://nfeh.sefaz.ce.gov.br/nfe4/services/NFeConsultaProtocolo4")
                : ("https://nfe.sefaz.ce.gov.br/nfe4/services/NFeAutorizacao4",
                   "https://nfe.sefaz.ce.gov.br/nfe4/services/NFeRecepcaoEvento4",
                   "https://nfe.sefaz.ce.gov.br/nfe4/services/NFeConsultaProtocolo4"),
            "PE" => homologacao
                ? ("https://nfehomolog.sefaz.pe.gov.br/nfe-service/services/NFeAutorizacao4",
                   "https://nfehomolog.sefaz.pe.gov.br/nfe-service/services/NFeRecepcaoEvento4",
                   "https://nfehomolog.sefaz.pe.gov.br/nfe-service/services/NFeConsultaProtocolo4")
                : ("https://nfe.sefaz.pe.gov.br/nfe-service/services/NFeAutorizacao4",
                   "https://nfe.sefaz.pe.gov.br/nfe-service/services/NFeRecepcaoEvento4",
                   "https://nfe.sefaz.pe.gov.br/nfe-service/services/NFeConsultaProtocolo4"),
            "PR" => homologacao
                ? ("https://homologacao.nfe.fazenda.pr.gov.br/nfe/NFeAutorizacao4",
                   "https://homologacao.nfe.fazenda.pr.gov.br/nfe/NFeRecepcaoEvento4",
                   "https://homologacao.nfe.fazenda.pr.gov.br/nfe/NFeConsultaProtocolo4")
                : ("https://nfe.fazenda.pr.gov.br/nfe/NFeAutorizacao4",
                   "https://nfe.fazenda.pr.gov.br/nfe/NFeRecepcaoEvento4",
                   "https://nfe.fazenda.pr.gov.br/nfe/NFeConsultaProtocolo4"),
            "GO" => homologacao
                ? ("https://homolog.sefaz.go.gov.br/nfe/services/NFeAutorizacao4",
                   "https://homolog.sefaz.go.gov.br/nfe/services/NFeRecepcaoEvento4",
                   "https://homolog.sefaz.go.gov.br/nfe/services/NFeConsultaProtocolo4")
                : ("https://nfe.sefaz.go.gov.br/nfe/services/NFeAutorizacao4",
                   "https://nfe.sefaz.go.gov.br/nfe/services/NFeRecepcaoEvento4",
                   "https://nfe.sefaz.go.gov.br/nfe/services/NFeConsultaProtocolo4"),
            "MS" => homologacao
                ? ("https://homologacao.nfe.fazenda.ms.gov.br/ws/NFeAutorizacao4",
                   "https://homologacao.nfe.fazenda.ms.gov.br/ws/NFeRecepcaoEvento4",
                   "https://homologacao.nfe.fazenda.ms.gov.br/ws/NFeConsultaProtocolo4")
                : ("https://nfe.fazenda.ms.gov.br/ws/NFeAutorizacao4",
                   "https://nfe.fazenda.ms.gov.br/ws/NFeRecepcaoEvento4",
                   "https://nfe.fazenda.ms.gov.br/ws/NFeConsultaProtocolo4"),
            _ => homologacao
                ? ("https://nfe-homologacao.svrs.rs.gov.br/ws/NfeAutorizacao/NFeAutorizacao4.asmx",
                   "https://nfe-homologacao.svrs.rs.gov.br/ws/recepcaoevento/recepcaoevento4.asmx",
                   "https://nfe-homologacao.svrs.rs.gov.br/ws/NfeConsulta/NfeConsulta4.asmx")
                : ("https://nfe.svrs.rs.gov.br/ws/NfeAutorizacao/NFeAutorizacao4.asmx",
                   "https://nfe.svrs.rs.gov.br/ws/recepcaoevento/recepcaoevento4.asmx",
                   "https://nfe.svrs.rs.gov.br/ws/NfeConsulta/NfeConsulta4.asmx")
        };
}
