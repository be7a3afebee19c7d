using Valbera.Integration.Exceptions;

namespace Valbera.Core.Exceptions
{
    /// <summary>
    /// Raised when input files the user gave are gone (moved, renamed or deleted) while they were
    /// being worked on: the user's situation, not a fault of the skill.
    /// </summary>
    public class MissingInputFileException : AbstractSkillRunNotOurFaultException
    {
        private MissingInputFileException(string message, IReadOnlyList<string> paths)
            : base(message)
        {
            Paths = paths;
            ErrorText = message;
        }

        public IReadOnlyList<string> Paths { get; }

        public static MissingInputFileException For(IEnumerable<string> paths)
        {
            var list = paths.Distinct().ToList();
            var first = list.Count > 0 ? $"\"{list[0]}\"" : "an input file";
            var more = list.Count > 1 ? $" (and {list.Count - 1} more)" : "";
            return new MissingInputFileException(
                $"Can't find {first}{more}. It might have been moved, renamed or deleted while it was being converted.", list);
        }
    }
}
