/*
 * Reports a cloud-side failure with its message and, when known, the id of the process involved.
 */
namespace Valbera.Integration.Exceptions
{
    using System;

    public class CloudException : Exception
    {
        public string ProcessId { get; set; }

        public CloudException(string message, string processId = null)
            : base(message)
        {
            this.ProcessId = processId;
        }
    }
}
