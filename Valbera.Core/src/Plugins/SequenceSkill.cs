/*
 * Represents a chain of skills, each step given as a manifest paired with its parameters, and
 * answers what is asked of a skill by delegating to the skills those manifests resolve to.
 * Validation and consumption use the first step only, and defaults are prepared for each step in
 * order. Resources and credit multipliers cover every resolved skill. The skill type follows the
 * category of the last step.
 */
using Valbera.Core.Plugins.Manifests;
using Valbera.Integration;
using Valbera.Integration.Plugins;

namespace Valbera.Core.Plugins
{
    public class SequenceSkill : AbstractSkill
    {
        public (AbstractSkillManifest, Dictionary<string, object>)[] Sequence { get; set; } // Manifest and params, respectively

        public SequenceSkill((AbstractSkillManifest, Dictionary<string, object>)[] sequence)
        {
            Sequence = sequence;
        }

        /// <summary>
        /// Running a sequence directly is not supported.
        /// </summary>
        /// <exception cref="NotImplementedException"></exception>
        public async override Task<SkillResult> Run(SkillRequest originalRequest, IRunArguments runArguments)
        {
            await Task.CompletedTask;
            throw new NotImplementedException();
        }

        public override async Task<List<Integration.Exceptions.ParameterValidationError>> Validate(ParameterModel model, IEnumerable<FileInput> inputFiles)
        {
            // The model and input files go unchanged to the first step's skill; First throws when
            // Sequence is empty.
            return await (await Sequence.First().Item1.GetSkill(CancellationToken.None)).Validate(model, inputFiles);
        }

        private Task<AbstractSkill[]> GetSkills(CancellationToken ct, IProgress<int> progress)
        {
            // Distinct compares manifest-and-parameter tuples, so a pair listed twice with the
            // same dictionary object is resolved once, while the same manifest with a different
            // dictionary is resolved again. Resolutions run concurrently and share one progress
            // reporter; WhenAll returns them in Sequence order.
            return Task.WhenAll(Sequence.Distinct().Select(async e => {
                return await e.Item1.GetSkill(ct, progress);
            }));
        }

        public override async Task PrepareResources(CancellationToken ct, IProgress<int> progress)
        {
            // Skills are prepared one after another, each given the same token and progress
            // reporter.
            foreach (var skill in await GetSkills(ct, progress))
            {
                await skill.PrepareResources(ct, progress);
            }
        }


        public async override Task<ConsumptionMeasurement> GetConsumptionUnits(FileInput inputFile, ParameterModel model, CancellationToken ct)
        {
            // Because GetSkills keeps Sequence order, this is the skill of the first step.
            var skill = (await GetSkills(ct, new Progress<int>()))?.First();

            return await skill?.GetConsumptionUnits(inputFile, model, ct)!;
        }

        public async override Task<double> GetCreditMultiplier(ParameterModel model, CancellationToken ct)
        {
            double[] multipliers = await Task.WhenAll((await GetSkills(ct, new Progress<int>())).Select(async skill =>
            {
                return await skill.GetCreditMultiplier(model, ct);
            }));

            // Returns the neutral 1.0 when no step sets a multiplier, which also covers an empty
            // sequence.
            if (multipliers.All(x => x == 1.0d))
                return 1.0d;

            // Example: [1.0, 1.5, 1.0] returns 1.5; [1.5, 2.0] makes SingleOrDefault throw, which
            // is caught and leads to the exception below.
            try
            {
                var retVal = multipliers.SingleOrDefault(x => x != 1.0d);

                return retVal;
            }
            catch (InvalidOperationException)
            {

            }

            throw new Exception("More than one skill in sequence is trying to specify a credit multiplier.");
        }

        public async override Task PrepareDefaults(ParameterModel model, IEnumerable<FileInput>? inputFiles)
        {
            bool first = true;
            foreach ((AbstractSkillManifest, Dictionary<string, object>) task in Sequence)
            {
                // A step that fails to resolve or prepare is skipped so later steps still get
                // defaults; first is cleared in finally so only the first step gets the input
                // files even when it fails.
                try
                { 
                    var skill = await task.Item1.GetSkill(CancellationToken.None);
                    
                    await skill.PrepareDefaults(model, first ? inputFiles : null);
                }
                catch (Exception)
                {

                }
                finally
                {
                    first = false;
                }
            }
        }

        
        public override SkillType GetSkillType()
        {
            // On an empty sequence LastOrDefault yields a default tuple with a null manifest, so
            // the category test fails and the result is Constrained.
            var final = Sequence.LastOrDefault().Item1;

            if(!string.Equals(final?.Category, "Export", StringComparison.OrdinalIgnoreCase))
                return SkillType.Constrained;
            else
                return SkillType.Unconstrained;
        }

        public override bool HasPreview()
        {
            return false;
        }
    }
}
