using System.Diagnostics;
using Valbera.Core.Exceptions;
using Valbera.Core.Plugins.Manifests;
using Valbera.Core.Utils;
using Valbera.Integration;
using Valbera.Integration.Exceptions;
using Valbera.License.Client;
using Valbera.Utils;

namespace Valbera.Core;

public abstract partial class AbstractRunner
{
    /// <summary>
    /// What a skill is handed besides its request: the job's token and progress.
    /// </summary>
    private sealed class RunArguments : IRunArguments
    {
        public CancellationTokenSource CancellationTokenSource { get; set; }
        public IProgress<int> Progress { get; set; }
        public string WebhookUrl { get; set; }
        public Dictionary<string, string> EnvironmentSettings { get; set; } = new();
    }

    /// <summary>
    /// Runs one job: each step of the job's skill (one, or the steps of a sequence) on the previous
    /// step's output, each step metered as a node, then saves the last step's outputs where the
    /// path template says. The job ends Done, Cancelled, or failed (Error, NoOutputProduced,
    /// InsufficientCredits) with its error; nothing is thrown.
    /// </summary>
    private async Task _ExecuteJob(Job job)
    {
        JobViewModel jobModel = job.ViewModel;
        CancellationTokenSource cts = job.CancellationTokenSource;

        if (_abortAll || cts.IsCancellationRequested)
        {
            jobModel.State = JobStates.Cancelled;
            return;
        }

        jobModel.SolutionId = job.SkillRequest.SolutionId;
        jobModel.State = JobStates.InProgress;

        var steps = _Steps(job);
        List<NodeReport> nodes = new();
        SkillRequest request = job.SkillRequest;
        SkillResult result = null;
        Stopwatch stopwatch = new Stopwatch();

        try
        {
            for (int i = 0; i < steps.Length; i++)
            {
                (request, AbstractSkill skill) = await _PrepareStep(job, i, request, result);
                AbstractSkillManifest manifest = steps[i].Manifest;
                ParameterModel model = request.Model;

                int nodeId = await _CreateSkillJobNode(request.SessionId, request.Order, i, $"{request.Order}/{i}",
                    manifest.FullId, manifest.PluginId, skill, request.SolutionId, manifest.PluginVersion,
                    request.Input, IntendedToFileType(manifest, request.Input, model), model, cts);
                request.NodeId = nodeId;
                nodes.Add(new NodeReport(nodeId, null, null));

                stopwatch.Restart();
                result = await _RunStep(job, i, request, skill);
                stopwatch.Stop();
                nodes[i] = nodes[i] with { Reported = JobStates.Completed, Output = result.Output };
            }

            await _SaveJob(job, request, result, nodes, stopwatch);
        }
        catch (Exception ex) when (ex is OperationCanceledException || cts.IsCancellationRequested)
        {
            await _ReportNodes(request.SessionId, nodes, JobStates.Aborted, stopwatch);
            jobModel.State = JobStates.Cancelled;
        }
        catch (Exception ex)
        {
            await _FailJob(job, ex, request, nodes, stopwatch);
        }
    }

    /// <summary>
    /// The skills a job runs in turn with their step defaults: the steps of a sequence, or the
    /// job's one skill.
    /// </summary>
    internal static (AbstractSkillManifest Manifest, Dictionary<string, object> Defaults)[] _Steps(Job job)
    {
        return job.Manifest is SequenceSkillManifest sequence
            ? sequence.SequenceManifests.Value
            : [(job.Manifest, null)];
    }

    /// <summary>
    /// The request of step <paramref name="index"/> (the job's own for the first, the previous
    /// step's outputs after it) with the step's parameters, and the step's skill, loaded and given
    /// its defaults.
    /// </summary>
    internal async Task<(SkillRequest Request, AbstractSkill Skill)> _PrepareStep(Job job, int index, SkillRequest request, SkillResult previous)
    {
        var steps = _Steps(job);
        CancellationTokenSource cts = job.CancellationTokenSource;
        cts.Token.ThrowIfCancellationRequested();
        AbstractSkillManifest manifest = steps[index].Manifest;

        if (index > 0)
        {
            // A step that gave nothing leaves the next one nothing to work on.
            if (previous.Output == null || previous.Output.Count == 0)
            {
                throw new NoOutputException(NotCompletedMessage, manifest.FullId);
            }

            request = await _ConvertToRequest(request, previous, steps[index - 1].Manifest);
        }

        ParameterModel model = _StepParameterModel(index, steps.Length, manifest, steps[index].Defaults);
        request.Model = model;
        request.SkillId = manifest.FullId;
        job.ViewModel.Step = steps.Length > 1 ? manifest.Title ?? manifest.FullId : null;

        AbstractSkill skill = await manifest.GetSkill(cts.Token, null);
        await skill.PrepareDefaults(model, request.Input);
        return (request, skill);
    }

    /// <summary>
    /// Runs step <paramref name="index"/>'s skill on its request; an aborted run is a cancel, and
    /// the outputs it reports must be there.
    /// </summary>
    internal async Task<SkillResult> _RunStep(Job job, int index, SkillRequest request, AbstractSkill skill)
    {
        var steps = _Steps(job);
        CancellationTokenSource cts = job.CancellationTokenSource;
        AbstractSkillManifest manifest = steps[index].Manifest;
        ParameterModel model = request.Model;

        SkillResult result = await skill.Run(request, new RunArguments
        {
            CancellationTokenSource = cts,
            Progress = steps.Length > 1
                ? new Progress<int>(p => job.Progress.Report((index * 100 + p) / steps.Length))
                : job.Progress
        });

        if (result == null || result.Aborted || cts.IsCancellationRequested)
        {
            throw new OperationCanceledException(cts.Token);
        }

        result.Model ??= model;
        _CheckOutputFilesExist(manifest, result);
        _AdjustDerivedFrom(request, result, manifest.GetCardinality(model));
        return result;
    }

