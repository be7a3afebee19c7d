using System;
using System.Collections.Generic;
using System.IO;

namespace Valbera.Viewer;

/// <summary>
/// Which viewer kind a file name has, and what the viewer can do with each kind.
/// </summary>
public static class ViewerCatalog
{
    private static readonly Dictionary<string, ViewerKind> Kinds = new(StringComparer.OrdinalIgnoreCase)
    {
        [".png"] = ViewerKind.Image, [".jpg"] = ViewerKind.Image, [".jpeg"] = ViewerKind.Image,
        [".bmp"] = ViewerKind.Image, [".gif"] = ViewerKind.Image, [".webp"] = ViewerKind.Image,
        [".ico"] = ViewerKind.Image,
        [".pdf"] = ViewerKind.Web, [".svg"] = ViewerKind.Web, [".html"] = ViewerKind.Web,
        [".htm"] = ViewerKind.Web, [".txt"] = ViewerKind.Web,
        [".mp4"] = ViewerKind.Video, [".webm"] = ViewerKind.Video, [".mov"] = ViewerKind.Video,
        [".mp3"] = ViewerKind.Audio, [".wav"] = ViewerKind.Audio, [".ogg"] = ViewerKind.Audio,
    };

    /// <summary>The kind a file name shows as by its extension; <see cref="ViewerKind.File"/> for the rest.</summary>
    public static ViewerKind KindOf(string? name) =>
        Kinds.TryGetValue(Path.GetExtension(name ?? ""), out var kind) ? kind : ViewerKind.File;

    /// <summary>Whether the viewer shows this kind by itself (a plain file needs a route).</summary>
    public static bool CanShow(ViewerKind kind) => kind is not ViewerKind.File;

    /// <summary>Whether this kind plays (video and audio).</summary>
    public static bool IsPlayable(ViewerKind kind) => kind is ViewerKind.Video or ViewerKind.Audio;

    /// <summary>Images the viewer shows with no transparency, so they need no background choice.</summary>
    public static bool IsOpaque(string path) =>
        Path.GetExtension(path).ToLowerInvariant() is ".jpg" or ".jpeg" or ".bmp";
}
