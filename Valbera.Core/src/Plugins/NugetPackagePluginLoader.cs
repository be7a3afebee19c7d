using System.Collections.Concurrent;
using System.IO.Compression;
using System.Reflection;
using System.Runtime.Loader;
using System.Text;
using System.Text.RegularExpressions;

namespace Valbera.Core.Plugins;

/// <summary>
/// Plugin packages (.nupkg) in the plugins folder: which package an action type lives in, the
/// files inside a package, and loading a package's assembly in its own load context.
/// A package is stored as "{id}.{version}.nupkg"; its manifest is "manifest.xml" at the root, its
/// assemblies under "lib/{framework}/".
/// </summary>
public static class NugetPackagePluginLoader
{
    public const string ManifestFileName = "manifest.xml";

    private static PluginFolderSelector _folder = new(null, CoreUtils.ResolveFolderInAppData("plugins"), false);

    private static readonly ConcurrentDictionary<string, Lazy<Assembly>> LoadedAssemblies = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// The folder the packages are kept in; setting it (tests, a local feed) uses that folder only.
    /// </summary>
    public static string PluginsPath
    {
        get => _folder.Select();
        set => _folder = new PluginFolderSelector(value, CoreUtils.ResolveFolderInAppData("plugins"), true);
    }

    /// <summary>
    /// "Valbera.Plugin.Image.ResizeSkill" lives in the package "Valbera.Plugin.Image" (its
    /// namespace); "ResizeSkill@Valbera.Plugin.Image" names the package after the '@'.
    /// </summary>
    public static string GetNugetPluginNameFromActionType(string actionType)
    {
        var at = actionType.IndexOf('@');
        if (at >= 0)
            return actionType[(at + 1)..];

        var dot = actionType.LastIndexOf('.');
        return dot > 0 ? actionType[..dot] : actionType;
    }

    /// <summary>
    /// The type name of an action type, without the package after an '@'.
    /// </summary>
    public static string GetTypeNameFromActionType(string actionType)
    {
        var at = actionType.IndexOf('@');
        return at >= 0 ? actionType[..at] : actionType;
    }

    /// <summary>
    /// The stored package of the action type in that version ("*": the newest stored), or null.
    /// </summary>
    public static string GetNugetPathFromActionType(string actionType, string version)
    {
        var name = GetNugetPluginNameFromActionType(actionType);
        if (version == "*" || string.IsNullOrEmpty(version))
            return GetPluginPaths(name).FirstOrDefault();

        var path = Path.Combine(PluginsPath, $"{name}.{version}.nupkg");
        return File.Exists(path) ? path : null;
    }

    /// <summary>
    /// The stored packages of a plugin, newest version first; every stored package when no name
    /// is given.
    /// </summary>
    public static string[] GetPluginPaths(string pluginName)
    {
        var folder = PluginsPath;
        if (!Directory.Exists(folder))
            return [];

        return Directory.GetFiles(folder, "*.nupkg")
            .Select(path => (path, parsed: ParsePackageFileName(Path.GetFileName(path))))
            .Where(e => e.parsed != null && (pluginName == null || string.Equals(e.parsed.Value.Id, pluginName, StringComparison.OrdinalIgnoreCase)))
            .OrderBy(e => e.parsed!.Value.Id, StringComparer.OrdinalIgnoreCase)
            .ThenByDescending(e => e.parsed!.Value.Version)
            .Select(e => e.path)
            .ToArray();
    }

    /// <summary>
    /// "Valbera.Plugin.Image.1.2.0.nupkg" is the id "Valbera.Plugin.Image" and the version 1.2.0:
    /// the version starts at the first dot followed by a digit.
    /// </summary>
    internal static (string Id, Version Version)? ParsePackageFileName(string fileName)
    {
        var match = Regex.Match(fileName, @"^(?<id>.+?)\.(?<version>\d+(\.\d+){0,3})(-[0-9A-Za-z.-]+)?\.nupkg$", RegexOptions.IgnoreCase);
        if (!match.Success)
            return null;

        var versionText = match.Groups["version"].Value;
        return (match.Groups["id"].Value, Version.Parse(versionText.Contains('.') ? versionText : versionText + ".0"));
    }

    public static bool IsCorrupted(string path)
    {
        try
        {
            using var archive = ZipFile.OpenRead(path);
            return !archive.Entries.Any();
        }
        catch (InvalidDataException)
        {
            return true;
        }
    }

    /// <summary>
    /// Deletes the stored packages of the plugin other than the version kept; a package in use
    /// stays.
    /// </summary>
    public static void DeleteOlderNugetPackages(string name, string keepVersion)
    {
        foreach (var path in GetPluginPaths(name).Where(e => !Path.GetFileName(e).Equals($"{name}.{keepVersion}.nupkg", StringComparison.OrdinalIgnoreCase)))
        {
            try
            {
                File.Delete(path);
            }
            catch (IOException)
            {
            }
        }
    }

