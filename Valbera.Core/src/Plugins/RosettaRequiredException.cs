using Valbera.Integration.Exceptions;

namespace Valbera.Core.Plugins
{
    /// <summary>
    /// A skill's own tool is an x64 binary, and this Mac has no Rosetta installed to run it. The tool itself
    /// is fine; the skill simply cannot run on this Mac until the user installs Rosetta, so the
    /// failure is the environment's rather than something the user did, and carries the instruction
    /// in the exception text.
    /// </summary>
    public class RosettaRequiredException : AbstractSkillRunNotOurFaultException
    {
        /// <summary>The one command that installs it; fixed so the wording cannot drift per tool.</summary>
        public const string InstallCommand = "softwareupdate --install-rosetta";

        /// <summary>
        /// The same Describe text goes to both the base message and ErrorText, so the two always
        /// match.
        /// </summary>
        public RosettaRequiredException(string toolName)
            : base(Describe(toolName))
        {
            ToolName = toolName;
            ErrorText = Describe(toolName);
        }

        /// <summary>
        /// The tool name exactly as given, kept apart from the message so callers can use it
        /// without parsing text.
        /// </summary>
        public string ToolName { get; }

        /// <summary>
        /// The text the user reads, built once so <see cref="System.Exception.Message"/> and
        /// <see cref="AbstractSkillRunException.ErrorText"/> cannot disagree. It names the command the
        /// user would otherwise have to go and look up.
        /// </summary>
        private static string Describe(string toolName) =>
            $"This conversion uses {toolName}, which is only available for Intel Macs so far. It runs on this Mac " +
            $"through Rosetta, which is not installed. To install Rosetta, open Terminal, run \"{InstallCommand}\" " +
            "and accept the licence, then try again.";
    }
}
