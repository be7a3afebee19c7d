/*
 * Derives from IOException, so handlers catching IOException also catch an abandoned download.
 */
using System.IO;

namespace Valbera.Utils
{
	public class IncompleteDownloadException : IOException
	{
		public IncompleteDownloadException(string message) : base(message) { }

		public IncompleteDownloadException(string message, System.Exception innerException) : base(message, innerException) { }
	}
}
