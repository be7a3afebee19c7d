/*
 * Wraps a permission failure, copying the inner message and recording the file involved if given.
 */
namespace Valbera.Integration.Exceptions
{
    using System;
    using System.IO;

    public class NoPermissionException : AbstractSkillRunNotOurFaultException
    {
        public NoPermissionException(Exception innerException, FileInfo fileInfo = null)
            : base(innerException, fileInfo)
        {
        }
    }
}
