/*
 * Shows modal WPF message boxes whose caption is the fixed application name, a dash and the given
 * title, with one method for each kind of notice or question.
 */
using MessageBox = System.Windows.MessageBox;
using MessageBoxButton = System.Windows.MessageBoxButton;
using MessageBoxImage = System.Windows.MessageBoxImage;
using MessageBoxResult = System.Windows.MessageBoxResult;

namespace ERP.Virtual.Services;

public class MessageService : IMessageService
{
    private const string AppName = "Virtual ERP";

    public void ShowError(string message, string title = "Erro")
    {
        MessageBox.Show(message, $"{AppName} - {title}", MessageBoxButton.OK, MessageBoxImage.Error);
    }

    public void ShowInfo(string message, string title = "Informação")
    {
        MessageBox.Show(message, $"{AppName} - {title}", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    public void ShowWarning(string message, string title = "Aviso")
    {
        MessageBox.Show(message, $"{AppName} - {title}", MessageBoxButton.OK, MessageBoxImage.Warning);
    }

    /// <summary>
    /// Uses the same Information icon as ShowInfo, so the two differ only in their default title.
    /// </summary>
    public void ShowSuccess(string message, string title = "Sucesso")
    {
        MessageBox.Show(message, $"{AppName} - {title}", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    /// <summary>
    /// Returns true only when the user picks Yes.
    /// </summary>
    public bool Confirm(string message, string title = "Confirmar")
    {
        var result = MessageBox.Show(message, $"{AppName} - {title}", MessageBoxButton.YesNo, MessageBoxImage.Question);
        return result == MessageBoxResult.Yes;
    }

    /// <summary>
    /// Maps Yes to true and No to false; any other result, such as Cancel or closing the box,
    /// becomes null, so callers can tell an abort apart from a refusal.
    /// </summary>
    public bool? ConfirmWithCancel(string message, string title = "Confirmar")
    {
        var result = MessageBox.Show(message, $"{AppName} - {title}", MessageBoxButton.YesNoCancel, MessageBoxImage.Question);
        return result switch { MessageBoxResult.Yes => true, MessageBoxResult.No => false, _ => null };
    }

    /// <summary>
    /// Behaves exactly like Confirm, with the same Yes/No box and default title.
    /// </summary>
    public bool ShowQuestion(string message, string title = "Confirmar")
    {
        return Confirm(message, title);
    }
}
