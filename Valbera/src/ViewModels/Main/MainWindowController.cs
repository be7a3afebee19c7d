/*
 * Runs the main window's startup, commands and exit flow. The parameterless constructor fills the
 * service fields from the Splat locator. The second constructor registers this instance and builds
 * the internet and input helpers on top of those services. Start activates the app and loads
 * plugins, then turns command-line input into a stack of routed screens, optionally runs a job,
 * and otherwise checks for updates. On shutdown, OnShutdownRequested chains the feedback, rescue,
 * pitch and update prompts; settings flags make sure each one-time prompt appears once.
 * ShowLoading and ShowLoadingAfter drive a full-screen loading view through the view model's
 * LoadingSubject.
 */
using System.Reactive.Concurrency;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Platform;
using Valbera.Core;
using Valbera.Core.Activations;
using Valbera.Core.Agents;
using Valbera.Core.Plugins;
using Valbera.Core.Recipes;
using Valbera.Core.Settings;
using Valbera.Core.Telemetry;
using Valbera.Core.Utils;
using Valbera.Integration;
using Valbera.Integration.Utils;
using Valbera.License.Client;
using Valbera.Platform;
using Valbera.Services;
using Valbera.Services.Platform;
using Valbera.Theme.Controls.MessageBox;
using Valbera.Theme.ReactiveUi.Routing;
using Valbera.Theme.Utils;
using Valbera.Utils;
using Valbera.Views.Helpers;
using Valbera.Views.Settings;
using Valbera.ViewModels.Dialogs;
using Valbera.ViewModels.Input;
using Valbera.ViewModels.Main.Jobs;
using Valbera.ViewModels.Main.Loading;
using Valbera.ViewModels.Main.NoInternet;
using Valbera.ViewModels.Main.RecipeEditor;
using Valbera.ViewModels.Main.Search;
using Valbera.ViewModels.Main.SelectPlanAndRegister;
using Valbera.ViewModels.Main.Start;
using Valbera.ViewModels.Settings;
using ReactiveUI;
using Splat;

namespace Valbera.ViewModels.Main;

/// <summary>
/// Also implements IShowLoading, so code resolving that interface from the locator gets this
/// controller once the two-argument constructor has run.
/// </summary>
public class MainWindowController : IShowLoading
{
    [Locate] private readonly ProgramArgs _args = default!;
    
    [Locate] private readonly IUpdateService _updateService = default!;
    
    [Locate] private readonly ISettingsService _settingsService = default!;

    [Locate] private readonly SessionData _sessionData = default!;

    [Locate] private readonly IMessageBoxService _messageBoxService = default!;

    [Locate] private readonly IPlatformService _platformService = default!;

    [Locate] private readonly IActivationService _activationService = default!;

    [Locate] private readonly ILicenseService _licenseService = default!;

    [Locate] private readonly IApplication _application = default!;

    [Locate] private readonly ITelemetryService _telemetryService = default!;

    [Locate] private readonly AbstractPluginManager _pluginManager = default!;

    [Locate] private readonly HotkeyManager _hotkeyManager = default!;

    [Locate] private readonly TriggerFolderManager _triggerFolderManager = default!;

    [Locate] private readonly VirtualPrinterManager _virtualPrinterManager = default!;

    [Locate] private readonly IHttpClientFactory _httpClientFactory = default!;

    
    private readonly MainWindowViewModel _viewModel = default!;

    private readonly WindowTracker _windowTracker = default!;

    private readonly InternetObservable _internetObservable = default!;

    private readonly InputController _inputController = default!;

    /// <summary>
    /// In design mode nothing is resolved and every service field keeps its default! null, so only
    /// the designer may use an instance built this way.
    /// </summary>
    public MainWindowController()
    {
        if (!Design.IsDesignMode)
        {
            _args = Locator.Current.GetService<ProgramArgs>()!;
            _updateService = Locator.Current.GetService<IUpdateService>()!;
            _settingsService = Locator.Current.GetService<ISettingsService>()!;
            _sessionData = Locator.Current.GetService<SessionData>()!;
            _messageBoxService = Locator.Current.GetService<IMessageBoxService>()!;
            _platformService = Locator.Current.GetService<IPlatformService>()!;
            _activationService = Locator.Current.GetService<IActivationService>()!;
            _licenseService = Locator.Current.GetService<ILicenseService>()!;
            _application = Locator.Current.GetService<IApplication>()!;
            _telemetryService = Locator.Current.GetService<ITelemetryService>()!;
            _pluginManager = Locator.Current.GetService<AbstractPluginManager>()!;
            _hotkeyManager = Locator.Current.GetService<HotkeyManager>()!;
            _triggerFolderManager = Locator.Current.GetService<TriggerFolderManager>()!;
            _virtualPrinterManager = Locator.Current.GetService<VirtualPrinterManager>()!;
            _httpClientFactory = Locator.Current.GetService<IHttpClientFactory>()!;
        }
    }

