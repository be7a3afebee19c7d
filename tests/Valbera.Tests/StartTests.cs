using Avalonia;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Valbera.ViewModels.Main.Start;
using Valbera.Views.Main.Start;

namespace Valbera.Tests;

public class StartTests
{
    [AvaloniaFact]
    public void The_main_window_opens_on_the_start_screen()
    {
        var app = Assert.IsType<App>(Application.Current);
        var window = app.OpenMainWindow();

        var deadline = DateTime.UtcNow.AddSeconds(20);
        while (window.ViewModel!.Router.Current is null && DateTime.UtcNow < deadline)
        {
            Dispatcher.UIThread.RunJobs();
            Thread.Sleep(10);
        }

        Assert.IsType<StartViewModel>(window.ViewModel.Router.Current);
        Dispatcher.UIThread.RunJobs();
        Assert.Single(window.GetVisualDescendants().OfType<StartView>());
        window.Close();
    }
}
