/*
 * Declares one report: its definition and generation of a result from a filter.
 */
using System.Threading.Tasks;
using ERP.Virtual.Models.Relatorios;

namespace ERP.Virtual.Services.Relatorios;

public interface IRelatorio
{
    DefinicaoRelatorio Definicao { get; }
    Task<ResultadoRelatorio> GerarAsync(FiltroRelatorio filtro);
}
