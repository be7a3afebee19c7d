#nullable enable

using System.Reactive;
using Valbera.Core.Activations;
using Valbera.Theme.ReactiveUi.Routing;
using ReactiveUI;
using ReactiveUI.SourceGenerators;
using Splat;

namespace Valbera.ViewModels.Main.SelectPlanAndRegister;

/// <summary>
/// A view model for the validate control.
/// </summary>
public partial class ValidatePurchaseViewModel : ViewModelBase, IRoutingViewModel
{
    /// <summary>
    /// Resolves the activation service from the Splat locator; the value is handed on but the
    /// validate flow below never reads it.
    /// </summary>
    public ValidatePurchaseViewModel(IRoutingScreen hostScreen)
        : this(hostScreen, Locator.Current.GetService<IActivationService>())
    {
    }

    public ValidatePurchaseViewModel(IRoutingScreen hostScreen, IActivationService? activationService)
    {
        HostScreen = hostScreen;

        ValidateCommand = ReactiveCommand.CreateFromTask(async () =>
        {
            try
            {
                // A new controller per attempt, so no state carries over between validations.
                var controller = new RegistrationController();
                // Set before the await so the view can show progress; the finally clears it even
                // when validation throws.
                IsRegistering = true;
                // Only a true result moves on; a false result leaves the user on this page to
                // retry.
                if (await controller.Validate(this, LicenseKey))
                {
                    // Navigates forward rather than resetting, so Back from the completion page
                    // returns here.
                    HostScreen.Router.Navigate.Execute(new CompletedViewModel(HostScreen));
                }
            }
            finally
            {
                IsRegistering = false;
            }
        });

        BackCommand = ReactiveCommand.Create(() =>
        {
            HostScreen.Router.NavigateBack.Execute();
        });
    }

    public string UrlPathSegment { get; } = nameof(ValidatePurchaseViewModel);

    public IRoutingScreen HostScreen { get; }

    /// <summary>
    /// Gets or sets the license key.
    /// </summary>
    [Reactive]
    public partial string? LicenseKey { get; set; }

    /// <summary>
    /// Gets or sets a value indicating whether we are registering.
    /// </summary>
    [Reactive]
    public partial bool IsRegistering { get; set; }

    /// <summary>
    /// Gets or sets the validate command.
    /// </summary>
    [Reactive]
    public partial ReactiveCommand<Unit, Unit> ValidateCommand { get; set; }

    /// <summary>
    /// Gets or sets the back command.
    /// </summary>
    [Reactive]
    public partial ReactiveCommand<Unit, Unit> BackCommand { get; set; }
}
