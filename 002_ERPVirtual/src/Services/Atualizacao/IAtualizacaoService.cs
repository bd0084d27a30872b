namespace ERP.Virtual.Services.Atualizacao;

/// <summary>
/// Checks for and downloads new application versions for a CNPJ.
/// </summary>
public interface IAtualizacaoService
{
    Task<VersaoDisponivel?> VerificarAsync(string versaoAtual, string cnpj);
    /// <summary>
    /// Reports download progress through the given progress handler and returns a string result.
    /// </summary>
    Task<string> BaixarAsync(VersaoDisponivel versao, string cnpj, IProgress<int> progresso, CancellationToken ct);

    /// <summary>
    /// Le o numero de versao ativa registrada no banco.
    /// Retorna null se nao houver versao ativa.
    /// </summary>
    Task<string?> LerVersaoServidorNoBancoAsync();
}
