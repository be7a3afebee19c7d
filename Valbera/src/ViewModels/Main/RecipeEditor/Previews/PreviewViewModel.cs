/*
 * Holds state shared by every preview model: reactive dirty, aborting, refreshing and failed
 * flags, commands a view can bind to, and the exception and file from a failed run.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using ReactiveUI;
using ReactiveUI.SourceGenerators;

namespace Valbera.ViewModels.Main.RecipeEditor.Previews;

public partial class PreviewViewModel : ViewModelBase
{
    [Reactive] public partial bool IsDirty { get; set; }
    [Reactive] public partial bool IsAborting { get; set; }
    [Reactive] public partial bool IsRefreshing { get; set; }
    [Reactive] public partial bool IsFailed { get; set; }

    /// <summary>
    /// Only this command is nullable, so views must allow it to be absent.
    /// </summary>
    public ReactiveCommand<Unit, Unit>? LazyRefreshCommand { get; set; }
    public ReactiveCommand<Unit, Unit> AbortCommand { get; set; }
    public ReactiveCommand<Unit, Unit> ShowFailedCommand { get; set; }
    
    public Exception Exception { get; set; }
    public string? ExceptionFile { get; set; }
}
