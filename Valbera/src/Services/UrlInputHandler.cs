using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace Valbera.Core;

/// <summary>
/// URLs given as input: recognises text that is nothing but links, and downloads them into a
/// folder of their own under the temp folder, so they can be added like local files.
/// </summary>
public static class UrlInputHandler
{
    /// <summary>One URL's download: the file it gave, or the error it failed with.</summary>
    public sealed record Download(string Url, bool Success, string? FilePath, string? Error);

    /// <summary>The links in <paramref name="text"/>, one a line, when it holds only http(s) links; else null.</summary>
    public static string? ReadPastedUrls(string? text)
    {
        var parts = Split(text);
        return parts.Length > 0 && parts.All(IsUrl) ? string.Join(Environment.NewLine, parts) : null;
    }

    /// <summary>Downloads each link in <paramref name="urls"/>, reporting progress from 0 to 100.</summary>
    public static async Task<IReadOnlyList<Download>> Handle(string urls, IProgress<double>? progress, CancellationToken ct, IHttpClientFactory httpClientFactory)
    {
        var list = Split(urls);
        var results = new List<Download>();
        var folder = Path.Combine(Path.GetTempPath(), "Valbera", "Downloads", Guid.NewGuid().ToString("N"));
        var client = httpClientFactory.CreateClient();
        for (var i = 0; i < list.Length; i++)
        {
            var url = list[i];
            try
            {
                if (!IsUrl(url)) throw new ArgumentException("This is not a web address.");
                using var response = await client.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct);
                response.EnsureSuccessStatusCode();
                var name = response.Content.Headers.ContentDisposition?.FileNameStar
                           ?? response.Content.Headers.ContentDisposition?.FileName?.Trim('"');
                if (string.IsNullOrWhiteSpace(name)) name = Path.GetFileName(new Uri(url).LocalPath);
                if (string.IsNullOrWhiteSpace(name)) name = "download";
                name = string.Concat(name.Split(Path.GetInvalidFileNameChars()));
                var dir = Directory.CreateDirectory(Path.Combine(folder, i.ToString())).FullName;
                var path = Path.Combine(dir, name);
                await using (var file = File.Create(path))
                    await response.Content.CopyToAsync(file, ct);
                results.Add(new Download(url, true, path, null));
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                results.Add(new Download(url, false, null, ex.Message));
            }

            progress?.Report((i + 1) * 100.0 / list.Length);
        }

        return results;
    }

    private static string[] Split(string? text) =>
        (text ?? "").Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);

    private static bool IsUrl(string value) =>
        Uri.TryCreate(value, UriKind.Absolute, out var uri) && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps);
}
