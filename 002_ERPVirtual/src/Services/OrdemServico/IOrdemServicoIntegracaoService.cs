using ERP.Virtual.Models.Cadastros;
using ERP.Virtual.Models.Fiscal;
using ERP.Virtual.Models.OrdemServico;
using ERP.Virtual.Services.Fiscal;

namespace ERP.Virtual.Services.OrdemServico;

/// <summary>
/// Integra a conclusão de uma OS com baixa de estoque e
/// facilita a montagem do rascunho de NFS-e.
/// </summary>
public interface IOrdemServicoIntegracaoService
{
    /// <summary>Conclui a OS e baixa estoque das peças.</summary>
    Task<(bool Ok, string Mensagem)> ConcluirComBaixaEstoqueAsync(Guid ordemServicoId, Guid? usuarioId, string? usuarioNome);

    /// <summary>Cancela a OS com estorno.</summary>
    Task<(bool Ok, string Mensagem)> CancelarComEstornoAsync(Guid ordemServicoId, Guid? usuarioId, string? usuarioNome, string? motivo);

    /// <summary>Monta um rascunho de NotaFiscalServico a partir da OS.
    /// Não salva — apenas retorna o objeto pré-preenchido para revisão.</summary>
    Task<NotaFiscalServico?> MontarRascunhoNfseAsync(Guid ordemServicoId, Empresa empresa);

    /// <summary>Salva o rascunho da NFS-e vinculado à OS.</summary>
    Task<(bool Ok, string Mensagem)> SalvarRascunhoAsync(NotaFiscalServico rascunho);

    /// <summary>
    /// Emite a NFS-e de uma OS e, se autorizada, fatura a OS.
    /// </summary>
    Task<(bool Ok, string Mensagem, Fiscal.NfseResult? Resultado)> EmitirEFaturarAsync(Guid ordemServicoId, Guid nfseId, Empresa empresa, Guid? usuarioId, string? usuarioNome);
}
