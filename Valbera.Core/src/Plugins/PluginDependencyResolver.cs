using System.Collections.Concurrent;
using System.IO;
using System.Runtime.InteropServices;
using CliWrap;
using CliWrap.Buffered;
using Valbera.Core.Telemetry;
using Valbera.Core.Utils;
using Valbera.Integration;
using Valbera.Integration.Exceptions;
using Valbera.Integration.Plugins.Dependencies;
using Valbera.Utils;
using Polly;

namespace Valbera.Core.Plugins;

public class PluginDependencyResolver : IPluginDependencyResolver
{
    /// <summary>
    /// Architectures already announced this process, keyed by the plugin that hit one, the tool with its version,
    /// and whether Rosetta was there to catch it: fifty runs of a batch announce once, while a change in Rosetta's
    /// state announces again.
    /// </summary>
    private static readonly ConcurrentDictionary<string, bool> FallbacksTracked = new();

    private static readonly SemaphoreSlim UnpackLock = new(1, 1);

    private static readonly TimeSpan OtherProcessTimeout = TimeSpan.FromMinutes(10);

    private const string ResolvedDependencyMarkerFilename = ".installed";

    private readonly IHttpClientFactory _httpClientFactory;
    private readonly Func<IPluginDependency, string> _rootPath;
    private readonly Func<string> _workspacePath;
    private readonly RuntimeFacts _runtime;

    public ITelemetryService? Telemetry { get; init; }

