namespace ERP.Virtual.ViewModels.Cobranca;

/// <summary>
/// Opção de provedor: Chave e Label exibido ao usuário.
/// </summary>
public record ProvedorOpcao(string Chave, string Label);
