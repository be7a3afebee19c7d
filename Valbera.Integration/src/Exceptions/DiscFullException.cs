/*
 * Wraps an exception caused by a full disc, reusing its message.
 */
namespace Valbera.Integration.Exceptions
{
    using System;

    public class DiscFullException : AbstractSkillRunNotOurFaultException
    {
        public DiscFullException(Exception innerException)
            : base(innerException)
        {
        }
    }
}
