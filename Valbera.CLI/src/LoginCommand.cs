using System.CommandLine;
using Valbera.Core;
using Valbera.License.Client;
using Valbera.Utils;

namespace Valbera.CLI;

/// <summary>
/// Signs this computer in to your Valbera account with an emailed link. With <c>--wait</c> it waits until the link is
/// confirmed; with <c>--json</c> it writes the confirmation code and the result as JSON documents.
/// </summary>
public sealed class LoginCommand : ICliCommand
{
    /// <summary>How long <c>--wait</c> waits for the link when no <c>--timeout</c> is given.</summary>
    public static readonly TimeSpan DefaultTimeout = TimeSpan.FromMinutes(30);

    public IReadOnlyList<string> Examples { get; } = new[] { "lordaza login person@example.com", "lordaza login person@example.com --wait --json" };

    public Command Create(CliHost host)
    {
        // --wait with no --timeout waits DefaultTimeout.
        var email = new Argument<string>("email") { Description = "The email address of the Valbera account that has the plan" };
        var wait = new Option<bool>("--wait") { Description = "Wait until the link is confirmed (checks every few seconds), then exit 0" };
        var timeout = new Option<TimeSpan?>("--timeout")
        {
            Description = "How long --wait waits: seconds, or 90s, 5m, 1h (default 30m, the link's lifetime; exit 7 after it)",
            HelpName = "duration",
            CustomParser = ConvertCommand.ParseTimeout
        };

        var command = new Command("login", "Sign this computer in to your Valbera account with an emailed link");

        command.Add(email);
        command.Add(wait);
        command.Add(timeout);

        host.SetAction(command, context =>
        {
            var services = PlanServices.From(context.Core);

            // A missing --timeout falls back to DefaultTimeout, which matches the link's 30-minute
            // lifetime.
            return RunAsync(services, context.Get(email), context.Get(wait), context.Get(timeout) ?? DefaultTimeout, context.Json, context.CancellationToken);
        });

        return command;
    }

    /// <summary>True when this computer is already signed in to exactly this email. Address case is not part of it.</summary>
    public static bool IsSignedInAs(Activation? activation, string email)
    {
        // Email is trimmed on the stored side only; RunAsync trims the given address before
        // calling, so both sides compare trimmed. An anonymous activation never counts, even if it
        // carries a matching email.
        return activation != null && !activation.IsAnonymous && string.Equals(activation.Email?.Trim(), email, StringComparison.OrdinalIgnoreCase);
    }

    public static async Task<int> RunAsync(PlanServices services, string email, bool wait, TimeSpan timeout, bool json, CancellationToken ct)
    {
        email = email?.Trim();

        // Shape-checked locally, before anything is sent.
        if (string.IsNullOrEmpty(email) || !Validators.ValidateEmail(email))
        {
            throw new CliErrorException(CliError.Usage($"'{email}' is not an email address.", "lordaza login <email>") with
            {
                Hint = "Give the email address of the Valbera account that has the plan."
            });
        }

        var current = (await services.CurrentAsync()).Activation;

        // Signed in as this email already: there is no link to wait for.
        if (IsSignedInAs(current, email))
        {
            if (json)
            {
                WriteDone(current, false, "This computer is already signed in as " + email + ".");
            }
            else
            {
                AlertHelpers.ShowInfo($"This computer is already signed in as {email} ({current!.CurrentProduct?.Name}).");
            }

            return 0;
        }

        // current is dereferenced without a null check here; the already-signed-in branch above
        // returns only when current is non-null.
        var code = await services.Account.RequestCliLoginAsync(current!.ActivationId, services.Activations.FingerPrint, email);

        var message = $"If {email} has a Valbera account with a plan, Valbera has emailed it a sign-in link. "
            + $"Open it within 30 minutes and type this code on the confirmation page: {code}. This computer is then signed in.";

        if (json)
        {
            // Everything the caller needs to finish the sign-in, the code included. While waiting it is written as a line,
            // so the result document can follow it.
            var document = new { schemaVersion = 1, polling = wait ? "waiting" : "ok", email, code, expiresInMinutes = 30, message, hint = "No email? Check the spam folder. Only an account with a paid plan gets a link; without one, run 'lordaza upgrade'.", next = wait ? null : "lordaza login " + email + " --wait" };

            // With --wait a second document follows, so the first goes out as one line and a
            // reader can split the two by line; without --wait only this document is written.
            if (wait)
            {
                CliConsole.WriteLineDocument(document);
            }
            else
            {
                CliConsole.WriteDocument(document);
            }
        }
        else
        {
            AlertHelpers.ShowInfo(message);

            if (wait)
            {
                AlertHelpers.ShowInfo("Waiting for the sign-in... (Ctrl-C to stop)");
            }
        }

        // Without --wait the command succeeds as soon as the link is requested; the caller
        // finishes with the "next" command given in the JSON.
        if (!wait)
        {
            return 0;
        }

        // Waits until the activation reports this email, using the same case-insensitive test as
        // the early return; on timeout the given CliError is raised with exit 7, as the --timeout
        // help states.
        var identity = await services.WaitAsync(
            account => IsSignedInAs(account, email),
            timeout,
            new CliError
            {
                Code = CliErrorCode.Timeout,
                Message = "The sign-in link was not confirmed within " + UpgradeCommand.Minutes(timeout) + ".",
                Hint = "Check the spam folder, or ask for a new link. Only an account with a paid plan gets one.",
                Next = "lordaza login " + email + " --wait"
            },
            ct);

        if (json)
        {
            // Written as a line too, so it sits after the code document on its own line.
            WriteDone(identity, true, null);
        }
        else
        {
            AlertHelpers.ShowInfo($"Signed in as {email} ({identity.CurrentProduct?.Name}).");
        }

        return 0;
    }

    private static void WriteDone(Activation activation, bool line, string? message)
    {
        var value = new
        {
            schemaVersion = 1,
            status = "ok",
            product = activation.CurrentProduct?.Name,
            plan = activation.CurrentProduct?.Key,
            email = activation.Email,
            activation = "verified",
            message
        };

        if (line)
        {
            CliConsole.WriteLineDocument(value);
        }
        else
        {
            CliConsole.WriteDocument(value);
        }
    }
}
