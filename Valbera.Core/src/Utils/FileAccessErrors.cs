/*
 * Classifies a local file access failure found in an exception chain as locked, no permission,
 * data error or cloud provider unavailable, and turns it into user-facing text. Find decides from
 * exception types and from IOException HResults through the IOExceptionExtensions checks. A
 * FileAccessException made by ToException stores its kind and text, so a later Find or Describe on
 * a chain holding it reuses them unchanged.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Valbera.Integration.Exceptions;
using Valbera.Integration.Utils;

namespace Valbera.Core.Utils
{
    /// <summary>
    /// Recognises a local file access failure anywhere in an exception chain and classifies it from
    /// the operating system error rather than from a software-specific wrapper.
    /// </summary>
    public static class FileAccessErrors
    {
        public static FileAccessFailure Find(Exception exception)
        {
            if (exception == null)
            {
                return null;
            }

            if (exception is AggregateException aggregate)
            {
                var nested = aggregate.InnerExceptions.Select(Find).ToArray();
                // An aggregate counts only when every inner exception is itself a file access
                // failure, and the first one's classification then stands for all; an empty
                // aggregate gives null.
                return nested.Length > 0 && nested.All(failure => failure != null)
                    ? nested[0]
                    : null;
            }

            // The first element of the chain that matches a case decides the result; an
            // IOException that passes none of its checks falls through to the next element.
            foreach (var current in SkillFailureMapper.Chain(exception))
            {
                switch (current)
                {
                    // An aggregate inside the chain is judged by that all-inner rule, not by its
                    // own type.
                    case AggregateException nestedAggregate:
                        return Find(nestedAggregate);
                    case FileAccessException own:
                        return new FileAccessFailure(own.Kind, own);
                    case LockedFileException:
                        return new FileAccessFailure(FileAccessErrorKind.Locked, current);
                    case NoPermissionException or UnauthorizedAccessException:
                        return new FileAccessFailure(FileAccessErrorKind.NoPermission, current);
                    case IOException io:
                        // The lock and sharing check runs before the access-denied check, so an
                        // IOException that satisfies both is reported as Locked.
                        if (io.IsFileIsUsedByOtherProcess())
                        {
                            return new FileAccessFailure(FileAccessErrorKind.Locked, current);
                        }

                        if (io.IsAccessDenied())
                        {
                            return new FileAccessFailure(FileAccessErrorKind.NoPermission, current);
                        }

                        if (io.HResult == unchecked((int)0x80070017))
                        {
                            // ERROR_CRC: the disk reported a data error.
                            return new FileAccessFailure(FileAccessErrorKind.DataError, current);
                        }

                        // This HResult is classified as CloudUnavailable, whose message asks for
                        // the cloud file provider to be started.
                        if (io.HResult == unchecked((int)0x8007016A))
                        {
                            return new FileAccessFailure(FileAccessErrorKind.CloudUnavailable, current);
                        }

                        break;
                }
            }

            return null;
        }

        /// <summary>
        /// The established user-facing message, or null when the exception isn't a file access failure.
        /// </summary>
        public static string Describe(Exception exception, string operation, string path = null)
        {
            var failure = Find(exception);
            if (failure == null)
            {
                return null;
            }

            // Text already fixed in a FileAccessException wins over anything built below, so a
            // wrapped failure reads the same as when it was first described.
            var owned = SkillFailureMapper.Chain(exception).OfType<FileAccessException>().FirstOrDefault();
            if (owned is not null)
            {
                return owned.ErrorText;
            }

            // Next comes a NoPermissionException's own text, used only when it isn't blank.
            var permission = SkillFailureMapper.Chain(exception)
                .OfType<NoPermissionException>()
                .FirstOrDefault();
            if (!string.IsNullOrWhiteSpace(permission?.ErrorText))
            {
                return permission.ErrorText;
            }

            // The path falls back from the caller's value to the first file named by a
            // ConsumptionUnitException in the chain, and then to a file taken from the classified
            // cause.
            path ??= SkillFailureMapper.Chain(exception).OfType<ConsumptionUnitException>()
                .Select(cue => cue.File?.FullName)
                .FirstOrDefault(p => p != null);
            path ??= failure.Cause is LockedFileException lfex
                ? lfex.File?.FullName
                : failure.Cause is AbstractSkillRunNotOurFaultException fault
                    ? fault.File?.FullName
                    : SkillFailureMapper.FileOf(failure.Cause)?.FullName;
            // Example: operation "read the file" with no path found gives "Valbera couldn't read
            // the file (the file or folder). " before the kind-specific sentence.
            var quoted = string.IsNullOrEmpty(path) ? "the file or folder" : $"'{path}'";
            var prefix = $"Valbera couldn't {operation} ({quoted}). ";

            return failure.Kind switch
            {
                FileAccessErrorKind.Locked =>
                    prefix + "It is locked by another application. Close the application using it and try again.",
                FileAccessErrorKind.NoPermission =>
                    prefix + "Permission was denied. Check the folder permissions and security software, then try again." +
                    (OperatingSystem.IsMacOS()
                        ? " For Desktop, Documents, Downloads or external drives, allow Valbera in System Settings > Privacy & Security > Files and Folders (or Full Disk Access)."
                        : ""),
                FileAccessErrorKind.DataError =>
                    prefix + "The disk reported a data error. Try copying or recovering the file on a healthy drive.",
                FileAccessErrorKind.CloudUnavailable =>
                    prefix + "The cloud file provider is not running. Start it and make the file available offline, then try again.",
                _ => null
            };
        }

        /// <summary>
        /// Converts a recognised file-access failure into a non-retryable, admitted sanitised exception.
        /// </summary>
        public static FileAccessException ToException(Exception exception, string operation, string path = null)
        {
            var failure = Find(exception);
            if (failure == null)
            {
                return null;
            }

            // An exception that is already a FileAccessException is returned as is, keeping its
            // kind and text; otherwise the described text becomes the new exception's message.
            return exception as FileAccessException
                ?? new FileAccessException(failure.Kind, Describe(exception, operation, path), exception);
        }
    }

    /// <summary>
    /// A local file access failure that keeps its admitted user-facing text and its classification.
    /// </summary>
    public sealed class FileAccessException : AbstractSkillRunNotOurFaultException
    {
        public FileAccessException(
            FileAccessErrorKind kind,
            string message,
            Exception innerException)
            : base(message, innerException)
        {
            Kind = kind;
            // The message doubles as ErrorText, which Describe returns directly when this
            // exception turns up again in a chain.
            ErrorText = message;
        }

        public FileAccessErrorKind Kind { get; }
    }
}
