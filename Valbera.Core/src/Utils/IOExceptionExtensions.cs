/*
 * Classifies an IOException by comparing its HResult against Windows error codes of the 0x8007xxxx
 * form and against small errno values such as EACCES, falling back to message text for disk-full,
 * lock and permission cases.
 */
using System.IO;
using System.Runtime.InteropServices;

namespace Valbera.Core.Utils
{
    public static class IOExceptionExtensions
    {
        public const int ENOSPC = 0x1C;
        private const int EPERM = 0x1;
        private const int EACCES = 0xD;
        private const int EAGAIN_LINUX = 0xB;
        private const int EAGAIN_MACOS = 0x23;

        public static bool IsDiskFull(this IOException ex)
        {
            // A match on any listed disk-full code is enough; otherwise the message text decides,
            // and a null message counts as not full.
            return ex.HResult switch
            {
                ENOSPC or // 28
                unchecked((int)0x80070027) or        // ERROR_HANDLE_DISK_FULL
                unchecked((int)0x80070070) or        // ERROR_DISK_FULL
                0x45 or                              // EDQUOT on macOS
                122                                  // EDQUOT on Linux
                => true,

                _ => ex.Message?.Contains("No space left on device") ?? false
            };
        }

        public static bool IsFileIsUsedByOtherProcess(this IOException ex)
        {
            // The sharing and lock violation codes match on their own, while the EAGAIN values
            // match only together with the "being used by another process" message, because &&
            // binds tighter than ||.
            return (uint)ex.HResult is 0x80070020 or 0x80070021 // ERROR_SHARING_VIOLATION or ERROR_LOCK_VIOLATION
                || ex.HResult is EAGAIN_LINUX or EAGAIN_MACOS
                && ex.Message.Contains("being used by another process", System.StringComparison.Ordinal);
        }

        public static bool IsFileNotFound(this IOException ex)
        {
            return ex.HResult == unchecked((int)0x80070002); // ERROR_FILE_NOT_FOUND
        }

        public static bool IsPathTooLong(this IOException ex)
        {
            return ex.HResult == unchecked((int)0x800700CE); // ERROR_FILENAME_EXCED_RANGE
        }

        public static bool IsDirectoryNotFound(this IOException ex)
        {
            return ex.HResult == unchecked((int)0x80070003); // ERROR_PATH_NOT_FOUND
        }

        public static bool IsAccessDenied(this IOException ex)
        {
            // Any one of the Windows code, the EPERM or EACCES values, or a message starting with
            // "Permission denied" is enough.
            return ex.HResult == unchecked((int)0x80070005) // ERROR_ACCESS_DENIED
                || ex.HResult is EPERM or EACCES
                || ex.Message.StartsWith("Permission denied", System.StringComparison.Ordinal);
        }

        public static bool IsInvalidFileHandle(this IOException ex)
        {
            return ex.HResult == unchecked((int)0x80070006); // ERROR_INVALID_HANDLE
        }
    }
}
