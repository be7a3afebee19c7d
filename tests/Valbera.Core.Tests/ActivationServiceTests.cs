/*
 * Tests ActivationService with in-memory fakes for settings, fingerprint and licence calls.
 * MemorySettings counts saves, and VerifyAnswers records each verified id and answers with a
 * function each test supplies, which may throw. The tests cover an answer becoming current and
 * being saved, and three refusal types dropping the current activation. They also check that a
 * refusal for another id leaves the current activation, that other exceptions reach the caller,
 * and that EnsureActivationAsync(true) verifies only once.
 */
using Valbera.Core.Activations;
using Valbera.Core.Settings;
using Valbera.Core.Storage.Models;
using Valbera.License.Client;

namespace Valbera.Core.Tests;

public class ActivationServiceTests
{
    /// <summary>
    /// Current is one instance for the fake's lifetime, so whatever the service writes into it is
    /// visible to the test, and Save only counts calls.
    /// </summary>
    private sealed class MemorySettings : ISettingsService
    {
        /// <summary>
        /// Holds the same value that the FingerPrints fake returns.
        /// </summary>
        public ClientSettings Current { get; } = new() { FingerPrint = "test-fingerprint" };
        public int Saves { get; private set; }
        public void Save() => Saves++;
    }

    private sealed class FingerPrints : IFingerPrintService
    {
        public string GetFingerPrint() => "test-fingerprint";
    }

    /// <summary>
    /// Answers verify with what the test gives; nothing else is called.
    /// </summary>
    private sealed class VerifyAnswers(Func<Guid, Activation> verify) : ILicenseService
    {
        /// <summary>
        /// Ids in call order; the last test counts them to show that a second Ensure made no
        /// further verify call.
        /// </summary>
        public List<Guid> Verified { get; } = new();

        public Task<Activation> VerifyAsync(Guid activationId, string fingerPrint, string userAgent, string machineName, string clientKey)
        {
            Verified.Add(activationId);
            // If the supplied function throws, the exception leaves VerifyAsync synchronously, and
            // an awaiting caller sees it the same way as a faulted task.
            return Task.FromResult(verify(activationId));
        }

        /// <summary>
        /// Every other member throws NotSupportedException, so any unexpected call fails the test.
        /// </summary>
        public Task<string> GetBillingUrlAsync(Guid activationId) => throw new NotSupportedException();
        public Task<bool> CreateRegistrationAsync(string email, string profession, string clientKey) => throw new NotSupportedException();
        public Task<ApiCreateAnonymousRegistrationResponse> CreateAnonymousRegistrationAsync(ApiCreateAnonymousRegistrationRequest body) => throw new NotSupportedException();
        public Task<Activation> RegisterAsync(Guid licenseKey, string fingerPrint, string userAgent, string machineName, string clientKey) => throw new NotSupportedException();
        public Task<CurrencyBalance[]> GetCreditBalanceAsync(Guid activationId, CancellationToken ct) => throw new NotSupportedException();
        public Task<ApiGetProductsResponse> GetSubscriptionProductsAsync(string key = null) => throw new NotSupportedException();
        public Task<ApiGetProductsResponse> GetCreditProductsAsync(string key = null) => throw new NotSupportedException();
        public Task<bool> UnregisterAsync(Guid activationId) => throw new NotSupportedException();
        public Task<bool> RegisterEmailAsync(Guid activationId, string email) => throw new NotSupportedException();
        public Task<int> CreateSkillJobNodeAsync(Guid activationId, Guid sessionId, int index, int depth, string path, string skillId, string pluginId, string solutionId, string pluginVersion, string fromFileType, string toFileType, int fileCount, double fileSizeInMb, long? units, double multiplier, string clientName, string clientVersion, string clientKey, string command, bool debug, CancellationToken ct) => throw new NotSupportedException();
        public Task<(int Cost, int? Balance)> ReportSkillJobNodeAsync(Guid activationId, Guid sessionId, int nodeId, int state, string toFileTypes, string failedMessage, string failedFile, long? duration, CancellationToken ct) => throw new NotSupportedException();
        public Task<ApiGetSolutionCostResponse> GetSolutionCostAsync(ApiGetSolutionCostRequest body, CancellationToken ct) => throw new NotSupportedException();
    }

