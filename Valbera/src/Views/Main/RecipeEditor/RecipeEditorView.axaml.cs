using System.Reactive.Disposables.Fluent;
using System.Reactive.Linq;
using Avalonia.Threading;
using ReactiveUI;
using ReactiveUI.Avalonia;
using Valbera.Theme.Helpers;
using Valbera.ViewModels.Main.RecipeEditor;

namespace Valbera.Views.Main.RecipeEditor;

/// <summary>
/// View for RecipeEditorViewModel: the input files, the steps, the selected step, where the
/// outputs go, the credit summary and the run button.
/// </summary>
public partial class RecipeEditorView : ReactiveUserControl<RecipeEditorViewModel>
{
    public RecipeEditorView()
    {
        InitializeComponent();
        this.Loadable();
        this.WhenActivated(disposables =>
        {
            // The view model's activation sets its properties before these bindings listen; once
            // it is done, they are announced again so that the bindings read them.
            Dispatcher.UIThread.Post(() => ViewModel?.RaisePropertyChanged(string.Empty));
            // The summary is built anew on each credit update; the credit summary view reads it
            // under its own names and hides while there is none.
            this.WhenAnyValue(x => x.ViewModel!.CreditSummaryViewModel)
                .Subscribe(e =>
                {
                    Summary.DataContext = e == null ? null : new CreditSummaryViewModel(e);
                    Summary.IsVisible = e != null;
                })
                .DisposeWith(disposables);
        });
    }
}
