/*
 * Declares user dialogs: four message kinds with default titles, and three question forms.
 */
namespace ERP.Virtual.Services;

public interface IMessageService
{
    void ShowError(string message, string title = "Erro");
    void ShowInfo(string message, string title = "Informação");
    void ShowWarning(string message, string title = "Aviso");
    void ShowSuccess(string message, string title = "Sucesso");
    bool Confirm(string message, string title = "Confirmar");
    /// <summary>
    /// Unlike Confirm, the nullable result allows null as a third outcome besides yes and no.
    /// </summary>
    bool? ConfirmWithCancel(string message, string title = "Confirmar");
    bool ShowQuestion(string message, string title = "Confirmar");
}
