using ERP.Virtual.Models.Contabil;

namespace ERP.Virtual.Repositories.Contabil;

/// <summary>
/// Journal entries are cancelled instead of deleted.
/// </summary>
public interface ILancamentoContabilRepository
{
    Task<List<LancamentoContabil>> Listar(Guid empresaId, DateTime ini, DateTime fim);
    Task<LancamentoContabil?> BuscarPorId(Guid id);
    /// <summary>Pra evitar lançamento duplicado pela mesma baixa.</summary>
    Task<LancamentoContabil?> BuscarPorBaixa(Guid baixaId);
    /// <summary>Pra evitar lançamento duplicado pela mesma origem (despesa máquina, etc).</summary>
    Task<LancamentoContabil?> BuscarPorOrigem(string origem, Guid origemId);
    /// <summary>
    /// Entry numbers are counted per company.
    /// </summary>
    Task<int> ObterProximoNumero(Guid empresaId);
    Task<Guid> Inserir(LancamentoContabil lanc);
    Task<bool> Cancelar(Guid id);
}