    /// <summary>
    /// Used as the starting activation and, as a method group, as a verifier that answers with a
    /// fresh anonymous activation for whatever id is asked.
    /// </summary>
    private static Activation Anonymous(Guid id) => new() { ActivationId = id, IsAnonymous = true };

    [Fact]
    public async Task The_answer_to_a_verify_becomes_the_current_activation()
    {
        var id = Guid.NewGuid();
        // The nested initializer sets Activation on the existing get-only Current rather than
        // replacing it.
        var settings = new MemorySettings { Current = { Activation = Anonymous(id) } };
        var answer = new Activation { ActivationId = id, IsAnonymous = true, Email = "someone@example.org" };
        // The verifier ignores the id and always returns the same answer object.
        var service = new ActivationService(settings, new VerifyAnswers(_ => answer), new FingerPrints());

        var verified = await service.VerifyAsync();

        // Same reference, not a copy: the service hands back and keeps exactly what the licence
        // call returned.
        Assert.Same(answer, verified);
        Assert.Same(answer, service.Current);
        // The verified activation was persisted at least once.
        Assert.True(settings.Saves > 0);
    }

    [Theory]
    [InlineData(ApiExceptionType.REJECTED)]
    [InlineData(ApiExceptionType.GONE)]
    [InlineData(ApiExceptionType.NOT_FOUND)]
    public async Task A_refused_current_activation_is_dropped(ApiExceptionType refusal)
    {
        var id = Guid.NewGuid();
        var settings = new MemorySettings { Current = { Activation = Anonymous(id) } };
        // Every verify throws an ApiException of the type under test.
        var service = new ActivationService(settings, new VerifyAnswers(_ => throw new ApiException(refusal)), new FingerPrints());

        var verified = await service.VerifyAsync();

        Assert.Null(verified);
        Assert.Null(service.Current);
        // Once Current is null, IsActivated reports false.
        Assert.False(service.IsActivated);
    }

    [Fact]
    public async Task A_refusal_of_another_activation_leaves_the_current_one()
    {
        var current = Anonymous(Guid.NewGuid());
        var settings = new MemorySettings { Current = { Activation = current } };
        var service = new ActivationService(settings, new VerifyAnswers(_ => throw new ApiException(ApiExceptionType.REJECTED)), new FingerPrints());

        // Verifies a new id that differs from the current activation's id.
        var verified = await service.VerifyAsync(Guid.NewGuid());

        Assert.Null(verified);
        // The current activation stays the same object even though verify was refused.
        Assert.Same(current, service.Current);
    }

    [Fact]
    public async Task Any_other_failure_reaches_the_caller_and_keeps_the_activation()
    {
        var current = Anonymous(Guid.NewGuid());
        var settings = new MemorySettings { Current = { Activation = current } };
        // A failure that is not an ApiException, here a network error.
        var service = new ActivationService(settings, new VerifyAnswers(_ => throw new HttpRequestException("offline")), new FingerPrints());

        // The exception propagates unchanged instead of being turned into a null result.
        await Assert.ThrowsAsync<HttpRequestException>(() => service.VerifyAsync());
        Assert.Same(current, service.Current);
    }

    [Fact]
    public async Task Ensure_with_validation_verifies_once_and_then_trusts_the_answer()
    {
        var id = Guid.NewGuid();
        var settings = new MemorySettings { Current = { Activation = Anonymous(id) } };
        // Method group: each verify returns a new anonymous activation carrying the asked id.
        var license = new VerifyAnswers(Anonymous);
        var service = new ActivationService(settings, license, new FingerPrints());

        await service.EnsureActivationAsync(true);
        await service.EnsureActivationAsync(true);

        // Two Ensure calls produced exactly one verify.
        Assert.Single(license.Verified);
        Assert.True(service.IsVerified);
    }
}
