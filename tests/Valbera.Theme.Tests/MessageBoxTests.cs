/*
 * Opens message boxes through the service and the builder, clicks their buttons by caption, and
 * checks the returned task. A class handler records each opened MessageBoxWindow in a static
 * field, and Press searches that window for the button.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Valbera.Theme.Controls.MessageBox;

namespace Valbera.Theme.Tests;

public class MessageBoxTests
{
    private static MessageBoxWindow? _opened;

    static MessageBoxTests()
    {
        // Registered in the static constructor so the handler is added once for the test class,
        // not once per test.
        Window.WindowOpenedEvent.AddClassHandler<MessageBoxWindow>((window, _) => _opened = window);
    }

    private static void Press(string text)
    {
        Dispatcher.UIThread.RunJobs();
        // First throws if no button has exactly this string as its content.
        var button = _opened!.GetVisualDescendants().OfType<Button>().First(e => e.Content as string == text);
        button.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        // The second pump lets the click's outcome reach the task before the test checks it.
        Dispatcher.UIThread.RunJobs();
    }

    [AvaloniaFact]
    public void QuestionReturnsThePressedButton()
    {
        var answer = new MessageBoxService().ShowQuestion(null, "Valbera", "Install now?");
        Press("No");
        Assert.True(answer.IsCompleted);
        Assert.Same(MessageBoxButton.No, answer.Result);
    }

    [AvaloniaFact]
    public void ValidateKeepsTheBoxOpenWhileItsCheckFails()
    {
        var valid = false;
        var create = new MessageBoxButton("Create", true);
        var answer = new MessageBoxBuilder(new MessageBoxService())
            .Message("Name?")
            .AddButton(create)
            .Validate(() => valid)
            .Show();

        Press("Create");
        Assert.False(answer.IsCompleted);
        Assert.True(_opened!.IsVisible);

        valid = true;
        Press("Create");
        Assert.Same(create, answer.Result);
    }
}
