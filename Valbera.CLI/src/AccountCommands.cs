using System.CommandLine;

using Valbera.Core;
using Valbera.License.Client;
using Valbera.Utils;

namespace Valbera.CLI;

/// <summary>
/// The account a command ran under, as reported in <c>--json</c> output. Every account command reports the same
/// shape, so an integration can read the account off whichever command it runs.
/// </summary>
public sealed class CliAccount
{
	public Guid? ActivationId { get; init; }

	public string Email { get; init; }

	public bool IsAnonymous { get; init; }

	public string Product { get; init; }

	public string ProductKey { get; init; }

	public bool AllowCli { get; init; }


	/// <summary>
	/// Returns null for a null activation, so JSON output carries a null account rather than an
	/// empty one; AllowCli falls back to false when there is no current product.
	/// </summary>
	public static CliAccount From(Activation activation) => activation == null ? null : new CliAccount {
		ActivationId = activation.ActivationId,
		Email = activation.Email,
		IsAnonymous = activation.IsAnonymous,
		Product = activation.CurrentProduct?.Name,
		ProductKey = activation.CurrentProduct?.Key,
		AllowCli = activation.CurrentProduct?.AllowCli ?? false
	};
}

/// <summary>
/// Registers this machine with a licence key.
/// </summary>
/// <remarks>
/// The key is a GUID.
/// </remarks>
public sealed class RegisterCommand : ICliCommand
{
	public Command Create(CliHost host)
	{
		var keyArgument = new Argument<string>("key") { Description = "The licence key from your purchase email" };

		var command = new Command("register", "Register this computer with a Valbera licence key");
		command.Add(keyArgument);

		host.SetAction(command, async context =>
		{
			// Keys are pasted with the spaces they were copied with still on them and in whatever case the
			// field they came from used, none of which matters to the GUID inside.
			var key = context.Get(keyArgument)?.Trim().ToLower();

			var activation = await RegisterAsync(context.Core, key);

			if (context.Json)
				CliConsole.WriteDocument(new
				{
					schemaVersion = 1,
					status = "ok",
					account = CliAccount.From(activation)
				});
			else
				AlertHelpers.ShowInfo($"Registered: {activation.Email} ({activation.CurrentProduct?.Name}).");

			return 0;
		});

		return command;
	}

	/// <summary>
	/// Registers this machine with a licence key and verifies the account it was registered to.
	/// </summary>
	public static async Task<Activation> RegisterAsync(CoreServices core, string key)
	{
		// Empty and non-GUID keys are both rejected here as usage errors, before any call to the
		// licence service, so the service only ever sees a well-formed GUID.
		if (string.IsNullOrEmpty(key) || !Validators.ValidateGuid(key))
			throw new CliErrorException(new()
			{
				Code = CliErrorCode.UsageError,
				Message = "Please enter a valid key.",
				Hint = "The key is the code in your purchase email, like 0f8fad5b-d9cb-469f-a165-70867728950e.",
				Next = "lordaza register <key>"
			});

		Activation activation;
		try
		{
			// The key is sent together with this machine's fingerprint, user agent, machine name
			// and client key, so the registration is tied to this machine and not only to the key.
			activation = await core.LicenseService.RegisterAsync(new Guid(key), core.ActivationService.FingerPrint,
				CoreUtils.GetUserAgent(), CoreUtils.GetMachineName(), CoreUtils.ClientKey.Value);
		}
		catch (ApiException exception) when (exception.Type == ApiExceptionType.NotFound)
		{
			throw new CliErrorException(new()
			{
				Code = CliErrorCode.UsageError,
				Message = $"No account found with activation code '{key}'. Try again.",
				Hint = "Check the key in your purchase email."
			});
		}

		// Registration alone is not trusted as the result: the account returned is the one
		// verification confirms, and a null from verification means it could not be confirmed even
		// though the key was registered.
		var verified = await core.ActivationService.VerifyAsync(activation.ActivationId);
		if (verified == null)
			throw new CliErrorException(new()
			{
				Code = CliErrorCode.ServiceError,
				Message = "The key was registered, but Valbera could not confirm the account. Try again.",
				Next = "lordaza doctor"
			});

		core.Logger.Debug($"{core.ActivationService.CurrentId}");

		return verified;
	}

	public IReadOnlyList<string> Examples { get; } = new[]
	{
		"lordaza register 0f8fad5b-d9cb-469f-a165-70867728950e",
		"lordaza register 0f8fad5b-d9cb-469f-a165-70867728950e --json"
	};
}

/// <summary>
/// Signs this computer out of its account.
/// </summary>
public sealed class UnregisterCommand : ICliCommand
{
	public Command Create(CliHost host)
	{
		var command = new Command("unregister", "Sign this computer out of its Valbera account");

		host.SetAction(command, async context =>
		{
			var core = context.Core;

			// Read before unregistering, because afterwards the current id no longer tells whether
			// the machine had been registered, and the text message depends on it.
			var wasRegistered = core.ActivationService.CurrentId.HasValue;
			var activation = await core.ActivationService.UnregisterAsync();

			if (context.Json)
				CliConsole.WriteDocument(new
				{
					schemaVersion = 1,
					status = "ok",
					account = CliAccount.From(activation)
				});
			else
				AlertHelpers.ShowInfo(wasRegistered
					? "This computer is signed out of its account."
					: "This computer was not registered.");

			return 0;
		});

		return command;
	}

	public IReadOnlyList<string> Examples { get; } = new[]
	{
		"lordaza unregister",
		"lordaza unregister --json"
	};
}
