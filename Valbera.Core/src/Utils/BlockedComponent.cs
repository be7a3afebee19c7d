using System;

namespace Valbera.Core.Utils;

/// <summary>
/// Describes one blocked Valbera component.
/// </summary>
/// <param name="Kind">The kind of the blocked component.</param>
/// <param name="Path">The blocked path.</param>
/// <param name="Cause">The exception that explains why the path cannot be used.</param>
public sealed record BlockedComponent(BlockedComponentKind Kind, string Path, Exception Cause);
