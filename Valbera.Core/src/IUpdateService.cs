namespace Valbera.Core;

/// <summary>
/// Finds, decides on and downloads application updates; see <see cref="UpdateService"/>.
/// </summary>
public interface IUpdateService {
    bool IsManaged { get; }
    bool IsNeedInstallNewVersion { get; set; }
    bool IsAutoUpdateEnabled { get; }
    bool FlushSettings(TimeSpan timeout);
    Task<VersionData> GetLatestVersion();
    Task<(bool shouldUpdate, VersionData version)> ShouldUpdate();
    Task<string> DownloadUpdate(VersionData versionData, IProgress<int> progress);
}
