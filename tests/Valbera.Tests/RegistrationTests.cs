using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using System.Reactive.Linq;
using Splat;
using StandInServer;
using Valbera.Core;
using Valbera.Theme.Controls.MessageBox;
using Valbera.Theme.ReactiveUi.Routing;
using Valbera.ViewModels.Main.SelectPlanAndRegister;

namespace Valbera.Tests;

/// <summary>
/// The plans and register flow against the licence stand-in on a free loopback port: the app's
/// services are registered again with ServiceEndpoints.LicenseUrl pointing there, and the message
/// boxes the flow shows are recorded instead of opened.
/// </summary>
public class RegistrationTests
{
    /// <summary>
    /// A bare routing screen, so view models can navigate without the main window.
    /// </summary>
    private sealed class Screen : IRoutingScreen
    {
        public RoutedState Router { get; } = new();
    }

    /// <summary>
    /// Each Show method appends one string and answers Ok at once, so a flow waiting on a box
    /// continues as if the user pressed Ok.
    /// </summary>
    private sealed class RecordingMessageBoxes : IMessageBoxService
    {
        public List<string> Messages { get; } = new();

        private Task<MessageBoxButton> Record(string message)
        {
            Messages.Add(message);
            return Task.FromResult(MessageBoxButton.Ok);
        }

        public Task<MessageBoxButton> Show(Window? owner, MessageBoxViewModel viewModel) => Record(viewModel.ToString()!);
        public Task<MessageBoxButton> ShowInfo(Window? owner, string title, string message) => Record(message);
        public Task<MessageBoxButton> ShowWarning(Window? owner, string title, string message) => Record(message);
        public Task<MessageBoxButton> ShowError(Window? owner, string title, string message) => Record(message);
        public Task<MessageBoxButton> ShowQuestion(Window? owner, string title, string message) => Record(message);
        public Task<MessageBoxButton> ShowOkCancel(Window? owner, string title, string message) => Record(message);
        public Task<MessageBoxButton> ShowYesNo(Window? owner, string title, string message) => Record(message);
        /// <summary>
        /// For exceptions only the exception's message is kept; the title and the other arguments
        /// are dropped.
        /// </summary>
        public Task<MessageBoxButton> ShowException(Window? owner, Exception exception, string title, string? message = null,
            string? filePath = null, string? callToAction = null, string? source = null) => Record(exception.Message);
    }

    private static async Task<(WebApplication Server, RecordingMessageBoxes Boxes)> StartAsync()
    {
        var builder = WebApplication.CreateBuilder();
        builder.WebHost.UseUrls("http://127.0.0.1:0");
        var server = builder.Build();
        // Mapped at the root, not under a "license" group, so the licence URL below is the bare
        // host plus "/".
        server.MapLicenseRoutes();
        await server.StartAsync();

        ServiceEndpoints.LicenseUrl = server.Urls.First() + "/";
        Registry.Start(new ProgramArgs());
        var boxes = new RecordingMessageBoxes();
        // Registered after Registry.Start, so Splat's lookup, which returns the latest
        // registration, gives the recorder.
        Locator.CurrentMutable.RegisterConstant<IMessageBoxService>(boxes);
        return (server, boxes);
    }

    [AvaloniaFact]
    public async Task Register_warns_of_a_bad_email_and_shows_the_refusal_of_a_good_one()
    {
        var (server, boxes) = await StartAsync();
        // StartAsync hands the server back undisposed; this disposes it when the test ends.
        await using var _ = server;
        var screen = new Screen();
        var register = new RegisterViewModel(screen);
        // Awaiting the navigation makes register the router's current view model before its
        // commands run.
        await screen.Router.Navigate.Execute(register);

        register.Email = "not an email";
        await register.RegisterCommand!.Execute();
        register.Email = "Ada@Example.com";
        await register.RegisterCommand!.Execute();

        Assert.Equal("Please enter a valid email.", boxes.Messages[0]);
        Assert.StartsWith("Failed to create registration.", boxes.Messages[1]);
        Assert.Contains("REJECTED", boxes.Messages[1]);
        // Neither failure moves the router off the register screen, and IsRegistering is false
        // once the second command has finished.
        Assert.Same(register, screen.Router.Current);
        Assert.False(register.IsRegistering);
    }

    [AvaloniaFact]
    public async Task The_credits_screen_lists_no_options_when_the_stand_in_offers_no_products()
    {
        var (server, boxes) = await StartAsync();
        await using var _ = server;
        var credits = new CreditsViewModel(new Screen());
        // Activating the view model starts its activation work, which loads the options; disposing
        // the handle at the end deactivates it.
        using var active = credits.Activator.Activate();

        // Options stays null until loading ends, so non-null marks a finished load even when the
        // list is empty.
        TestApp.Until(() => credits.Options != null);

        Assert.Empty(credits.Options!);
        // An empty product list is not treated as an error, so no box is asked for.
        Assert.Empty(boxes.Messages);
    }

    [AvaloniaFact]
    public async Task Restore_warns_of_a_malformed_key_and_shows_the_refusal_of_a_well_formed_one()
    {
        var (server, boxes) = await StartAsync();
        await using var _ = server;
        var screen = new Screen();
        var restore = new RestoreViewModel(screen);
        await screen.Router.Navigate.Execute(restore);

        restore.LicenseKey = "abc";
        await restore.ValidateCommand.Execute();
        restore.LicenseKey = Guid.NewGuid().ToString().ToUpper();
        await restore.ValidateCommand.Execute();

        Assert.Equal("Please enter a valid activation code.", boxes.Messages[0]);
        Assert.StartsWith("Failed to register.", boxes.Messages[1]);
        Assert.Contains("NotFound", boxes.Messages[1]);
        Assert.Same(restore, screen.Router.Current);
    }
}
