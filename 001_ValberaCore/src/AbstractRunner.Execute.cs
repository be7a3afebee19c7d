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

        (AbstractSkillManifest Manifest, Dictionary<string, object> Defaults)[] steps =
            job.Manifest is SequenceSkillManifest sequence
                ? sequence.SequenceManifests.Value
                : [(job.Manifest, null)];

        List<NodeReport> nodes = new();
        SkillRequest request = job.SkillRequest;
        SkillResult result = null;
        Stopwatch stopwatch = new Stopwatch();

        try
        {
            for (int i = 0; i < steps.Length; i++)
            {
                cts.Token.ThrowIfCancellationRequested();
                AbstractSkillManifest manifest = steps[i].Manifest;

                if (i > 0)
                {
                    // A step that gave nothing leaves the next one nothing to work on.
                    if (result.Output == null || result.Output.Count == 0)
                    {
                        throw new NoOutputException(NotCompletedMessage, manifest.FullId);
                    }

                    request = await _ConvertToRequest(request, result, steps[i - 1].Manifest);
                }

                ParameterModel model = _StepParameterModel(i, steps.Length, manifest, steps[i].Defaults);
                request.Model = model;
                request.SkillId = manifest.FullId;
                jobModel.Step = steps.Length > 1 ? manifest.Title ?? manifest.FullId : null;

                AbstractSkill skill = await manifest.GetSkill(cts.Token, null);
                await skill.PrepareDefaults(model, request.Input);

                int nodeId = await _CreateSkillJobNode(request.SessionId, request.Order, i, $"{request.Order}/{i}",
                    manifest.FullId, manifest.PluginId, skill, request.SolutionId, manifest.PluginVersion,
                    request.Input, IntendedToFileType(manifest, request.Input, model), model, cts);
                request.NodeId = nodeId;
                nodes.Add(new NodeReport(nodeId, null, null));

                stopwatch.Restart();
                result = await skill.Run(request, new RunArguments
                {
                    CancellationTokenSource = cts,
                    Progress = steps.Length > 1
                        ? new Progress<int>(p => job.Progress.Report((i * 100 + p) / steps.Length))
                        : job.Progress
                });
                stopwatch.Stop();

                if (result == null || result.Aborted || cts.IsCancellationRequested)
                {
                    throw new OperationCanceledException(cts.Token);
                }

                result.Model ??= model;
                _CheckOutputFilesExist(manifest, result);
                _AdjustDerivedFrom(request, result, manifest.GetCardinality(model));
                nodes[i] = nodes[i] with { Reported = JobStates.Completed, Output = result.Output };
            }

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

                throw new NoOutputException(NoOutputException.StepName(steps[^1].Manifest) + " produced no output.",
                    steps[^1].Manifest.FullId);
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
        catch (Exception ex) when (ex is OperationCanceledException || cts.IsCancellationRequested)
        {
            await _ReportNodes(request.SessionId, nodes, JobStates.Aborted, stopwatch);
            jobModel.State = JobStates.Cancelled;
        }
        catch (Exception ex)
        {
            Exception mapped = MapNetworkFailure(ex, cts.Token) ?? await _MapToUserFriendlyException(ex, request);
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
                _ => JobStates.Error
            };
        }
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
