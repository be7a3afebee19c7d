/*
 * Reads a skill's action type name and `Model.*` defaults from its XML definition, then loads the
 * plugin assembly from a NuGet package on request and builds the skill instance. `GetSkill` relies
 * on `_actionType`, which `LoadConfig` sets. `GetSkill` gets the assembly through `GetAssembly`,
 * which keys `_assemblyCache` by action type and plugin version. When the package is missing or
 * corrupted, it is downloaded, with retries for transient network errors and files locked by
 * another process. An archive found invalid on load is deleted and fetched once more. The skill is
 * built with its widest constructor, whose arguments come from an `ExtendedServiceProvider`
 * layered over the application-wide provider.
 */
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Net;
using System.Reflection;
using System.Runtime.Loader;
using System.Xml.Linq;
using Valbera.Core.Utils;
using Valbera.Integration;
using Valbera.Integration.Utils;
using Valbera.Utils;
using Polly;

namespace Valbera.Core.Plugins.Manifests;

/// <summary>
/// Stores the loaded manifest information for a particular skill.  Caches the loaded DLL.
/// </summary>
[DebuggerDisplay("{DebuggerDisplay}")]
public class AssemblySkillManifest : AbstractSkillManifest
{
    /// <summary>
    /// Action Type, e.g. Valbera.Core.Pdf.PdfSplitAction, or if Nuget, then SplitPdfWithPageCount@&lt;package id&gt;.
    /// </summary>
    private string? _actionType = null!;

    /// <summary>
    /// Maps "actionType:version" keys to assembly load tasks, so a version change gets its own
    /// entry.
    /// </summary>
    private readonly SharedTaskCache<string, Assembly> _assemblyCache = new();

    /// <summary>
    /// Constructor
    /// </summary>
    /// <param name="xmlDefinition"></param>
    /// <param name="manifestId"></param>
    /// <param name="version"></param>
    /// <param name="defaultManifestWeight"></param>
    /// <param name="defaultManifestCategory"></param>
    /// <param name="defaultRequireClientVersion"></param>
    /// <param name="defaultPlatform"></param>
    /// <param name="defaultIsPriced"></param>
    public AssemblySkillManifest(XElement xmlDefinition, string manifestId, string version,
        int defaultManifestWeight, string defaultManifestCategory, string defaultRequireClientVersion,
        Platform defaultPlatform, bool defaultIsPriced, Blueprint blueprint,
        DownloadProgressChangedEventHandler? downloadProgressChangedEventHandler = null) : base(xmlDefinition,
        manifestId, version, defaultManifestWeight, defaultManifestCategory, defaultRequireClientVersion,
        defaultPlatform, defaultIsPriced, blueprint)
    {
    }

    /// <summary>
    /// Tells the compiler `_actionType` is non-null once this method returns.
    /// </summary>
    [MemberNotNull(nameof(_actionType))]
    public sealed override void LoadConfig(XElement xmlDefinition)
    {
        // Base configuration runs first, so the `Model.*` values below overwrite any existing
        // `ParameterDefaults` entry with the same key.
        base.LoadConfig(xmlDefinition);
        var actionElement = xmlDefinition.ElementOrThrow("Action");
        _actionType = actionElement.AttributeValueOrThrow<string>("Type", false);

        // `Substring(6)` strips the six-character "Model." prefix, so the attribute
        // `Model.PageCount="3"` becomes `ParameterDefaults["PageCount"] = "3"`, always stored as a
        // string.
        actionElement.Attributes().Where(e => e.Name.ToString().StartsWith("Model.")).Select(
            e => (e.Name.ToString().Substring(6), (object)e.Value)).ForEach(e => { ParameterDefaults[e.Item1] = e.Item2; });
        // Child elements run after attributes, so an element wins over an attribute of the same
        // name; its value is the element's text content.
        actionElement.Elements().Where(e => e.Name.ToString().StartsWith("Model.")).Select(
                e => (e.Name.ToString().Substring(6), (object)e.Value))
            .ForEach(e => { ParameterDefaults[e.Item1] = e.Item2; });
    }

