/*
 * Custom formatter for format strings such as "{0:fs}" or "{0:fs1}". Numbers become a size in B,
 * Kb, Mb or Gb, with the digits after "fs" as the number of decimals (2 by default). GetFormat
 * hands this object to string.Format as the ICustomFormatter. Any other format falls back to the
 * argument's own formatting.
 */
using System;

namespace Valbera.Utils
{
	public class FileSizeFormatProvider : IFormatProvider, ICustomFormatter
	{
		private const string fileSizeFormat = "fs";
		private static readonly decimal OneKiloByte = 1024M;
		private static readonly decimal OneMegaByte = OneKiloByte * 1024M;
		private static readonly decimal OneGigaByte = OneMegaByte * 1024M;

		public object GetFormat(Type formatType)
		{
			if (formatType == typeof(ICustomFormatter))
			{
				return this;
			}

			return null;
		}

		public string Format(string format, object arg, IFormatProvider formatProvider)
		{
			if (format == null || !format.StartsWith(fileSizeFormat))
			{
				return defaultFormat(format, arg, formatProvider);
			}

			// Strings are excluded so that a numeric-looking string is not converted by
			// Convert.ToDecimal.
			if (arg is string)
			{
				return defaultFormat(format, arg, formatProvider);
			}

			decimal size;

			// Only InvalidCastException falls back to default formatting; other conversion errors
			// propagate.
			try
			{
				size = Convert.ToDecimal(arg);
			}
			catch (InvalidCastException)
			{
				return defaultFormat(format, arg, formatProvider);
			}

			string suffix;
			// The thresholds are strict, so exactly 1024 stays in bytes with suffix "B". 1536 with
			// "fs" divides to 1.5 and gives "1.50Kb".
			if (size > OneGigaByte)
			{
				size /= OneGigaByte;
				suffix = "Gb";
			}
			else if (size > OneMegaByte)
			{
				size /= OneMegaByte;
				suffix = "Mb";
			}
			else if (size > OneKiloByte)
			{
				size /= OneKiloByte;
				suffix = "Kb";
			}
			else
			{
				suffix = "B";
			}

			var precision = format.Substring(2);
			if (string.IsNullOrEmpty(precision))
			{
				precision = "2";
			}
			// The N format rounds to the precision and uses the current culture, not
			// formatProvider.
			return string.Format("{0:N" + precision + "}{1}", size, suffix);
		}

		private static string defaultFormat(string format, object arg, IFormatProvider formatProvider)
		{
			if (arg is IFormattable formattableArg)
			{
				return formattableArg.ToString(format, formatProvider);
			}
			return arg.ToString();
		}
	}
}
