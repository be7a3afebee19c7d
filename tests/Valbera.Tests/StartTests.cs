/*
 * Two tests of how the main window starts in the shared headless application. The first checks
 * that the router settles on the start screen and that its view is in the visual tree. The second
 * registers ProgramArgs holding a temporary file and an unknown command, plus the real message box
 * service, before the window opens. It catches the message box as it opens, checks its title and
 * closes it, then checks the window has moved to the search screen with that file as its only
 * input. Its finally block unregisters both registrations so later tests get the ones that were
 * there before.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Splat;
using Valbera.Theme.Controls.MessageBox;
using Valbera.ViewModels.Main.Search;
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

        TestApp.Until(() => window.ViewModel!.Router.Current is not null);

        Assert.IsType<StartViewModel>(window.ViewModel.Router.Current);
        // Runs queued work so the view for the router's new state is made before the visual tree
        // is searched.
        Dispatcher.UIThread.RunJobs();
        Assert.Single(window.GetVisualDescendants().OfType<StartView>());
        window.Close();
    }

    /// <summary>Asks the meta service of the stand-in server on 127.0.0.1:5080, as the app does.</summary>
    [AvaloniaFact]
    public void A_start_command_no_skill_knows_shows_the_message_and_leaves_the_search_screen_with_the_file()
    {
        var file = Path.Combine(Directory.CreateTempSubdirectory("valbera-start").FullName, "notes.txt");
        File.WriteAllText(file, "hello\n");
        Locator.CurrentMutable.RegisterConstant(new ProgramArgs { InputPatterns = [file], Command = "no such skill" });
        // The app's message boxes (a test before may have put a recording one in their place).
        Locator.CurrentMutable.RegisterConstant<IMessageBoxService>(new MessageBoxService());
        MessageBoxWindow? box = null;
        // Hooked before the window opens so the box is caught when it appears; disposing the
        // handle at the end of the method removes the handler.
        using var opened = Window.WindowOpenedEvent.AddClassHandler<MessageBoxWindow>((w, _) => box = w);
        var window = Assert.IsType<App>(Application.Current).OpenMainWindow();
        try
        {
            TestApp.Until(() => box is not null);

            Assert.Equal("No skill knows 'no such skill'.", Assert.IsType<MessageBoxViewModel>(box?.DataContext).Title);
            // The search screen is awaited only after the box is closed.
            box!.Close();
            TestApp.Until(() => window.ViewModel!.Router.Current is StartSearchViewModel);
            Assert.IsType<StartSearchViewModel>(window.ViewModel.Router.Current);
            Assert.Equal(file, Assert.Single(window.ViewModel.InputSource.Items).OriginalPath);
            // The window stays open after the unknown command.
            Assert.True(window.IsVisible);
        }
        finally
        {
            window.Close();
            Locator.CurrentMutable.UnregisterCurrent<ProgramArgs>();
            Locator.CurrentMutable.UnregisterCurrent<IMessageBoxService>();
        }
    }
}
