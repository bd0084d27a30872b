namespace ERP.Virtual.Models.Fiscal.Sped;

/// <summary>
/// Período de apuração (competência mês/ano) do SPED Fiscal de uma empresa. Status em
/// StatusPeriodoApuracaoSped; Perfil guarda a letra gravada por PerfilApresentacaoSped.ParaBanco.
/// </summary>
public class SpedPeriodoApuracao
{
    public Guid Id { get; set; }
    public Guid EmpresaId { get; set; }
    public int CompetenciaAno { get; set; }
    public int CompetenciaMes { get; set; }
    public string Perfil { get; set; } = "C";
    public string Status { get; set; } = StatusPeriodoApuracaoSped.Aberto;
    public DateTime? DataFechamento { get; set; }
    public string? FechadoPor { get; set; }
    public DateTime? DataTransmissao { get; set; }
    public DateTime CriadoEm { get; set; }
    public DateTime? AtualizadoEm { get; set; }

    /// <summary>Mês com dois dígitos e ano, por exemplo "03/2025".</summary>
    public string CompetenciaDescricao => $"{CompetenciaMes:D2}/{CompetenciaAno}";
}
