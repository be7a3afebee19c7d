/*
 * Turns failures into user-facing CliError values and exit codes. FromException is the central
 * translator: it tests the exception against its cases top to bottom, so the first match wins, and
 * the guarded ApiException cases must stay ahead of the catch-all ApiException case. It returns
 * null for anything it does not recognise, and CliHost.Run's exception filter then lets that
 * exception propagate. ExitCodeFor backs CliError.ExitCode, so every CliError built here gets its
 * exit status from the code it carries.
 */
using Valbera.Core.Exceptions;
using Valbera.Core.Plugins;
using Valbera.License.Client;
using Valbera.Utils;

namespace Valbera.CLI;

public static class CliErrors
{
    /// <summary>
    /// Several codes share one exit status, and unlisted codes fall to 1. For example,
    /// ParameterInvalid gives 2 and Timeout gives 7.
    /// </summary>
    public static int ExitCodeFor(CliErrorCode code) => code switch
    {
        CliErrorCode.UsageError or CliErrorCode.ParameterInvalid => 2,
        CliErrorCode.UnknownFileType or CliErrorCode.NoSkill => 3,
        CliErrorCode.PlanRequired or CliErrorCode.NotEnoughCredits => 4,
        CliErrorCode.CliAllowanceUsed => 5,
        CliErrorCode.NetworkError or CliErrorCode.ServiceError => 6,
        CliErrorCode.Cancelled or CliErrorCode.Timeout => 7,
        _ => 1
    };

    /// <summary>
    /// This carries NetworkError rather than Timeout, so a timed-out request exits with 6, not 7.
    /// </summary>
    public static CliError TimedOut() => new()
    {
        Code = CliErrorCode.NetworkError,
        Message = "A request to Valbera's services timed out.",
        Hint = "Check the internet connection (and any proxy), then try again. 'lordaza doctor' checks the account.",
        Next = "lordaza doctor"
    };

    /// <summary>
    /// Used for the SubscriptionRequired API type and for two exception types; its code makes the
    /// process exit with 4.
    /// </summary>
    public static CliError PlanRequired(string message) => new()
    {
        Code = CliErrorCode.PlanRequired,
        Message = message,
        Hint = "Buy a Valbera plan that includes the command line, then register its key with 'lordaza register <key>'.",
        Url = PricingUrl,
        Next = "lordaza register <key>"
    };

    /// <summary>
    /// Set as Url by both PlanRequired and NotEnoughCredits.
    /// </summary>
    public const string PricingUrl = "https://www.product.example/pricing";

    /// <summary>
    /// Turns a thrown exception into a <see cref="CliError"/>, or null when it is not a recognised failure
    /// (the caller lets such an exception propagate).
    /// </summary>
    public static CliError FromException(Exception e, CancellationToken runToken = default)
    {
        switch (e)
        {
            case CliErrorException cli:
                return cli.Error;
            // A cancellation counts as the user's own only when the run token was cancelled, which
            // exits with 7. Any other cancelled token is reported as a timed-out request.
            case OperationCanceledException:
                return runToken.IsCancellationRequested
                    ? new CliError { Code = CliErrorCode.Cancelled, Message = "Cancelled." }
                    : TimedOut();
            case NetworkException net:
                return new CliError
                {
                    Code = CliErrorCode.NetworkError,
                    Message = net.Message,
                    Hint = "Check the internet connection (and any proxy), then try again. 'lordaza doctor' checks the account.",
                    Next = "lordaza doctor"
                };
            case ApiException api when api.Type == ApiExceptionType.CliAllowanceUsed:
                // A blank response body is passed as null rather than as empty text.
                return CliPlan.AllowanceUsed(string.IsNullOrWhiteSpace(api.ResponseBody) ? null : api.ResponseBody, api.UpgradeUrl, null, null);
            case ApiException api when api.Type == ApiExceptionType.InsufficientCredits:
                return NotEnoughCredits();
            case ApiException api when api.Type == ApiExceptionType.SubscriptionRequired:
                return PlanRequired("This skill requires a paid plan.");
            // Catches every ApiException type the guarded cases above did not. The status code is
            // appended only when present: a StatusCode of 503 gives "answered X (503).", and no
            // status gives "answered X.".
            case ApiException api:
                return new CliError
                {
                    Code = CliErrorCode.ServiceError,
                    Message = $"Valbera's licence service answered {api.Type}{(api.StatusCode is { } code ? $" ({code})" : "")}.",
                    Hint = "Try again in a minute. 'lordaza doctor' checks the account.",
                    Next = "lordaza doctor"
                };
            case NotEnoughCreditsException:
                return NotEnoughCredits();
            case UnlimitedSkillJobCreditLimitException:
                return PlanRequired("This skill requires a paid plan.");
            case SubscriptionRequiredException:
                return PlanRequired("This skill requires a subscription.");
            // Only unknown-skill (or unknown command) and unavailable blueprint failures are mapped; other blueprint
            // types fall to the default case and usually come back as null.
            case BlueprintException { Type: BlueprintExceptionType.UnknownSkill or BlueprintExceptionType.InvalidCommand } unknown:
                // When the exception's Message is blank, the text from MessageForUser is used
                // instead.
                return new CliError
                {
                    Code = CliErrorCode.NoSkill,
                    Message = string.IsNullOrWhiteSpace(unknown.Message) ? unknown.MessageForUser() : unknown.Message,
                    Hint = "Check the spelling of the command (-c), for example \"convert to jpg\"."
                };
            case BlueprintException { Type: BlueprintExceptionType.ServiceUnavailable } bp:
                return new CliError
                {
                    Code = CliErrorCode.ServiceError,
                    Message = string.IsNullOrWhiteSpace(bp.Message) ? "Valbera's skill service did not answer." : bp.Message,
                    Hint = "Try again in a minute."
                };
            default:
                // Only exceptions that NetworkErrors flags as transient become NetworkError (exit
                // 6), and unlike the NetworkException case they carry no Next command. Everything
                // else yields null.
                return Valbera.Utils.NetworkErrors.IsTransientNetworkError(e) ? new CliError
                {
                    Code = CliErrorCode.NetworkError,
                    Message = e.Message,
                    Hint = "Check the internet connection (and any proxy), then try again."
                } : null;
        }
    }

    /// <summary>
    /// Shared by the InsufficientCredits API type and NotEnoughCreditsException, so both exit with
    /// 4.
    /// </summary>
    public static CliError NotEnoughCredits() => new()
    {
        Code = CliErrorCode.NotEnoughCredits,
        Message = "Not enough credits.",
        Hint = "Buy credits or a plan, then run the command again.",
        Url = PricingUrl
    };
}
