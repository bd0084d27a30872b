namespace ERP.Virtual.Models.Fiscal.Sped;

public static class PerfilApresentacaoSpedExtensions
{
    public static string Descricao(this PerfilApresentacaoSped perfil) => perfil switch
    {
        PerfilApresentacaoSped.A => "Perfil A — detalhado",
        PerfilApresentacaoSped.B => "Perfil B — totalizado",
        _ => "Perfil C — simplificado"
    };

    /// <summary>
    /// The letter stored in sped_periodo_apuracao.perfil and written in IND_PERFIL of the 0000.
    /// </summary>
    public static string ParaBanco(this PerfilApresentacaoSped perfil) => perfil.ToString();
}
