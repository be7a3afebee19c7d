namespace Valbera.Core.Exceptions
{
    /// <summary>
    /// Raised when a solution's parameters select zero files, typically because
    /// the configured glob pattern matched nothing in the specified folder.
    /// </summary>
    public class NoFilesSelectedException : NoOutputException
    {
        /// <summary>
        /// The pattern appears only in the message; the skill id goes to the base exception for its
        /// own use.
        /// </summary>
        public NoFilesSelectedException(string pattern, string skillId)
            : base($"No files matched the pattern '{pattern}'.", skillId)
        {
        }
    }
}
