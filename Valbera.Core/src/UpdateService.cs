namespace Valbera.Core;

using Settings;
using System.Xml.Linq;
using Valbera.Integration;
using Valbera.Utils;
using Polly;

/// <summary>
/// Reads the release manifest, decides whether an update is due and downloads
/// the installer.
/// </summary>
public class UpdateService(Settings.ISettingsService settingsService, IHttpClientFactory httpClientFactory) : IUpdateService {
    private readonly Settings.ISettingsService _settingsService = settingsService;
    private readonly IHttpClientFactory _httpClientFactory = httpClientFactory;

    /// <summary>
    /// The release-signing keys this installation trusts. Tests substitute their
    /// own; production always uses the keys from ReleaseSignature.
    /// </summary>
    internal IReadOnlyList<string> ReleaseKeys { get; init; } = ReleaseSignature.PublicKeys;

    /// <summary>
    /// True when updates are switched off by the device's own policy, resolved
    /// once at startup. Managed always wins over the user's settings.
    /// </summary>
    public bool IsManaged { get; init; } = UpdatePolicy.IsManaged;

    public bool IsNeedInstallNewVersion {
        // A device that owns its updates never sees a pending install.
        get => !IsManaged && _settingsService.Current.IsNeedToInstallNewVersion;
        set {
            _settingsService.Current.IsNeedToInstallNewVersion = value;
            _settingsService.Save();
        }
    }

    public bool FlushSettings(TimeSpan timeout) => _settingsService.Flush(timeout);
    public bool IsAutoUpdateEnabled => !IsManaged && !CoreUtils.IsDebugMode() && _settingsService.Current.ForceAutoUpdate;
    private string UriLatestXmlOnServer => $"{ServiceEndpoints.ReleaseUrl.TrimEnd('/')}/releases/{_settingsService.Current.PathLatestXmlOnServer}";

    public async Task<VersionData> GetLatestVersion() {
        // Centrally managed means nothing is on offer at all, so this reports the
        // installed version unchanged.
        if (IsManaged) {
            return new VersionData { Url = null, Version = CoreUtils.GetApplicationVersion() };
        }
        try {
            using HttpRequestMessage request = new(HttpMethod.Get, new Uri(UriLatestXmlOnServer));
            request.Headers.TryAddWithoutValidation("User-Agent", CoreUtils.GetUserAgent());

            HttpResponseMessage response = await _httpClientFactory.CreateShort().SendAsync(request);
            string body = await response.Content.ReadAsStringAsync();

            // A response carrying HTML is a captive portal or proxy answering for us,
            // so it is treated as a network fault rather than as "no update".
            if (NetworkErrors.IsHtmlPage(response.Content.Headers.ContentType?.MediaType, body)) {
                throw new NetworkException(innerException: null, host: NetworkErrors.HostOf(UriLatestXmlOnServer),
                    message: "A proxy or sign-in page answered instead of Valbera's servers. Sign in to your " +
                             "network or check your proxy settings, then try again.");
            }

            return ReadManifest(body,
                CoreUtils.GetPlatform(), CoreUtils.GetApplicationVersion(),
                isOsAtLeast: IsOsAtLeast,
                reportBadMinOs: badMinOs => ErrorReporter
                    .Report(new InvalidDataException($"latest-production.xml has an unreadable minOs '{badMinOs}'."))
                    .Tag("kind", "update").Submit());
        } catch (Exception ex) {
            // A failure answers "no update" rather than crashing the app. It is
            // reported unless it is a cancellation, a timeout or transient
            // network noise.
            if (ex is not TaskCanceledException and not TimeoutException
                && !Valbera.Utils.NetworkErrors.IsTransientNetworkError(ex)) {
                ErrorReporter.Report(ex).Tag("kind", "update").Submit();
            }
            return new VersionData { Url = null, Version = CoreUtils.GetApplicationVersion() };
        }
    }

    /// <summary>
    /// Pure manifest read, factored out so it can be tested without an HTTP
    /// round trip. The caller supplies the OS probe and the report hook.
    /// </summary>
    /// <remarks>
    /// A minOs, where one is written, is the installer's minimum OS version; an
    /// entry whose floor the running OS does not meet is not offered. Entries
    /// without a minOs offer unchanged. When nothing is offered, the installed
    /// version comes back as though the manifest had been empty.
    /// </remarks>
    internal static VersionData ReadManifest(
        string body, string architecture, Version installed,
        Func<Version, bool> isOsAtLeast, Action<string>? reportBadMinOs) {
        VersionData result = new() { Url = null, Version = installed };

        List<XElement> entries = XDocument.Parse(body).Root?.Elements("url").ToList() ?? [];

        // The binary's own architecture first, then its fallback if it has one.
        string? fallback = FallbackArchitecture(architecture);
        XElement? latest = entries.FirstOrDefault(x => x.Attribute("architecture")?.Value == architecture)
            ?? (fallback is null ? null : entries.FirstOrDefault(x => x.Attribute("architecture")?.Value == fallback));
        if (latest is null) {
            return result;
        }

        if (latest.Attribute("minOs")?.Value is { } minOsText && !string.IsNullOrWhiteSpace(minOsText)) {
            if (!Version.TryParse(minOsText.Trim(), out Version? minOs)) {
                reportBadMinOs?.Invoke(minOsText);
            } else if (!isOsAtLeast(minOs)) {
                return result;
            }
        }

        return new VersionData {
            Version = new Version(latest.Attribute("version")!.Value),
            Url = latest.Value
        };
    }

    /// <summary>
    /// The architecture whose installer is offered when the manifest has none for
    /// the binary's own architecture.
    /// </summary>
    internal static string? FallbackArchitecture(string architecture)
        // osx-arm64 falls back to the x64 installer.
        => architecture == "osx-arm64" ? "osx-x64" : null;

