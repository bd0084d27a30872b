namespace ERP.Virtual.Models.OrdemServico.Segmentos;

/// <summary>
/// Marcador de polimorfismo para detalhes de OS por segmento.
/// </summary>
public interface IDetalheSegmentoOs
{
    /// <summary>
    /// Ties every segment-specific detail back to its service order.
    /// </summary>
    System.Guid OrdemServicoId { get; set; }
}
