/*
 * Wraps a memory failure; inside this namespace its name shadows System.OutOfMemoryException.
 */
namespace Valbera.Integration.Exceptions
{
    using System;

    public class OutOfMemoryException : AbstractSkillRunNotOurFaultException
    {
        public OutOfMemoryException(Exception innerException)
            : base(innerException)
        {
        }
    }
}
