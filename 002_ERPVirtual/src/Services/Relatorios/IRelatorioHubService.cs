using System.Collections.Generic;
using System.Threading.Tasks;
using ERP.Virtual.Models.Relatorios;

namespace ERP.Virtual.Services.Relatorios;

/// <summary>
/// Report catalog: runs reports by code and exports their results.
/// </summary>
public interface IRelatorioHubService
{
    IReadOnlyList<DefinicaoRelatorio> ListarDefinicoes();
    IReadOnlyList<DefinicaoRelatorio> ListarPorCategoria(CategoriaRelatorio categoria);
    /// <summary>
    /// Looks up the report by its code and runs it with the filter.
    /// </summary>
    Task<ResultadoRelatorio> ExecutarAsync(string codigo, FiltroRelatorio filtro);

    /// <summary>Gera PDF do resultado e retorna o caminho do arquivo gerado.</summary>
    string ExportarPdf(ResultadoRelatorio resultado);

    /// <summary>Gera Excel do resultado e retorna o caminho do arquivo gerado.</summary>
    string ExportarExcel(ResultadoRelatorio resultado);
}
