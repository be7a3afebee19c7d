namespace Valbera.Theme.Controls.MessageBox;

/// <summary>
/// A button of a message box. The box returns the instance pressed, so callers compare by
/// reference; <see cref="Close"/> is returned when the box is closed without a button.
/// </summary>
public class MessageBoxButton
{
    public static readonly MessageBoxButton Ok = new("OK", true);
    public static readonly MessageBoxButton Cancel = new("Cancel");
    public static readonly MessageBoxButton Yes = new("Yes", true);
    public static readonly MessageBoxButton No = new("No");
    public static readonly MessageBoxButton Close = new("Close");

    public MessageBoxButton(string text, bool isDefault = false)
    {
        Text = text;
        IsDefault = isDefault;
    }

    public string Text { get; }

    /// <summary>
    /// The default button is drawn as the primary one and answers the Enter key.
    /// </summary>
    public bool IsDefault { get; }

    public override string ToString() => Text;
}

/// <summary>
/// The buttons of a message box, in the order shown.
/// </summary>
public class MessageBoxButtons : List<MessageBoxButton>
{
    public static MessageBoxButtons Ok => New(MessageBoxButton.Ok);
    public static MessageBoxButtons OkCancel => New(MessageBoxButton.Ok, MessageBoxButton.Cancel);
    public static MessageBoxButtons YesNo => New(MessageBoxButton.Yes, MessageBoxButton.No);
    public static MessageBoxButtons YesNoCancel => New(MessageBoxButton.Yes, MessageBoxButton.No, MessageBoxButton.Cancel);

    public static MessageBoxButtons New(params IEnumerable<MessageBoxButton> buttons)
    {
        var result = new MessageBoxButtons();
        result.AddRange(buttons);
        return result;
    }

    /// <summary>
    /// One default button with the text given.
    /// </summary>
    public static MessageBoxButtons New(string text) => New(new MessageBoxButton(text, true));
}

/// <summary>
/// A link under the message; pressing it runs its action and leaves the box open.
/// </summary>
public class MessageBoxFooterButton
{
    public MessageBoxFooterButton(string text, Action<object?> action, object? parameter = null, bool isDefault = false)
    {
        Text = text;
        Action = action;
        Parameter = parameter;
        IsDefault = isDefault;
    }

    public string Text { get; }
    public Action<object?> Action { get; }
    public object? Parameter { get; }
    public bool IsDefault { get; }

    public void Invoke() => Action(Parameter);
}
