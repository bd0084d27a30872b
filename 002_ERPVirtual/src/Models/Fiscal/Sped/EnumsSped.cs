namespace ERP.Virtual.Models.Fiscal.Sped;

/// <summary>
/// Status da obrigatoriedade de entrega de uma obrigação do SPED.
/// </summary>
public enum StatusObrigatoriedadeSped
{
    /// <summary>Empresa dispensada no período.</summary>
    Dispensado = 0,

    /// <summary>Empresa obrigada a entregar.</summary>
    Obrigado = 1,

    /// <summary>Empresa obrigada por exceção.</summary>
    ObrigadoPorExcecao = 2
}

/// <summary>
/// Status do período de apuração de um mês SPED.
/// </summary>
public static class StatusPeriodoApuracaoSped
{
    /// <summary>
    /// Period statuses are lowercase strings; compare against these constants and not against other
    /// text.
    /// </summary>
    public const string Aberto      = "aberto";
    public const string Fechado     = "fechado";
    public const string Transmitido = "transmitido";
}

/// <summary>
/// Perfil de apresentação do SPED Fiscal (A, B ou C).
/// </summary>
public enum PerfilApresentacaoSped
{
    /// <summary>
    /// Explicit values fix the numbers 0 to 2, so reordering the members does not change what the
    /// stored numbers mean.
    /// </summary>
    A = 0,
    B = 1,
    C = 2
}
