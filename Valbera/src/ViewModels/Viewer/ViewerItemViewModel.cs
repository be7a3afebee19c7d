/*
 * Supplies binding converters for viewer views and a read-only view model for one file to show,
 * holding its path, viewer kind and optional route, and deriving its name, extension badge and
 * playability.
 */
using System.IO;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Data.Converters;
using Avalonia.Media;
using Valbera.Viewer;
using Valbera.ViewModels.Main.Jobs;

namespace Valbera.ViewModels.Viewer;

public static class ViewerConverters
{
    public static readonly IValueConverter Is = new FuncValueConverter<object, object, bool>(
        (value, parameter) => Equals(value, parameter));

    public static readonly IValueConverter MoreThanOne = new FuncValueConverter<int, bool>(
        count => count > 1);

    public static readonly IValueConverter BackgroundBrush = new FuncValueConverter<ViewerBackground, IBrush>(
        background => background switch
        {
            ViewerBackground.White => Brushes.White,
            ViewerBackground.Black => Brushes.Black,
            ViewerBackground.Transparent => Brushes.Transparent,
            _ => Application.Current?.TryGetResource("ThemeCheckerBoardBrush",
                     Application.Current.ActualThemeVariant, out var checkerboard) == true
                 ? checkerboard as IBrush
                 : Brushes.Transparent,
        });
}

public class ViewerItemViewModel : ViewModelBase
{
    public ViewerItemViewModel(string path, ViewerKind kind, ShowRoute? route = null)
    {
        Path = path;
        // A default kind with a route becomes Convert; an explicit kind is kept even when a route
        // is given.
        Kind = kind == default && route != null ? ViewerKind.Convert : kind;
        Route = route;
    }

    public static ViewerItemViewModel For(JobFileViewModel file)
    {
        return new ViewerItemViewModel(file.FullName, file.ViewerKind, file.Route);
    }

    public string Path { get; }

    public ViewerKind Kind { get; }

    public ShowRoute? Route { get; }

    public string Name => System.IO.Path.GetFileName(Path);

    /// <summary>
    /// For example, "clip.tar.gz" gives "GZ".
    /// </summary>
    public string Badge => System.IO.Path.GetExtension(Path).TrimStart('.').ToUpperInvariant();

    /// <summary>
    /// Convert items are playable only when their route says so, and a null route gives false;
    /// other kinds ask the catalog.
    /// </summary>
    public bool IsPlayable => Kind != ViewerKind.Convert ? ViewerCatalog.IsPlayable(Kind) : Route?.IsPlayable == true;
}