    /// <summary>
    /// Saves the last step's outputs and ends the job Done (or Aborted, or failed as the save
    /// left it); a result with only a label is Done with nothing to save.
    /// </summary>
    internal async Task _SaveJob(Job job, SkillRequest request, SkillResult result, List<NodeReport> nodes, Stopwatch stopwatch)
    {
        JobViewModel jobModel = job.ViewModel;
        jobModel.OutputDisplayType = result.OutputDisplayType;
        jobModel.OutputLabel = result.OutputLabel;

        if (result.Output == null || result.Output.Count == 0)
        {
            // A skill that only reports (a label or message) has nothing to save.
            if (!string.IsNullOrEmpty(result.OutputLabel))
            {
                await _ReportNodes(request.SessionId, nodes, JobStates.Done, stopwatch);
                jobModel.State = JobStates.Done;
                return;
            }

            var last = _Steps(job)[^1].Manifest;
            throw new NoOutputException(NoOutputException.StepName(last) + " produced no output.", last.FullId);
        }

        await _ProcessSkillOutput(jobModel, result, request);

        if (jobModel.State == JobStates.Completed)
        {
            await _ReportNodes(request.SessionId, nodes, JobStates.Done, stopwatch, jobModel);
            jobModel.State = JobStates.Done;
        }
        else if (jobModel.State == JobStates.Aborted)
        {
            await _ReportNodes(request.SessionId, nodes, JobStates.Aborted, stopwatch);
        }
        else
        {
            await _ReportNodes(request.SessionId, nodes, JobStates.Completed, stopwatch, failedMessage: jobModel.FailedMessage);
        }
    }

    /// <summary>
    /// Ends the job failed with the error as the user is shown it: out of credits, no output
    /// produced (not our fault), or Error.
    /// </summary>
    internal async Task _FailJob(Job job, Exception ex, SkillRequest request, List<NodeReport> nodes, Stopwatch stopwatch)
    {
        JobViewModel jobModel = job.ViewModel;
        Exception mapped = MapNetworkFailure(ex, job.CancellationTokenSource.Token) ?? await _MapToUserFriendlyException(ex, request);
        jobModel.Exception = mapped;
        jobModel.FailedMessage = SkillFailureMessage.For(mapped);
        jobModel.FailedFile = request.Input?.FirstOrDefault()?.OriginalPath;

        if (ShouldReportSkillFailure(ex, mapped))
        {
            ReportException(mapped, request.SessionId).FireAndForget();
        }

        await _ReportNodes(request.SessionId, nodes, JobStates.Completed, stopwatch,
            failedMessage: jobModel.FailedMessage, failedFile: jobModel.FailedFile);

        jobModel.State = mapped switch
        {
            Valbera.Core.Exceptions.NotEnoughCreditsException => JobStates.InsufficientCredits,
            AbstractSkillRunNotOurFaultException or NoOutputException => JobStates.NoOutputProduced,
            _ => JobStates.Failed
        };
    }

    /// <summary>
    /// A step's parameters: the recipe step's values when the recipe has one step per skill step,
    /// over the skill's and the sequence step's defaults.
    /// </summary>
    private ParameterModel _StepParameterModel(int index, int count, AbstractSkillManifest manifest, Dictionary<string, object> defaults)
    {
        var recipeSteps = Solution.Recipe.RecipeSequence;
        var recipeStep = recipeSteps.Count == count ? recipeSteps[index] : count == 1 ? recipeSteps.FirstOrDefault() : null;
        Dictionary<string, object>[] allDefaults = defaults == null
            ? [manifest.ParameterDefaults]
            : [manifest.ParameterDefaults, defaults];

        return recipeStep != null
            ? recipeStep.GetParameterModel(manifest.GetParameters(), allDefaults)
            : new ParameterModel(defaults ?? manifest.ParameterDefaults ?? new Dictionary<string, object>());
    }

    /// <summary>
    /// Tells the credit service how each node ended: the nodes that completed with
    /// <paramref name="completedState"/>, the node that never completed as failed. The cost of the
    /// job is added to the job model when one is given.
    /// </summary>
    private async Task _ReportNodes(Guid sessionId, List<NodeReport> nodes, JobStates completedState, Stopwatch stopwatch,
        JobViewModel jobModel = null, string failedMessage = null, string failedFile = null)
    {
        var (reported, neverRan) = PlanFailureReports(nodes);
        var costs = new List<SkillCost>();

        foreach (NodeReport node in reported)
        {
            var cost = await _ReportSkillJobNode(sessionId, node.NodeId, (int)completedState, files: node.Output,
                duration: stopwatch.ElapsedMilliseconds);
            if (cost != null)
            {
                costs.Add(cost);
            }
        }

        foreach (NodeReport node in neverRan)
        {
            await _ReportSkillJobNode(sessionId, node.NodeId, (int)JobStates.Failed, failedMessage ?? NotCompletedMessage, failedFile);
        }

        if (jobModel != null)
        {
            jobModel.ConsumptionCredits += costs.Sum(e => e.Credits);
        }
    }
}
