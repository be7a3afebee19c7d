using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Reactive;
using System.Threading.Tasks;
using Avalonia.Threading;
using Valbera.Viewer;
using ReactiveUI;

namespace Valbera.ViewModels.Main.Jobs;

/// <summary>
/// A Job file with a Show button <b>whose route is resolved by its file type</b>. The show command
/// is invoked with the Job file itself; the route only decides where that file is shown.
/// An output whose type can't be resolved shows no button.
/// </summary>
[SuppressMessage("ReSharper", "AutoPropertyCanBeMadeGetOnly.Global")]
[SuppressMessage("ReSharper", "PropertyCanBeMadeInitOnly.Global")]
public class JobFileViewModel : ViewModelBase
{
    private ReactiveCommand<JobFileViewModel, Unit>? _showCommand;
    private ShowRoute? _route;

    public JobFileViewModel(string filePath, string? tag = null, string? fileTypeId = null)
        : this(new FileInfo(filePath), tag, fileTypeId)
    {
    }

    public JobFileViewModel(FileInfo fileInfo, string? tag = null, string? fileTypeId = null)
    {
        FileInfo = fileInfo;
        Tag = tag;
        FileTypeId = fileTypeId;
        // Computed once from the name at construction; later changes to FileInfo do not update it.
        ViewerKind = ViewerCatalog.KindOf(fileInfo.Name);
    }

    /// <summary>Points the display at another file; settable after construction, and
    /// <see cref="Name"/>/<see cref="FullName"/> follow it.</summary>
    public FileInfo FileInfo { get; set; }
    public string Name => FileInfo.Name;
    public string FullName => FileInfo.FullName;
    public string? Tag { get; set; }
    /// <summary>
    /// The file's type identifier; the route is resolved from it.
    /// </summary>
    public string? FileTypeId { get; }

    /// <summary>The document family that would show this file; <c>File</c> for anything else,
    /// which uses the file type route.</summary>
    public ViewerKind ViewerKind { get; }

    /// <summary>The route resolved from <see cref="FileTypeId"/>; <c>null</c> until resolution ends,
    /// and <c>null</c> also when resolution fails — the button is then hidden (<see cref="CanShow"/>).</summary>
    public ShowRoute? Route
    {
        get => _route;
        private set
        {
            this.RaiseAndSetIfChanged(ref _route, value);
            // These three are computed from Route and have no setters of their own, so they are
            // raised here by hand or bound views would keep stale values.
            this.RaisePropertyChanged(nameof(CanShow));
            this.RaisePropertyChanged(nameof(CanShowButton));
            this.RaisePropertyChanged(nameof(IsPlayable));
        }
    }

    /// <summary>Whether this file is one of the Job inputs themselves.</summary>
    public bool IsInput { get; init; }

    /// <summary>
    /// Whether a show command is wired and the file can be shown: by its viewer kind, or else
    /// once a route has been resolved.
    /// </summary>
    public bool CanShow => ShowCommand != null
                           && (ViewerKind != ViewerKind.File
                               ? ViewerCatalog.CanShow(ViewerKind)
                               : Route != null);

    /// <summary>
    /// CanShow, minus Job inputs.
    /// </summary>
    public bool CanShowButton => CanShow && !IsInput;

    /// <summary>
    /// Whether this file is playable, by its viewer kind or else by its resolved route.
    /// </summary>
    public bool IsPlayable => ViewerKind != ViewerKind.File
        ? ViewerCatalog.IsPlayable(ViewerKind)
        : (Route?.IsPlayable ?? false);

    /// <summary>
    /// Command to show this file, invoked with the Job file; <c>null</c> until wired by the host.
    /// Setting it starts the route resolution for files without a known viewer kind.
    /// </summary>
    public ReactiveCommand<JobFileViewModel, Unit>? ShowCommand
    {
        get => _showCommand;
        init
        {
            _showCommand = value;
            if (value != null && ViewerKind == ViewerKind.File)
            {
                // Not awaited, so resolution runs without blocking the initializer. Because this
                // runs in an init accessor, ViewerKind is already set by the constructor when the
                // check above reads it.
                FindRouteAsync();
            }
        }
    }

    /// <summary>
    /// Resolves this file's route by its file type: an unknown file type leaves no route
    /// (hidden button). Found asynchronously, then set on the UI thread.
    /// </summary>
    private async Task FindRouteAsync()
    {
        ShowRoute? route = await ShowRoutes.FindAsync(FileTypeId);
        // A null result is never assigned, so Route stays null and the button stays hidden.
        if (route != null)
        {
            // Route raises change notifications for CanShow, CanShowButton and IsPlayable, so it
            // is set on the UI thread rather than on whatever thread the await resumed on.
            Dispatcher.UIThread.Post(
                () => { Route = route; });
        }
    }
}
