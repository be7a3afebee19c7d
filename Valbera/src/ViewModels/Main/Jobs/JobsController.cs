/*
 * Runs one recipe on the jobs screen. The JobsViewModel passed to the constructor is bound to a
 * RecipeExecutor, which a factory builds with a callback that makes a JobsRunner for each
 * solution. The expected order is: construct, then CreateCommands, then InitAsync, then RunAsync.
 * InitAsync stores the recipe and file inputs and creates the CancellationTokenSource that
 * executor initialization, RunAsync, OnAbort and IsCancellationRequested all share. OnFinished
 * acts at most once, refreshing the banner, opening outputs and possibly shutting down. The static
 * HandleInitException turns an initialization failure into dialogs, telemetry and a tuple that
 * says where to navigate next.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using Valbera.Core;
using Valbera.Core.Activations;
using Valbera.Core.Banner;
using Valbera.Core.Exceptions;
using Valbera.Core.Plugins;
using Valbera.Core.Recipes;
using Valbera.Core.Settings;
using Valbera.Core.Telemetry;
using Valbera.Integration;
using Valbera.Integration.Exceptions;
using Valbera.Integration.Utils;
using Valbera.License.Client;
using Valbera.Platform;
using Valbera.Services;
using Valbera.Theme;
using Valbera.Theme.Controls.MessageBox;
using Valbera.Theme.Utils;
using Valbera.Theme.ReactiveUi.Routing;
using Valbera.Utils;
using Valbera.ViewModels.Banners;
using Valbera.ViewModels.Input;
using Valbera.ViewModels.Main.Search;
using Valbera.ViewModels.Main.Start;
using Valbera.ViewModels.Main.SelectPlanAndRegister;
using Valbera.ViewModels.Menu;
using Valbera.ViewModels.Viewer;
using Valbera.Viewer;
using Valbera.Views.Viewer;
using ReactiveUI;
using Splat;

namespace Valbera.ViewModels.Main.Jobs;

public class JobsController {
    /// <summary>
    /// These [Locate] fields are filled by the parameterless constructor from Splat's Locator. In
    /// design mode they stay null, so any member that uses them will fail there.
    /// </summary>
    [Locate] private readonly ProgramArgs _args = default!;
    [Locate] private readonly SessionData _sessionData = default!;
    [Locate] private readonly IPlatformService _platformService = default!;
    [Locate] private readonly InputController _inputController = default!;
    [Locate] private readonly IMessageBoxService _messageBoxService = default!;
    [Locate] private readonly IApplication _application = default!;
    [Locate] private readonly RecipeExecutorFactory _recipeExecutorFactory = default!;
    [Locate] private readonly ILicenseService _licenseService = default!;
    [Locate] private readonly IShowLoading _showLoading = default!;
    [Locate] private readonly ICloudConcentService _cloudConcentService = default!;

    private readonly JobsViewModel _viewModel;
    private AutomationController? _automationController;
    private readonly BannerController _bannerController;
    private readonly RecipeExecutor _recipeExecutor;
    private CancellationTokenSource? _cancellationTokenSource;
    private Recipe? _recipe;
    private FileInput[]? _fileInputs;
    private int _finished;
    private bool _isShowRun;

    public JobsController() {
        // The previewer skips service resolution and leaves every located field null.
        if (!Design.IsDesignMode) {
            _args = Locator.Current.GetService<ProgramArgs>()!;
            _sessionData = Locator.Current.GetService<SessionData>()!;
            _platformService = Locator.Current.GetService<IPlatformService>()!;
            _inputController = Locator.Current.GetService<InputController>()!;
            _messageBoxService = Locator.Current.GetService<IMessageBoxService>()!;
            _application = Locator.Current.GetService<IApplication>()!;
            _recipeExecutorFactory = Locator.Current.GetService<RecipeExecutorFactory>()!;
            _licenseService = Locator.Current.GetService<ILicenseService>()!;
            _showLoading = Locator.Current.GetService<IShowLoading>()!;
            _cloudConcentService = Locator.Current.GetService<ICloudConcentService>()!;
        }
    }

    /// <summary>
    /// Chaining to this() resolves the services first. CreateJobExecutor needs
    /// _recipeExecutorFactory, and the BannerController needs _viewModel, which is why these
    /// assignments come in this order.
    /// </summary>
    public JobsController(JobsViewModel viewModel) : this() {
        _viewModel = viewModel;
        _bannerController = new BannerController(BannerArea.Jobs, _viewModel.HostScreen);
        _recipeExecutor = CreateJobExecutor(_viewModel);
    }

    private RecipeExecutor CreateJobExecutor(JobsViewModel viewModel) {
        // Each solution the executor produces gets a JobsRunner tied to this view model and the
        // plugin logger, so job progress appears on this screen.
        return _recipeExecutorFactory.CreateRecipeExecutor(
            solution => new JobsRunner(viewModel, solution, RecipeExecutorFactory.GetPluginLogger()),
            _licenseService, _cloudConcentService, _showLoading, false);
    }

    /// <summary>
    /// Needs InitAsync to have run, because _fileInputs and _recipe are dereferenced unchecked. Any
    /// exception, including one from that, is swallowed, so a failed banner refresh leaves the old
    /// banner and never reaches the user. A recipe id is passed only for simple recipes; otherwise
    /// null. The isAnyRemote flag is true as soon as one job is in the Sent state.
    /// </summary>
    private async Task RefreshBanner() {
        try {
            bool isAnyRemote = _viewModel.Jobs.Any(e => e.State == JobStates.Sent);
            string fileTypeId = _fileInputs!.GetPrimaryFileTypeId()!;
            string? recipeId = null;
            if (_recipe!.IsSimple()) {
                recipeId = _recipeExecutor.FullId;
            }

            _viewModel.Banner = await _bannerController.RefreshAsync(recipeId, fileTypeId, _recipeExecutor.SessionId, isAnyRemote);
        }
        catch (Exception) {
        }
    }

    public void CreateCommands() {
        // Navigation back happens only when OnAbort returns true, so cancelling the credit warning
        // keeps the user on this screen.
        _viewModel.BackCommand = ReactiveCommand.CreateFromTask(async () => {
            if (await OnAbort()) {
                _viewModel.HostScreen.Router.NavigateBack.Execute();
            }
        });

        _viewModel.ResetCommand = ReactiveCommand.CreateFromTask<object?>(OnReset);
        _viewModel.AbortCommand = ReactiveCommand.CreateFromTask(() => OnAbort());
        // _automationController is created in InitAsync. If this command runs before InitAsync, it
        // throws on the null controller.
        _viewModel.AutomateMenuCommand = ReactiveCommand.Create<Control>(control => _automationController!.OnAutomateMenu(control));
        _viewModel.ShowJobErrorCommand = ReactiveCommand.CreateFromTask<JobViewModel>(OnShowJobError);
        _viewModel.ShowNotEnoughCreditsCommand = ReactiveCommand.Create<JobViewModel>(OnShowNotEnoughCredits);
        _viewModel.DebugMenuCommand = ReactiveCommand.Create<Control>(OnDebugMenu);
        _viewModel.ShowFileCommand = ReactiveCommand.Create<JobFileViewModel>(OnShowFile);
        _viewModel.ShowInputFileCommand = ReactiveCommand.Create<JobFileViewModel>(OnShowInputFile);
    }

    private void OnShowFile(JobFileViewModel file) {
        // The playlist is every job's output files concatenated in job Order, so the viewer can
        // step through all outputs starting at the clicked one.
        Show(file, _viewModel.Jobs.OrderBy(e => e.Order).SelectMany(e => e.OutputFileSource.Items));
    }

    private void OnShowInputFile(JobFileViewModel file) {
        // Several jobs can share an input file. DistinctBy on FullName keeps the first occurrence,
        // so each path appears once. Jobs whose InputFiles is null add nothing.
        Show(file, _viewModel.Jobs.OrderBy(e => e.Order).SelectMany(e => e.InputFiles ?? Enumerable.Empty<JobFileViewModel>()).DistinctBy(e => e.FullName));
    }

    private static void Show(JobFileViewModel? file, IEnumerable<JobFileViewModel> playlist) {
        // If the clicked file no longer exists, nothing opens. The rest of the playlist is
        // filtered to items that can be shown and still exist on disk, and the viewer opens
        // positioned at the clicked file's path.
        if (file == null || !file.FileInfo.Exists) {
            return;
        }
        
        var viewerItems = playlist.Where(e => e.CanShow && File.Exists(e.FullName)).Select(ViewerItemViewModel.For).ToList();
        ViewerWindow.Show(AvaloniaUtils.GetWindow()!, viewerItems, file.FullName);
    }

    private void ShowOutputs() {
        // Finds the first showable output that still exists, in job order, and opens it with all
        // outputs as the playlist. If none qualifies, nothing opens.
        var file = _viewModel.Jobs.OrderBy(e => e.Order).SelectMany(e => e.OutputFileSource.Items).FirstOrDefault(e => e.CanShow && e.FileInfo.Exists);
        if (file != null) {
            OnShowFile(file);
        }
    }

    private void OnShowNotEnoughCredits(JobViewModel job) {
        _viewModel.HostScreen.Router.Edit().Push(new SubscriptionsViewModel(_viewModel.HostScreen, ReasonsForShowingPlans.NotEnoughConversionCredits, false)).Execute();
    }

    private void OnDebugMenu(Control sender) {
        // The debug menu appears only when the blueprint has an XML body. Its single item writes
        // that XML to a temporary path ending in .xml and asks the platform service to open it.
        if (!string.IsNullOrEmpty(_recipeExecutor.Blueprint.XmlBody)) {
            MenuFlyout menu = new MenuFlyout();
            menu.ItemsSource = new MenuItemViewModel[] {
                new("Blueprint", _ => {
                    string tempFile = Path.GetTempFileName() + ".xml";
                    File.WriteAllText(tempFile, _recipeExecutor.Blueprint.XmlBody);
                    _platformService.OpenFile(tempFile);
                })
            };
            menu.Placement = PlacementMode.Bottom;
            menu.ShowAt(sender);
        }
    }

    private async Task OnShowJobError(JobViewModel job) {
        Exception? ex = job.Exception;
        // An unsaved output gets only a warning with the exception's message, without the disk,
        // file-access or concierge handling below.
        if (ex is OutputNotSavedException) {
            await _messageBoxService.ShowWarning(ex.Message);
        }
        else {
            string? filePath = null;
            string? details = null;
            if (ex is SkillException skillException) {
                filePath = skillException.FilePath;
                details = skillException.Details;
            }
            
            // A SkillException can supply the path. Otherwise the first current input's original
            // path is used, and if there are no inputs, filePath stays null.
            if (filePath == null) {
                var firstInput = _inputController.InputSource.Items.FirstOrDefault();
                if (firstInput != null) {
                    filePath = firstInput.OriginalPath;
                }
            }
            
            // The disk-full dialog is tried first, then the file-access dialog. If either handles
            // the exception, the method stops there. Only unhandled errors reach the concierge
            // dialog.
            bool handled = await _messageBoxService.TryShowDiskFull(ex);
            if (!handled) {
                handled = await _messageBoxService.TryShowFileAccessError(ex, "run this skill", filePath);
            }
            if (handled) {
                return;
            }

            // When the job has no exception, a new Exception is built from FailedMessage, or from
            // "Unknown error." if that is null too. Otherwise the innermost exception is passed.
            await _messageBoxService.ShowConciergeOnSkillException(ex?.GetInnerMostException() ?? new Exception(job.FailedMessage ?? "Unknown error."), filePath, job.SessionId, _recipe!.Name, details);
        }
    }
    
    /// <summary>
    /// Returns false before InitAsync, because the source is still null.
    /// </summary>
    public bool IsCancellationRequested => _cancellationTokenSource?.IsCancellationRequested ?? false;
    
    /// <summary>
    /// The prompt appears only when checkCredits is true, the jobs are not finished, and the
    /// executor's cost lists currency id 2 with a positive MinCredits sum. Choosing Cancel returns
    /// false and leaves the run going. Every other path cancels the shared token, if it exists, and
    /// returns true.
    /// </summary>
    public async Task<bool> OnAbort(bool checkCredits = true) {
        if (checkCredits && !_viewModel.IsJobsFinished) {
            ApiGetSolutionCostResponse cost = _recipeExecutor.Cost;
            if (cost != null && cost.CurrencyCosts != null) {
                // Sum over int? skips null values and yields 0 when nothing matches. For example,
                // entries with MinCredits 3 and null for currency 2 give 3, which triggers the
                // prompt; no matching entries give 0, which skips it.
                int? creditCosts = _recipeExecutor.Cost.CurrencyCosts.Where(e => e.CreditCurrencyId == 2).Sum(e => e.MinCredits);
                if (creditCosts > 0 && await _messageBoxService.ShowOkCancel("Are you sure that you want to Abort? Cloud credits are not refunded.") == MessageBoxButton.Cancel) {
                    return false;
                }
            }
        }

        _cancellationTokenSource?.Cancel();
         
        return true;
    }

    public void OnFinished() {
        // Interlocked.Exchange lets only the first caller through, even when calls overlap.
        // _finished is never reset, so later calls return at once.
        if (Interlocked.Exchange(ref _finished, 1) == 1) {
            return;
        }

        // The banner refresh is not awaited. Showing outputs and shutting down go ahead at once,
        // so with ExitWhenFinished the application may shut down before the refresh completes.
        RefreshBanner().FireAndForget();
            
        // _isShowRun is set in InitAsync from the executor's solution.
        if (_isShowRun) {
            ShowOutputs();
        }
            
        if (_args.ExitWhenFinished) {
            _application.Shutdown();
        }
    }

    /// <summary>
    /// Clears all inputs, then loads any string array passed as the command parameter. If inputs
    /// remain, the stack pops back to StartViewModel and pushes the search screen. If not, the
    /// stack is cleared and a fresh StartViewModel is pushed.
    /// </summary>
    private async Task OnReset(object? args) {
        _inputController.Clear();

        if (args is string[] inputs) {
            await _inputController.ProcessInputs(inputs, InputEvent.Other, false);
        }

        if (_inputController.InputCount > 0) {
            _viewModel.HostScreen.Router.Edit().PopTo<StartViewModel>().Push(new StartSearchViewModel(_viewModel.HostScreen)).Execute();
        }
        else {
            _viewModel.HostScreen.Router.Edit().Clear().Push(new StartViewModel(_viewModel.HostScreen)).Execute();
        }
    }
    
    /// <summary>
    /// The checks run in order and the first match decides the result. fallback is a view model for
    /// the caller to navigate to, and navigateToInputs asks it to return to the inputs. Most
    /// branches return (null, false) after showing a dialog.
    /// </summary>
    public static async Task<(IRoutingViewModel? fallback, bool navigateToInputs)> HandleInitException(
        Exception ex, bool cancelledByUser, Recipe recipe, IRoutingScreen screen,
        InputController inputController, ITelemetryService telemetryService, IMessageBoxService messageBoxService,
        IActivationService activationService) {
        // A cancellation the user asked for ends quietly. An OperationCanceledException without
        // cancelledByUser falls through to the later checks.
        if (ex is OperationCanceledException && cancelledByUser) {
            return (fallback: null, navigateToInputs: false);
        }
        if (ex.IsTransientNetworkError()) {
            bool retry = await messageBoxService.ShowNetworkError(ex);
            // The user's retry choice in the network dialog becomes navigateToInputs.
            return (fallback: null, navigateToInputs: retry);
        }
        if (await messageBoxService.TryShowDiskFull(ex)) {
            return (fallback: null, navigateToInputs: false);
        }
        if (await messageBoxService.TryShowFileAccessError(ex, "prepare this skill")) {
            return (fallback: null, navigateToInputs: false);
        }
        if (ex is PluginDependencyResolverException prde) {
            await messageBoxService.ShowError(prde.Message);
            return (fallback: null, navigateToInputs: false);
        }
        if (ex is NotAllowedToConvertMoreThanOneException mex) {
            telemetryService.TrackEvent("blocked", TelemetryCategory.Commercial, new Dictionary<string, string> {
                ["reason"] = "more_than_one_not_allowed",
                ["kind"] = "commercial"
            });
            PaywallTelemetry.Enter("more_than_one_not_allowed");
            var failedInput = inputController.InputSource.Items.FirstOrDefault();
            // With no inputs there is nothing to name in the dialog, so the method returns without
            // showing it.
            if (failedInput == null) {
                return (fallback: null, navigateToInputs: false);
            }
            bool keepFirst = await messageBoxService.ShowNotAllowedToConvertMoreThanOne(failedInput.Label, mex.Verb);
            // Keeping the first input removes all the others and sends the user back to the
            // inputs. Declining opens the plans screen instead.
            if (keepFirst) {
                PaywallTelemetry.Track(telemetryService, "convert_first_selected");
                inputController.RemoveAllExceptFirst();
                return (fallback: null, navigateToInputs: true);
            }
            PaywallTelemetry.Track(telemetryService, "show_plans_selected");
            return (fallback: new SubscriptionsViewModel(screen, ReasonsForShowingPlans.NotAllowedToConvertMoreThanOne, true), navigateToInputs: false);
        }

        if (ex is UnlimitedSkillJobCreditLimitException) {
            telemetryService.TrackEvent("blocked", TelemetryCategory.Commercial, new Dictionary<string, string> {
                ["reason"] = "unlimited_skill_credit_limit",
                ["kind"] = "commercial"
            });
            return (fallback: new SubscriptionsViewModel(screen, ReasonsForShowingPlans.UnlimitedSkillJobCreditLimit, true), navigateToInputs: false);
        }

        if (ex is SubscriptionRequiredException) {
            telemetryService.TrackEvent("blocked", TelemetryCategory.Commercial, new Dictionary<string, string> {
                ["reason"] = "subscription_required",
                ["kind"] = "commercial"
            });
            return (fallback: new SubscriptionsViewModel(screen, ReasonsForShowingPlans.SubscriptionRequired, true), navigateToInputs: false);
        }

        if (ex is NotEnoughCreditsException nece) {
            telemetryService.TrackEvent("blocked", TelemetryCategory.Commercial, new Dictionary<string, string> {
                ["reason"] = "not_enough_credits",
                ["kind"] = "commercial"
            });
            // Subscribers short of cloud credits go to the credits purchase; everyone else to the plans.
            if (nece.Cost.CreditCurrencyId == 2 && activationService.IsSubscriber) {
                PaywallTelemetry.Enter("not_enough_cloud_credits");
                return (fallback: new CreditsViewModel(screen, null, null, nece.Cost), navigateToInputs: false);
            }
            // Subscribers short of currency 2 credits were handled above. Every other case chooses
            // a plan reason by currency.
            var reason = nece.Cost.CreditCurrencyId == 2
                ? ReasonsForShowingPlans.NotEnoughRemoteProcessingCredits
                : ReasonsForShowingPlans.NotEnoughConversionCredits;
            return (fallback: new SubscriptionsViewModel(screen, reason, true), navigateToInputs: false);
        }

        if (ex is ConsumptionUnitException ceve) {
            ErrorReporter.Report(ceve).Submit();
            // The concierge dialog gets an empty Guid as the session id, along with the
            // exception's file path and details.
            await messageBoxService.ShowConciergeOnSkillException(ceve, ceve.File?.FullName, Guid.Empty, recipe.Name, ceve.Details);
            return (fallback: null, navigateToInputs: false);
        }

        // This exception ends initialization with no dialog, report or navigation.
        if (ex is CloudConcentException) {
            return (fallback: null, navigateToInputs: false);
        }

        if (ex is FileValidationException fvex) {
            await new MessageBoxBuilder(messageBoxService)
                .Message(fvex.Message)
                .AddButton(MessageBoxButtons.Ok)
                .AddFooterButton(new MessageBoxFooterButton("Remove Files From Recipe", async _ => {
                    // The footer button resolves the content paths of all invalid inputs
                    // concurrently and then removes them from the input controller. The method
                    // itself returns once the message box closes.
                    var invalidPaths = await Task.WhenAll(fvex.InvalidInputs.Select(e => e.GetContentPathAsync()));
                    inputController.Remove(invalidPaths);
                }, isDefault: true))
                .Icon(new AlertIcon())
                .Show();
            return (fallback: null, navigateToInputs: false);
        }

        if (ex is ValidationException vex) {
            await messageBoxService.ShowError(vex.Message);
            return (fallback: null, navigateToInputs: false);
        }

        if (ex is BlueprintException be) {
            await messageBoxService.ShowNoAlternatives(be, recipe.Command);
            be.ReportOrTrack(telemetryService);
            return (fallback: null, navigateToInputs: false);
        }

        if (ex is PluginDependencyException pde) {
            await messageBoxService.ShowInvalidPlatform(recipe.Command);
            ErrorReporter.Report(pde).Submit();
            return (fallback: null, navigateToInputs: false);
        }

        // Anything not matched above is reported together with the recipe and the input file type
        // ids, and the user sees a generic license-server message.
        ErrorReporter.Report(ex)
            .With(recipe, "recipe")
            .With(inputController.InputFileTypeIds, "inputFileTypeIds")
            .Submit();
        await messageBoxService.ShowError("Failed to initiate skill session with our license server. Please try again.");
        return (fallback: null, navigateToInputs: false);
    }
    
    /// <summary>
    /// Can be called again: each call replaces the recipe, the inputs and the
    /// CancellationTokenSource. FullId and _isShowRun are read only after the executor's InitAsync,
    /// because both come from its initialized state.
    /// </summary>
    public async Task InitAsync(Recipe recipe, IInputViewModel[] inputs) {
        _recipe = recipe;
        _fileInputs = inputs.ToFileInputs();
        _cancellationTokenSource = new CancellationTokenSource();
        _automationController = new AutomationController(_recipe, _viewModel);
        _viewModel.RecipeName = _recipe.Name.ToTitleCase();
        await _recipeExecutor.InitAsync(recipe, _fileInputs, _cancellationTokenSource);
        _viewModel.RecipeId = _recipeExecutor.FullId;
        _isShowRun = ShowFolder.IsShowRun(_recipeExecutor.Solution);
    }

    /// <summary>
    /// Needs InitAsync first, because the token source is dereferenced unchecked. The
    /// executed-skills counter goes up before the run. A successful run is recorded with a flag
    /// that is true when any job result is Sent or Unknown.
    /// </summary>
    public async Task RunAsync() {
        try {
            _sessionData.IncrExecutedSkills();
            await _recipeExecutor.RunAsync(_cancellationTokenSource!.Token);
            _sessionData.RecordRunResult(_recipeExecutor.SessionId, _recipeExecutor.Runner.JobResults.Any(e => e.State is JobStates.Sent or JobStates.Unknown));
        }
        catch (OperationCanceledException) {
        }
        catch (LockedFileException ex) {
            // A cancelled run and a locked file both return without recording a run result. The
            // locked file only shows a warning.
            await _messageBoxService.ShowWarning($"Couldn't read {ex.File?.FullName ?? "file"} because it's locked by another application.");
        }
        catch (Exception ex) {
            // Any other failure is recorded as a run without that flag. After the disk-full and
            // file-access dialogs are tried, an unhandled error is reported, shown, and followed
            // by navigation back.
            _sessionData.RecordRunResult(_recipeExecutor.SessionId, false);
            bool handled = await _messageBoxService.TryShowDiskFull(ex);
            if (!handled) {
                handled = await _messageBoxService.TryShowFileAccessError(ex, "run this skill");
            }
            if (handled) {
                return;
            }
            ErrorReporter.Report(ex).Submit();
            await _messageBoxService.ShowException(ex);
            _viewModel.HostScreen.Router.NavigateBack.Execute();
        }
    }
}
