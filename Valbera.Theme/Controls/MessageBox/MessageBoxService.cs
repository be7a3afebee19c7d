using Avalonia.Controls;
using Avalonia.Threading;

namespace Valbera.Theme.Controls.MessageBox;

public class MessageBoxService : IMessageBoxService
{
    public Task<MessageBoxButton> Show(Window? owner, MessageBoxViewModel viewModel) =>
        Dispatcher.UIThread.InvokeAsync(async () =>
        {
            if (viewModel.Buttons.Count == 0) viewModel.Buttons = MessageBoxButtons.Ok;
            var window = new MessageBoxWindow { DataContext = viewModel };
            owner ??= Utils.AvaloniaUtils.GetWindow();
            if (owner is { IsVisible: true })
                return await window.ShowDialog<MessageBoxButton?>(owner) ?? MessageBoxButton.Close;

            var closed = new TaskCompletionSource<MessageBoxButton>();
            window.Closed += (_, _) => closed.TrySetResult(window.Result ?? MessageBoxButton.Close);
            window.Show();
            return await closed.Task;
        });

    private Task<MessageBoxButton> Show(Window? owner, string title, string message, MessageBoxButtons buttons, object icon) =>
        Show(owner, new MessageBoxViewModel { Title = title, Message = message, Buttons = buttons, Icon = icon });

    public Task<MessageBoxButton> ShowInfo(Window? owner, string title, string message) =>
        Show(owner, title, message, MessageBoxButtons.Ok, new ValberaIcon());

    public Task<MessageBoxButton> ShowWarning(Window? owner, string title, string message) =>
        Show(owner, title, message, MessageBoxButtons.Ok, new AlertIcon());

    public Task<MessageBoxButton> ShowError(Window? owner, string title, string message) =>
        Show(owner, title, message, MessageBoxButtons.Ok, new AlertIcon());

    public Task<MessageBoxButton> ShowQuestion(Window? owner, string title, string message) =>
        Show(owner, title, message, MessageBoxButtons.YesNo, new ValberaIcon());

    public Task<MessageBoxButton> ShowOkCancel(Window? owner, string title, string message) =>
        Show(owner, title, message, MessageBoxButtons.OkCancel, new ValberaIcon());

    public Task<MessageBoxButton> ShowYesNo(Window? owner, string title, string message) =>
        Show(owner, title, message, MessageBoxButtons.YesNo, new ValberaIcon());

    public Task<MessageBoxButton> ShowException(Window? owner, Exception exception, string title, string? message = null,
        string? filePath = null, string? callToAction = null, string? source = null) =>
        // The source (file:line:member) goes first in the details.
        Show(owner, new MessageBoxExceptionViewModel(exception, message ?? exception.Message, source)
        {
            Title = title,
            FilePath = filePath,
            CallToAction = callToAction,
            Buttons = MessageBoxButtons.Ok,
            Icon = new BugIcon()
        });
}
