/*
 * Manages this client's license activation, which lives in the settings object and is pushed to
 * observers on WhenCurrent. Changes go through SetActivationAsync or ResetActivation, which write
 * settings and then publish the new value; WhenIsActivated and WhenCurrentId are projections of
 * that stream. The machine fingerprint is produced once, lazily, and persisted.
 * RequestAnonymousAsync, UnregisterAsync and EnsureActivationAsync fall back to an anonymous
 * registration with the license service.
 */
using System.Reactive.Linq;
using System.Reactive.Subjects;
using Valbera.Core.Annotations;
using Valbera.License.Client;
using Valbera.Core.Settings;
using Valbera.Integration.Utils;

namespace Valbera.Core.Activations;

public partial class ActivationService : IActivationService {
    private readonly ISettingsService _settingsService;
    private readonly ILicenseService _licenseService;
    private readonly IFingerPrintService _fingerPrintService;
    private Lazy<string> _fingerPrint;
    public readonly IObservable<bool> WhenIsActivated;
    private bool _lastVerifySucceeded;
    public readonly IObservable<Guid?> WhenCurrentId;

    public string FingerPrint => _fingerPrint.Value;


    [CanBeNull]
    public Activation Current => _settingsService.Current.Activation;
    public bool IsActivated => Current != null;
    public bool IsAnonymous => Current is { IsAnonymous: true };
    /// <summary>
    /// A non-anonymous activation whose product key is "FREE" is not a subscriber; no activation
    /// gives false.
    /// </summary>
    public bool IsSubscriber => Current is { IsAnonymous: false } && "FREE" != Current.CurrentProduct.Key;
    public bool IsVerified { get; set; }
    public Guid? CurrentId => Current?.ActivationId;

    public Subject<Activation> WhenCurrent { get; } = new();
    
    public ActivationService(
        ISettingsService settingsService,
        ILicenseService licenseService,
        IFingerPrintService fingerPrintService) {
        _settingsService = settingsService;
        _licenseService = licenseService;
        _fingerPrintService = fingerPrintService;

        // Runs on first read of FingerPrint only; an empty stored value is replaced by a generated
        // one and flushed, waiting up to 10 seconds, so the same value is reused across runs.
        _fingerPrint = new Lazy<string>(() => {
            if (StringUtils.IsNullOrEmpty(_settingsService.Current.FingerPrint)) {
                _settingsService.Current.FingerPrint = _fingerPrintService.GetFingerPrint();
                _settingsService.Save();
                _settingsService.Flush(TimeSpan.FromSeconds(10));
            }
                
            return _settingsService.Current.FingerPrint;
        });

        WhenCurrent.OnNext(_settingsService.Current.Activation);
        
        WhenIsActivated = WhenCurrent.Select(e => e != null);
        WhenCurrentId = WhenCurrent.Select(e => e?.ActivationId);
    }


    // METHODS

    public async Task<Activation> RequestAnonymousAsync() {
        var response = await _licenseService.CreateAnonymousRegistrationAsync(
            new ApiCreateAnonymousRegistrationRequest {
                ClientKey = CoreUtils.ClientKey.Value,
                ClientName = CoreUtils.GetClientName(),
                FingerPrint = FingerPrint,
                MachineName = CoreUtils.GetMachineName(),
                UserAgent = CoreUtils.GetUserAgent(),
                RequestId = Guid.NewGuid(),
            });
        // The registration response carries only an id, so VerifyAsync produces the returned
        // Activation.
        return await VerifyAsync(response.ActivationId);
    }
    
    /// <summary>
    /// Only these five error types count as a rejected activation; every other type returns false.
    /// </summary>
    public static bool IsActivationRejected(ApiException ex) => ex.Type switch {
        ApiExceptionType.REJECTED or ApiExceptionType.GONE or ApiExceptionType.UNAUTHORIZED or ApiExceptionType.NOT_FOUND or ApiExceptionType.LOCKED => true,
        _ => false
    };
    
    public async Task<Activation> UnregisterAsync() {
        // With no activation, nothing is sent to the server and the result is null.
        if (CurrentId.HasValue) {
            await _licenseService.UnregisterAsync(CurrentId.Value);
            return await RequestAnonymousAsync();
        }

        return null;
    }

    private async Task SetActivationAsync(Activation activation) {
        _settingsService.Current.Activation = activation;
        // The save is started before observers are notified so they are not held up by it, then
        // awaited so its failure still reaches the caller.
        Task saveTask = _settingsService.SaveAsync();
        WhenCurrent.OnNext(activation);
        await saveTask;
    }

    public void ResetActivation() {
        _settingsService.Current.Activation = null;
        _settingsService.Save();
        WhenCurrent.OnNext(null);
    }

    public async Task<Activation> EnsureActivationAsync(bool validate) {
        // Verifies at most until one check succeeds: IsVerified is set only if verification
        // succeeded and an activation remains.
        if (Current != null && validate && !IsVerified) {
            await VerifyAsync();
            if (Current != null && _lastVerifySucceeded) {
                IsVerified = true;
            }
        }
        
        // Covers both no stored activation and one removed during verification.
        if (Current == null) {
            return await RequestAnonymousAsync();
        }

        return Current;
    }
}
