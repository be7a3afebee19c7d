/*
 * Checks the stored account against the licence service and reports the outcome as JSON, without
 * creating an account or writing settings. ReadAsync reads stored client settings only when a
 * matching database file exists. It then builds a licence service with the given identity and
 * hands the stored activation, the fingerprint and a verify callback to CheckAsync. CheckAsync
 * maps each outcome to missing, unknown, rejected or verified, and Snapshot fills the result,
 * taking product fields only from a fresh verification. RunAsync writes one camelCase JSON line.
 */
using System.CommandLine;
using System.Text.Json;
using System.Text.Json.Serialization;
using Valbera.Core;
using Valbera.Core.Activations;
using Valbera.Core.Settings;
using Valbera.Core.Storage;
using Valbera.Core.Storage.Models;
using Valbera.Integration;
using Valbera.License.Client;
using Microsoft.Extensions.DependencyInjection;

namespace Valbera.CLI;

public sealed class ReadinessResult
{
    /// <summary>
    /// Starts at 1 and is not changed by Snapshot.
    /// </summary>
    public int SchemaVersion { get; init; } = 1;
    /// <summary>
    /// Both this and ConfiguredActivationId come from the stored activation; VerifiedActivationId
    /// is filled only after a successful verification.
    /// </summary>
    public Guid? ActivationId { get; init; }
    public Guid? ConfiguredActivationId { get; init; }
    public Guid? VerifiedActivationId { get; init; }
    public string? Email { get; init; }
    public string? VerifiedEmail { get; init; }
    /// <summary>
    /// Prefers the freshly verified value and falls back to the stored one, so it can be set even
    /// when the status is unknown.
    /// </summary>
    public bool? IsAnonymous { get; init; }
    /// <summary>
    /// ProductKey and AllowCli come only from a fresh verification and stay null in every other
    /// status.
    /// </summary>
    public string? ProductKey { get; init; }
    public bool? AllowCli { get; init; }
    public string? ActivationStatus { get; init; }
    public string? AccountSource { get; init; }
    public string? Reason { get; init; }
    public string? SolutionAuthorization { get; init; }
    public string? SolutionAuthorizationReason { get; init; }
}

/// <summary>
/// Reads local account diagnostics for agents. It never creates an anonymous account or writes local settings. A verified
/// account is not a grant for any particular solution.
/// </summary>
public sealed class ReadinessCommand : ICliCommand
{
    public const string Name = "doctor";
    public const string OldName = "readiness";

    public IReadOnlyList<string> Examples { get; } = new[] { "lordaza doctor", "lordaza readiness" };

    /// <summary>
    /// Accepts either name as the first argument, without regard to case.
    /// </summary>
    public static bool IsReadiness(string[] args) =>
        args.Length > 0 && (args[0].Equals(OldName, StringComparison.OrdinalIgnoreCase) || args[0].Equals(Name, StringComparison.OrdinalIgnoreCase));

    public Command Create(CliHost host)
    {
        var command = new Command(Name, "Check the configured account with Valbera's licence service (JSON). Never registers an account.");

        command.Aliases.Add(OldName);
        // The account is checked under the identity resolved from this line's agent option.
        command.SetAction((parseResult, _) => RunAsync(CliConsole.Out, CliConsole.Error, host.IdentityFor(host.ResolveAgent(parseResult))));

        return command;
    }

    public static async Task<int> RunAsync(TextWriter stdout, TextWriter stderr, ClientIdentity? identity = null)
    {
        var result = await ReadAsync(identity);

        await stdout.WriteLineAsync(JsonSerializer.Serialize(result, new JsonSerializerOptions { PropertyNamingPolicy = JsonNamingPolicy.CamelCase }));

        // AllowCli is nullable, so null counts as not allowed. For example, verified with AllowCli
        // null exits 1, and only verified with AllowCli true exits 0.
        return result.ActivationStatus == "verified" && result.AllowCli == true ? 0 : 1;
    }

