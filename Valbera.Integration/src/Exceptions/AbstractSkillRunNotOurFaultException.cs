/*
 * Base for skill-run failures whose cause lies outside the run; it can carry the affected file and
 * a separate error text.
 */
namespace Valbera.Integration.Exceptions
{
    using System;
    using System.IO;

    public abstract class AbstractSkillRunNotOurFaultException : Exception
    {
        /// <summary>
        /// Copies the inner exception's message, so a null inner exception passes a null message to
        /// Exception.
        /// </summary>
        protected AbstractSkillRunNotOurFaultException(Exception innerException, FileInfo file = null)
            : base(innerException?.Message, innerException)
        {
            this.File = file;
        }

        protected AbstractSkillRunNotOurFaultException(string message, Exception innerException = null)
            : base(message, innerException)
        {
        }

        public FileInfo File { get; set; }

        public string ErrorText { get; set; }
    }
}
