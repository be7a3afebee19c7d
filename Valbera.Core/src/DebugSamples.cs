namespace Valbera.Core;

/// <summary>
/// The samples bucket is a debug convenience -- sample files fetched from a fixed
/// location and cached locally. It is switched off in this build.
/// </summary>
public static class DebugSamples
{
    public const string Prefix = "sample:";
    private const string Root = "https://cdn.samples.example/samples/";

    public static bool Enabled
        => false;

    /// "sample:excel" -- the default sheet; "sample:excel/foo.xlsx" -- a named one.
    /// Null if the spec isn't a sample, or the switch is off.
    public static string ToUrl(string spec)
    {
        if (!Enabled || spec is null || !spec.StartsWith(Prefix, StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }
        // Surrounding spaces and slashes are dropped, so "sample: /excel/" reads as "excel".
        var rest = spec[Prefix.Length..].Trim().Trim('/');
        // No usable path means no sample.
        if (rest.Length == 0 || rest.Contains(".."))
        {
            return null;
        }
        string folder, file;
        var slash = rest.IndexOf('/');
        if (slash > 0) { folder = rest[..slash]; file = rest[(slash + 1)..]; }
        else
        {
            var ext = Path.GetExtension(rest);
            // A bare file name takes its folder from its extension: "foo.xlsx" goes to folder
            // "xlsx". A bare word such as "Excel" becomes folder "Excel", lowercased later, and
            // file "sample.excel".
            if (ext is { Length: > 1 }) { folder = ext[1..]; file = rest; }
            else { folder = rest; file = "sample." + rest.ToLowerInvariant(); }
        }
        // A second slash in the file part rejects the spec. The folder is lowercased; the file
        // name keeps its case.
        return file.Length == 0 || file.Contains('/') ? null
            : Root + Uri.EscapeDataString(folder.ToLowerInvariant()) + "/" + Uri.EscapeDataString(file);
    }

    private static readonly HttpClient Http = new()
    {
        Timeout = TimeSpan.FromMinutes(5)
    };

    /// "sample:excel" → a cached local path the runner converts. Falls back to the
    /// spec itself on failure.
    public static string Resolve(string spec)
    {
        var url = ToUrl(spec);
        if (url == null) return spec;
        var uri = new Uri(url);
        var segments = uri.AbsolutePath.Split('/', StringSplitOptions.RemoveEmptyEntries)
            .Select(Uri.UnescapeDataString).ToArray();
        // The cache mirrors the URL's last two segments: temp/valbera-samples/folder/file.
        var target = Path.Combine(Path.GetTempPath(), "valbera-samples",
            segments[^2], segments[^1]);
        // A cached file is reused as is and never refreshed.
        if (File.Exists(target)) return target;
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(target));
            using var response = Http.GetAsync(uri).GetAwaiter().GetResult();
            response.EnsureSuccessStatusCode();
            // Written to a .part file and then moved into place, so an interrupted download never
            // leaves a partial file at the target for a later call to return as cached.
            var part = target + ".part";
            using (var file = File.Create(part))
                response.Content.ReadAsStream().CopyTo(file);
            File.Move(part, target, overwrite: true);
            return target;
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine($"Sample {spec}: {url} could not be downloaded: {ex.Message}");
            return spec;
        }
    }
}
