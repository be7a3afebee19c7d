using Microsoft.Extensions.FileSystemGlobbing;
using Microsoft.Extensions.FileSystemGlobbing.Abstractions;
using Valbera.Core.Exceptions;

namespace Valbera.Core;

/// <summary>
/// Resolves one input given by the user (a file, a folder or a wildcard pattern, absolute or
/// relative to the working directory) to the files it names, each with the folder it was found
/// from. A path that cannot be a path raises <see cref="InvalidInputPathException"/>; a path that
/// does not exist names no file. Folders that cannot be opened are skipped and collected.
/// </summary>
public static class FilePatternMatcher
{
	private static readonly char[] Wildcards = ['*', '?'];

	public static List<(string FilePath, string Folder)> Match(string pattern, string workingDirectory, bool recursiveSearch, ICollection<string>? inaccessibleDirectories)
	{
		var result = new List<(string, string)>();
		if (string.IsNullOrWhiteSpace(pattern))
		{
			return result;
		}

		string fullPath;
		try
		{
			fullPath = Path.GetFullPath(Path.Combine(workingDirectory ?? Directory.GetCurrentDirectory(), pattern));
		}
		catch (Exception e) when (e is ArgumentException or NotSupportedException or PathTooLongException)
		{
			throw new InvalidInputPathException(pattern, "it is not a valid path.", e);
		}

		if (File.Exists(fullPath))
		{
			result.Add((fullPath, Path.GetDirectoryName(fullPath)));
			return result;
		}

		if (Directory.Exists(fullPath))
		{
			AddFolder(fullPath, fullPath, recursiveSearch, result, inaccessibleDirectories);
			return result;
		}

		if (fullPath.IndexOfAny(Wildcards) < 0)
		{
			return result;
		}

		// The folder is the part before the first segment with a wildcard; the rest is the glob.
		var segments = fullPath.Split(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
		var firstWild = Array.FindIndex(segments, e => e.IndexOfAny(Wildcards) >= 0);
		var baseDirectory = string.Join(Path.DirectorySeparatorChar, segments.Take(firstWild));
		if (string.IsNullOrEmpty(baseDirectory))
		{
			baseDirectory = Path.GetPathRoot(fullPath);
		}

		if (!Directory.Exists(baseDirectory))
		{
			return result;
		}

		var glob = string.Join('/', segments.Skip(firstWild));
		var matcher = new Matcher(StringComparison.OrdinalIgnoreCase);
		matcher.AddInclude(recursiveSearch && !glob.Contains('/') ? "**/" + glob : glob);
		try
		{
			var matches = matcher.Execute(new DirectoryInfoWrapper(new DirectoryInfo(baseDirectory)));
			foreach (var file in matches.Files)
			{
				result.Add((Path.GetFullPath(Path.Combine(baseDirectory, file.Path)), baseDirectory));
			}
		}
		catch (UnauthorizedAccessException)
		{
			inaccessibleDirectories?.Add(baseDirectory);
		}

		return result;
	}

	private static void AddFolder(string directory, string folder, bool recursive, List<(string, string)> result, ICollection<string>? inaccessibleDirectories)
	{
		string[] files;
		string[] subDirectories;
		try
		{
			files = Directory.GetFiles(directory);
			subDirectories = recursive ? Directory.GetDirectories(directory) : [];
		}
		catch (Exception e) when (e is UnauthorizedAccessException or IOException)
		{
			inaccessibleDirectories?.Add(directory);
			return;
		}

		foreach (var file in files.Order(StringComparer.OrdinalIgnoreCase))
		{
			result.Add((file, folder));
		}

		foreach (var subDirectory in subDirectories.Order(StringComparer.OrdinalIgnoreCase))
		{
			AddFolder(subDirectory, folder, true, result, inaccessibleDirectories);
		}
	}
}
