/*
 * Builds a processing plan for a set of file inputs and prices it. Each input group is matched to
 * a skill manifest from a search order, and becomes a job whose cardinality comes from the recipe.
 * The jobs can be validated against the parameter model of the first recipe step. They can also be
 * turned into a cost request for the credit service. That request groups jobs by manifest id,
 * measures consumption for priced manifests, and describes each manifest recursively through
 * sequences and fallback chains.
 */
using Valbera.Core.Exceptions;
using Valbera.Core.Plugins;
using Valbera.Core.Plugins.Manifests;
using Valbera.Core.Recipes;
using Valbera.Integration;
using Valbera.Integration.Exceptions;
using Valbera.License.Client;

namespace Valbera.Core;

public class Solution
{
    private readonly IBlueprint _blueprint;
    private readonly ICreditService _creditService;

    public SolutionJob[] Jobs { get; private set; }

    public Recipe Recipe { get; private set; }

    /// <summary>
    /// A new id is generated for every Solution instance.
    /// </summary>
    public Guid SessionId { get; } = Guid.NewGuid();

    public Solution(
        IFileInputCollection inputs, 
        IBlueprint blueprint, 
        Recipe recipe,
        ICreditService creditService,
        string[] searchOrder = null
    )
    {
        _blueprint = blueprint;
        _creditService = creditService;
        Recipe = recipe;
        // By default the search order is the FullId of every platform alternative, in the order
        // the blueprint returns them.
        searchOrder ??= blueprint.GetPlatformAlternatives().Select(e => e.FullId).ToArray();
        // FindManifest throws when no manifest accepts a file type, so construction fails for any
        // input that no manifest in the search order can handle.
        Jobs = (
            from e in inputs.CreateJobs(
                    fileTypeId => FindManifest(searchOrder, blueprint, fileTypeId), 
                    manifest => AbstractSkillManifest.GetCardinality(manifest, recipe)
                )
            select new SolutionJob(e.fileInputs, e.manifest, e.cardinality)
        ).ToArray();
    }

    /// <summary>
    /// Returns the first manifest, in search order, with an accept rule for the file type, and
    /// skips ids the blueprint resolves to null. For example, with order [A, B] where only B
    /// accepts "png", "png" resolves to B. If nothing matches, it throws with both the type and the
    /// full order.
    /// </summary>
    private static AbstractSkillManifest FindManifest(string[] searchOrder, IBlueprint blueprint, string fileTypeId)
    {
        foreach (var id in searchOrder)
        {
            var manifest = blueprint.GetManifest(id);
            if (manifest != null && manifest.Accepts.Any(e => e.Accepts(fileTypeId)))
            {
                return manifest;
            }
        }

        throw new NoSolutionForFileTypeException(fileTypeId, searchOrder);
    }
    
    /// <summary>
    /// The preferred id is moved to the front and its other occurrences are removed. For example,
    /// alternatives [A, B, C] with preference B give [B, A, C]. A preferred id that is not among
    /// the alternatives is still prepended.
    /// </summary>
    public static string[] SearchOrderPreferring(IBlueprint blueprint, string preferredSkillId)
    {
        var allSignificantIds = blueprint.GetPlatformAlternatives().Select(e => e.FullId);
        if (preferredSkillId != null)
        {
            return allSignificantIds.Where(e => e != preferredSkillId)
                .Prepend(preferredSkillId)
                .ToArray();
        }
        return allSignificantIds.ToArray();
    }
        
    public static IFileInputCollection InputsHandledBy(IFileInputCollection inputs, IBlueprint blueprint, string[] searchOrder)
    {
        // Uses the same acceptance test as FindManifest, but over every resolvable manifest at
        // once, keeping inputs that at least one of them accepts.
        var manifests = searchOrder.Select(id => blueprint.GetManifest(id))
            .Where(e => e != null).ToArray();
        return inputs.Where(
            fileTypeId => manifests.Any(
                m => m.Accepts.Any(
                    a => a.Accepts(fileTypeId)
                )
            )
        );
    }

