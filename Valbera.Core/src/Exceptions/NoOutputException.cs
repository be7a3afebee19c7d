using Valbera.Core.Plugins.Manifests;
using Valbera.Integration;
using Valbera.Integration.Exceptions;
using System.Text.RegularExpressions;

namespace Valbera.Core.Exceptions
{
    /// <summary>
    /// Raised when a step ran without error but emitted no output files.
    /// 
    /// Carries a complete resolved message.
    /// </summary>
    public class NoOutputException : FallbackException
    {
        /// <summary>
        /// The base constructor gets no values besides the message; the text the user sees comes
        /// only through the Message override below.
        /// </summary>
        public NoOutputException(string message, string skillId) : base(null, null, message)
        {
            _message = message;
            SkillId = skillId;
        }

        private readonly string _message;

        /// <summary>
        /// Message always returns the string passed in, whatever the base type builds from its
        /// arguments.
        /// </summary>
        public override string Message => _message;

        /// <summary>
        /// The id of the step that produced nothing. Null when the step is
        /// a composite of other steps.
        /// </summary>
        public string SkillId { get; }

        /// <summary>
        /// Builds the message from the step that produced nothing and the
        /// files it was given, rather than making the caller assemble
        /// both strings separately.
        /// </summary>
        public static NoOutputException For(AbstractSkillManifest step, IEnumerable<FileInput> inputs)
        {
            // If the step itself is a composite, the message names its inner
            // steps and no single step id is reported.
            if (step is FacadeSkillManifest facade)
            {
                return new NoOutputException(
                    string.Join(" / ", facade.Manifests.Value.Select(StepName)) +
                        " produced no files from " + DescribeInputs(inputs) + ".",
                    skillId: null
                );
            }

            return new NoOutputException(
                StepName(step) + " produced no files from " + DescribeInputs(inputs) + ".",
                skillId: step.FullId
            );
        }

        /// <summary>
        /// What a step is called in a message aimed at the user -- its
        /// title as configured, and its plugin for context (omitted when
        /// the plugin is "Recipe").
        ///
        /// Falls back to a humanised version of the id when there is no
        /// title at all.
        /// </summary>
        public static string StepName(AbstractSkillManifest step)
        {
            // A composite is described by the names of its inner steps.
            if (step is FacadeSkillManifest recipe)
            {
                // Nested composites flatten recursively. Two inner steps titled A and B in the
                // Files plugin give "'A' (Files) / 'B' (Files)".
                return string.Join(" / ", recipe.Manifests.Value.Select(StepName));
            }

            // A whitespace-only title counts as missing and falls back to the humanised id.
            string id = string.IsNullOrWhiteSpace(step.Title) ? Humanize(step.Id) : step.Title;

            // Drop the "Valbera.Plugin." prefix off a plugin id for display.
            string plugin = step.PluginId is not null && step.PluginId.StartsWith("Valbera.Plugin.")
                ? step.PluginId.Substring("Valbera.Plugin.".Length)
                : step.PluginId;

            // PluginId "Valbera.Plugin.Files" and title "Rename" give "'Rename' (Files)". With
            // PluginId "Valbera.Plugin.Recipe", null or empty, it is just "'Rename'".
            return plugin is null or "" or "Recipe" ? $"'{id}'" : $"'{id}' ({plugin})";
        }

        /// <summary>
        /// Splits a CamelCase id into readable words, lower-casing every
        /// word after the first -- "MoveAndRenameToClipboard" becomes
        /// "Move and rename to clipboard".
        /// </summary>
        internal static string Humanize(string? id)
        {
            if (string.IsNullOrEmpty(id))
            {
                // With this fallback a message reads "'This step' produced no files from ...".
                return "This step";
            }

            // The split falls only where a lower-case letter or digit meets a capital, so capital
            // runs stay joined. "ToPDFFile" becomes "To pdffile".
            var parts = Regex.Split(id, "(?<=[a-z0-9])(?=[A-Z])");
            return string.Join(" ", parts.Select((word, i) => i == 0 ? word : word.ToLowerInvariant()));
        }

        /// <summary>
        /// Describes what a step was given, naming the distinct input
        /// types.
        /// </summary>
        internal static string DescribeInputs(IEnumerable<FileInput>? inputs)
        {
            var list = inputs?.ToList() ?? new List<FileInput>();
            // Files with no type id still count toward the total. Three files typed "pdf", "pdf"
            // and "" give "3 files (pdf)".
            var types = list.Select(e => e.FileTypeId).Where(e => !string.IsNullOrEmpty(e)).Distinct().ToList();
            var typesText = types.Any() ? string.Join(", ", types) : null;

            return list.Count switch
            {
                0 => "no input",
                1 => typesText is null ? "the file" : $"the {typesText} file",
                _ => typesText is null ? $"{list.Count} files" : $"{list.Count} files ({typesText})",
            };
        }
    }
}
