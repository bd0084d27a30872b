namespace ERP.Virtual.Services.Fiscal;

/// <summary>
/// Resultado do envio de uma Carta de Correção Eletrônica para a SEFAZ: indicador de sucesso,
/// protocolo do evento, mensagem e código de status devolvidos, e a descrição do erro, se houver.
/// </summary>
public record CartaCorrecaoResult(
    bool   Sucesso,
    string? Protocolo,
    string? MensagemSefaz,
    string? CodigoStatus,
    string? Erro = null);
