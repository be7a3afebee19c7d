// Stand-in for the Avalonia.Xaml.Interactions library's InvokeCommandAction (not its code).
using System.Windows.Input;
using Avalonia.Xaml.Interactivity;

namespace Avalonia.Xaml.Interactions.Core;

/// <summary>Runs <see cref="Command"/>, with the trigger's parameter when <see cref="PassEventArgsToCommand"/> is set.</summary>
public class InvokeCommandAction : StyledElement, IAction
{
    public static readonly StyledProperty<ICommand?> CommandProperty =
        AvaloniaProperty.Register<InvokeCommandAction, ICommand?>(nameof(Command));

    public static readonly StyledProperty<object?> CommandParameterProperty =
        AvaloniaProperty.Register<InvokeCommandAction, object?>(nameof(CommandParameter));

    public ICommand? Command
    {
        get => GetValue(CommandProperty);
        set => SetValue(CommandProperty, value);
    }

    public object? CommandParameter
    {
        get => GetValue(CommandParameterProperty);
        set => SetValue(CommandParameterProperty, value);
    }

    public bool PassEventArgsToCommand { get; set; }

    public object? Execute(object? sender, object? parameter)
    {
        // In this stub the event arguments replace CommandParameter whenever
        // PassEventArgsToCommand is set, whereas the library uses a set CommandParameter first.
        var argument = PassEventArgsToCommand ? parameter : CommandParameter;
        if (Command?.CanExecute(argument) != true) return false;
        Command.Execute(argument);
        return true;
    }
}
