using ReactiveUI;

namespace Valbera.Theme.Controls.MessageBox;

/// <summary>
/// What a message box shows. A subclass names a data template by <see cref="ContentTemplateKey"/>
/// and is shown through it under the message.
/// </summary>
public class MessageBoxViewModel : ReactiveObject
{
    public string? Title { get; set; }

    public string? Message { get; set; }

    public MessageBoxButtons Buttons { get; set; } = new();

    public List<MessageBoxFooterButton> FooterButtons { get; set; } = new();

    /// <summary>
    /// A control drawn left of the text, such as <see cref="AlertIcon"/>.
    /// </summary>
    public object? Icon { get; set; }

    /// <summary>
    /// The resource key of the data template that shows this view model.
    /// </summary>
    public string? ContentTemplateKey { get; set; }

    /// <summary>
    /// Checked when a button other than Cancel is pressed; the box stays open while it returns
    /// false.
    /// </summary>
    public Func<bool>? Validation { get; set; }
}

/// <summary>
/// A message box for an exception: the message, the file it happened on, a call to action and
/// the details to copy.
/// </summary>
public class MessageBoxExceptionViewModel : MessageBoxViewModel
{
    public MessageBoxExceptionViewModel(Exception? exception, string? message, string? details = null)
    {
        Exception = exception;
        Message = message ?? exception?.Message;
        Details = string.Join(Environment.NewLine + Environment.NewLine,
            new[] { details, exception?.ToString() }.Where(e => !string.IsNullOrEmpty(e)));
        ContentTemplateKey = "MessageBoxExceptionDataTemplate";
    }

    public Exception? Exception { get; }

    public string Details { get; set; }

    public string? FilePath { get; set; }

    public string? CallToAction { get; set; }
}
