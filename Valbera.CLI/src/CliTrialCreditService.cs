using Valbera.License.Client;

namespace Valbera.CLI;

/// <summary>
/// Wraps the ValbeRa solution cost call so the CLI keeps authorisation while its
/// baked-in trial budget remains. Job node creation and reporting pass through to
/// the wrapped service untouched.
/// </summary>
public sealed class CliTrialCreditService : ICreditService
{
    /// <summary>
    /// Every call except the cost lookup is passed straight to this inner service.
    /// </summary>
    private readonly ICreditService _inner;
    private readonly ApiCliAllowance _trial;

    /// <summary>Script credits.</summary>
    public const int JobCreditCurrency = 1;

    /// <summary>
    /// Both arguments are stored as given. Adjust treats a null trial as no trial and returns the
    /// response unchanged.
    /// </summary>
    public CliTrialCreditService(ICreditService inner, ApiCliAllowance trial)
    {
        _inner = inner;
        _trial = trial;
    }

    /// <summary>
    /// Asks the wrapped service for the cost and lets the trial fund it where it can.
    /// </summary>
    public async Task<ApiGetSolutionCostResponse> GetSolutionCostAsync(
        ApiGetSolutionCostRequest body, CancellationToken ct)
    {
        // The inner cost is fetched first, so the trial only ever raises what the service returned
        // and never replaces the call.
        var response = await _inner.GetSolutionCostAsync(body, ct);
        return Adjust(response, _trial);
    }

    /// <summary>
    /// Raises a script-credit balance to what the bill needs while the trial has runs
    /// left. A response that already states its trial position is left as it is.
    /// </summary>
    public static ApiGetSolutionCostResponse Adjust(
        ApiGetSolutionCostResponse response, ApiCliAllowance trial)
    {
        // A null response, a response without currency costs, a missing trial or a used-up trial
        // all return the response as it came.
        if (response?.CurrencyCosts == null || trial == null || !trial.HasRunsLeft())
        {
            return response;
        }
        // If the service already reported a trial position, that position wins and no balance is
        // raised here.
        if (KnowsTrial(response))
        {
            return response;
        }
        // Only script credits (currency 1) are topped up. Every other currency keeps the balance
        // the service sent.
        foreach (var cost in response.CurrencyCosts.Where(c => c.CreditCurrencyId == JobCreditCurrency))
        {
            // A balance already at or above the bill is left alone, so the trial never lowers a
            // balance.
            if (cost.CreditBalance >= cost.MaxCredits)
            {
                continue;
            }
            // This mutates the response in place. For example, a balance of 2 against MaxCredits
            // of 5 becomes 5. The same object is returned.
            cost.CreditBalance = cost.MaxCredits;
        }
        return response;
    }

    /// <summary>
    /// A response that already stated its trial position needs none from us.
    /// </summary>
    public static bool KnowsTrial(ApiGetSolutionCostResponse response)
    {
        // Either signal counts: the covered flag, or any allowance object at all, even one with
        // runs left.
        return response.CoveredByCliTrial || response.CliAllowance != null;
    }

    /// <summary>
    /// This is a plain pass-through. Job nodes are created and charged exactly as the inner service
    /// does it.
    /// </summary>
    public Task<int> CreateSkillJobNodeAsync(Guid activationId, Guid sessionId, int index, int depth,
        string path, string skillId, string pluginId, string solutionId, string pluginVersion,
        string fromFileType, string toFileType, int fileCount, double fileSizeInMb, long? units, double multiplier,
        string clientName, string clientVersion, string clientKey,
        string command, bool debug, CancellationToken ct)
    {
        return _inner.CreateSkillJobNodeAsync(activationId, sessionId, index, depth,
            path, skillId, pluginId, solutionId, pluginVersion, fromFileType, toFileType, fileCount, fileSizeInMb,
            units, multiplier, clientName, clientVersion, clientKey,
            command, debug, ct);
    }

    /// <summary>
    /// Reports pass through unchanged, including the cost and balance the inner service returns.
    /// </summary>
    public Task<(int Cost, int? Balance)> ReportSkillJobNodeAsync(Guid activationId, Guid sessionId, int nodeId,
        int state, string toFileTypes, string? failedMessage, string? failedFile, long? duration, CancellationToken ct)
    {
        return _inner.ReportSkillJobNodeAsync(activationId, sessionId, nodeId,
            state, toFileTypes, failedMessage, failedFile, duration, ct);
    }
}