    public static async Task<ReadinessResult> ReadAsync(ClientIdentity? identity = null)
    {
        // Runs before LicenseUrl is read for the licence service built below.
        DebugEndpoints.Apply();

        var services = new ServiceCollection().GetHttpClientFactory();
        var license = new LicenseService(Valbera.Core.Properties.Resources.LicenseSecret, ServiceEndpoints.LicenseUrl, services) { Identity = identity };
        var settings = StoredSettings();
        var configured = settings?.Activation;
        var fingerprint = settings?.FingerPrint;

        // CheckAsync invokes the callback only after confirming that the activation and
        // fingerprint are present, which the null-forgiving operators depend on.
        return await CheckAsync(configured, fingerprint, async () =>
            await license.VerifyAsync(configured!.ActivationId, fingerprint!, CoreUtils.GetUserAgent(), CoreUtils.GetMachineName(), CoreUtils.ClientKey.Value));
    }

    internal static ClientSettings? StoredSettings()
    {
        var directory = CoreUtils.GetUserAppDataPath();

        // Returns null before any StorageService is opened when the folder or a matching database
        // file is absent.
        if (!Directory.Exists(directory) || !Directory.EnumerateFiles(directory, "valbera???.db").Any())
        {
            return null;
        }

        // Disposed when the method returns. The first stored ClientSettings record is returned, or
        // null when there is none.
        using var storage = new StorageService();

        return storage.ClientSettings.Query().FirstOrDefault();
    }

    internal static bool HasStoredActivation()
    {
        var activation = StoredSettings()?.Activation;

        // An empty id counts as no activation, the same rule CheckAsync uses for "missing".
        return activation != null && activation.ActivationId != Guid.Empty;
    }

    internal static async Task<ReadinessResult> CheckAsync(Activation? configured, string? fingerprint, Func<Task<Activation>> verify)
    {
        // Local checks come first, missing id and then fingerprint, so neither case makes a
        // network call.
        if (configured is null || configured.ActivationId == Guid.Empty)
        {
            return Snapshot(configured, null, "missing", "No configured activation; readiness never registers an account.");
        }

        if (string.IsNullOrWhiteSpace(fingerprint))
        {
            return Snapshot(configured, null, "unknown", "No configured fingerprint; readiness does not create one.");
        }

        try
        {
            var fresh = await verify();

            // A response for a different activation, or one without a product, is not taken as
            // verification.
            if (fresh is null || fresh.ActivationId != configured.ActivationId || fresh.CurrentProduct is null)
            {
                return Snapshot(configured, null, "unknown", "The verification response did not identify the configured activation and product.");
            }

            return Snapshot(configured, fresh, "verified", null);
        }
        catch (ApiException exception) when (ActivationService.IsActivationRejected(exception))
        {
            return Snapshot(configured, null, "rejected", exception.Type.ToString());
        }
        catch (Exception)
        {
            return Snapshot(configured, null, "unknown", "Fresh verification unavailable; cached account is not proof of entitlement.");
        }
    }

    /// <summary>
    /// AccountSource is "fresh" when a verified response exists, "cached" when only stored data
    /// exists, and "none" otherwise. SolutionAuthorization is "unknown" in every result.
    /// </summary>
    private static ReadinessResult Snapshot(Activation? configured, Activation? fresh, string status, string? reason) => new()
    {
        ActivationId = configured?.ActivationId,
        ConfiguredActivationId = configured?.ActivationId,
        VerifiedActivationId = fresh?.ActivationId,
        Email = configured?.Email,
        VerifiedEmail = fresh?.Email,
        IsAnonymous = fresh?.IsAnonymous ?? configured?.IsAnonymous,
        ProductKey = fresh?.CurrentProduct?.Key,
        AllowCli = fresh?.CurrentProduct?.AllowCli,
        ActivationStatus = status,
        AccountSource = fresh != null ? "fresh" : (configured != null ? "cached" : "none"),
        Reason = reason,
        SolutionAuthorization = "unknown",
        SolutionAuthorizationReason = "Requires the existing solution-cost check with actual input measurements and the complete planned manifest graph. No credits are authorized by this account check."
    };
}
