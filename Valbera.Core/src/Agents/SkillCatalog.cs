using System.Net;
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;
using Valbera.Core.Plugins;
using Valbera.Core.Plugins.Manifests;
using Valbera.Core.Recipes;
using Valbera.Utils;

namespace Valbera.Core.Agents;

/// <summary>
/// What the program can do, as an agent - or an automation - reasons about it. Answered by Meta's skill service,
/// and when that gives no answer, by the category list or by a blueprint built from the plugin manifests.
/// </summary>
public sealed class SkillCatalog
{
    public const string SourceMeta = "meta";
    public const string SourceFallback = "fallback";

    private readonly Func<HttpClient> _http;
    private readonly string _metaUrl;
    private readonly BlueprintSource _blueprints;
    private readonly string? _cacheDirectory;
    private readonly Func<DateTime> _utcNow;

    public SkillCatalog(
        Func<HttpClient> http,
        string metaUrl,
        BlueprintSource blueprints,
        string? cacheDirectory,
        Func<DateTime>? utcNow = null)
    {
        _http = http;
        // A trailing slash is trimmed so joined paths never carry "//", and cache keys built from
        // the URL agree with or without it.
        _metaUrl = metaUrl.TrimEnd('/');
        _blueprints = blueprints;
        _cacheDirectory = cacheDirectory;
        // Injecting the clock lets cache expiry be checked without waiting a day.
        _utcNow = utcNow ?? (() => DateTime.UtcNow);
    }

    /// <summary>Fetched resources outlive any one process - $TMPDIR is wiped on reboot, and a server's restarts are invalidations enough.</summary>
    public static string DefaultCacheDirectory() => Path.Combine(CoreUtils.GetUserAppDataPath(), "Cache", "skills");

    // ------------------------------------------------------------ the two calls

    /// <summary>The commands offered for the given file types.</summary>
    public async Task<SkillsForFiles> ForFilesAsync(string[] fileTypes, string language, CancellationToken ct)
    {
        // Normalising before the key is built makes ".PDF", "pdf" and " pdf" share one cache entry
        // and one request; for example [".Docx", "pdf", "docx"] becomes ["docx", "pdf"].
        fileTypes = Normalise(fileTypes);
        string key = $"for-files|{_metaUrl}|{language}|{string.Join(";", fileTypes)}";
        // Cache keys carry the service URL and language as well as the normalised types, so
        // switching either never reads an answer stored for the other.
        if (Read<SkillsForFiles>(key) is { } cached) return cached;

        string query = "fileTypes=" + Uri.EscapeDataString(string.Join(";", fileTypes)) +
                       "&language=" + Uri.EscapeDataString(language);

        var (status, body) = await GetAsync($"{_metaUrl}/skills/v1/for-files?{query}", ct);
        SkillsForFiles? result = null;
        if (status == HttpStatusCode.OK)
        {
            result = Deserialize<SkillsForFiles>(body);
            if (result is not null) result.Source = SourceMeta;
        }

        // Without a usable answer from Meta, the category list stands in for it.
        if (result is null)
        {
            string url = $"{_metaUrl}/categories/v1/list?fileTypes={Plugins.CloudPluginManager.FileTypesQuery(fileTypes)}&language={Uri.EscapeDataString(language)}";
            // This is the last source, so a network failure here surfaces as NetworkException
            // instead of being turned into a status.
            var (fallbackStatus, fallbackBody) = await GetAsync(url, ct, throwOnNetworkError: true);
            if (fallbackStatus != HttpStatusCode.OK)
            {
                throw new SkillCatalogException(
                    $"Valbera's skill service answered {(int)fallbackStatus} for {string.Join(", ", fileTypes)}.");
            }

            // A 200 answer is taken to carry a body; a body that is not JSON makes
            // JsonDocument.Parse throw out of this call.
            result = FromCategories(fallbackBody!, fileTypes);
        }

        Write(key, result);
        return result;
    }

