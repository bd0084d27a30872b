using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using ERP.Virtual.Models.Configuracoes;
using ERP.Virtual.Models.Contador;

namespace ERP.Virtual.Services.Contador;

/// <summary>
/// Sends an accountant the month's documents by e-mail and keeps a send history.
/// </summary>
public interface IContadorEnvioService
{
    /// <summary>
    /// Dry-run: monta o preview sem enviar e-mail e sem mexer nos watermarks.
    /// Usado pra mostrar "X documentos, Y MB" antes do usuario confirmar.
    /// </summary>
    Task<ResultadoPreviewContador> PreVisualizarAsync(
        Guid empresaId,
        int ano,
        int mes,
        IEnumerable<TipoDocumentoContador> tipos);

    /// <summary>
    /// Envio efetivo. Compila mesmo se houver erros parciais (registram-se em
    /// item.Erro mas nao abortam o lote). Persiste em EmailEnvioLog e atualiza
    /// os watermarks das tabelas de origem pos-envio bem-sucedido.
    /// </summary>
    Task<ResultadoEnvioContador> EnviarAsync(
        Guid empresaId,
        int ano,
        int mes,
        IEnumerable<TipoDocumentoContador> tipos,
        string? usuario);

    /// <summary>
    /// Ultimo envio que saiu OK (nao falhou tudo) para esta competencia.
    /// Null se nunca foi enviado.
    /// </summary>
    Task<EmailEnvioLog?> ObterUltimoEnvioComSucessoAsync(Guid empresaId, int ano, int mes);

    /// <summary>
    /// Historico de envios da empresa ordenado do mais recente, ate `limite` registros.
    /// </summary>
    Task<IEnumerable<EmailEnvioLog>> ObterHistoricoAsync(Guid empresaId, int limite = 50);
}
