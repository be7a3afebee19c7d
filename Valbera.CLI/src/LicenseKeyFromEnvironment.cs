using System;
using System.Threading.Tasks;

using Valbera.Core;
using Valbera.Core.Activations;
using Valbera.License.Client;
using Valbera.Integration;

using Valbera.Utils;

namespace Valbera.CLI;

/// <summary>
///  Puts the licence key from VALBERA_LICENSE_KEY onto this machine's install, before a command
///  that decides something from the plan (upload: will it convert, the file-size and output-format
///  gates). The environment variable is how servers are scaled: a server image sets it on startup and
///  never writes to the disk it runs from (cloud.md § Scaling servers). A machine whose plan already
///  allows the command line keeps it; a wrong key is reported rather than silently ignored.
/// </summary>
public static class LicenseKeyFromEnvironment
{
	/// <summary>
	/// Read only by EnsureAsync, which also trims it and lowercases it.
	/// </summary>
	public const string Variable = "VALBERA_LICENSE_KEY";

	/// <summary>
	///  true when the key should be put onto the install: there is no activation, it is anonymous,
	///  or its plan does not allow the command line.
	/// </summary>
	public static bool ShouldRegister(Activation current) =>
		current == null || current.IsAnonymous || current.CurrentProduct?.AllowCli != true;

	/// <summary>
	/// environment stands in for the process environment when given, and is otherwise replaced by
	/// it.
	/// </summary>
	public static async Task EnsureAsync(IActivationService activationService, ILicenseService licenseService, ILogger logger, Func<string, string> environment = null)
	{
		environment ??= System.Environment.GetEnvironmentVariable;

		var value = environment(Variable)?.Trim().ToLowerInvariant();
		// An unset or blank variable, or a machine whose plan already allows the command line,
		// leaves the install as it is.
		if (String.IsNullOrEmpty(value) || !ShouldRegister(activationService.Current))
			return;

		// The key is checked locally first, so a malformed value becomes a usage error without a
		// call to the licence service.
		if (!Validators.ValidateGuid(value)) {
			throw new CliErrorException(new CliError {
				Code = CliErrorCode.UsageError,
				Message = $"{Variable} is not a valid licence key.",
				Hint = "The key is the code in your purchase email, like 0f8fad5b-d9cb-469f-a165-70867728950e."
			});
		}

		try {
			// Registers the key against this machine's fingerprint and then verifies the new
			// activation, so that Current reflects the key's plan.
			var activation = await licenseService.RegisterAsync(new Guid(value), activationService.FingerPrint, CoreUtils.GetUserAgent(), CoreUtils.GetMachineName(), CoreUtils.ClientKey.Value);
			await activationService.VerifyAsync(activation.ActivationId);

			logger.Debug($"Registered {Variable}: {activationService.CurrentId}");
		}
		catch (ApiException e) when (e.Type == ApiExceptionType.NotFound) {
			// Only NotFound is turned into a usage error; other API failures propagate to the
			// caller unchanged.
			throw new CliErrorException(new CliError {
				Code = CliErrorCode.UsageError,
				Message = $"No account found for the key in {Variable}.",
				Hint = "Check the key in your purchase email."
			});
		}
	}
}