    /// <summary>
    /// Chains to the parameterless constructor first, so _httpClientFactory is already resolved
    /// when InternetObservable is built below.
    /// </summary>
    public MainWindowController(MainWindowViewModel viewModel, WindowTracker windowTracker)
        : this()
    {
        // Registers this instance as a constant both as itself and as IShowLoading, so later
        // locator lookups of either type return this controller.
        Locator.CurrentMutable.RegisterConstant(this);
        Locator.CurrentMutable.RegisterConstant<IShowLoading>(this);

        _viewModel = viewModel;
        _windowTracker = windowTracker;
        
        _internetObservable = new InternetObservable(_httpClientFactory);
        _inputController = new InputController(_viewModel);
    }
    
    /// <summary>
    /// Must run after construction, since each command captures _viewModel and _inputController.
    /// </summary>
    public void CreateCommands()
    {
        // Paste is enabled only when the current route is the start or start-search screen and the
        // focused element's exact type is not TextBox. A subclass of TextBox or no focus both
        // count as not a text box. CombineLatest emits nothing until both sources have produced a
        // value.
        var canPaste = _viewModel.Router.CurrentObservable
            .Select(e => e is StartViewModel or StartSearchViewModel)
            .CombineLatest(_viewModel.FocusedElementObservable.Select(e => e == null || e.GetType() != typeof(TextBox)), (e, f) => e && f);
        
        _viewModel.PasteCommand = ReactiveCommand.CreateFromTask(_inputController.Clipboard.PasteFiles, canPaste);
        
        _viewModel.ExitCommand = ReactiveCommand.Create(() =>
        {
            _application.Shutdown();
        });
        
        _viewModel.ShowSettingsCommand = ReactiveCommand.Create(() =>
        {
            ShowSettings();
        });
    }
        
    /// <summary>
    /// Restores the saved position before subscribing, so later rectangle changes are tracked from
    /// the restored state; disposing the result stops tracking.
    /// </summary>
    public IDisposable BindWindowTracker()
    {
        _windowTracker.RestoreWindowPosition(_args);
        return _windowTracker.Subscribe(_viewModel.WindowRect);
    }
    
    /// <summary>
    /// Subscribes on the main thread before the background refresh starts, so the refresh result
    /// reaches the view model. Being offline sets a NoInternetViewModel; being online clears it to
    /// null.
    /// </summary>
    public IDisposable BindInternetTracker()
    {
        var subscription = _internetObservable.ObserveOn(RxSchedulers.MainThreadScheduler)
            .Subscribe(e =>
            {
                _viewModel.NoInternetViewModel = e ? null : new NoInternetViewModel(_internetObservable);
            });
        
        Task.Run(_internetObservable.RefreshAsync).FireAndForget();

        return subscription;
    }

