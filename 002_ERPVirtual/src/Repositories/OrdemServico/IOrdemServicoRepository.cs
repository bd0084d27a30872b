using System.Data;
using ERP.Virtual.Models.OrdemServico;

namespace ERP.Virtual.Repositories.OrdemServico;

/// <summary>
/// Service orders per company; numbers are sequential per company and status changes keep a
/// history.
/// </summary>
public interface IOrdemServicoRepository
{
    /// <summary>
    /// Each null filter is ignored, so calling with only empresaId lists every order of the
    /// company.
    /// </summary>
    Task<IEnumerable<Models.OrdemServico.OrdemServico>> ListarPorEmpresa(
        Guid empresaId,
        StatusOrdemServico? status = null,
        TipoOrdemServico? tipo = null,
        Guid? tecnicoId = null,
        Guid? clienteId = null,
        DateTime? dataInicio = null,
        DateTime? dataFim = null);

    Task<Models.OrdemServico.OrdemServico?> BuscarPorId(Guid id);

    Task<Models.OrdemServico.OrdemServico?> BuscarPorNumero(Guid empresaId, int numero);

    /// <summary>
    /// Next order number; read it right before Inserir to limit collisions.
    /// </summary>
    Task<int> ObterProximoNumero(Guid empresaId);

    Task<bool> Inserir(Models.OrdemServico.OrdemServico os);

    Task<bool> Atualizar(Models.OrdemServico.OrdemServico os);

    /// <summary>
    /// Altera status da OS e registra histórico.
    /// Padrão: usa sua própria conexão (não participa de transação).
    /// Para uso transacional (ex: sincronizar movimentação de estoque): passe <paramref name="conn"/> + <paramref name="tx"/>.
    /// </summary>
    Task<bool> AlterarStatus(Guid id, StatusOrdemServico novoStatus,
        Guid? usuarioId = null, string? usuarioNome = null, string? observacao = null,
        IDbConnection? conn = null, IDbTransaction? tx = null);

    /// <summary>
    /// Atualiza apenas o MovimentacaoEstoqueId de um item. Aceita conexão compartilhada.
    /// </summary>
    Task AtualizarMovimentacaoEstoqueItem(Guid itemId, Guid? movimentacaoEstoqueId,
        IDbConnection conn, IDbTransaction tx);

    Task<IEnumerable<HistoricoOs>> ListarHistorico(Guid ordemServicoId);

    /// <summary>
    /// Returns false when no order was removed.
    /// </summary>
    Task<bool> Excluir(Guid id);
}