    /// <summary>Describes one command over the given file types; null when no skill carries it.</summary>
    public async Task<SkillDescription?> DescribeAsync(string command, string[] fileTypes, string language, CancellationToken ct)
    {
        fileTypes = Normalise(fileTypes);
        var (verb, subcommand) = SplitCommand(command);
        string key = $"describe|{_metaUrl}|{language}|{verb}|{subcommand}|{string.Join(";", fileTypes)}";
        if (Read<SkillDescription>(key) is { } cached) return cached;

        string query = $"command={Uri.EscapeDataString(verb)}&fileTypes={Uri.EscapeDataString(string.Join(";", fileTypes))}&language={Uri.EscapeDataString(language)}" +
                       (subcommand is null ? "" : $"&subcommand={Uri.EscapeDataString(subcommand)}");

        var (status, body) = await GetAsync($"{_metaUrl}/skills/v1/describe?{query}", ct);

        // Meta's 404 carries NoSkill - answered before discovery, which would otherwise hand an agent a
        // compatibility invocation for a command nothing calls.
        SkillDescription? result = null;
        if (status == HttpStatusCode.OK)
        {
            result = Deserialize<SkillDescription>(body);
            if (result is not null) result.Source = SourceMeta;
        }
        else if (status == HttpStatusCode.NotFound && ErrorCode(body) == "NoSkill")
        {
            return null;
        }

        if (result is null)
        {
            // The command as given, under every subcommand it may carry when none was named.
            var recipe = new Recipe
            {
                Name = verb,
                Sequence = new List<IRecipeStep> { new RecipeStep { Command = verb, Subcommand = subcommand ?? "*" } },
            };

            Blueprint? blueprint;
            try
            {
                blueprint = await _blueprints(recipe, fileTypes, language, ct);
            }
            catch (BlueprintException ex) when (ex.Type == BlueprintExceptionType.InvalidCommand)
            {
                return null;
            }

            result = FromBlueprint(blueprint, verb);
            // A null here is not cached either, so each later call for the same command repeats
            // the lookup.
            if (result is null) return null;
        }

        Write(key, result);
        return result;
    }

    // ------------------------------------------------------------------ fallback

    /// <summary>
    /// The category list, flattened into commands, for when Meta gives no skills answer. Show commands are left out,
    /// duplicates are dropped, and conversions come after everything else.
    /// </summary>
    public static SkillsForFiles FromCategories(string json, string[] fileTypes)
    {
        var commands = new List<SkillCommand>();

        using var document = JsonDocument.Parse(json);
        if (document.RootElement.ValueKind == JsonValueKind.Object)
        {
            foreach (var category in document.RootElement.EnumerateObject())
            {
                if (string.Equals(category.Name, "Show", StringComparison.OrdinalIgnoreCase)) continue;
                if (category.Value.ValueKind != JsonValueKind.Array) continue;

                foreach (var row in category.Value.EnumerateArray())
                {
                    string? command = row.TryGetProperty("command", out var c) ? c.GetString() : null;
                    if (string.IsNullOrWhiteSpace(command)) continue;

                    var (verb, sub) = SplitCommand(command);
                    commands.Add(new SkillCommand
                    {
                        Command = verb,
                        Subcommand = sub,
                        Kind = category.Name.ToLowerInvariant(),
                        ToFileType = verb.StartsWith("convert to ", StringComparison.OrdinalIgnoreCase)
                            ? verb["convert to ".Length..].Trim() : null,
                    });
                }
            }
        }

        return new SkillsForFiles
        {
            FileTypes = fileTypes,
            Commands = commands
                .DistinctBy(c => (c.Command.ToLowerInvariant(), c.Subcommand ?? ""))
                .OrderBy(c => c.Kind == "convert" ? 1 : 0)
                .ThenBy(c => c.Command, StringComparer.Ordinal)
                .ThenBy(c => c.Subcommand, StringComparer.Ordinal)
                .ToArray(),
            Source = SourceFallback,
        };
    }

