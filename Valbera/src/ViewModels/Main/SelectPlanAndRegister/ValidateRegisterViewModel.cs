#nullable enable

using System.Reactive;
using Valbera.Core.Activations;
using Valbera.Theme.ReactiveUi.Routing;
using ReactiveUI;
using ReactiveUI.SourceGenerators;
using Splat;

namespace Valbera.ViewModels.Main.SelectPlanAndRegister;

/// <summary>
/// A view model for the validate register control.
/// </summary>
public partial class ValidateRegisterViewModel : ViewModelBase, IRoutingViewModel
{
    /// <summary>
    /// Resolves the activation service from the Splat locator; the email is stored for display.
    /// </summary>
    public ValidateRegisterViewModel(IRoutingScreen hostScreen, string email)
        : this(hostScreen, email, Locator.Current.GetService<IActivationService>())
    {
    }

    public ValidateRegisterViewModel(IRoutingScreen hostScreen, string email, IActivationService? activationService)
    {
        HostScreen = hostScreen;
        Email = email;

        BackCommand = ReactiveCommand.Create(() =>
        {
            HostScreen.Router.NavigateBack.Execute();
        });

        ResendCommand = ReactiveCommand.Create(() =>
        {
            // Resend is pushed on the router, so going back from it returns to this page.
            HostScreen.Router.Navigate.Execute(new ResendViewModel(HostScreen));
        });

        // Same flow as the purchase screen: the flag is raised before the await and always cleared
        // in finally.
        ValidateCommand = ReactiveCommand.CreateFromTask(async () =>
        {
            try
            {
                var controller = new RegistrationController();
                IsRegistering = true;
                // Only a true result navigates to the completion page; on false the user stays
                // here and can resend or retry.
                if (await controller.Validate(this, LicenseKey))
                {
                    HostScreen.Router.Navigate.Execute(new CompletedViewModel(HostScreen));
                }
            }
            finally
            {
                IsRegistering = false;
            }
        });
    }

    public string UrlPathSegment { get; } = nameof(ValidateRegisterViewModel);

    public IRoutingScreen HostScreen { get; }

    /// <summary>
    /// Gets or sets the license key.
    /// </summary>
    [Reactive]
    public partial string? LicenseKey { get; set; }

    /// <summary>
    /// Gets or sets the email.
    /// </summary>
    [Reactive]
    public partial string? Email { get; set; }

    /// <summary>
    /// Gets or sets a value indicating whether we are registering.
    /// </summary>
    [Reactive]
    public partial bool IsRegistering { get; set; }

    /// <summary>
    /// Gets or sets the resend command.
    /// </summary>
    [Reactive]
    public partial ReactiveCommand<Unit, Unit> ResendCommand { get; set; }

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
