using System.CommandLine;

using Valbera.Core;

namespace Valbera.CLI;

/// <summary>
/// Reports the version of the application and which platform it runs on, and which account it is registered to if
/// any.
/// </summary>
/// <example>lordaza version</example>
/// <example>lordaza version --json</example>
public sealed class VersionCommand : ICliCommand
{
	public Command Create(CliHost host)
	{
		var command = new Command("version", "Show the version of Valbera and the account");

		host.SetAction(command, context =>
		{
			var activation = context.Core.ActivationService.Current;

			// The JSON document has extra fields, namely surface, channel and agent details, that
			// the text output does not show.
			if (context.Json)
			{
				CliConsole.WriteDocument(new
				{
					schemaVersion = 1,
					status = "ok",
					version = CoreUtils.GetApplicationVersion()?.ToString(),
					userAgent = CoreUtils.GetUserAgent(),
					surface = host.Surface,
					channel = InstallChannel.Name(InstallChannel.Current),
					agent = context.Agent.Agent,
					agentSource = context.Agent.AgentSource,
					account = CliAccount.From(activation)
				});
				return Task.FromResult(0);
			}

			AlertHelpers.ShowInfo($"Valbera {CoreUtils.GetApplicationVersion()}");
			AlertHelpers.ShowInfo(CoreUtils.GetUserAgent());

			// An unregistered machine prints only the version and user agent; the product name is
			// printed only when the activation has a current product.
			if (activation is not null)
			{
				AlertHelpers.ShowInfo(activation.Email);
				if (activation.CurrentProduct is not null)
					AlertHelpers.ShowInfo(activation.CurrentProduct.Name);
			}

			return Task.FromResult(0);
		});

		return command;
	}

	public IReadOnlyList<string> Examples { get; } = new[]
	{
		"lordaza version",
		"lordaza version --json"
	};
}
