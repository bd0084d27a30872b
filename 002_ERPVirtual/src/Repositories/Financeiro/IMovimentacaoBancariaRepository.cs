using System.Data;
using ERP.Virtual.Models.Financeiro;

namespace ERP.Virtual.Repositories.Financeiro;

/// <summary>
/// Bank statement entries, imported or manual, that can be marked as reconciled.
/// </summary>
public interface IMovimentacaoBancariaRepository
{
    /// <summary>
    /// conciliado null returns both reconciled and unreconciled entries; true or false filter on
    /// it.
    /// </summary>
    Task<IEnumerable<MovimentacaoBancaria>> ListarPorBanco(
        Guid bancoId,
        DateTime? dataInicio = null,
        DateTime? dataFim = null,
        bool? conciliado = null);
    Task<IEnumerable<MovimentacaoBancaria>> ListarPorEmpresa(
        Guid empresaId,
        DateTime? dataInicio = null,
        DateTime? dataFim = null);
    /// <summary>
    /// Inserts with no duplicate check; use InserirLote or ExisteDocumento for imports. With conn
    /// and tx the insert joins the caller's transaction.
    /// </summary>
    Task Inserir(MovimentacaoBancaria mov, IDbConnection? conn = null, IDbTransaction? tx = null);

    /// <summary>
    /// Insere em lote. Pula duplicadas (banco+documento+data).
    /// Retorna (importadas, ignoradas-por-ser-duplicada).
    /// </summary>
    Task<(int Importadas, int Ignoradas)> InserirLote(IEnumerable<MovimentacaoBancaria> movimentos);

    /// <summary>Já existe movimento com mesmo banco + documento + data?</summary>
    Task<bool> ExisteDocumento(Guid bancoId, string documento, DateTime data);

    /// <summary>
    /// dataConciliacao is what DesconciliarPorPeriodo later matches on, so it must fall inside the
    /// period to be undone.
    /// </summary>
    Task Conciliar(Guid id, DateTime dataConciliacao);

    /// <summary>
    /// Desfaz a conciliação de todos os lançamentos do banco que foram conciliados
    /// dentro do período informado.
    /// </summary>
    Task DesconciliarPorPeriodo(Guid bancoId, DateTime dataInicio, DateTime dataFim);
}
