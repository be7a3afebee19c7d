/*
 * A runner with no user interface: it keeps created jobs in a list, ignores job updates,
 * overwrites existing files, declines cloud consent and drops exception and skill-failure reports.
 */
using System.Collections.Generic;
using System.ComponentModel;
using Valbera.Integration;
using Valbera.License.Client;

namespace Valbera.Core;

public class DefaultRunner : AbstractRunner
{
    public List<JobViewModel> Jobs { get; private set; } = new();
    /// <summary>
    /// Serializes CreateJob's additions to Jobs when jobs are created from several threads.
    /// </summary>
    private readonly object _jobsLock = new();

    public DefaultRunner(Guid activationId,
        string clientName,
        RunModel model,
        Solution solution,
        ILogger logger,
        ICreditService creditService,
        IFontResolver fontResolver)
        : base(activationId, clientName, model, solution, logger, creditService, fontResolver)
    {
    }

    public override void CreateJob(JobViewModel model)
    {
        lock (_jobsLock)
        {
            Jobs.Add(model);
        }
    }

    public override void UpdateJob(JobViewModel model, PropertyChangedEventArgs args)
    {
        /* NOOP */
    }

    public override Task<DialogOption> AskShouldReplaceIfFileExists(FileInfo fileInfo)
    {
        // Always answers Yes, so an existing output file is replaced without asking.
        return Task.FromResult(DialogOption.Yes);
    }

    /// <summary>
    /// The silent runner has no prompt, so it always declines cloud consent.
    /// </summary>
    public override Task<bool> AskForCloudConsent() => Task.FromResult(false);

    /// <summary>
    /// The exception is dropped and nothing is sent.
    /// </summary>
    public override Task ReportException(Exception ex, Guid sessionId)
    {
        return Task.CompletedTask;
    }

    public override Task<string?> ReportSkillRequestFailed(Exception ex, SkillRequest request, IProgress<int>? progress)
    {
        return Task.FromResult<string?>(null);
    }
}
