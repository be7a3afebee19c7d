/*
 * Attaches an email address to the current activation. RegisterCommand normalizes the entry and
 * rejects bad input with a warning. It then logs email_updated and sends the address through the
 * license service inside a SetBusy scope. On success it reports a banner conversion when
 * BannerViewId is set and pops this view off the router stack. Failures become warning dialogs
 * through _Failed, and IsRegistering brackets the attempt.
 */
using System;
using System.CodeDom.Compiler;
using System.Diagnostics.CodeAnalysis;
using System.Reactive;
using System.Reactive.Disposables.Fluent;
using System.Reactive.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Valbera.Core.Activations;
using Valbera.Core.Banner;
using Valbera.Core.Telemetry;
using Valbera.License.Client;
using Valbera.Theme.Controls.MessageBox;
using Valbera.Theme.ReactiveUi.Routing;
using ReactiveUI;
using ReactiveUI.SourceGenerators;
using Valbera.Utils;
using Valbera.Services;

namespace Valbera.ViewModels.Main.SelectPlanAndRegister;

public partial class RegisterEmailViewModel : ViewModelBase, IRoutingViewModel
{
    [Locate]
    private readonly IActivationService _activationService;

    [Locate]
    private readonly ILicenseService _licenseService;

    [Locate]
    private readonly ITelemetryService _telemetryService;

    [Locate]
    private readonly IMessageBoxService _messageBoxService;
    
    [Locate]
    private readonly IBannerService _bannerService;

    /// <summary>
    /// Outside design mode, the located services come from the Splat locator; the other
    /// constructors chain here first.
    /// </summary>
    private RegisterEmailViewModel()
    {
        if (Avalonia.Controls.Design.IsDesignMode) return;

        _activationService = Splat.Locator.Current.GetService<IActivationService>()!;
        _licenseService = Splat.Locator.Current.GetService<ILicenseService>()!;
        _telemetryService = Splat.Locator.Current.GetService<ITelemetryService>()!;
        _messageBoxService = Splat.Locator.Current.GetService<IMessageBoxService>()!;
        _bannerService = Splat.Locator.Current.GetService<IBannerService>()!;
    }

    /// <summary>
    /// Set by the caller after construction; when null, no banner conversion is reported.
    /// </summary>
    public Guid? BannerViewId { get; set; }

    public RegisterEmailViewModel(IRoutingScreen hostScreen) : this()
    {
        HostScreen = hostScreen;

        BackCommand = ReactiveCommand.Create(() => { HostScreen.Router.NavigateBack.Execute(); });

        RegisterCommand = ReactiveCommand.CreateFromTask(async () =>
        {
            // The outer try exists so IsRegistering is reset on every exit, including the early
            // return for invalid input.
            try
            {
                // Trimming and lower-casing first means surrounding spaces or capitals don't fail
                // validation; null or blank input ends up in the warning branch.
                var email = Email?.Trim().ToLower();
                if (string.IsNullOrEmpty(email) || !Validators.ValidateEmail(email))
                {
                    await _messageBoxService.ShowWarning("Please enter a valid email.");
                    return;
                }

                _telemetryService.TrackEvent("email_updated", TelemetryCategory.General);

                // Set only after validation passes, so the warning path never shows the
                // registering state.
                IsRegistering = true;

                try
                {
                    using (SetBusy())
                    {
                        // CurrentId must already hold a value here. The using block disposes the
                        // SetBusy scope even when the request throws, before the catch blocks show
                        // any dialog.
                        await _licenseService.RegisterEmailAsync(_activationService.CurrentId!.Value, Email);
                        if (BannerViewId.HasValue) _bannerService.ConvertedAsync(BannerViewId.Value).FireAndForget();
                        // Pops this view rather than pushing a new one, so the user returns to the
                        // screen that opened it.
                        HostScreen.Router.Edit().Pop().Execute();
                    }
                }
                catch (ApiException ex)
                {
                    // A server validation error becomes an invalid-address warning. Other API
                    // errors pass their type text and message to _Failed. Any other exception
                    // passes its type name, e.g. "TimeoutException:" followed by its message.
                    if (ex.Type == ApiExceptionType.ValidationError)
                        await _messageBoxService.ShowWarning($"Email '{email}' is not a valid email address.");
                    else
                        await _Failed(ex.Type.GetStringValue() + ":" + ex.Message);
                }
                catch (Exception ex)
                {
                    await _Failed(ex.GetType().Name + ":" + ex.Message);
                }
            }
            finally
            {
                IsRegistering = false;
            }
        });

        this.WhenActivated(disposables =>
        {
            // While the view is active, each non-null Email value is trimmed and lower-cased and
            // written back. Text typed as " Foo " is stored as "foo". The subscription is disposed
            // on deactivation.
            this.WhenAnyValue(e => e.Email)
                .Where(e => e is not null)
                .Select(e => e!.Trim().ToLower())
                .Do(e => Email = e)
                .Subscribe()
                .DisposeWith(disposables);
        });
    }

    /// <summary>
    /// Builds the dialog text: a heading line, a blank line, the error, a blank line, then a retry
    /// prompt.
    /// </summary>
    private Task _Failed(string error)
    {
        var message =
            $"Failed to register email.{Environment.NewLine}{Environment.NewLine}{error}{Environment.NewLine}{Environment.NewLine}Please try again.";
        return _messageBoxService.ShowWarning(message);
    }

    #region Commands
    [Reactive]
    public partial ReactiveCommand<Unit, Unit>? BackCommand { get; set; }

    [Reactive]
    public partial ReactiveCommand<Unit, Unit>? RegisterCommand { get; set; }
    #endregion

    #region Properties

    [Reactive]
    public partial string? Email { get; set; }

    [Reactive]
    public partial bool IsRegistering { get; set; }

    #endregion

    #region IHasRouter
    /// <summary>
    ///   For router. 
    /// </summary>
    public IRoutingScreen HostScreen { get; }

    public string UrlPathSegment { get; } = nameof(RegisterEmailViewModel);
    #endregion
}
