/*
 * Fills an About-window view model with the application version, company name, client key, current
 * activation id and installation path, and wires its close and open-source commands. The view
 * model creates the controller with itself and calls BindCommands, then BindInitial. Both services
 * come from the Splat locator except in design mode, where they stay null.
 */
using System;
using System.CodeDom.Compiler;
using System.Reactive.Disposables;
using Avalonia.Controls;
using Valbera.Core;
using Valbera.Core.Activations;
using Valbera.Platform;
using ReactiveUI;
using ReactiveUI.SourceGenerators;
using Valbera.Core.Properties;
using Valbera.Utils;
using Splat;

namespace Valbera.ViewModels.About;

public class AboutWindowController
{
    private readonly AboutWindowViewModel _viewModel;
    
    [Locate] private readonly IActivationService _activationService;
    [Locate] private readonly IPlatformService _platformService;

    /// <summary>
    /// Chains to the parameterless constructor so the services are resolved before the view model
    /// is stored.
    /// </summary>
    public AboutWindowController(AboutWindowViewModel viewModel) : this()
    {
        _viewModel = viewModel;
    }

    public AboutWindowController()
    {
        // BindInitial and the open-source command use these services, so they work only outside
        // design mode.
        if (!Design.IsDesignMode)
        {
            _activationService = Locator.Current.GetService<IActivationService>();
            _platformService = Locator.Current.GetService<IPlatformService>();
        }
    }

    public IDisposable BindInitial()
    {
        _viewModel.Version = CoreUtils.GetApplicationVersion().ToString();
        _viewModel.CompanyName = Resources.CompanyName;
        _viewModel.ClientKey = CoreUtils.ClientKey.Value;
        // Null when the activation service has no current activation.
        _viewModel.ActivationId = _activationService.Current?.ActivationId.ToString();
        _viewModel.InstallationPath = CoreUtils.GetInstallationPath();
        // Values are assigned once rather than subscribed, so there is nothing to release.
        return Disposable.Empty;
    }
    
    public void BindCommands()
    {
        // The body does nothing; subscribers to the command's results are notified on the
        // main-thread scheduler.
        _viewModel.CloseCommand = ReactiveCommand.Create(static () => { }, outputScheduler: RxSchedulers.MainThreadScheduler);
        _viewModel.ShowOpenSourceCommand = ReactiveCommand.Create(() =>
        {
            _platformService.OpenWebpage(Resources.OpenSourceUrl);
        });
    }
}