    /// <summary>
    /// The assembly of the action type's package, from the newest stored package. The package's
    /// lib files are unpacked beside it and loaded in a context of their own, which shares the
    /// host's assemblies (Valbera.Integration and the like).
    /// </summary>
    public static Task<Assembly> GetFromActionType(string actionType)
    {
        var name = GetNugetPluginNameFromActionType(actionType);
        var nugetPath = GetPluginPaths(name).FirstOrDefault()
                        ?? throw new FileNotFoundException($"Plugin package '{name}' is not installed in {PluginsPath}.");

        return Task.Run(() => LoadedAssemblies.GetOrAdd(nugetPath, path => new Lazy<Assembly>(() => Load(path, name))).Value);
    }

    private static Assembly Load(string nugetPath, string name)
    {
        var folder = Path.Combine(Path.GetDirectoryName(nugetPath)!, Path.GetFileNameWithoutExtension(nugetPath));
        using (var archive = ZipFile.OpenRead(nugetPath))
        {
            // The newest framework folder the package has.
            var libEntries = archive.Entries.Where(e => e.FullName.StartsWith("lib/", StringComparison.OrdinalIgnoreCase) && e.Name.Length > 0).ToArray();
            var framework = libEntries.Select(e => e.FullName.Split('/')[1]).Distinct().OrderByDescending(e => e, StringComparer.Ordinal).FirstOrDefault()
                            ?? throw new InvalidDataException($"Plugin package '{nugetPath}' has no lib folder.");

            Directory.CreateDirectory(folder);
            foreach (var entry in libEntries.Where(e => e.FullName.Split('/')[1] == framework))
            {
                var target = Path.Combine(folder, entry.Name);
                if (!File.Exists(target) || new FileInfo(target).Length != entry.Length)
                    entry.ExtractToFile(target, true);
            }
        }

        var context = new PluginLoadContext(folder);
        var assemblyPath = Path.Combine(folder, name + ".dll");
        if (!File.Exists(assemblyPath))
            throw new FileNotFoundException($"Plugin package '{nugetPath}' has no {name}.dll.");

        return context.LoadFromAssemblyPath(assemblyPath);
    }

    public static byte[] GetFileFromNugetArchive(string nugetPath, string resourceName)
    {
        if (nugetPath == null || !File.Exists(nugetPath))
            return null;

        using var archive = ZipFile.OpenRead(nugetPath);
        var entry = FindEntry(archive, resourceName);
        if (entry == null)
            return null;

        using var stream = entry.Open();
        using var memory = new MemoryStream();
        stream.CopyTo(memory);
        return memory.ToArray();
    }

    public static async Task<string> GetTempFilePathFromNugetArchive(string nugetPath, string resourceName)
    {
        var bytes = GetFileFromNugetArchive(nugetPath, resourceName);
        if (bytes == null)
            return null;

        var folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
        Directory.CreateDirectory(folder);
        var path = Path.Combine(folder, Path.GetFileName(resourceName));
        await File.WriteAllBytesAsync(path, bytes);
        return path;
    }

    /// <summary>
    /// The entries of the package whose name matches the filter ('*' and '?' as wildcards).
    /// </summary>
    public static IEnumerable<string> GetFileNamesFromNugetArchive(string nugetPath, string filter, string pluginId)
    {
        var pattern = new Regex("^" + Regex.Escape(filter).Replace(@"\*", ".*").Replace(@"\?", ".") + "$", RegexOptions.IgnoreCase);
        using var archive = ZipFile.OpenRead(nugetPath);
        return archive.Entries.Where(e => pattern.IsMatch(e.FullName) || pattern.IsMatch(e.Name)).Select(e => e.FullName).ToArray();
    }

    public static string ReadFileFromNuget(string nugetPath, string entryName)
    {
        var bytes = GetFileFromNugetArchive(nugetPath, entryName);
        return bytes == null ? null : Encoding.UTF8.GetString(bytes).TrimStart('\uFEFF');
    }

    /// <summary>
    /// An entry by its full name, or else the first whose name (without folders) is the one asked
    /// for.
    /// </summary>
    private static ZipArchiveEntry FindEntry(ZipArchive archive, string name)
    {
        name = name.Replace('\\', '/');
        return archive.GetEntry(name)
               ?? archive.Entries.FirstOrDefault(e => e.FullName.Equals(name, StringComparison.OrdinalIgnoreCase))
               ?? archive.Entries.FirstOrDefault(e => e.FullName.EndsWith("/" + name, StringComparison.OrdinalIgnoreCase) || e.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Loads a plugin's own assemblies from its folder; the host's assemblies are shared.
    /// </summary>
    private sealed class PluginLoadContext(string folder) : AssemblyLoadContext("plugin:" + Path.GetFileName(folder))
    {
        protected override Assembly Load(AssemblyName assemblyName)
        {
            if (File.Exists(Path.Combine(AppContext.BaseDirectory, assemblyName.Name + ".dll"))
                || Default.Assemblies.Any(e => e.GetName().Name == assemblyName.Name))
                return null;

            var path = Path.Combine(folder, assemblyName.Name + ".dll");
            return File.Exists(path) ? LoadFromAssemblyPath(path) : null;
        }
    }
}