    /// <summary>
    /// Whether the running OS meets a specific installer's floor.
    /// Checked on Windows and macOS; anywhere else every floor is met.
    /// </summary>
    internal static bool IsOsAtLeast(Version required) {
        int Part(int value) => value < 0 ? 0 : value;
        if (OperatingSystem.IsWindows()) {
            return OperatingSystem.IsWindowsVersionAtLeast(required.Major, Part(required.Minor), Part(required.Build), Part(required.Revision));
        }
        return !OperatingSystem.IsMacOS() || OperatingSystem.IsMacOSVersionAtLeast(required.Major, Part(required.Minor), Part(required.Build));
    }

    /// <summary>
    /// Headless update decision: fetches the latest version and says whether it
    /// should be downloaded.
    /// </summary>
    public async Task<(bool shouldUpdate, VersionData version)> ShouldUpdate() {
        VersionData latestVersion = await GetLatestVersion().ConfigureAwait(false);
        EnmMajorPartUpdated majorPart = latestVersion.GetMajorPartUpdated();
        if (ShouldDownload(IsAutoUpdateEnabled, latestVersion.Url, IsNeedInstallNewVersion, majorPart)) {
            return (true, latestVersion);
        }
        return (false, latestVersion);
    }

    /// <summary>
    /// The whole decision to fetch, in one place.
    /// </summary>
    internal static bool ShouldDownload(bool autoUpdateEnabled, string offerUrl, bool needInstall, EnmMajorPartUpdated partUpdated)
        // There must be a newer version on offer.
        => autoUpdateEnabled && !string.IsNullOrWhiteSpace(offerUrl) && partUpdated != EnmMajorPartUpdated.LessOrEqual
        // Either the user asked to be offered it, or it is a whole major version.
        && (needInstall || partUpdated == EnmMajorPartUpdated.A);

    /// <summary>
    /// Downloads the installer and returns its path on disk.
    /// </summary>
    /// <remarks>
    /// The download goes to a uniquely named partial file that is moved into place
    /// only on success, so a killed transfer leaves nothing behind to be run. HTTP
    /// failures are retried, except a 404.
    /// </remarks>
    public Task<string> DownloadUpdate(VersionData versionData, IProgress<int> progress) {
        // Nothing to fetch is a caller error, and it has to say so.
        if (string.IsNullOrWhiteSpace(versionData?.Url)) {
            throw new InvalidOperationException(
                $"No update was offered for {CoreUtils.GetPlatform()} " +
                $"(version {versionData?.Version?.ToString() ?? "unknown"}), so there is nothing to download.");
        }
        AsyncPolicy retryPolicy = Policy
            .Handle<Exception>(static e => e is HttpFailedException failed && failed.Code != System.Net.HttpStatusCode.NotFound)
            .WaitAndRetryAsync(3, static retryAttempt => TimeSpan.FromSeconds(Math.Pow(2, retryAttempt)));

        return retryPolicy.ExecuteAsync(async () => {
            string installerName = versionData.Url.Split('/').Last();
            string installerPath = Path.Combine(Path.GetTempPath(), installerName);
            string partialPath = $"{installerPath}.{Guid.NewGuid():N}.partial";
            string signaturePath = partialPath + ".sig";

            try {
                await _httpClientFactory.CreateDefault().DownloadAsync(versionData.Url, partialPath, progress);

                if (!LooksLikeInstaller(installerName, ReadHeader(partialPath, 4))) {
                    throw new InvalidDataException($"The downloaded update {installerName} is not an installer.");
                }

                // Only the AppImage needs a release signature (see NeedsReleaseSignature).
                if (NeedsReleaseSignature(installerName)) {
                    await _httpClientFactory.CreateDefault().DownloadAsync($"{versionData.Url}.sig", signaturePath);
                    if (!ReleaseSignature.Verify(partialPath, File.ReadAllBytes(signaturePath), ReleaseKeys)) {
                        throw new InvalidDataException($"The downloaded update {installerName} is not signed by Valbera.");
                    }
                }

                File.Move(partialPath, installerPath, overwrite: true);
            } finally {
                TryDelete(partialPath);
                TryDelete(signaturePath);
            }

            return installerPath;
        });
    }

    /// <summary>
    /// Whether an offer has to carry a Valbera signature before it is run.
    /// Only the AppImage does.
    /// </summary>
    internal static bool NeedsReleaseSignature(string installerName)
        => Path.GetExtension(installerName).Equals(".AppImage", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Whether a file has the shape of the installer it claims to be. This is a
    /// transport check: a transfer cut short, or a response that was not an
    /// installer at all, is caught here rather than by the OS failing to run it.
    /// </summary>
    internal static bool LooksLikeInstaller(string installerName, byte[] header) {
        bool StartsWith(byte[] bytes, string magic)
            => bytes.Length >= magic.Length && magic.Select((c, i) => bytes[i] == (byte)c).All(static b => b);
        return Path.GetExtension(installerName).ToLowerInvariant() switch {
            ".exe" => StartsWith(header, "MZ"),
            ".pkg" => StartsWith(header, "xar!"),
            ".appimage" => StartsWith(header, "\u007FELF"),
            _ => header.Length > 0
        };
    }

    private static byte[] ReadHeader(string path, int count) {
        using FileStream file = File.OpenRead(path);
        byte[] buffer = new byte[count];
        int read = file.Read(buffer, 0, count);
        return buffer.Take(read).ToArray();
    }

    private static void TryDelete(string path) {
        try {
            File.Delete(path);
        } catch (Exception) { }
    }
}
