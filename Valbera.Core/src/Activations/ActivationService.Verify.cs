using Valbera.License.Client;

namespace Valbera.Core.Activations;

public partial class ActivationService {
    /// <summary>
    /// Asks the licence service for the activation (the given one, or the current one) and stores
    /// its answer. When the service refuses the current activation itself, it is dropped; a refusal
    /// of another activation leaves the current one alone. Other errors reach the caller.
    /// </summary>
    public async Task<Activation> VerifyAsync(Guid? activationId = null) {
        _lastVerifySucceeded = false;
        var id = activationId ?? CurrentId;
        if (id == null) {
            return null;
        }

        Activation activation;
        try {
            activation = await _licenseService.VerifyAsync(
                id.Value,
                FingerPrint,
                CoreUtils.GetUserAgent(),
                CoreUtils.GetMachineName(),
                CoreUtils.ClientKey.Value);
        }
        catch (ApiException ex) when (IsActivationRejected(ex)) {
            if (id == CurrentId) {
                ResetActivation();
            }
            return null;
        }

        if (activation == null) {
            return null;
        }

        await SetActivationAsync(activation);
        _lastVerifySucceeded = true;
        return activation;
    }
}
