using System.Collections.Generic;
using Avalonia.Input;
using Valbera.Core;
using Valbera.Theme.Helpers;

namespace Valbera.ViewModels.Input;

/// <summary>
/// The single entry point for files carried by a drag.
/// </summary>
public static class DroppedFiles
{
    /// <summary>
    /// Reads a drag's file list through <see cref="DataObjectFiles"/>. A source the read cannot
    /// understand becomes a breadcrumb; the files read are returned either way.
    /// </summary>
    public static IReadOnlyList<string> Read(IDataTransfer data, string where)
    {
        // The read keeps any files it could get even when it also reports an unreadable source.
        var read = DataObjectFiles.Read(data);

        if (read.Unreadable is { } ex)
        {
            // The where argument is used as the breadcrumb category, so each drop target can be
            // told apart in the log.
            ErrorReporter.Breadcrumb($"Drag source could not be read: {ex.GetType().Name}: {ex.Message}", where);
        }

        // Partial or empty results are returned without throwing; an empty list means nothing
        // usable was dropped.
        return read.Files;
    }
}
