/*
 * Drives the settings window by filling SettingsWindowViewModel with account data, platform
 * feature flags and settings, and by wiring all of its commands. The caller constructs it with the
 * view model and the main window controller. It then calls BindActivation, BindSettings and
 * BindCommands, and disposes the subscriptions the two Bind methods return. Activation changes
 * flow from the activation service through OnNextActivation into ApplyActivation and then into an
 * asynchronous credit balance request. The plan and billing paths hand off to the main
 * controller's plans screen and then execute CloseCommand, which BindCommands creates.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Reactive;
using System.Reactive.Concurrency;
using System.Reactive.Disposables;
using System.Reactive.Disposables.Fluent;
using System.Reactive.Linq;
using System.Reactive.Threading.Tasks;
using System.Threading.Tasks;
using Valbera.Core;
using Valbera.Platform;
using Valbera.Services;
using Valbera.ViewModels.Main;
using Valbera.Theme.Controls.MessageBox;
using Valbera.Core.Activations;
using Valbera.Core.Settings;
using Valbera.License.Client;
using Valbera.Utils;
using Valbera.Views.Agents;
using Valbera.Views.Settings;
using ReactiveUI;
using Splat;
using ILicenseService = Valbera.License.Client.ILicenseService;

namespace Valbera.ViewModels.Settings;

public class SettingsWindowController
{
    private readonly SettingsWindowViewModel _viewModel;
    private readonly MainWindowController _main;

    [Locate]
    private readonly IActivationService _activationService;

    [Locate]
    private readonly ILicenseService _licensesService;

    [Locate]
    private readonly IPlatformService _platformService;

    [Locate]
    private readonly IMessageBoxService _messageBoxService;

    [Locate]
    private readonly ISettingsService _settingsService;

    [Locate]
    private readonly IUpdateService _updateService;

    [Locate]
    private readonly ICloudConcentService _cloudConcentService;


    /// <summary>
    /// Chains to the parameterless constructor so the located services are in place before the view
    /// model and the main controller are stored.
    /// </summary>
    public SettingsWindowController(SettingsWindowViewModel viewModel, MainWindowController main) : this()
    {
        _viewModel = viewModel;
        _main = main;
    }

    /// <summary>
    /// "FREE" maps to Credits and "ANONYMOUS" maps to Anonymous. Any other key becomes Subscription
    /// when a renewal date exists, otherwise Product. For example, key "PRO" with no renewal date
    /// gives Product.
    /// </summary>
    public static SettingsAccountViewState ViewStateOf(string productKey, DateTime? renews)
    {
        return productKey switch
        {
            "FREE" => SettingsAccountViewState.Credits,
            "ANONYMOUS" => SettingsAccountViewState.Anonymous,
            _ => renews != null ? SettingsAccountViewState.Subscription : SettingsAccountViewState.Product
        };
    }

    /// <summary>
    /// Subscribes to activation changes on the main thread and applies the current activation at
    /// once. It then starts a verification whose result and errors are discarded. Disposing the
    /// returned composite ends both subscriptions.
    /// </summary>
    public IDisposable BindActivation()
    {
        var compositeDisposable = new CompositeDisposable();

        // The view stays in Loading if the current activation is null and no later activation
        // arrives, because OnNextActivation ignores null.
        _viewModel.ViewState = SettingsAccountViewState.Loading;

        _activationService.WhenCurrent
            .ObserveOn(RxSchedulers.MainThreadScheduler)
            .Subscribe(OnNextActivation)
            .DisposeWith(compositeDisposable);

        OnNextActivation(_activationService.Current);

        _activationService.VerifyAsync()
            .ToObservable()
            .Subscribe(_ => { }, _ => { })
            .DisposeWith(compositeDisposable);

        return compositeDisposable;
    }

    /// <summary>
    /// A null activation leaves every view field unchanged.
    /// </summary>
    private void OnNextActivation(Activation? activation)
    {
        if (activation == null)
        {
            return;
        }

        ApplyActivation(activation);

        // Credit balances arrive asynchronously and are applied on the main thread, after the
        // product fields have already been set. Errors are dropped, so the previous credit values
        // remain.
        _licensesService.GetCreditBalanceAsync(activation.ActivationId, default)
            .ToObservable()
            .ObserveOn(RxSchedulers.MainThreadScheduler)
            .Subscribe(x =>
            {
                // Currency id 1 fills the conversion credits and id 2 fills the consumption
                // credits; a currency missing from the response shows as 0.
                _viewModel.ConversionCredits = x.FirstOrDefault(e => e.CreditCurrencyId == 1)?.Credits ?? 0;
                _viewModel.ConsumptionCredits = x.FirstOrDefault(e => e.CreditCurrencyId == 2)?.Credits ?? 0;
            }, _ => { });
    }

    private void ApplyActivation(Activation activation)
    {
        _viewModel.CustomerName = activation.CustomerName;

        var product = activation.CurrentProduct;
        _viewModel.ProductName = product.Name;
        // A perpetual product shows "PERPETUAL" for both expiry and renewal. Otherwise each date
        // is formatted as yyyy-MM-dd, or left empty when null.
        _viewModel.ProductExpires = product.Perpetual ? "PERPETUAL" : product.Expires?.ToString("yyyy-MM-dd") ?? "";
        _viewModel.ProductRenews = product.Perpetual ? "PERPETUAL" : product.Renews?.ToString("yyyy-MM-dd") ?? "";

        _viewModel.ViewState = ViewStateOf(product.Key, product.Renews);
    }

    /// <summary>
    /// Reads the feature flags and settings into the view model once, then returns a subscription
    /// that saves later auto-update toggles.
    /// </summary>
    public IDisposable BindSettings()
    {
        _viewModel.HasHotkeys = _platformService.HasFeature(Feature.Hotkeys);
        _viewModel.HasTriggerFolders = _platformService.HasFeature(Feature.TriggerFolders);
        _viewModel.HasVirtualPrinters = _platformService.HasFeature(Feature.VirtualPrinters);
        _viewModel.HasCommandLineAliases = _platformService.HasFeature(Feature.CliAlias);

        _viewModel.IsUpdateManaged = _updateService.IsManaged;
        // When updates are managed, auto-update is shown as off whatever the stored setting says.
        _viewModel.AutoUpdate = !_viewModel.IsUpdateManaged && _settingsService.Current.ForceAutoUpdate;

        _viewModel.AllowCloudSkills = _settingsService.Current.HasConsentedForCloudSkills;

        return _viewModel.WhenAnyValue(e => e.AutoUpdate)
            .Skip(1)
            .Where(_ => !_viewModel.IsUpdateManaged)
            .Subscribe(on =>
            {
                _settingsService.Current.ForceAutoUpdate = on;
                _settingsService.Save();
            });
    }

    public void BindCommands()
    {
        // The command body is empty; the plan and billing paths execute it after handing off to
        // the main controller.
        _viewModel.CloseCommand = ReactiveCommand.Create(() => { }, null, RxSchedulers.MainThreadScheduler);

        // IsRegistering stays true for the whole attempt and is cleared in finally. Only
        // ApiException leads to the prompt offering to drop the activation; other exceptions are
        // not caught here.
        _viewModel.UnregisterCommand = ReactiveCommand.CreateFromTask(async () =>
        {
            try
            {
                _viewModel.IsRegistering = true;

                // The busy scope covers only the unregister call, so it has ended before the
                // failure dialog opens.
                using (_viewModel.SetBusy())
                {
                    await _activationService.UnregisterAsync();
                }
            }
            catch (ApiException e)
            {
                await _FailedToUnregister(e.Type.GetStringValue() + ":" + e.Message);
            }
            finally
            {
                _viewModel.IsRegistering = false;
            }
        });

        _viewModel.ShowSelectPlanAndRegisterCommand = ReactiveCommand.Create(() =>
        {
            _main.ShowPlans("settings");
            _viewModel.CloseCommand.Execute().Subscribe();
        });

        _viewModel.OpenBillingCommand = ReactiveCommand.CreateFromTask(OpenBilling);

        _viewModel.ManageComputersCommand = ReactiveCommand.Create(() =>
        {
            _platformService.OpenWebpage(Valbera.Core.Properties.Resources.ActivationsUrl);
        });

        // Each run creates a new controller, so the list is loaded fresh from the manager every
        // time the dialog opens.
        _viewModel.ManageHotkeysCommand = ReactiveCommand.CreateFromTask(() => new ManageHotkeysController().Show());

        _viewModel.ManageTriggerFoldersCommand =
            ReactiveCommand.CreateFromTask(() => new ManageTriggerFoldersController().Show());

        _viewModel.ManageVirtualPrintersCommand =
            ReactiveCommand.CreateFromTask(() => new ManageVirtualPrintersController().Show());

        _viewModel.ManageCommandLineAliasesCommand = ReactiveCommand.CreateFromTask(() =>
            new ManageCommandLineAliasController(nameof(SettingsWindowController)).Show());

        _viewModel.ManageAiAgentsCommand = ReactiveCommand.CreateFromTask(() =>
            AgentsWindow.ShowAsync());

        _viewModel.CheckForUpdatesCommand =
            ReactiveCommand.CreateFromTask(_main.CheckForUpdates);

        _viewModel.ToggleCloudSkillsCommand = ReactiveCommand.CreateFromTask(async () =>
        {
            if (_viewModel.AllowCloudSkills)
            {
                // Stores the consent answer back, so declining the prompt turns the option off
                // again.
                _viewModel.AllowCloudSkills = await _cloudConcentService.AskForCloudConsent(true, true);
            }
            else
            {
                // Withdrawal happens without a prompt.
                _cloudConcentService.WithdrawCloudConsent();
            }
        });

        _viewModel.ShowPrivacyPolicyCommand = ReactiveCommand.Create(() =>
        {
            _platformService.OpenWebpage(Core.Properties.Resources.PrivacyUrl);
        });
    }

    /// <summary>
    /// A missing or anonymous activation goes to the plans screen instead of billing. Otherwise the
    /// billing URL is fetched, any exception leaves it null, and a null or empty URL produces a
    /// warning.
    /// </summary>
    private async Task OpenBilling()
    {
        string? url = null;
        using (_viewModel.SetBusy())
        {
            var activation = _activationService.Current;
            if (activation == null || activation.IsAnonymous)
            {
                // Returns from inside the using block, so the busy scope is disposed before the
                // plans screen takes over.
                _main.ShowPlans("billing");
                _viewModel.CloseCommand.Execute().Subscribe();
                return;
            }

            try
            {
                url = await _licensesService.GetBillingUrlAsync(activation.ActivationId);
            }
            catch (Exception)
            {
            }
        }

        // Checked after the busy scope has ended, so the warning is not shown while the view is
        // still busy.
        if (string.IsNullOrEmpty(url))
        {
            await _messageBoxService.ShowWarning("Unable to find any previous purchase or subscription for this account.");
            return;
        }

        _platformService.OpenWebpage(url);
    }

    private async Task _FailedToUnregister(string error)
    {
        // The error text sits between blank lines above the question.
        var msg = $"Failed to unregister.{Environment.NewLine}{Environment.NewLine}{error}{Environment.NewLine}{Environment.NewLine}Remove activation anyway?";
        // Only a Yes answer resets the activation; any other answer keeps it.
        if (await _messageBoxService.ShowYesNo(msg) == MessageBoxButton.Yes)
        {
            _activationService.ResetActivation();
        }
    }

    #region Design

    /// <summary>
    /// Outside design mode each service is resolved from the Splat locator; in design mode the
    /// fields stay null.
    /// </summary>
    public SettingsWindowController()
    {
        if (Avalonia.Controls.Design.IsDesignMode)
        {
        }
        else
        {
            _activationService = Locator.Current.GetService<IActivationService>();
            _licensesService = Locator.Current.GetService<ILicenseService>();
            _platformService = Locator.Current.GetService<IPlatformService>();
            _messageBoxService = Locator.Current.GetService<IMessageBoxService>();
            _settingsService = Locator.Current.GetService<ISettingsService>();
            _updateService = Locator.Current.GetService<IUpdateService>();
            _cloudConcentService = Locator.Current.GetService<ICloudConcentService>();
        }
    }

    #endregion
}
