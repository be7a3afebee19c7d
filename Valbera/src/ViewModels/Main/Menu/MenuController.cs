/*
 * Builds the main window's single top-level menu and wires each entry to a controller action or a
 * service call. BindMenu clears the view model's menu items, fills one Help item with children,
 * adds a Debug submenu only in debug mode, and then assigns a fresh collection to the view model.
 * The public constructor resolves the services from the Splat locator and keeps them in read-only
 * fields for the menu callbacks to use. The returned disposable holds nothing, so disposing it has
 * no effect on the menu.
 */
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Reactive.Disposables;
using System.Threading;
using System.Threading.Tasks;
using Valbera.Core;
using Valbera.Core.Activations;
using Valbera.Integration;
using Valbera.License.Client;
using Valbera.Platform;
using Valbera.Services;
using Valbera.Services.Platform;
using Valbera.Theme.Controls.MessageBox;
using Valbera.Theme.ReactiveUi;
using Valbera.Theme.ReactiveUi.Routing;
using Valbera.Theme.Utils;
using Valbera.ViewModels.About;
using Valbera.ViewModels.Dialogs;
using Valbera.ViewModels.Menu;
using Valbera.Views;
using ReactiveUI;
using Splat;

namespace Valbera.ViewModels.Main.Menu;

/// <summary>
/// Needs the main window view model and controller; every menu action runs through these two or
/// through one of the stored services.
/// </summary>
public class MenuController
{
    private readonly ILocalizerService _i18N;
    private readonly IActivationService _activationService;
    private readonly IPlatformService _platformService;
    private readonly IMessageBoxService _messageBoxService;
    private readonly IUpdateService _updateService;
    private readonly ICloudConcentService _cloudConcentService;
    private readonly ILicenseService _licenseService;
    private readonly MainWindowViewModel _model;
    private readonly MainWindowController _controller;
    private readonly ProgramArgs _args;

    /// <summary>
    /// Every dependency comes from Locator.Current, so a service that is not registered arrives as
    /// null and only fails when a menu callback first uses it.
    /// </summary>
    public MenuController(MainWindowViewModel model, MainWindowController controller)
        : this(
            model,
            controller,
            Locator.Current.GetService<ILocalizerService>(),
            Locator.Current.GetService<IActivationService>(),
            Locator.Current.GetService<IPlatformService>(),
            Locator.Current.GetService<IMessageBoxService>(),
            Locator.Current.GetService<IUpdateService>(),
            Locator.Current.GetService<ICloudConcentService>(),
            Locator.Current.GetService<ILicenseService>(),
            Locator.Current.GetService<ProgramArgs>()
        )
    {
    }

    /// <summary>
    /// Only stores the dependencies; no menu exists until BindMenu is called.
    /// </summary>
    private MenuController(
        MainWindowViewModel model,
        MainWindowController controller,
        ILocalizerService localizerService,
        IActivationService activationService,
        IPlatformService platformService,
        IMessageBoxService messageBoxService,
        IUpdateService updateService,
        ICloudConcentService cloudConcentService,
        ILicenseService licenseService,
        ProgramArgs programArgs
    )
    {
        _model = model;
        _controller = controller;
        _i18N = localizerService;
        _activationService = activationService;
        _platformService = platformService;
        _messageBoxService = messageBoxService;
        _updateService = updateService;
        _cloudConcentService = cloudConcentService;
        _licenseService = licenseService;
        _args = programArgs;
    }


