/*
 * Categories of save failure; Unknown comes first, so it is the default value.
 */
namespace Valbera.Core;

public enum SaveErrorKind
{
    Unknown,
    LocationUnavailable,
    NoPermission,
    DiskFull,
    InvalidName,
    Locked,
    NameTaken,
    SourceGone,
    DataError,
    CloudUnavailable
}
