using Valbera.Integration.Utils;

namespace Valbera.Integration;

/// <summary>
/// Where Valbera keeps its data and its temporary files. Temporary files live under one root
/// (the system temp folder's "Valbera"), so they can be told apart from the user's own.
/// </summary>
public static class IntegrationUtils
{
    private const string FolderName = "Valbera";

    /// <summary>
    /// The user's application data folder (not Valbera's own folder inside it).
    /// </summary>
    public static string GetApplicationDataPath()
    {
        return Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create);
    }

    /// <summary>
    /// Valbera's folder in the application data folder, created if missing.
    /// </summary>
    public static DirectoryInfo GetAppDataDirectory()
    {
        return Directory.CreateDirectory(Path.Combine(GetApplicationDataPath(), FolderName));
    }

    /// <summary>
    /// The desktop, or the home folder where the system has no desktop folder.
    /// </summary>
    public static string GetDesktopDirectoryPath()
    {
        var desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
        return string.IsNullOrEmpty(desktop) || !Directory.Exists(desktop)
            ? Environment.GetFolderPath(Environment.SpecialFolder.UserProfile)
            : desktop;
    }

    public static string GetTempDirectoryPathWithoutCreating()
    {
        return Path.Combine(Path.GetTempPath(), FolderName);
    }

    /// <summary>
    /// The root of Valbera's temporary files, created if missing.
    /// </summary>
    public static string GetTempRootPath()
    {
        return Directory.CreateDirectory(GetTempDirectoryPathWithoutCreating()).FullName;
    }

    /// <summary>
    /// A new, empty folder of its own under the temp root.
    /// </summary>
    public static string GetTempWorkspacePath()
    {
        return Directory.CreateDirectory(Path.Combine(GetTempRootPath(), Guid.NewGuid().ToString("N"))).FullName;
    }

    /// <summary>
    /// A path for a new file with a unique name and the given extension ("pdf" or ".pdf"), in
    /// root or else the temp root. The file is not created.
    /// </summary>
    public static string GetTempFilePath(string extension, string? root = null)
    {
        return Path.Combine(root ?? GetTempRootPath(), Guid.NewGuid().ToString("N") + WithDot(extension));
    }

    /// <summary>
    /// A path for a new file named name.extension in the temp root; a taken name gets a number.
    /// </summary>
    public static string GetNamedTempFilePath(string name, string extension)
    {
        return FileUtils.GetNonConflictingFilePath(Path.Combine(GetTempRootPath(), name + WithDot(extension)));
    }

    /// <summary>
    /// Copies an input file into root (else a new workspace), under its own name but with the given
    /// extension when there is one, and returns the copy's path.
    /// </summary>
    public static string GetTempInputFile(string inputPath, string? extension = null, string? root = null)
    {
        var name = extension == null
            ? Path.GetFileName(inputPath)
            : FileUtils.GetFileNameWithoutExtension(inputPath) + WithDot(extension);
        var target = FileUtils.GetNonConflictingFilePath(Path.Combine(root ?? GetTempWorkspacePath(), name));
        File.Copy(inputPath, target);
        return target;
    }

    private static string WithDot(string? extension)
    {
        return string.IsNullOrEmpty(extension) ? "" : "." + extension.TrimStart('.');
    }
}
