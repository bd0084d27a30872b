/*
 * Declares compiling a company's document XMLs for one year and month, limited to the requested
 * document types.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using ERP.Virtual.Models.Contador;

namespace ERP.Virtual.Services.Contador;

public interface IXmlCompiladorContadorService
{
    Task<ResultadoCompilacaoXml> CompilarAsync(
        Guid empresaId,
        int ano,
        int mes,
        IEnumerable<TipoDocumentoContador> tipos);
}
