/*
 * Marks an input file as corrupted: message and inner error come from the caught exception, and
 * errorText is stored separately in ErrorText.
 */
namespace Valbera.Integration.Exceptions
{
    using System;
    using System.IO;

    public class CorruptedFileException : AbstractSkillRunNotOurFaultException
    {
        public CorruptedFileException(
            Exception ex,
            FileInfo file = null,
            string errorText = null)
            : base(ex, file)
        {
            this.ErrorText = errorText;
        }
    }
}
