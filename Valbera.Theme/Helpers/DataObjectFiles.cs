using System.Runtime.InteropServices;
using Avalonia.Input;
using Avalonia.Platform.Storage;

namespace Valbera.Theme.Helpers;

/// <summary>
/// Reads the local paths of the files a drag or the clipboard carries.
/// </summary>
public static class DataObjectFiles
{
    /// <summary>
    /// The files read, and the error of a source that could not be read (the files read before it
    /// are kept).
    /// </summary>
    public record struct ReadResult(IReadOnlyList<string> Files, Exception? Unreadable);

    public static ReadResult Read(IDataTransfer? data)
    {
        var files = new List<string>();
        if (data is null) return new ReadResult(files, null);
        try
        {
            foreach (var item in data.TryGetFiles() ?? [])
            {
                if (item.TryGetLocalPath() is { Length: > 0 } path) files.Add(path);
            }
        }
        catch (Exception ex) when (IsUnreadableSource(ex))
        {
            return new ReadResult(files, ex);
        }
        return new ReadResult(files, null);
    }

    /// <summary>
    /// The errors a source application's data gives when it cannot be read as files (a format
    /// it announces but does not deliver).
    /// </summary>
    public static bool IsUnreadableSource(Exception ex) =>
        ex is COMException or ExternalException or NotSupportedException or InvalidCastException or FormatException;
}
