using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Metadata;
using ReactiveUI.Binding;

namespace Valbera.Theme.Helpers;

/// <summary>
/// A data template that shows a view model through the view registered for it, or through
/// <see cref="DefaultTemplate"/> when there is none.
/// </summary>
public class ViewLocatorTemplate : IDataTemplate
{
    [Content]
    public IDataTemplate? DefaultTemplate { get; set; }

    public bool Match(object? data) => data is not null;

    public Control? Build(object? param)
    {
        if (param is not null && ViewLocator.GetCurrent().ResolveViewUnsafe(param, null) is Control view)
            return view;
        return DefaultTemplate?.Build(param);
    }
}
