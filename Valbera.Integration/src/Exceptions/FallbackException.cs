/*
 * Same shape as the corrupted-file case, but every argument is optional, so it can be thrown with
 * no cause at all.
 */
namespace Valbera.Integration.Exceptions
{
    using System;
    using System.IO;

    public class FallbackException : AbstractSkillRunNotOurFaultException
    {
        public FallbackException(
            Exception ex = null,
            FileInfo file = null,
            string errorText = null)
            : base(ex, file)
        {
            this.ErrorText = errorText;
        }
    }
}
