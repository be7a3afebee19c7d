using System;
using System.Net.Mail;

namespace Valbera.Utils
{
	public static class Validators
	{
		public static bool ValidateEmail(string email)
		{
			try
			{
				var addr = new MailAddress(email);
				return addr.Address == email;
			}
			catch
			{
				return false;
			}
		}

		public static bool ValidateGuid(string guid)
		{
			return Guid.TryParse(guid, out var result);
		}

		/// <summary>
		/// Only absolute URIs pass; a relative path gives false.
		/// </summary>
		public static bool ValidateUrl(string url)
		{
			return Uri.TryCreate(url, UriKind.Absolute, out var result);
		}
	}
}