    /// <summary>
    /// Meta's own shape from a compatibility invocation's result. Null for a command with no corresponding
    /// capability - Show's - which Meta would not describe either.
    /// </summary>
    /// <remarks>
    /// A blueprint's answer is per platform; <see cref="FromBlueprint"/> takes the first alternative as the skill
    /// and lists the others as alternatives.
    /// </remarks>
    public static SkillDescription? FromBlueprint(Blueprint? blueprint, string command)
    {
        // Alternatives whose manifest category is Show are dropped; an alternative with no
        // manifest has a null category and is kept.
        var visible = blueprint?.GetPlatformAlternatives()
            .Where(a => !string.Equals(blueprint.GetManifest(a.FullId)?.Category, "Show", StringComparison.OrdinalIgnoreCase))
            .ToList();
        // Null when there is no blueprint or every alternative was filtered out.
        if (visible is null or { Count: 0 }) return null;

        var representative = visible[0];
        var manifest = blueprint!.GetManifest(representative.FullId);

        // Without a plugin id in the manifest, the skill id's dotted prefix stands in for it.
        bool cloud = manifest?.GetIsCloudSkill() ?? false;
        // A FullId with no dot, or only a leading one, gives a split of 0 or below, and the whole
        // id serves as the plugin.
        int split = representative.FullId.LastIndexOf('.');

        return new SkillDescription
        {
            Command = command,
            Skill = new DescribedSkill
            {
                Id = representative.FullId,
                Plugin = manifest?.PluginId ?? (split > 0 ? representative.FullId[..split] : representative.FullId),
                Local = !cloud,
                Cloud = cloud,
                // A cloud skill runs on no local platform.
                Platforms = cloud ? [] : PlatformsOf(manifest?.GetPlatform() ?? Platform.Any),
            },
            // The remaining alternatives, once each, in the order they came.
            Alternatives = visible
                .Skip(1)
                .Select(a => a.FullId)
                .Distinct(StringComparer.Ordinal)
                .ToArray(),
            Parameters = ParameterSchemaMapper.Map(manifest),
            Source = SourceFallback,
        };
    }

    /// <summary><see cref="Platform"/> flags, as the CLI's own names. <b>Any</b> stands for every platform.</summary>
    public static string[] PlatformsOf(Platform platform) => platform == Platform.Any
        ? [.. CliPlatforms]
        : [.. CliPlatforms.Where(p => platform.HasFlag(PlatformConverter.Convert(p)))];

    /// <summary>A command's shape: verb[:subcommand]; an empty or "*" subcommand counts as none.</summary>
    public static (string Verb, string? Subcommand) SplitCommand(string command)
    {
        command = (command ?? "").Trim();
        int colon = command.IndexOf(':');
        // Without a colon the whole trimmed command is the verb; a null command becomes an empty
        // verb.
        if (colon < 0) return (command, null);

        string sub = command[(colon + 1)..].Trim();
        // "convert: *" and "convert:" both yield ("convert", null).
        return (command[..colon].Trim(), sub.Length == 0 || sub == "*" ? null : sub);
    }

    // --------------------------------------------------------- requests & caching

    /// <summary>Trimmed, lowercased, without leading dots, distinct and sorted.</summary>
    private static string[] Normalise(string[] fileTypes)
    {
        // A null array gives no types; blank entries are dropped before trimming so they never
        // become an empty type.
        return (fileTypes ?? [])
            .Where(t => !string.IsNullOrWhiteSpace(t))
            .Select(t => t.Trim().TrimStart('.').ToLowerInvariant())
            .Distinct(StringComparer.Ordinal)
            .OrderBy(t => t, StringComparer.Ordinal)
            .ToArray();
    }

