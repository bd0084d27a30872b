namespace ERP.Virtual.Models.Fiscal.Sped;

/// <summary>
/// Resultado da avaliação de obrigatoriedade do SPED Fiscal: a situação e o motivo exibido.
/// </summary>
public record ObrigatoriedadeSpedResultado(StatusObrigatoriedadeSped Status, string Motivo);
