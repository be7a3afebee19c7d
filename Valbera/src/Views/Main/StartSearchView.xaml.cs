using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using Valbera.ViewModels.Main.Search;
using ReactiveUI.Avalonia;

namespace Valbera.Views.Main;

/// <summary>
/// Displays the start search view content.
/// </summary>
public partial class StartSearchView : ReactiveUserControl<StartSearchViewModel>
{
    /// <summary>
    /// Initializes a new instance of the <see cref="StartSearchView"/> class.
    /// </summary>
    public StartSearchView()
    {
        // The markup binds the drop command and the search panel's data context, so this
        // constructor only has to load that markup.
        InitializeComponent();
    }
}
