/*
 * Exposes the current activation with its status flags, Guid and fingerprint, and publishes
 * changes through a Subject that callers can subscribe to. Async methods obtain, request
 * anonymously, verify or unregister an activation, and ResetActivation clears it.
 */
using System;
using System.Reactive.Subjects;
using System.Threading.Tasks;
using Valbera.License.Client;

namespace Valbera.Core.Activations;

public interface IActivationService
{
    string FingerPrint { get; }
    Subject<Activation> WhenCurrent { get; }
    Activation Current { get; }
    bool IsActivated { get; }
    bool IsAnonymous { get; }
    bool IsSubscriber { get; }
    Guid? CurrentId { get; }

    Task<Activation> EnsureActivationAsync(bool verify);
    Task<Activation> RequestAnonymousAsync();
    Task<Activation> VerifyAsync(Guid? activationId = null);
    Task<Activation> UnregisterAsync();
    void ResetActivation();
}