    /// <summary>
    /// Shows the loading view if startup takes longer than 300 ms. It builds the full route stack
    /// in a list and pushes it in one router edit. The loading view is disposed before any job
    /// runs, and the update check is skipped whenever a job was prepared.
    /// </summary>
    public async Task Start()
    {
        JobsViewModel? jobViewModel = null;
        var startViewModel = new StartViewModel(_viewModel);
        var loadingDispose = ShowLoadingAfter(TimeSpan.FromMilliseconds(300));
        
        try
        {
            // Activation and plugin initialisation run in parallel; EnsureActivation swallows its
            // own failures, so only a plugin failure can end startup here.
            await Task.WhenAll(EnsureActivation(), _pluginManager.InitAsync());
            
            _telemetryService.TrackEvent("client_started", TelemetryCategory.App, new Dictionary<string, string>
            {
                ["surface"] = "gui",
                ["os_dark"] = Application.Current?.PlatformSettings?.GetColorValues().ThemeVariant == PlatformThemeVariant.Dark ? "true" : "false",
                ["update_policy"] = UpdatePolicy.TelemetryValue,
                ["update_policy_source"] = UpdatePolicy.Source ?? "",
            });
            
            // Not awaited, so starting the agent never delays the first screen.
            SetupTriggerFoldersAsync().FireAndForget();
            
            // The start screen is always the bottom of the stack; later screens are pushed above
            // it in the order they are added.
            var viewModels = new List<IRoutingViewModel>
            {
                startViewModel
            };

            if (_args.InputPatterns != null && _args.InputPatterns.Any())
            {
                await _inputController.ProcessInputs(_args.InputPatterns, InputEvent.ContextMenu);

                // If the first pattern matched no files, only the error is shown and the stack
                // stays at the start screen. Otherwise the search screen is added and a command or
                // recipe editor may follow.
                if (_inputController.InputCount == 0 && _args.InputPatterns.FirstOrDefault() is { } pattern)
                {
                    await _messageBoxService.ShowError($"No files found matching '{pattern}'.");
                }
                else
                {
                    var startSearchViewModel = new StartSearchViewModel(_viewModel);

                    viewModels.Add(startSearchViewModel);

                    var fileTypeIds = _inputController.InputSource.Items.FileTypeIds();

                    try
                    {
                        // A CLI command takes precedence over a recipe path; when both are given,
                        // the recipe path is ignored.
                        if (!string.IsNullOrEmpty(_args.Command))
                        {
                            var viewModel = await new RecipeEditorViewModelFactory(_viewModel)
                                .FromCommand(_args.Command, _args.Subcommand, true, TelemetrySearchRequest.TRIGGER_SELECTED_CLI,
                                    fileTypeIds);

                            if (viewModel != null)
                            {
                                viewModels.Add(viewModel);
                            }
                        }
                        else if (!_args.RecipePath.IsNullOrEmpty())
                        {
                            // A missing file and a recipe that Load returns as null give two
                            // different messages; in both cases the stack ends at the search
                            // screen.
                            if (!File.Exists(_args.RecipePath))
                            {
                                _ = await _messageBoxService.ShowError($"Recipe '{_args.RecipePath}' not found on disk.");
                            }
                            else
                            {
                                var factory = new RecipeEditorViewModelFactory(_viewModel);
                                var recipe = Recipe.Load(_args.RecipePath);
                                if (recipe == null)
                                {
                                    _ = await _messageBoxService.ShowError($"Unable to load recipe '{_args.RecipePath}'.");
                                }
                                else
                                {
                                    var viewModel = await factory.FromRecipe(recipe, fileTypeIds);
                                    if (viewModel != null)
                                    {
                                        viewModels.Add(viewModel);
                                    }
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // An editor that can't be built (a command no skill knows, a failed lookup) is told
                        // in the app's message; the search screen with the files opens after it.
                        await (ex is BlueprintException be ? _messageBoxService.ShowNoAlternatives(be, _args.Command) : _messageBoxService.ShowException(ex));
                    }
                }
            }

            // Only when the top of the stack is a recipe editor can the run flag start a job.
            // Example: files plus a command that builds an editor gives [start, search, editor],
            // so the editor's recipe runs if the run flag is set and its parameters validate.
            var last = viewModels.Last();
            var recipeEditorViewModel = last as RecipeEditorViewModel;

            var runAndClose = recipeEditorViewModel != null && _args.Run;
            if (runAndClose && !await recipeEditorViewModel!.ValidateParameters())
            {
                runAndClose = false;
            }
            
            if (runAndClose)
            {
                // The recipe is taken once, outside the loop, so every retry initialises a job
                // with the same recipe and input items.
                var recipe = recipeEditorViewModel!.GetRecipe(null);

                while (true)
                {
                    // A new JobsViewModel is made on each attempt; on success it is pushed and
                    // kept in jobViewModel for RunAsync after the loading view is gone.
                    jobViewModel = new JobsViewModel(_viewModel);

                    try
                    {
                        await jobViewModel.InitAsync(recipe, _inputController.InputSource.Items.ToArray());
                        viewModels.Add(jobViewModel);
                        break;
                    }
                    catch (Exception ex)
                    {
                        // The cancellation state is read before the reference is cleared, because
                        // HandleInitException needs it to decide on the routing screen and the
                        // retry.
                        var cancelled = jobViewModel.IsCancellationRequested;
                        jobViewModel = null;

                        // The handler may return a screen to push, and it tells whether to try
                        // again; the loop continues only while retry is true.
                        var (routing, retry) = await JobsController.HandleInitException(
                            ex,
                            cancelled,
                            recipe,
                            _viewModel,
                            _inputController,
                            _telemetryService,
                            _messageBoxService,
                            _activationService);

                        if (routing != null)
                        {
                            viewModels.Add(routing);
                        }

                        if (!retry)
                        {
                            break;
                        }
                    }
                }
            }

            try
            {
                // Clears whatever the router showed before and pushes the whole list at once, so
                // the last screen added becomes the visible one.
                _viewModel.Router.Edit().Clear().Push(viewModels).Execute();
            }
            catch (Exception ex)
            {
                await _messageBoxService.ShowException(ex);
            }
        }
        finally
        {
            // Runs even if startup throws, so the loading view or its pending timer never outlives
            // Start.
            loadingDispose.Dispose();
        }

        // With a prepared job, the update check is skipped entirely; without one, a launched
        // update that was not declined shuts the app down.
        if (jobViewModel != null)
        {
            try
            {
                await jobViewModel.RunAsync();
            }
            catch (Exception ex)
            {
                await _messageBoxService.ShowException(ex);
            }
        }
        else if (await CheckAndUpdateAsync(startViewModel))
        {
            _application.Shutdown();
        }

        // Started last and not awaited; it runs whether or not a job ran or an update was
        // launched.
        OfferCliLinkAsync().FireAndForget();
    }

    /// <summary>
    /// Applies only on Linux. Uses the APPIMAGE variable and the user's home folder to check the
    /// command-line link. A stale link is recreated without asking. A missing link triggers a
    /// single prompt, unless the settings show it was offered before.
    /// </summary>
    private async Task OfferCliLinkAsync()
    {
        if (!OperatingSystem.IsLinux())
        {
            return;
        }

        var appImage = Environment.GetEnvironmentVariable("APPIMAGE");
        var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);

        try
        {
            var state = LinuxCliLink.Check(appImage, home);

            if (state == LinuxCliLinkState.Stale)
            {
                LinuxCliLink.Create(appImage, home);
                return;
            }

            if (state != LinuxCliLinkState.Missing || _settingsService.Current.CliLinkOffered)
            {
                return;
            }

            // Only decides whether the message adds a hint about putting ~/.local/bin on PATH.
            var onPath = LinuxCliLink.OnPath(Environment.GetEnvironmentVariable("PATH"), home);

            var addButton = new MessageBoxButton("Add Command", true);

            var answer = await _messageBoxService.Show(
                AvaloniaUtils.GetWindow(),
                new MessageBoxViewModel
                {
                    Title = "Use Valbera From the Command Line?",
                    Message =
                        "Valbera can add the valberacli command to ~/.local/bin, " +
                        "so terminals, scripts and AI agents can convert files with it." +
                        (onPath ? "" : " Add ~/.local/bin to your PATH to use it from every shell."),
                    Buttons = new MessageBoxButtons
                    {
                        addButton,
                        new MessageBoxButton("Not Now", false)
                    }
                });

            // The offered flag is saved whatever the answer, so dismissing the box or choosing Not
            // Now also stops future prompts.
            _settingsService.Current.CliLinkOffered = true;
            _settingsService.Save();

            // Compared by reference because the dialog returns the clicked button instance; only
            // the Add Command instance creates the link.
            if (ReferenceEquals(answer, addButton))
            {
                LinuxCliLink.Create(appImage, home);
            }
        }
        catch (Exception e)
        {
            // Any failure from the link checks, the dialog or saving settings is reported and
            // otherwise ignored.
            ErrorReporter.Report(e).Submit();
        }
    }

    /// <summary>
    /// Returns true only when an update was found, launched, and not declined on the platform side;
    /// Start then shuts the application down. Every other path, including a failure, returns false
    /// and the app keeps running.
    /// </summary>
    private async Task<bool> CheckAndUpdateAsync(StartViewModel startViewModel)
    {
        try
        {
            var (shouldUpdate, remoteVersion) = await _updateService.ShouldUpdate();
            if (shouldUpdate)
            {
                await _updateService.DownloadAndRunUpdate(_platformService, this, _args.ArgsJoined, remoteVersion);
                return !_platformService.UpdateDeclined;
            }
        }
        catch (IOException e) when (e.IsDiskFull() || e is IncompleteDownloadException)
        {
            // Proceed without updating.
        }
        catch (Exception e)
        {
            ErrorReporter.Report(e).Submit();
        }

        return false;
    }

    /// <summary>
    /// Calls EnsureActivationAsync with false and swallows any exception, so Start's Task.WhenAll
    /// never fails because of activation.
    /// </summary>
    private async Task EnsureActivation()
    {
        try
        {
            await _activationService.EnsureActivationAsync(false);
        }
        catch (Exception _)
        {
            await Task.CompletedTask;
        }
    }

    /// <summary>
    /// Runs on the thread pool. Starts the agent only when it is not already running and at least
    /// one trigger folder or virtual printer exists.
    /// </summary>
    private Task SetupTriggerFoldersAsync() =>
        Task.Run(() =>
        {
            if (!_platformService.IsAgentRunning() &&
                (_triggerFolderManager.GetTriggerFolders().Any() ||
                 _virtualPrinterManager.GetPrinters().Any()))
            {
                _platformService.StartAgent();
            }
        });

    public void ShowPlans(string trigger)
    {
        // The paywall entry is recorded with the trigger before navigation, even when the push is
        // skipped by the IfNotStack<SubscriptionsViewModel> guard.
        PaywallTelemetry.Enter(trigger);

        _viewModel.Router.Edit().IfNotStack<SubscriptionsViewModel>()
            .Push(new SubscriptionsViewModel(_viewModel))
            .Execute();
    }

    /// <summary>
    /// Opens on the Account section unless a section is given, and returns the window so callers
    /// can work with it.
    /// </summary>
    public SettingsWindow ShowSettings(SettingsSection section = SettingsSection.Account)
    {
        return SettingsWindow.Show(AvaloniaUtils.GetWindow(), this, section);
    }

    public async Task CheckForUpdates()
    {
        if (_updateService.IsManaged)
        {
            await _messageBoxService.ShowInfo("Updates for Valbera are managed by your organisation.");
            return;
        }

        var latestAvailable = await _updateService.GetLatestVersion();
        var v = CoreUtils.GetApplicationVersion();
        var current = new Version(v.Major, v.Minor, v.Build);

        if (new Version(latestAvailable.Version.Major, latestAvailable.Version.Minor, latestAvailable.Version.Build) > current)
        {
            var message = $"A new version of Valbera is available{Environment.NewLine}Current version: {v}{Environment.NewLine}Available version: {latestAvailable.Version}{Environment.NewLine}Do you want install this version now?";

            var answer = await new MessageBoxBuilder(_messageBoxService)
                .Title("Install new version now?")
                .Message(message)
                .AddButton(MessageBoxButtons.YesNo)
                .Show();

            if (answer == MessageBoxButton.Yes)
            {
                // Unlike the startup path, this passes the main view model instead of this
                // controller and no program arguments.
                await _updateService.DownloadAndRunUpdate(_platformService, _viewModel, null, latestAvailable);
            }
        }
        else
        {
            var message = "You have the latest version of Valbera.";
            await _messageBoxService.ShowInfo(message);
        }
    }

    /// <summary>
    /// Tries the exit prompts in order and stops at the first one shown. Exit feedback comes first,
    /// then the rescue offer; the plans pitch runs only if neither was shown. Returns true when the
    /// pitch opens the plans screen, or when a major update is being launched; otherwise it returns
    /// false.
    /// </summary>
    public async Task<bool> OnShutdownRequested()
    {
        try
        {
            var feedbackRequested = await CheckForFeedbackOnExit();
            if (!feedbackRequested)
            {
                feedbackRequested = await ShowExitRescue();
            }
            if (!feedbackRequested)
            {
                if (await ShowExitPitch())
                {
                    ShowPlans("exit_pitch");
                    return true;
                }
            }
        }
        catch 
        {
        }

        return await CheckForUpdatesOnExitAsync();
    }

    /// <summary>
    /// Prompts only when auto-update is on, the latest version changes the major part, and updates
    /// are not suppressed by arguments. Answering No sets IsNeedInstallNewVersion instead; any
    /// exception returns false.
    /// </summary>
    private async Task<bool> CheckForUpdatesOnExitAsync()
    {
        try
        {
            if (!_updateService.IsAutoUpdateEnabled)
            {
                return false;
            }

            var latestAvailable = await _updateService.GetLatestVersion();

            if (latestAvailable.GetMajorPartUpdated() == EnmMajorPartUpdated.A && !_args.SuppressUpdate)
            {
                var answer = await _messageBoxService.ShowYesNo("A new major version of Valbera is available. Please select 'Yes' to install the new version immediately. Select 'No' to install the new version next time you start Valbera.", "Install new version of Valbera?");
                if (answer == MessageBoxButton.Yes)
                {
                    // Not awaited, so the method returns true right away while the download
                    // proceeds.
                    _updateService.DownloadAndRunUpdate(_platformService, _viewModel, _args.ArgsJoined, latestAvailable).FireAndForget();
                    return true;
                }

                _updateService.IsNeedInstallNewVersion = true;
            }
        }
        catch (Exception _)
        {
        }

        return false;
    }

    private async Task<bool> CheckForFeedbackOnExit(bool force = false)
    {
        // Because && binds tighter than ||, force alone is enough. Without force, the search or
        // editor screen must be showing, and the feedback setting must be on. The session must
        // also have at least one search and no executed skills.
        if (force || (_viewModel.Router.IsShowing<StartSearchViewModel>() || _viewModel.Router.IsShowing<RecipeEditorViewModel>())
            && _settingsService.Current.ShowExitFeedbackMessage && _sessionData.ExecutedSkills == 0 && _sessionData.ExecutedSearches > 0)
        {
            _telemetryService.TrackEvent("no_skills_in_session_shown", TelemetryCategory.App);

            var result = await new MessageBoxBuilder(_messageBoxService)
                .Title(Core.Properties.Resources.ApplicationName)
                .Message("It looks like you didn't find the skill you where searching for. Would you like to have one of our team members help you?")
                .AddButton(MessageBoxButtons.YesNo)
                .AddFooterButton(new MessageBoxFooterButton("Never ask again", _ =>
                    {
                        _settingsService.Current.ShowExitFeedbackMessage = false;
                        _settingsService.Save();
                    }))
                .Show();

            if (result == MessageBoxButton.Yes)
            {
                _platformService.OpenConcierge(PlatformServiceExtensions.ConciergeRequestType.FeedbackOnExit);
            }

            // Returns true whenever the dialog was shown, whatever the answer, so
            // OnShutdownRequested skips the rescue and pitch prompts.
            return true;
        }

        return false;
    }

    /// <summary>
    /// Shown at most once ever, for a session with a last command where skills ran but none
    /// succeeded. Returns true whenever it was shown, so the exit pitch is skipped.
    /// </summary>
    private async Task<bool> ShowExitRescue()
    {
        if (_settingsService.Current.HasShownExitRescue
            || string.IsNullOrEmpty(_sessionData.LastCommand)
            || _sessionData.ExecutedSkills == 0
            || _sessionData.SucceededSkills > 0)
        {
            return false;
        }

        // The flag is saved before the dialog opens, so the rescue is never shown twice, even if
        // the dialog fails.
        _settingsService.Current.HasShownExitRescue = true;
        _settingsService.Save();

        // Falls back to "(none)" when no run session id was recorded; the id is only used when the
        // user chooses to send the file.
        var sessionId = _sessionData.LastRunSessionId?.ToString() ?? "(none)";
        var rescue = new Dictionary<string, string>
        {
            ["last_command"] = _sessionData.LastCommand,
            ["executed_skills"] = _sessionData.ExecutedSkills.ToString(System.Globalization.CultureInfo.InvariantCulture),
        };
        _telemetryService.TrackEvent("exit_rescue_shown", TelemetryCategory.App, rescue);

        var includeFile = await ExitPitchExtension.ShowExitRescue(_messageBoxService, _sessionData.LastCommand);

        // The same dictionary gets the choice added and is sent again with the outcome event, so
        // both events carry the command and skill count.
        rescue["choice"] = includeFile ? "send_file" : "exit";
        _telemetryService.TrackEvent(includeFile ? "exit_rescue_send_file" : "exit_rescue_exit", TelemetryCategory.App, rescue);

        if (includeFile)
        {
            _platformService.OpenConcierge(
                PlatformServiceExtensions.ConciergeRequestType.Concierge,
                _sessionData.LastCommand,
                sessionId);
        }

        return true;
    }

    /// <summary>
    /// The counterpart of the rescue prompt: shown at most once, only to anonymous users, and only
    /// for a session with a last command and at least one successful skill. A missing activation
    /// counts as anonymous. Returns true only when the user chooses to register.
    /// </summary>
    private async Task<bool> ShowExitPitch()
    {
        if (_settingsService.Current.HasShownExitPitch)
        {
            return false;
        }

        var anonymous = _activationService.Current?.IsAnonymous ?? true;
        if (!anonymous || string.IsNullOrEmpty(_sessionData.LastCommand)
            || _sessionData.ExecutedSkills == 0 || _sessionData.SucceededSkills == 0)
        {
            return false;
        }

        int fileTypes = 0, skills = 0;
        Valbera.License.Client.ApiGetProductsResponse.Product? product = null;
        // Holds the busy state only during the product lookup. Any failure in the lookup,
        // including no product with that key, returns false without setting the shown flag.
        using (_viewModel.SetBusy())
        {
            try
            {
                var products = await _licenseService.GetSubscriptionProductsAsync();
                product = products.Products.FirstOrDefault(e => e.Key == "PERSONAL_1M_UNLIMITED");
                fileTypes = product.FileTypes;
                skills = product.Skills;
            }
            catch (Exception)
            {
                return false;
            }
        }
        // A product reporting zero file types or zero skills gives no pitch, and the flag stays
        // unset so it can be tried again next exit.
        if (fileTypes == 0 || skills == 0)
        {
            return false;
        }

        // The flag is set only once the pitch is certain to appear; from here on it is never shown
        // again.
        _settingsService.Current.HasShownExitPitch = true;
        _settingsService.Save();

        PaywallTelemetry.Enter("exit_pitch");

        var pitch = new Dictionary<string, string>
        {
            ["last_command"] = _sessionData.LastCommand,
            ["executed_skills"] = _sessionData.ExecutedSkills.ToString(System.Globalization.CultureInfo.InvariantCulture),
        };

        PaywallTelemetry.Track(_telemetryService, "exit_pitch_shown", product, null, pitch);

        var register = await ExitPitchExtension.ShowExitPitch(_messageBoxService, _sessionData.LastCommand, fileTypes, skills);

        pitch["choice"] = register ? "register" : "exit";
        PaywallTelemetry.Track(_telemetryService, register ? "exit_pitch_register" : "exit_pitch_exit", product, null, pitch);

        return register;
    }

    /// <summary>
    /// Returns a disposable that pops up the loading screen after <paramref name="delay"/> if the caller is still alive,
    /// then shows the loading screen until disposed.
    /// </summary>
    private IDisposable ShowLoadingAfter(TimeSpan delay)
    {
        // The serial disposable holds the loading view once the timer fires. If Start finishes
        // within the delay, disposing the timer cancels the scheduled action and no loading view
        // appears. If it fires later, disposing shown clears the view.
        var shown = new SerialDisposable();

        var timer = RxSchedulers.MainThreadScheduler.Schedule(
            delay,
            () => shown.Disposable = ShowLoading());

        return new CompositeDisposable(timer, shown);
    }

    /// <summary>
    /// Shows a full-screen loading view until the returned object is disposed.
    /// </summary>
    public IDisposable ShowLoading(string? label = null, IProgress<int>? progress = null, CancellationTokenSource? cts = null)
    {
        // The explicit cast means progress must be null or a Progress<int>; any other
        // IProgress<int> implementation throws here.
        var viewModel = new LoadingViewModel(label, (Progress<int>?)progress, cts);
        _viewModel.LoadingSubject.OnNext(viewModel);

        // Disposing pushes null, which clears whatever loading view is current, even if another
        // one was pushed after this one.
        return Disposable.Create(() => _viewModel.LoadingSubject.OnNext(null));
    }

}
