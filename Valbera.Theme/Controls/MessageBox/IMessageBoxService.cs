using Avalonia.Controls;

namespace Valbera.Theme.Controls.MessageBox;

/// <summary>
/// Shows message boxes over a window (or alone when it is null) and returns the button pressed,
/// or <see cref="MessageBoxButton.Close"/> when the box is closed.
/// </summary>
public interface IMessageBoxService
{
    Task<MessageBoxButton> Show(Window? owner, MessageBoxViewModel viewModel);
    Task<MessageBoxButton> ShowInfo(Window? owner, string title, string message);
    Task<MessageBoxButton> ShowWarning(Window? owner, string title, string message);
    Task<MessageBoxButton> ShowError(Window? owner, string title, string message);
    Task<MessageBoxButton> ShowQuestion(Window? owner, string title, string message);
    Task<MessageBoxButton> ShowOkCancel(Window? owner, string title, string message);
    Task<MessageBoxButton> ShowYesNo(Window? owner, string title, string message);
    Task<MessageBoxButton> ShowException(Window? owner, Exception exception, string title, string? message = null,
        string? filePath = null, string? callToAction = null, string? source = null);
}
