using ERP.Virtual.Data;
using ERP.Virtual.Models.Estoque;

namespace ERP.Virtual.Services.Estoque;

/// <summary>
/// Ciclo de vida do inventario fisico: criar → congelar → coletar contagens → processar ajustes.
/// </summary>
public interface IInventarioService
{
    /// <summary>
    /// Creates the count in its initial state, the first step of the lifecycle.
    /// </summary>
    Task<Inventario> CriarAsync(Inventario inventario, string usuario);
    /// <summary>
    /// Freezes current stock as the counting baseline; returns the number of items frozen.
    /// </summary>
    Task<int> CongelarSnapshotAsync(Guid inventarioId, string usuario);
    /// <summary>
    /// Records the counted quantity of one frozen item.
    /// </summary>
    Task RegistrarContagemItemAsync(Guid inventarioId, Guid itemId, decimal qtdContada, string usuario, string? observacoes = null);
    /// <summary>Gera CSV de contagem no formato esperado pelo leitor pendrive. Devolve o caminho do arquivo salvo.</summary>
    Task<string> ExportarPlanilhaCsvAsync(Guid inventarioId);
    /// <summary>Importa CSV preenchido pelo leitor. Cada linha: produto_id,qtd_contada[,observacoes]</summary>
    Task<ImportacaoContagemResultado> ImportarPlanilhaCsvAsync(Guid inventarioId, string caminhoArquivo, string usuario);
    /// <summary>Converte contagens do inventario em MovimentacaoEstoque de tipo Ajuste.
    /// Soma vai para entrada (positivo), perda vai para saida (negativo).</summary>
    Task<int> ProcessarAjustesAsync(Guid inventarioId, string usuario);
    /// <summary>
    /// Cancels the count; a reason is required.
    /// </summary>
    Task CancelarAsync(Guid inventarioId, string motivo, string usuario);
}
