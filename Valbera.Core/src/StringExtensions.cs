using System.Text.RegularExpressions;

namespace Valbera.Core;

/// <summary>
/// String helpers used across Core and its hosts.
/// </summary>
public static class StringExtensions
{
	public static bool IsNullOrEmpty(this string value) => string.IsNullOrEmpty(value);

	/// <summary>
	/// Null for a null, empty or blank string; the string itself otherwise.
	/// </summary>
	public static string NullIfWhiteSpace(this string value) => string.IsNullOrWhiteSpace(value) ? null : value;

	public static string FirstCharToUpper(this string value) => Valbera.Integration.Utils.StringUtils.Capitalize(value);

	/// <summary>
	/// The words of a text, split on any run of white space.
	/// </summary>
	public static string[] SplitToWords(this string value)
		=> (value ?? string.Empty).Split((char[])null, StringSplitOptions.RemoveEmptyEntries);

	/// <summary>
	/// Every run of white space becomes one space.
	/// </summary>
	public static string NormalizeSpaces(this string value)
		=> value == null ? null : Regex.Replace(value, @"\s+", " ");

	/// <summary>
	/// Line feeds without a carriage return become the platform's line ending, so text read from
	/// XML (which normalises line ends to LF) keeps the line ends it was written with.
	/// </summary>
	public static string FixLonelyLf(this string value)
		=> value == null ? null : Regex.Replace(value, @"(?<!\r)\n", Environment.NewLine);
}
