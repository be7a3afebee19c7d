/*
 * Kinds of blocked component and of file access error, both plain enums.
 */
namespace Valbera.Core.Utils;

public enum BlockedComponentKind
{
    Blocked,
    Missing
}


public enum FileAccessErrorKind
{
    NoPermission,
    Locked,
    DataError,
    CloudUnavailable
}
