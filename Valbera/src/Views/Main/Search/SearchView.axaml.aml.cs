/*
 * Avalonia user control for the search view model; it loads its markup and registers an activation
 * block.
 */
using ReactiveUI;
using ReactiveUI.Avalonia;

namespace Valbera.Views.Main.Search
{
    public partial class SearchView : ReactiveUI.Avalonia.ReactiveUserControl<Valbera.ViewModels.Main.Search.SearchViewModel>
    {
        public SearchView()
        {
            this.InitializeComponent();
            // Anything added to disposables is disposed when the view deactivates; this block adds
            // nothing.
            this.WhenActivated(disposables =>
            {
            });
        }
    }
}
