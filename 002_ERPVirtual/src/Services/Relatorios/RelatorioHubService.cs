/*
 * Gathers every registered IRelatorio and lets callers list their definitions or run one by its
 * code. Exporting a finished result is handed straight to the PDF and Excel exporters. A null
 * collection becomes empty, so the methods then list nothing and ExecutarAsync always throws.
 */
using ERP.Virtual.Models.Relatorios;
using ERP.Virtual.Services.Relatorios.Exportadores;

namespace ERP.Virtual.Services.Relatorios
{
    public class RelatorioHubService : IRelatorioHubService
    {
        private readonly IEnumerable<IRelatorio> _relatorios;

        public RelatorioHubService(IEnumerable<IRelatorio> relatorios)
        {
            _relatorios = relatorios ?? Enumerable.Empty<IRelatorio>();
        }

        public IReadOnlyList<DefinicaoRelatorio> ListarDefinicoes()
        {
            // Sorted by the enum order of Categoria, then by name.
            return _relatorios
                .Select(r => r.Definicao)
                .OrderBy(d => d.Categoria)
                .ThenBy(d => d.Nome)
                .ToList();
        }

        public IReadOnlyList<DefinicaoRelatorio> ListarPorCategoria(CategoriaRelatorio categoria)
        {
            return _relatorios
                .Select(r => r.Definicao)
                .Where(d => d.Categoria == categoria)
                .OrderBy(d => d.Nome)
                .ToList();
        }

        public async Task<ResultadoRelatorio> ExecutarAsync(string codigo, FiltroRelatorio filtro)
        {
            // Codigo is compared exactly, case included. If two reports share a code, the first
            // one in the collection is run.
            var relatorio = _relatorios.FirstOrDefault(r => r.Definicao.Codigo == codigo);
            if (relatorio == null)
                throw new InvalidOperationException($"Relatório '{codigo}' não encontrado.");

            return await relatorio.GerarAsync(filtro);
        }

        public string ExportarPdf(ResultadoRelatorio resultado) => RelatorioPdfExporter.Exportar(resultado);

        public string ExportarExcel(ResultadoRelatorio resultado) => RelatorioExcelExporter.Exportar(resultado);
    }
}
