/*
 * Declares assembling the sales report data for a company and one year and month.
 */
using System;
using System.Threading.Tasks;
using ERP.Virtual.Models.Contador;

namespace ERP.Virtual.Services.Contador;

public interface IRelatorioVendasContadorService
{
    Task<RelatorioVendasContadorDto> MontarDadosAsync(Guid empresaId, int ano, int mes);
}
