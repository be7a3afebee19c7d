using Avalonia.Controls;

namespace Valbera.Theme.Controls.MessageBox;

/// <summary>
/// Fills a message box view model step by step and shows it.
/// </summary>
public class MessageBoxBuilder
{
    private readonly IMessageBoxService _service;
    private readonly MessageBoxViewModel _viewModel;

    public MessageBoxBuilder(IMessageBoxService service, MessageBoxViewModel? viewModel = null)
    {
        _service = service;
        _viewModel = viewModel ?? new MessageBoxViewModel();
    }

    public MessageBoxBuilder Title(string title)
    {
        _viewModel.Title = title;
        return this;
    }

    public MessageBoxBuilder Message(string message)
    {
        _viewModel.Message = message;
        return this;
    }

    public MessageBoxBuilder Icon(object icon)
    {
        _viewModel.Icon = icon;
        return this;
    }

    public MessageBoxBuilder AddButton(params IEnumerable<MessageBoxButton> buttons)
    {
        _viewModel.Buttons.AddRange(buttons);
        return this;
    }

    public MessageBoxBuilder AddFooterButton(params IEnumerable<MessageBoxFooterButton> buttons)
    {
        _viewModel.FooterButtons.AddRange(buttons);
        return this;
    }

    /// <summary>
    /// The box stays open after a button other than Cancel while <paramref name="validation"/>
    /// returns false.
    /// </summary>
    public MessageBoxBuilder Validate(Func<bool> validation)
    {
        _viewModel.Validation = validation;
        return this;
    }

    public Task<MessageBoxButton> Show(Window? owner = null) => _service.Show(owner, _viewModel);
}
