namespace Valbera.Core;

/// <summary>
/// Reads where output goes: an output folder and a path template, from a recipe's own values and
/// from an output path given by the user (a folder, a special folder such as "&lt;Desktop&gt;", or a
/// file name).
/// </summary>
public static class OutputParser
{
	/// <summary>
	/// The special folders <see cref="AbstractRunner.GetOutputDirectory(string, string)"/> resolves.
	/// </summary>
	private static readonly string[] SpecialDirectories =
		["Directory", "Desktop", "Downloads", "Documents", "Pictures", "Music", "Videos", "Usb"];

	public static bool IsSpecialDirectory(string outputDirectory)
		=> outputDirectory != null
		   && SpecialDirectories.Any(e => outputDirectory.Equals($"<{e}>", StringComparison.InvariantCultureIgnoreCase));

	/// <summary>
	/// Combines the recipe's folder and template with the output path and template given by the
	/// user. An output path is a folder when it is a special folder, ends in a separator, is an
	/// existing folder or has no extension; otherwise it is a file name, whose folder becomes the
	/// output folder and whose name the template. A given template wins over both.
	/// </summary>
	public static (string, string) Parse(string outputDirectory, string outputPathTemplate, string output, string outputTemplate, string workingDirectory)
	{
		var directory = outputDirectory;
		var template = outputPathTemplate;

		if (!string.IsNullOrWhiteSpace(output))
		{
			output = output.Trim().Trim('"');
			if (IsSpecialDirectory(output))
			{
				directory = output;
			}
			else
			{
				var fullPath = Path.GetFullPath(Path.Combine(workingDirectory ?? Environment.CurrentDirectory, output));
				if (Path.EndsInDirectorySeparator(output) || Directory.Exists(fullPath) || string.IsNullOrEmpty(Path.GetExtension(fullPath)))
				{
					directory = Path.TrimEndingDirectorySeparator(fullPath);
				}
				else
				{
					directory = Path.GetDirectoryName(fullPath);
					template = Path.GetFileName(fullPath);
				}
			}
		}

		if (!string.IsNullOrWhiteSpace(outputTemplate))
		{
			template = outputTemplate;
		}

		return (directory, template);
	}

	public static string MissingOutputDirectoryMessage(string outputDirectory)
		=> $"The output folder '{outputDirectory}' does not exist. Create it first, or choose another folder.";
}