    /// <summary>
    /// Gets skill
    /// </summary>
    /// <exception cref="ArgumentException"></exception>
    /// <exception cref="ApplicationException"></exception>
    public override async Task<AbstractSkill> GetSkill(CancellationToken ct, IProgress<int>? progress)
    {
        // Runs the load and reflection on the thread pool, passing `ct` so a cancelled token can
        // stop the work before it starts.
        return await Task.Run(async () =>
        {
            var assembly = await GetAssembly(progress, ct);

            // This load context goes to `ScriptExecutor` below; the `!` assumes the assembly has
            // one.
            var assemblyLoadContext = AssemblyLoadContext.GetLoadContext(assembly)!;
            var type = assembly.GetType(_actionType!);
            // `GetType` returns null when the assembly has no type with that full name.
            if (type == null)
            {
                throw new ArgumentException("Unable to load '" + _actionType + "'.");
            }

            var manifest = this;
            // Stored on the manifest on every call, and the same path feeds the resource resolver
            // below.
            var pluginPath = NugetPackagePluginLoader.GetNugetPathFromActionType(_actionType!, PluginVersion);
            PluginPath = pluginPath;

            // Lookups match these three service types first and fall back to the current
            // application provider otherwise.
            var serviceProvider = new ExtendedServiceProvider(ValberaServiceProvider.Current,
                (typeof(AbstractSkillManifest), manifest),
                (typeof(IResourceResolver), new NugetResourceResolver(pluginPath)),
                (typeof(IScriptExecutor), new ScriptExecutor(assemblyLoadContext)));

            // Use a constructor with the most parameters
            var args = type.GetConstructors().OrderByDescending(e => e.GetParameters().Length).First().GetParameters()
                .Select(e => serviceProvider.GetService(e.ParameterType))
                .ToArray();
            // Each constructor parameter is resolved by its type, and unresolved ones are passed
            // as null; ties in parameter count go to the first constructor listed.
            return (AbstractSkill)Activator.CreateInstance(type, args)!;
        }, ct);
    }

    /// <summary>
    /// Gets assembly
    /// </summary>
    /// <exception cref="ApplicationException"></exception>
    private async Task<Assembly> GetAssembly(IProgress<int>? progress, CancellationToken ct)
    {
        // Action type and plugin version together form the key.
        var key = _actionType + ":" + PluginVersion;
        return await _assemblyCache.GetAsync(key,
            loadCt => GetPluginAssemblyFromNuget(progress, loadCt),
            ct);
    }

    private async Task<Assembly> GetPluginAssemblyFromNuget(IProgress<int>? progress, CancellationToken ct)
    {
        // A "*" version skips the local path and corruption checks and loads directly.
        if (PluginVersion == "*")
            return await NugetPackagePluginLoader.GetFromActionType(_actionType!);

        var nugetName = NugetPackagePluginLoader.GetNugetPluginNameFromActionType(_actionType!);
        var path = NugetPackagePluginLoader.GetNugetPathFromActionType(_actionType!, PluginVersion);
        // Downloads only when no local package path exists or the archive is reported corrupted.
        if (path == null || NugetPackagePluginLoader.IsCorrupted(path))
            await EnsureNugetPackage(nugetName, progress, ct);

        try
        {
            // An `InvalidDataException` here means the archive could not be read; it triggers one
            // delete-and-redownload, and a second failure propagates.
            return await NugetPackagePluginLoader.GetFromActionType(_actionType!);
        }
        catch (InvalidDataException)
        {
            // Corrupted zip — delete and redownload
            var cached = NugetPackagePluginLoader.GetNugetPathFromActionType(_actionType!, PluginVersion);
            if (cached != null)
                File.Delete(cached);
            await EnsureNugetPackage(nugetName, progress, ct);
            return await NugetPackagePluginLoader.GetFromActionType(_actionType!);
        }
    }

    private async Task EnsureNugetPackage(string nugetName, IProgress<int>? progress, CancellationToken ct)
    {
        // Event payload is "name,version"; a matching after-event fires only if the download
        // succeeds.
        OnSkillEvent("before_download_nuget", nugetName + "," + PluginVersion);

        bool hasNugetChanged;
        try
        {
            // Retries transient network errors except timeouts, plus IOExceptions for files used
            // by another process. With 5 retries waiting 1, 2, 3, 4 and 5 seconds, there are up to
            // six attempts and 15 seconds of waiting.
            hasNugetChanged = await Policy
                .Handle<Exception>(ex => (NetworkErrors.IsTransientNetworkError(ex, ct) && !NetworkErrors.IsTimeout(ex, ct))
                                         || (ex is IOException io && io.IsFileIsUsedByOtherProcess()))
                .WaitAndRetryAsync(5, retryAttempt => TimeSpan.FromSeconds(retryAttempt))
                .ExecuteAsync(x =>
                {
                    // Stops before each attempt once cancellation is requested.
                    x.ThrowIfCancellationRequested();
                    return new NugetPackageDownloader(ValberaServiceProvider.Current.HttpClientFactory)
                        .EnsurePackageAsync(nugetName, PluginVersion, progress, x);
                }, ct);
        }
        catch (Exception ex) when (NetworkErrors.IsTransientNetworkError(ex, ct))
        {
            // Transient network failures that escape the retries are wrapped with the NuGet host
            // name; other exceptions propagate unchanged.
            throw new DependencyDownloadException(nugetName, PluginVersion,
                NetworkErrors.HostOf(ServiceEndpoints.NugetUrl), ex);
        }

        // Older versions of the package are removed only when the downloader reports a change.
        if (hasNugetChanged)
            NugetPackagePluginLoader.DeleteOlderNugetPackages(nugetName, PluginVersion);

        OnSkillEvent("after_download_nuget", nugetName + "," + PluginVersion);
    }
}
