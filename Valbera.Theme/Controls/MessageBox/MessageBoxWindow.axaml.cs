using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;

namespace Valbera.Theme.Controls.MessageBox;

/// <summary>
/// The window of a message box; it closes with the <see cref="MessageBoxButton"/> pressed.
/// </summary>
public partial class MessageBoxWindow : Window
{
    public MessageBoxWindow()
    {
        AvaloniaXamlLoader.Load(this);
        AddHandler(Avalonia.Controls.Button.ClickEvent, OnButtonClick);
    }

    /// <summary>
    /// The button that closed the window; null when it was closed otherwise.
    /// </summary>
    public MessageBoxButton? Result { get; private set; }

    protected override void OnDataContextChanged(EventArgs e)
    {
        base.OnDataContextChanged(e);
        var body = this.FindControl<ContentControl>("Body")!;
        var viewModel = DataContext as MessageBoxViewModel;
        // The view model's own template (named by ContentTemplateKey) shows it under the message.
        if (viewModel?.ContentTemplateKey is { } key && this.TryFindResource(key, out var template) && template is IDataTemplate dataTemplate)
        {
            body.ContentTemplate = dataTemplate;
            body.Content = viewModel;
        }
        else
        {
            body.Content = null;
        }
    }

    private void OnButtonClick(object? sender, RoutedEventArgs e)
    {
        switch ((e.Source as Control)?.DataContext)
        {
            case MessageBoxFooterButton footer when e.Source is Avalonia.Controls.HyperlinkButton:
                footer.Invoke();
                break;
            case MessageBoxButton button when e.Source is Avalonia.Controls.Button:
                if (button != MessageBoxButton.Cancel && DataContext is MessageBoxViewModel { Validation: { } validation } && !validation())
                    return;
                Result = button;
                Close(button);
                break;
        }
    }
}
