/*
 * Converts between a comma- or semicolon-separated platform list and a combined Platform flags
 * value. Entries that fail to parse are skipped, and null or Any formats to null.
 */
namespace Valbera.Core;

public static class PlatformConverter
{
	public static Platform Convert(string fromString)
	{
		if (string.IsNullOrEmpty(fromString))
			return Platform.Any;

		var result = Platform.Any;
		foreach (var platformStr in fromString.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries))
		{
			Platform? platform = Valbera.Integration.Utils.EnumUtils.Parse<Platform>(platformStr);

			if (platform.HasValue)
			{
				result |= platform.Value;
			}
		}
		return result;
	}

	public static string? Convert(Platform? fromPlatform)
	{
		if (fromPlatform == null)
			return null;

		var elements = new List<string>();

		if (fromPlatform == Platform.Any)
			return null;

		foreach (Platform platform in Enum.GetValues(typeof(Platform)))
		{
			// Any is skipped; every other enum member whose bits are all set in the value adds its
			// string value to the list.
			if (platform != Platform.Any && fromPlatform.Value.HasFlag(platform))
			{
				elements.Add(Valbera.Utils.EnumUtils.GetStringValue(platform) ?? "");
			}
		}
		return string.Join(",", elements);
	}
}