    /// <summary>
    /// Builds a submenu whose entries open each message box and flow with fixed sample arguments.
    /// </summary>
    private MenuItemViewModel DebugMenu()
    {
        return new MenuItemViewModel(
            header: _i18N.Get("Global.Debug", "Debug"),

            new MenuItemViewModel("ShowLoading", async () =>
            {
                // One token source is shared by all three nested overlays, so cancelling it ends
                // whichever delay is running with a cancellation exception, and the using blocks
                // close every open overlay on the way out.
                var cts = new CancellationTokenSource();

                using (_controller.ShowLoading("Level1", cts: cts))
                {
                    // ConfigureAwait(true) resumes on the captured context, so the next
                    // ShowLoading call runs back on the UI thread.
                    await Task.Delay(TimeSpan.FromSeconds(5), cts.Token).ConfigureAwait(true);

                    // This middle level passes no label, unlike the outer and inner levels.
                    using (_controller.ShowLoading(cts: cts))
                    {
                        await Task.Delay(TimeSpan.FromSeconds(5), cts.Token).ConfigureAwait(true);

                        using (_controller.ShowLoading("Level3", cts: cts))
                        {
                            await Task.Delay(TimeSpan.FromSeconds(5), cts.Token).ConfigureAwait(true);
                        }
                    }
                }
            }),
            
            new MenuItemViewModel("Force Update", async () =>
            {
                // Calls the update routine directly instead of going through CheckForUpdates, and
                // passes the joined program arguments on to it.
                await Services.UpdateServiceExtensions.DownloadAndRunUpdate(_updateService, _platformService, _model, _args.ArgsJoined);
            }),

            new MenuItemSeparator(),
            new MenuItemViewModel("ShowInfo", () => _messageBoxService.ShowInfo("HelloWorld")),
            new MenuItemViewModel("ShowException", () => _messageBoxService.ShowException(new ArgumentNullException("Foo"), "Bar", @"C:\foo\bar.txt", "Try again!")),
            new MenuItemViewModel("ShowCreateShortcut", () => _messageBoxService.ShowCreateShortcut("Convert to Jpeg", ".html", @"C:\Desktop\", false)),
            new MenuItemViewModel("ShowCreateCommandLineAlias", () => _messageBoxService.ShowCreateCommandLineAlias("convert to jpeg", "bmp", "jpeg", _ => true, _ => { })),
            new MenuItemViewModel("ShowCreateCommandLineScript", () => _messageBoxService.ShowCreateCommandLineScript(@">valberacli.exe ...")),
            new MenuItemViewModel("ShowCreateHotkey", () => _messageBoxService.ShowCreateHotkey("Convert to Jpeg", ".html", false)),
            new MenuItemViewModel("ShowCreateTriggerFolder", () => _messageBoxService.ShowCreateTriggerFolder("convert to jpeg", ".html", @"C:\Desktop\", false)),

            new MenuItemViewModel("ShowExitPitch", () => _messageBoxService.ShowExitPitch("foobar", 123, 123456)),
            new MenuItemViewModel("ShowExitRescue", () => _messageBoxService.ShowExitRescue("convert to png")),
            new MenuItemViewModel("AskForCloudConsent", () => _cloudConcentService.AskForCloudConsent(true, true)),

            new MenuItemViewModel("ShowSettingsAsAnonymous", () => PreviewSettings("ANONYMOUS", null, null, 12, 0)),
            new MenuItemViewModel("ShowSettingsAsFree", () => PreviewSettings("FREE", null, null, 34, 0)),
            new MenuItemViewModel("ShowSettingsAsProduct", () => PreviewSettings("PERSONAL", new DateTime(2027, 3, 14), null, 0, 250)),
            new MenuItemViewModel("ShowSettingsAsSubscription", () => PreviewSettings("PROFESSIONAL", null, new DateTime(2027, 3, 14), 0, 1200))
        );
    }

    private void PreviewSettings(string? key, DateTime? expires, DateTime? renews, int conversionCredits, int consumptionCredits)
    {
       
    }

    /// <summary>
    /// MenuBar ViewModel DataContext
    /// </summary>
    /// <returns></returns>
    public IDisposable BindMenu()
    {
        // MenuItems may be null before the first bind, hence the null-conditional; clearing also
        // empties any view still bound to the old collection before the new one replaces it below.
        _model.MenuItems?.Clear();

        var help = new MenuItemViewModel(_i18N.Get("Menu.Help"));

        help.Items.Add(new MenuItemViewModel(
            "Settings",
            () => _controller.ShowSettings(ViewModels.Settings.SettingsSection.Account)));

        // Tell a Friend appears only for a current activation that is not anonymous; a null
        // Current hides it as well.
        var current = _activationService.Current;

        if (current != null && !current.IsAnonymous)
        {
            help.Items.Add(
                new MenuItemViewModel(_i18N.Get("Menu.TellAFriend"),
                    () => _platformService.OpenTellAFriend()));
        }

        help.Items.Add(new MenuItemViewModel(_i18N.Get("Menu.SuggestANewSkill"),
            () => _platformService.OpenSuggestMissingSkill()));

        // The Debug submenu is added only when CoreUtils.IsDebugMode returns true.
        if (CoreUtils.IsDebugMode())
        {
            help.Items.Add(DebugMenu());
        }


        help.Items.Add(new MenuItemViewModel(_i18N.Get("Menu.CheckForUpdates"), _controller.CheckForUpdates));

        // This entry uses a ReactiveCommand instead of a plain action so that its output is
        // delivered on the main-thread scheduler.
        help.Items.Add(new MenuItemViewModel(
            _i18N.Get("Menu.Plans"),
            ReactiveCommand.Create<MenuItemViewModel>((model) =>
            {
                // The paywall entry is recorded with the source "menu" before any navigation
                // happens.
                SelectPlanAndRegister.PaywallTelemetry.Enter("menu");
                // The push is guarded by IfNotStack for SubscriptionsViewModel, and nothing
                // changes until Execute applies the edit.
                _model.Router.Edit()
                    .IfNotStack<SelectPlanAndRegister.SubscriptionsViewModel>()
                    .Push(new SelectPlanAndRegister.SubscriptionsViewModel(_model))
                    .Execute();
            }, outputScheduler: RxSchedulers.MainThreadScheduler)
        ));

        help.Items.Add(new MenuItemViewModel(
            _i18N.Get("Menu.UseWithAiAgents", "Use With AI Agents"),
            () => Views.Agents.AgentsWindow.ShowAsync()));

        // Help takes no argument and About takes the clicked item, matching the two callback forms
        // MenuItemViewModel accepts.
        help.Items.Add(new MenuItemViewModel(_i18N.Get("Menu.Help", "Help"), ShowHelp));
        help.Items.Add(new MenuItemViewModel(_i18N.Get("Menu.About"), ShowAbout));

        // Assigning a new collection instead of adding to the old one replaces the whole menu bar
        // in one step for anything bound to MenuItems.
        _model.MenuItems = new ObservableCollection<MenuItemViewModel>(new[] { help });

        // Nothing here needs teardown, so disposing the result leaves the menu in place.
        return Disposable.Empty;
    }

    /// <summary>
    /// Opens the help page in the browser through the platform service.
    /// </summary>
    private void ShowHelp()
    {
        _platformService.OpenWebpage(@"https://support.example/help");
    }

    /// <summary>
    /// Shows About as a dialog owned by the window that AvaloniaUtils.GetWindow returns; the task
    /// from ShowDialog is not awaited, so the callback returns as soon as the dialog opens.
    /// </summary>
    private void ShowAbout(MenuItemViewModel obj)
    {
        new AboutWindow { DataContext = new AboutWindowViewModel() }
            .ShowDialog(AvaloniaUtils.GetWindow());
    }

    /// <summary>
    /// Opens WhatsNew.html from the application root only when that file exists; otherwise nothing
    /// happens.
    /// </summary>
    private void ShowWhatsNew()
    {
        var file = new FileInfo(CoreUtils.ResolveInRoot("WhatsNew.html"));
        if (file != null && file.Exists)
        {
            _platformService.OpenWebpage(@$"file:///{file.FullName.Replace(" ", "%20")}");
        }
    }
}