    public PluginDependencyResolver(IHttpClientFactory httpClientFactory)
        : this(httpClientFactory, dependency => RootFor(dependency.Name, DebugResourcesPath()),
            () => Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString()))
    {
    }

    /// <summary>
    /// Where a dependency lives on this machine: under the override path when one is given, otherwise in the
    /// resources folder of the app data.
    /// </summary>
    internal static string RootFor(string dependencyName, string? overridePath)
    {
        if (!string.IsNullOrWhiteSpace(overridePath))
        {
            return Path.Combine(Path.GetFullPath(overridePath), dependencyName.ToLower());
        }

        return CoreUtils.ResolveFolderInAppData("resources", CoreUtils.IsDebugMode() ? "debug" : "", dependencyName.ToLower());
    }

    /// <summary>
    /// An override for where resources are kept; there is none by default.
    /// </summary>
    internal static string? DebugResourcesPath() => null;

    internal PluginDependencyResolver(IHttpClientFactory httpClientFactory, Func<IPluginDependency, string> rootPath, Func<string> workspacePath, RuntimeFacts? runtime = null)
    {
        _httpClientFactory = httpClientFactory;
        _rootPath = rootPath;
        _workspacePath = workspacePath;
        _runtime = runtime ?? RuntimeFacts.Current;
    }

    /// <summary>
    /// A version has a folder of its own per architecture once it has one: writing the two into the same folder
    /// would let a resource for one machine pass for one for another.
    /// </summary>
    internal static string VersionPathFor(string rootPath, PluginDependencyResource resource, string version)
    {
        var versionPath = Path.Combine(rootPath, version);
        var architecture = ToolArchitecture.RidOf(resource);

        return architecture == null ? versionPath : Path.Combine(versionPath, architecture);
    }

    /// <summary>
    /// A version that was sitting in the old layout, straight under the version folder, is used in place when it is
    /// still there and complete, and its entry point runs on the resource's architecture.
    /// </summary>
    internal static ResolvedDependency? FromLegacyFolder(PluginDependencyResource resource, string legacyPath)
    {
        // A resource without an architecture has nothing to check a legacy folder against.
        if (resource.Architecture == null)
        {
            return null;
        }

        if (!IsInstalled(Path.Combine(legacyPath, ResolvedDependencyMarkerFilename),
                resource, legacyPath))
        {
            return null;
        }

        var resolved = new ResolvedDependency(resource, legacyPath);

        // The shape of the binary is read out of the file: one without a slice for the resource's architecture is
        // not used.
        var runs = ToolArchitecture.Read(resolved.AbsoluteEntryPointPath);

        if (runs == null || !runs.Contains(resource.Architecture.Value))
        {
            return null;
        }

        return resolved;
    }

    /// <summary>
    /// The version's own folder if it is there and complete, failing that the same version where the legacy layout
    /// put it.
    /// </summary>
    private static ResolvedDependency? Installed(PluginDependencyResource resource, string versionPath, string legacyPath)
    {
        if (IsInstalled(Path.Combine(versionPath, ResolvedDependencyMarkerFilename),
                resource, versionPath))
        {
            return new ResolvedDependency(resource, versionPath);
        }

        return legacyPath == versionPath ? null : FromLegacyFolder(resource, legacyPath);
    }

    internal static bool IsInstalled(string donePath, PluginDependencyResource resource, string versionPath)
    {
        if (!File.Exists(donePath))
        {
            return false;
        }

        var entryPoint = new ResolvedDependency(resource, versionPath).AbsoluteEntryPointPath;

        // The entry point may be a folder rather than a file.
        return entryPoint == null || File.Exists(entryPoint) || Directory.Exists(entryPoint);
    }

    public async Task<ResolvedDependency> Resolve(IPluginDependency dependency, IProgress<int>? progress, CancellationToken ct)
    {
        var matchingResource = FindResourceForCurrentRuntime(dependency, _runtime);
        if (matchingResource == null)
        {
            throw new PluginDependencyException($"Unable to resolve dependency '{dependency.Name}' for OS '{RuntimeInformation.OSDescription}' and architecture '{(dependency.IsDynamicLibrary ? _runtime.ProcessArchitecture.ToString() : _runtime.OsArchitecture.ToString())}'.");
        }

        var resolved = await ResolveResource(dependency, matchingResource, progress, ct);
        CheckIntelToolOnAppleSilicon(dependency, matchingResource, resolved);
        return resolved;
    }

    /// <summary>
    /// On Apple silicon, an x64 tool without an arm64 slice needs Rosetta: the fallback is reported once, and a
    /// missing Rosetta stops the run.
    /// </summary>
    internal void CheckIntelToolOnAppleSilicon(IPluginDependency dependency, PluginDependencyResource resource, ResolvedDependency resolved)
    {
        if (!_runtime.AppleSilicon || dependency.IsDynamicLibrary || resource.Architecture != Architecture.X64)
        {
            return;
        }

        // An entry point that is a folder has no single binary to inspect.
        if (resolved.AbsoluteEntryPointPath != null && Directory.Exists(resolved.AbsoluteEntryPointPath))
        {
            return;
        }

        // The shape is read out of the file, so a binary that carries an arm64 slice runs natively.
        var runs = ToolArchitecture.Read(resolved.AbsoluteEntryPointPath);
        if (runs != null && runs.Contains(Architecture.Arm64))
        {
            return;
        }

        var processIsArm64 = _runtime.ProcessArchitecture == Architecture.Arm64;
        var rosetta = !processIsArm64 || _runtime.RosettaInstalled();

        TrackFallback(dependency, resource, processIsArm64 ? (rosetta ? "installed" : "missing") : "this_process");

        if (!rosetta)
        {
            throw new RosettaRequiredException(dependency.Name);
        }
    }

    private void TrackFallback(IPluginDependency dependency, PluginDependencyResource resource, string rosetta)
    {
        var plugin = dependency.GetType().Assembly.GetName();
        var version = resource.Version ?? dependency.Version;

        // The Rosetta state is part of the key, so a run that finds Rosetta after one that didn't is reported too.
        var tracked = FallbacksTracked.TryAdd($"{plugin.Name}|{dependency.Name}|{version}|{rosetta}", true);

        if (!tracked)
        {
            return;
        }

        try
        {
            Telemetry?.TrackEvent("tool_architecture_fallback", TelemetryCategory.Usage,
                new Dictionary<string, string>
                {
                    ["plugin"] = plugin.Name!,
                    ["plugin_version"] = PluginVersionOf(dependency.GetType().Assembly)!,
                    ["tool"] = dependency.Name,
                    ["tool_version"] = version,
                    ["tool_architecture"] = "x64",
                    ["process_architecture"] = _runtime.ProcessArchitecture.ToString().ToLowerInvariant(),
                    ["rosetta"] = rosetta,
                });
        }
        catch
        {
            // Reporting this is best-effort.
        }
    }

    /// <summary>
    /// The version of the plugin, as the loader folder it is loaded from names it: that is the version the host's
    /// environment put down for exactly that plugin, where the assembly's own `AssemblyVersion` is the SDK build's
    /// rather than the plugin's. Falls back to the assembly's version when the plugin is loaded from outside a
    /// loader folder.
    /// </summary>
    internal static string? PluginVersionOf(System.Reflection.Assembly assembly)
    {
        var name = assembly.GetName();
        string? location = null;

        try
        {
            location = assembly.Location;
        }
        catch
        {
        }

        var fromFolder = PluginVersionFrom(name.Name, location);

        return fromFolder ?? name.Version?.ToString(3);
    }

    internal static string? PluginVersionFrom(string? assemblyName, string? location)
    {
        var folder = string.IsNullOrEmpty(location) ? null : Path.GetDirectoryName(location);

        while (!string.IsNullOrEmpty(folder))
        {
            var match = System.Text.RegularExpressions.Regex.Match(
                Path.GetFileName(folder),
                @"^" + System.Text.RegularExpressions.Regex.Escape(assemblyName + ".") + @"(\d+(\.\d+){1,3}(-[0-9A-Za-z.]+)?)-\d+-[0-9a-f]+$");

            if (match.Success)
            {
                return match.Groups[1].Value;
            }

            folder = Path.GetDirectoryName(folder);
        }

        return null;
    }

    private async Task<ResolvedDependency> ResolveResource(IPluginDependency dependency, PluginDependencyResource matchingResource, IProgress<int>? progress, CancellationToken ct)
    {
        string workspace;
        string path;

        // Reaching the folders can fail for want of access, which is reported as such.
        try
        {
            workspace = _workspacePath();
            path = _rootPath(dependency);
        }
        catch (Exception ex) when (FileAccessErrors.Find(ex) != null)
        {
            throw FileAccessErrors.ToException(ex, $"install {dependency.Name}, a tool this skill needs", path: null)!;
        }

        // Keyed by the version rather than only the architecture: two plugins asking for different versions of a
        // tool get different folders instead of fighting over one.
        var legacyPath = Path.Combine(path, matchingResource.Version ?? dependency.Version);
        var versionPath = VersionPathFor(path, matchingResource, matchingResource.Version ?? dependency.Version);
        var resolved = Installed(matchingResource, versionPath, legacyPath);

        if (resolved != null)
        {
            return resolved;
        }

        // This keeps two runs in this process from downloading and unpacking a tool at once.
        await UnpackLock.WaitAsync(ct);

        // Another process on this machine may be doing the same; the lock file keeps them apart.
        IDisposable? crossProcess;

        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            crossProcess = await CrossProcessLock.AcquireAsync(path + ".lock",
                timeout: OtherProcessTimeout, ct: ct);
        }
        catch (Exception ex)
        {
            UnpackLock.Release();

            if (DiskFull.IsDiskFull(ex))
            {
                throw new DiscFullException(ex) { ErrorText = $"Valbera couldn't install {dependency.Name}. {DiskFull.Describe(ex)}" };
            }

            // A folder this user can't write to is reported as such; anything else goes on as it was.
            var error = FileAccessErrors.ToException(ex, $"install {dependency.Name}, a tool this skill needs", path: path);

            if (error != null)
            {
                throw error;
            }

            throw;
        }

        // Another process may have installed the same version while this one waited for the lock.
        resolved = Installed(matchingResource, versionPath, legacyPath);

        if (resolved != null)
        {
            crossProcess?.Dispose();
            UnpackLock.Release();

            return resolved;
        }

        // The version folder is laid down whole under a working name and only then put in place: a run that creates
        // it directly, however the creation is spelled, can be found half there by another one, and the run that
        // loses reports the failure on the file that isn't there yet.
        var stagingPath = versionPath + ".staging-" + Guid.NewGuid().ToString("N");

        try
        {
            Directory.CreateDirectory(stagingPath);

            await DownloadAndUnpack(matchingResource, stagingPath, workspace, progress, ct);

            // The marker is written last, so a folder holding it is complete.
            await File.Create(Path.Combine(stagingPath, ResolvedDependencyMarkerFilename))
                .DisposeAsync();

            string? displaced = null;

            if (Directory.Exists(versionPath))
            {
                // Opening every file without sharing fails while something still holds one, before anything is
                // moved.
                foreach (var file in Directory.EnumerateFiles(versionPath, "*", SearchOption.AllDirectories))
                {
                    using var _ = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.None);
                }

                displaced = versionPath + ".incomplete-" + Guid.NewGuid().ToString("N");
                Directory.Move(versionPath, displaced);
            }

            try
            {
                Directory.Move(stagingPath, versionPath);
            }
            catch
            {
                if (displaced != null && !Directory.Exists(versionPath))
                {
                    Directory.Move(displaced, versionPath);
                }

                throw;
            }

            if (displaced != null)
            {
                TryDeleteDirectory(displaced);
            }
        }
        catch (Exception ex) when (FileAccessErrors.Find(ex) is { } affected)
        {
            throw FileAccessErrors.ToException(ex, $"install {dependency.Name}, a tool this skill needs", path: versionPath)!;
        }
        catch (Exception ex) when (DiskFull.IsDiskFull(ex))
        {
            throw new DiscFullException(ex) { ErrorText = $"Valbera couldn't install {dependency.Name}, a tool this skill needs. {DiskFull.Describe(ex)}" };
        }
        catch (Exception ex) when (NetworkErrors.IsTransientNetworkError(ex, ct))
        {
            // The machine couldn't reach the plugin's CDN after the retries: that is what's reported.
            throw new DependencyDownloadException(dependency.Name, matchingResource.Version ?? dependency.Version,
                NetworkErrors.HostOf(ServiceEndpoints.RewriteCdn(matchingResource.Uri).AbsoluteUri), ex);
        }
        catch (IncompleteDownloadException ex)
        {
            throw new PluginDependencyResolverException($"The download of '{dependency.Name}' was incomplete or damaged. Check your internet connection and try again.", ex);
        }
        // Cancellation is carried through unchanged and not reported as a failed dependency download.
        catch (OperationCanceledException ex) when (ct.IsCancellationRequested || ex is TaskCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            var dependencyMessage = $"Failed to download dependency '{dependency.Name}' with version '{matchingResource.Version ?? dependency.Version}'.";
            var exception = new PluginDependencyResolverException(dependencyMessage, ex);
            ErrorReporter
                .Report(exception)
                .Fatal()
                .Submit();
            throw exception;
        }
        finally
        {
            crossProcess?.Dispose();
            UnpackLock.Release();
            TryDeleteDirectory(stagingPath);

            try
            {
                Directory.Delete(workspace, true);
            }
            catch (Exception)
            {
                // A leftover download is not worth failing the install over.
            }
        }

        return new ResolvedDependency(matchingResource, versionPath);
    }

    /// <summary>
    /// Removes a folder if it is there, ignoring any failure to do so.
    /// </summary>
    private static void TryDeleteDirectory(string path)
    {
        try
        {
            if (Directory.Exists(path))
            {
                Directory.Delete(path, true);
            }
        }
        catch (Exception)
        {
            // Failing to clear a leftover folder isn't worth reporting.
        }
    }

    public async Task DownloadAndUnpack(PluginDependencyResource matchingResource, string versionPath, string workspace, IProgress<int>? progress, CancellationToken ct)
    {
        var zipUri = ServiceEndpoints.RewriteCdn(matchingResource.Uri);
        var zipPath = Path.Combine(workspace, zipUri.Segments.Last());
        Directory.CreateDirectory(workspace);

        // A half-written or unreadable download is fetched once more; a full disk or a file this user can't write
        // is not, as asking again would fail the same way.
        var attempt = 1;

        while (true)
        {
            try
            {
                await Policy
                    .Handle<Exception>(ex => NetworkErrors.IsTransientNetworkError(ex, ct) && !NetworkErrors.IsTimeout(ex, ct))
                    .WaitAndRetryAsync(3, retryAttempt => TimeSpan.FromSeconds(Math.Pow(2, retryAttempt)))
                    .ExecuteAsync(async token =>
                    {
                        await _httpClientFactory.CreateDefault().DownloadAsync(zipUri.AbsoluteUri, zipPath, progress, token);
                    }, ct);

                EnsureReadableZip(zipPath, zipUri);
            }
            catch (IOException ex) when (!ex.IsDiskFull() && FileAccessErrors.Find(ex) == null && ex is not IncompleteDownloadException && attempt == 2)
            {
                // A zip that still isn't readable after two attempts: whatever the server is handing back isn't the
                // file, and asking a third time on top of the retries above won't change what it is.
                throw new IncompleteDownloadException($"The download of '{zipUri}' was interrupted.", ex);
            }
            catch (IOException ex) when (!ex.IsDiskFull() && FileAccessErrors.Find(ex) == null && attempt == 1)
            {
                // The first failure discards the partial file and downloads it again.
                if (File.Exists(zipPath))
                {
                    File.Delete(zipPath);
                }

                attempt++;
                continue;
            }

            break;
        }

        if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
        {
            await BashUnpack(zipPath, versionPath, ct);
        }
        else
        {
            await Unpack(zipPath, versionPath, progress, ct);
        }
    }

    /// <summary>
    /// A download whose body is the start of the file, or the end of one, is reported by `ZipFile.ExtractToDirectory`
    /// as a failure to read an empty file. Opening the archive first turns that into the damage it is, so the retry
    /// above asks again rather than treating it as a finished download.
    /// </summary>
    private static void EnsureReadableZip(string zipPath, Uri zipUri)
    {
        try
        {
            using (System.IO.Compression.ZipFile.OpenRead(zipPath))
            {
            }
        }
        catch (InvalidDataException ex)
        {
            throw new IncompleteDownloadException($"The download of '{zipUri}' is not a readable zip.", ex);
        }
    }

    internal static PluginDependencyResource? FindResourceForCurrentRuntime(IPluginDependency dependency, RuntimeFacts runtime)
    {
        var matchingResources = dependency.Resources.Where(e => e.OsPlatform != null).Where(r => r.OsPlatform == runtime.Os).ToList();

        if (dependency.IsDynamicLibrary)
        {
            return matchingResources.Where(e => e.Architecture != null).FirstOrDefault(r => r.Architecture == runtime.ProcessArchitecture);
        }

        var matchingResourcesAndArchitecture = matchingResources.Where(e => e.Architecture != null).Where(r => r.Architecture == runtime.OsArchitecture).ToArray();
        var hardwareArchitecture = runtime.Os == OSPlatform.OSX && runtime.OsArchitecture == Architecture.Arm64
            ? [Architecture.X64]
            : (runtime.Os == OSPlatform.Windows && runtime.OsArchitecture == Architecture.Arm64 && runtime.WindowsRunsX64)
                ? [Architecture.X64, Architecture.X86]
                : runtime.Os == OSPlatform.Windows
                    ? [Architecture.X86]
                    : Array.Empty<Architecture>();

        foreach (var fallbackArchitecture in hardwareArchitecture)
        {
            if (matchingResourcesAndArchitecture.Any()) break;
            matchingResourcesAndArchitecture = matchingResources.Where(e => e.Architecture != null).Where(r => r.Architecture == fallbackArchitecture).ToArray();
        }

        // The resource for the machine's own architecture, or failing that one it can run through Rosetta or WOW64.
        var matchingResource = matchingResourcesAndArchitecture.FirstOrDefault();

        if (matchingResource != null)
        {
            return matchingResource;
        }

        return dependency.Resources
            .Where(e => !e.Architecture.HasValue && !e.OsPlatform.HasValue)
            .FirstOrDefault();
    }

    private async Task Unpack(string zipPath, string destinationPath, IProgress<int>? progress, CancellationToken ct)
    {
        var zipProgress = new Progress<ZipProgress>();

        if (progress != null)
        {
            zipProgress.ProgressChanged += (sender, p) => progress.Report(50 + (int)Math.Ceiling((double)p.Processed / p.Total * 50));
        }

        await Policy
            .Handle<IOException>(e => e.IsFileIsUsedByOtherProcess())
            .WaitAndRetryAsync(2, retryAttempt => TimeSpan.FromSeconds(Math.Pow(2, retryAttempt)))
            .ExecuteAsync(async () =>
            {
                await Task.Run(() =>
                {
                    using var zipStream = new FileStream(zipPath, FileMode.Open);
                    using var zipArchive = new System.IO.Compression.ZipArchive(zipStream);
                    ZipUtils.ExtractToDirectory(zipArchive, destinationPath, zipProgress, overwrite: true);
                }, ct);
            });
    }

    private async Task BashUnpack(string zipPath, string versionPath, CancellationToken ct)
    {
        // Unzip the zip file to the destination folder
        // chmod the folder so owner and group may read, write and execute it, and others may only read it
        var args = "unzip -q \"$1\" -d \"$2\" && chmod -R a+rwx,o-wx \"$2\"";
        var cmd = Cli.Wrap("bash")
            .WithArguments(["-c", args, "bash", zipPath, versionPath])
            .WithValidation(CommandResultValidation.None);

        var result = await cmd.ExecuteBufferedAsync(ct);

        // `unzip` exits with 50 when the disk fills up; that is raised as an IO error carrying `ENOSPC` (28).
        if (result.ExitCode == 50 || result.StandardError.Contains("disk full", StringComparison.OrdinalIgnoreCase))
        {
            throw new IOException($"No space left on device while unpacking : '{versionPath}'", IOExceptionExtensions.ENOSPC);
        }

        if (result.ExitCode != 0)
        {
            // A folder this user may not write to is reported as a permission failure rather than a damaged archive.
            if (result.StandardError.Contains("Permission denied", StringComparison.OrdinalIgnoreCase) ||
                result.StandardError.Contains("Operation not permitted", StringComparison.OrdinalIgnoreCase))
            {
                throw new UnauthorizedAccessException($"Permission denied unpacking '{versionPath}': {result.StandardError}");
            }

            throw new Exception($"Unable to unpack '{zipPath}'. {result.StandardError}.");
        }
    }
}

public class PluginDependencyResolverException(string message, Exception e) : Exception(message, e);
