using Valbera.Utils;

namespace Valbera.Core.Plugins;

/// <summary>
/// An engine component (e.g. Inkscape) is missing from disk, and Valbera couldn't
/// download it. Classified as a <see cref="NetworkException"/> so the conversion job
/// fails with a clear, network-specific message.
/// </summary>
public class DependencyDownloadException : NetworkException
{
    /// <summary>
    /// The user-facing message names the component but not its version. Version stays on the
    /// exception for diagnostics.
    /// </summary>
    public DependencyDownloadException(string dependencyName, string version, string? host, Exception innerException)
        : base(innerException, host, $"Valbera couldn't download {dependencyName}. Check your internet connection (or proxy/firewall) and try again.")
    {
        DependencyName = dependencyName;
        Version = version;
    }

    public string DependencyName { get; }
    public string Version { get; }
}