    public ParameterModel GetParameterModel()
    {
        // Built from the first recipe step and the first job's manifest, so it throws if there are
        // no jobs or no recipe steps.
        return Recipe.RecipeSequence.First().GetParameterModel(
            Jobs.First().Manifest.GetParameters(),
            [Jobs.First().Manifest.ParameterDefaults]
        );
    }

    public async Task<List<ParameterValidationError>> ValidateAsync()
    {
        // Skills are loaded concurrently, and Task.WhenAll keeps job order, so Zip pairs each
        // skill with its own job.
        var skills = await Task.WhenAll(Jobs.Select(e => 
            e.Manifest.GetSkill(CancellationToken.None)
        ));
        var pM = GetParameterModel();
        var fails = await Task.WhenAll(skills.Zip(Jobs, async (skill, job) =>
        {
            // Only inputs of type FileInputCollection are validated; any other input collection
            // contributes no errors.
            if (job.InputFiles is not FileInputCollection collection)
            {
                return new List<ParameterValidationError> { };
            }
            return await skill.Validate(pM, collection.Inputs);
        }));
        // Null results from a skill are dropped before the error lists are flattened.
        return fails.Where((f) => f != null).SelectMany((e) => e).ToList();
    }

    public async Task<ApiGetSolutionCostResponse> CalculateSolutionCostAsync(Guid activationId, CancellationToken ct)
    {
        return await _creditService.GetSolutionCostAsync(await GetApiGetSolutionCostRequest(activationId, ct), ct);
    }

    public async Task<ApiGetSolutionCostRequest> GetApiGetSolutionCostRequest(Guid activationId, CancellationToken ct)
    {
        var request = new ApiGetSolutionCostRequest
        {
            ActivationId = activationId
        };
        // Each distinct manifest FullId yields one cost entry holding all jobs that use it.
        var solutions = await Task.WhenAll(
            from e in Jobs.GroupBy(e => e.Manifest.FullId)
            select BuildSolution(e.ToArray(), ct)
        );
        request.Solutions = solutions;
        return request;
    }

    private async Task<ApiGetSolutionCostRequest.Solution> BuildSolution(SolutionJob[] jobs, CancellationToken ct)
    {
        var solution = new ApiGetSolutionCostRequest.Solution();
        var f = jobs.First().Manifest;
        solution.Jobs = await Task.WhenAll(
            jobs.Select(async job => await BuildJob(job, ct))
        );
        // The group is described through its first job's manifest. The call starts with no
        // parameter model, so BuildManifest computes the default one, along with an empty visited
        // set and depth zero.
        solution.Manifest = await BuildManifest(f, null, [], 0, ct);
        return solution;
    }
    
    private async Task<ApiGetSolutionCostRequest.Job> BuildJob(SolutionJob job, CancellationToken ct)
    {           
        var pM = GetParameterModel();
        ConsumptionMeasurement measurements = null;
        // Consumption is measured only for priced manifests; for the rest, Units stays null.
        if (job.Manifest.GetIsPriced())
        {
            measurements = await job.InputFiles.GetConsumptionMeasurement(
                pM,
                job.Manifest.FullId,
                (_) => SkillFactory(job.Manifest, ct),
                ct
            );
        }
        var j = new ApiGetSolutionCostRequest.Job
        {
            FromFileTypeIds = string.Join(";", job.InputFiles.FileTypeIds()),
            FileCountRange = job.InputFiles.Count().ToArray(),
            FileSizeInMbRange = job.InputFiles.GetFileSizeInMb().ToArray(),
            Units = measurements?.Units
        };
        return j;
    }

