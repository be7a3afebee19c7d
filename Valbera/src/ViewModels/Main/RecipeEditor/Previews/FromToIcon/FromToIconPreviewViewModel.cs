/*
 * Holds the from and to lists, icon category and optional warning of a preview; each Reactive
 * property raises change notification when assigned.
 */
using System.Collections.ObjectModel;
using Valbera.Integration.Meta;
using ReactiveUI.SourceGenerators;

namespace Valbera.ViewModels.Main.RecipeEditor.Previews.FromToIcon;

public partial class FromToIconPreviewViewModel : PreviewViewModel
{
    [Reactive]
    public partial ObservableCollection<string> From { get; set; }

    [Reactive]
    public partial ObservableCollection<string> To { get; set; }

    [Reactive] public partial CategoryType CategoryType { get; set; }

    [Reactive]
    public partial string? Warning { get; set; }
}
