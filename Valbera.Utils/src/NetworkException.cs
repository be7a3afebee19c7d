/*
 * Wraps a low-level failure with a user-facing message (DefaultMessage unless one is given) and an
 * optional host; NetworkErrors counts every instance as transient.
 */
using System;

namespace Valbera.Utils
{
    public class NetworkException : Exception
    {
        public const string DefaultMessage =
            "Valbera couldn't reach its servers. Check your internet connection or proxy settings and try again.";

        public NetworkException(Exception innerException, string host = null, string message = null)
            : base(message ?? DefaultMessage, innerException)
        {
            Host = host;
        }

        public string Host { get; }
    }
}
