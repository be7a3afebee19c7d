using System.Reactive;
using Avalonia.Controls;
using Avalonia.Threading;
using Valbera.Platform;
using Valbera.Theme.ReactiveUi;
using Valbera.ViewModels.Banners;
using ReactiveUI;
using Splat;

namespace Valbera.ViewModels;

public static class CommandHelpers
{
    /// <summary>
    /// Command to open the webpage given as parameter.
    /// </summary>
    public static ReactiveCommand<string, Unit> OpenUrlCommand =>
        ReactiveCommand.Create((string url) => Locator.Current.GetService<IPlatformService>()!.OpenWebpage(url));
}
