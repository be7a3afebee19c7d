/*
 * Runs the shared flows for creating a registration from an email and for activating with an
 * activation code. Callers pass their view model so the server call runs inside its SetBusy scope.
 * Create and Validate both trim and lower-case the input, and on bad format they warn and return
 * false. They catch exceptions from the server calls, show them as warnings and return false, so
 * true means success. A NoActivationsAvailable error offers to open the activations page.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Valbera.Core;
using Valbera.Core.Activations;
using Valbera.Core.Properties;
using Valbera.License.Client;
using Valbera.Platform;
using Valbera.Theme.Controls.MessageBox;
using Valbera.Utils;
using Valbera.Services;
using Valbera.Core.Telemetry;

namespace Valbera.ViewModels.Main.SelectPlanAndRegister;

public partial class RegistrationController
{
    [Locate]
    private readonly IMessageBoxService _messageBoxService;

    [Locate]
    private readonly ILicenseService _licenseService;

    [Locate]
    private readonly IActivationService _activationService;

    [Locate]
    private readonly IPlatformService _platformService;

    [Locate]
    private readonly ITelemetryService _telemetryService;

    /// <summary>
    /// Outside design mode, the located services come from the Splat locator; the other
    /// constructors chain here first.
    /// </summary>
    private RegistrationController()
    {
        if (Avalonia.Controls.Design.IsDesignMode) return;

        _messageBoxService = Splat.Locator.Current.GetService<IMessageBoxService>()!;
        _licenseService = Splat.Locator.Current.GetService<ILicenseService>()!;
        _activationService = Splat.Locator.Current.GetService<IActivationService>()!;
        _platformService = Splat.Locator.Current.GetService<IPlatformService>()!;
        _telemetryService = Splat.Locator.Current.GetService<ITelemetryService>()!;
    }

    /// <summary>
    /// The argument is not read; this constructor only chains to the private one so callers can
    /// write new RegistrationController().
    /// </summary>
    public RegistrationController(int foo = 0) : this() { }

    /// <summary>
    /// registration_started is tracked before validation, so it is recorded even for rejected
    /// input; screen defaults to "register". Profession is optional and passed through unchanged.
    /// </summary>
    public async Task<bool> Create(ViewModelBase model, string? email, string? profession = null, string screen = "register")
    {
        email = email?.Trim().ToLower();
        PaywallTelemetry.Track(_telemetryService, "registration_started", null, null, new Dictionary<string, string?>
        {
            ["screen"] = screen
        });
        
        if (string.IsNullOrEmpty(email) || !Validators.ValidateEmail(email))
        {
            await _messageBoxService.ShowWarning("Please enter a valid email.");
            return false;
        }

        try
        {
            // The request runs inside the caller's busy scope, and true is returned only if it
            // completes without throwing.
            using (model.SetBusy()) await _licenseService.CreateRegistrationAsync(email, profession, CoreUtils.ClientKey!.Value);
            return true;
        }
        catch (ApiException ex)
        {
            // A server validation error names the rejected address. Any other failure goes to
            // _FailedCreateRegistration with the error type and message.
            if (ex.Type == ApiExceptionType.ValidationError)
                await _messageBoxService.ShowWarning($"Email '{email}' is not a valid email address.");
            else
                await _FailedCreateRegistration(ex.Type.GetStringValue() + ":" + ex.Message);
        }
        catch (Exception ex)
        {
            await _FailedCreateRegistration(ex.GetType().Name + ":" + ex.Message);
        }

        return false;
    }

    /// <summary>
    /// Accepts only text that passes ValidateGuid after trimming and lower-casing. That check lets
    /// new Guid parse the key below.
    /// </summary>
    public async Task<bool> Validate(ViewModelBase model, string? licenseKey)
    {
        licenseKey = licenseKey?.Trim().ToLower();

        if (string.IsNullOrEmpty(licenseKey) || !Validators.ValidateGuid(licenseKey))
        {
            await _messageBoxService.ShowWarning("Please enter a valid activation code.");
            return false;
        }

        try
        {
            using (model.SetBusy())
            {
                // Registers the code together with the activation service's fingerprint, the user
                // agent, the machine name and the client key. The returned activation id is then
                // verified locally.
                var activation = await _licenseService.RegisterAsync(new Guid(licenseKey), 
                                                                     _activationService.FingerPrint, 
                                                                     CoreUtils.GetUserAgent(), 
                                                                     CoreUtils.GetMachineName(), 
                                                                     CoreUtils.ClientKey!.Value);
                // Validate returns true only after both the server registration and this
                // verification have completed.
                await _activationService.VerifyAsync(activation.ActivationId);
                return true;
            }
        }
        catch (ApiException ex)
        {
            // A missing code and exhausted activations get dedicated dialogs. Any other API error
            // falls back to the enum name when GetStringValue yields null.
            if (ex.Type == ApiExceptionType.LicenseKeyNotFound)
                await _messageBoxService.ShowWarning($"No account found with and activation code '{licenseKey}'. Try again.");
            else if (ex.Type == ApiExceptionType.NoActivationsAvailable)
                await _AskToReviewActivations();
            else
                await _FailedRegister((ex.Type.GetStringValue() ?? ex.Type.ToString()) + ":" + ex.Message);
        }
        catch (Exception ex)
        {
            await _FailedRegister(ex.GetType().Name + ":" + ex.Message);
        }

        return false;
    }

    /// <summary>
    /// Builds the failure text shown by Validate: a heading, the error and a retry prompt,
    /// separated by blank lines.
    /// </summary>
    private Task _FailedRegister(string error)
    {
        var message = $"Failed to register.{Environment.NewLine}{Environment.NewLine}{error}{Environment.NewLine}{Environment.NewLine}Please try again.";
        return _messageBoxService.ShowWarning(message);
    }
    
    /// <summary>
    /// Same layout as _FailedRegister, with the heading used by Create.
    /// </summary>
    private Task _FailedCreateRegistration(string error)
    {
        var message = $"Failed to create registration.{Environment.NewLine}{Environment.NewLine}{error}{Environment.NewLine}{Environment.NewLine}Please try again.";
        return _messageBoxService.ShowWarning(message);
    }

    /// <summary>
    /// Opens the activations page only when the user answers Yes; any other answer does nothing.
    /// </summary>
    private async Task _AskToReviewActivations()
    {
        var result = await _messageBoxService.ShowYesNo(
            "No activations available for this account. Review activations?");
        if (result == MessageBoxButton.Yes)
            _ReviewActivations();
    }

    private void _ReviewActivations()
    {
        // Resources.ActivationsUrl is the page opened for managing activations.
        _platformService.OpenWebpage(Resources.ActivationsUrl);
    }
}