    private async Task<ApiGetSolutionCostRequest.Manifest> BuildManifest(AbstractSkillManifest manifest, ParameterModel pM, HashSet<string> visitedFallbacks, int depth, CancellationToken ct)
    {
        // When no model is passed, the default from the first recipe step and first job is used.
        pM ??= GetParameterModel();
        ApiGetSolutionCostRequest.Manifest r = new ApiGetSolutionCostRequest.Manifest();

        // Only the top level of a recipe's sequence, whose steps pair with the recipe steps by
        // position, swaps in the parameter model of its own recipe step built against that step's
        // skill; deeper levels (d above zero) and other sequences reuse the captured model.
        ParameterModel SequenceParameterModel(int sequenceIndex, int d, AbstractSkillManifest stepManifest, Dictionary<string, object> stepDefaults)
        {
            if (d == 0 && manifest.PluginId == "Recipe")
            {
                pM = Recipe.RecipeSequence.ElementAt(sequenceIndex).GetParameterModel(
                    stepManifest.GetParameters(),
                    [stepDefaults]
                );
            }
            return pM;
        }

        if (manifest is SequenceSkillManifest sequence)
        {
            // Each sequence step gets its own copy of the visited set, so fallbacks visited in one
            // branch do not block another.
            r.Sequence = await Task.WhenAll(
                sequence.SequenceManifests.Value.Select(
                    async (e, sequenceIndex) => await BuildManifest(e.Item1, SequenceParameterModel(sequenceIndex, depth, e.Item1, e.Item2), [..visitedFallbacks], depth + 1, ct)
                )
            );
        } else if (manifest is FacadeSkillManifest facade)
        {
            // A facade is described only by the id of its first inner manifest, with no multiplier
            // or cardinality.
            r.SkillId = facade.Manifests.Value.First().FullId;
        }
        else
        {
            r.SkillId = manifest.FullId;
            // The multiplier stays 1 unless the manifest is priced, in which case a prepared skill
            // supplies it for the current model.
            var multiplier = 1d;
            if (manifest.GetIsPriced())
            {
                var t = await SkillFactory(manifest, ct);
                multiplier = await t.GetCreditMultiplier(pM, ct);
            }
            r.Multiplier = multiplier;
            r.Cardinality = manifest.GetCardinality(pM).ToString();
            // A "@" value is passed through as a one-element list; otherwise outputs are computed
            // from an empty input list.
            r.Produces = manifest.Produces == "@"
                ? [manifest.Produces]
                : manifest.GetProduces([], pM);
        }
        // A fallback is followed only if its id is unvisited. The resolved id is then added to the
        // shared set, not a copy, so the fallback's own chain cannot return to it.
        if (manifest.FallbackSkillId != null && !visitedFallbacks.Contains(manifest.FallbackSkillId))
        {
            var skillId = BlueprintFallbacks.RunnableFallback(_blueprint, manifest.FallbackSkillId, visitedFallbacks);
            if (skillId != null)
            {
                var fallbackSkill = _blueprint.GetManifest.Invoke(skillId);
                if (fallbackSkill == null)
                {
                    // The resolved fallback id must map to a manifest; otherwise describing the
                    // whole request fails.
                    throw new ArgumentException($"Can't find '{skillId}' skill.");
                }
                visitedFallbacks.Add(skillId);
                r.Fallback = await BuildManifest(
                    fallbackSkill,
                    pM,
                    visitedFallbacks,
                    depth + 1,
                    ct
                );
            }
        }

        return r;
    }

    private Task<AbstractSkill> SkillFactory(AbstractSkillManifest manifest, CancellationToken ct)
    {
        // Each skill has PrepareResources awaited before it is handed out, and Unwrap flattens the
        // nested task. If GetSkill faults, reading t.Result throws an AggregateException that
        // wraps the original error.
        return manifest.GetSkill(ct).ContinueWith(async t =>
        {
            await t.Result.PrepareResources(ct);
            return t.Result;
        }, ct).Unwrap();
    }
}