    private async Task<(HttpStatusCode Status, string? Body)> GetAsync(string url, CancellationToken ct, bool throwOnNetworkError = false)
    {
        try
        {
            using var response = await _http().GetAsync(url, ct);
            string body = await response.Content.ReadAsStringAsync(ct);
            return (response.StatusCode, body);
        }
        catch (Exception ex) when (ex is HttpRequestException
                                   || ex is TaskCanceledException && !ct.IsCancellationRequested)
        {
            // Only the caller that has nothing left to fall back on hears about the network failure.
            if (throwOnNetworkError) throw new NetworkException(ex, new Uri(url).Host, null);
            // ServiceUnavailable with no body marks a network failure to callers that fall back,
            // so they treat it like any other non-OK answer.
            return (HttpStatusCode.ServiceUnavailable, null);
        }
    }

    private static string? ErrorCode(string? body)
    {
        try
        {
            // A null body parses as an empty string, which throws JsonException and so gives no
            // error code.
            using var document = JsonDocument.Parse(body ?? "");
            return document.RootElement
                .TryGetProperty("error", out var error) && error.ValueKind == JsonValueKind.Object
                    && error.TryGetProperty("code", out var code) ? code.GetString() : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    private static T? Deserialize<T>(string? body) where T : class
    {
        try
        {
            // A blank body or malformed JSON gives null, which callers treat as no answer and fall
            // back.
            return string.IsNullOrWhiteSpace(body) ? null : JsonSerializer.Deserialize<T>(body, Json);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    // ------------------------------------------------------------------ caching

    // How long a cached answer stays good.
    public static readonly TimeSpan CacheFor = TimeSpan.FromDays(1);

    /// <summary>Runtime identifiers, as the CLI names its platforms.</summary>
    public static readonly string[] CliPlatforms = ["win-x64", "osx-x64", "osx-arm64", "linux-x64"];

    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull,
    };

    private sealed class CacheEntry<T>
    {
        public DateTime Stored { get; init; }
        public string? Key { get; init; }
        public T? Value { get; init; }
    }

    private string? CachePath(string key)
    {
        if (_cacheDirectory is null) return null;

        // The application version is hashed in with the key, so an upgrade reads none of the
        // previous version's entries. Only the first 32 hex digits, 128 bits of the hash, name the
        // file.
        byte[] hash = SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(key + "|" + CoreUtils.GetApplicationVersion()));
        string name = Convert.ToHexString(hash)[..32];
        return Path.Combine(_cacheDirectory, name.ToLowerInvariant() + ".json");
    }

    private T? Read<T>(string key) where T : class
    {
        string? path = CachePath(key);
        if (path is null || !File.Exists(path)) return null;

        try
        {
            var entry = JsonSerializer.Deserialize<CacheEntry<T>>(File.ReadAllText(path), Json);
            // The stored key is compared in full, so two keys sharing the 32-hex-digit file name
            // still miss rather than return each other's answer. Entries expire a day after
            // Stored; one dated more than five minutes ahead of the clock is ignored.
            if (entry is { Key: { } stored } && stored == key &&
                _utcNow() - entry.Stored < CacheFor &&
                // An entry stamped in the future is not trusted.
                entry.Stored <= _utcNow().AddMinutes(5))
            {
                return entry.Value;
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException) { }

        return null;
    }

    private void Write<T>(string key, T value) where T : class
    {
        string? path = CachePath(key);
        if (path is null || value is null) return;

        try
        {
            Directory.CreateDirectory(_cacheDirectory!);
            var entry = new CacheEntry<T> { Stored = _utcNow(), Key = key, Value = value };

            // Same volume as its destination, so the rename below is the one that cannot be half written on a busy machine.
            string temp = path + "." + Guid.NewGuid().ToString("N")[..8] + ".tmp";
            // The temporary name sits beside the destination with a random suffix, so two
            // processes writing the same key never share a temp file; whichever Move runs last
            // wins.
            File.WriteAllText(temp, JsonSerializer.Serialize(entry, Json));
            File.Move(temp, path, overwrite: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }
}

/// <summary>The skill service could not answer, and no fallback remained.</summary>
public sealed class SkillCatalogException : Exception
{
    public SkillCatalogException(string message) : base(message) { }
}
