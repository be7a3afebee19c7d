/*
 * Recognises, in an exception and the exceptions SkillFailureMapper.Chain yields from it, a
 * component that security software refused to run or that was missing when a process started, and
 * turns it into a user-facing message. Find does the detection, Describe builds the text from
 * Find's result, and ToException wraps that text in an ExternalDependencyException. Each of them
 * returns null when nothing is recognised.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;
using Valbera.Integration.Exceptions;
namespace Valbera.Core.Utils
{
    /// <summary>
    /// Spots a component a skill needs that Windows security blocked or that is missing.
    /// </summary>
    public static class BlockedComponentErrors
    {
        private static readonly Regex Quoted = new("'([^']+)'", RegexOptions.Compiled);
        private const int PolicyViolation = 4551;
        private const int VirusInfected = 225;
        private const int VirusDeleted = 226;
        private const int FileNotFound = 2;
        private const int PathNotFound = 3;
        private static bool IsBlockedCode(int win32) =>
            win32 is VirusInfected or VirusDeleted or PolicyViolation;
        /// <summary>
        /// Gives the low 16 bits when the top 16 bits equal 0x8007, else null; e.g. 0x800700E1
        /// yields 0xE1 = 225, which IsBlockedCode accepts, while 0x80040005 yields null.
        /// </summary>
        private static int? Win32Of(int hresult) =>
            (hresult & unchecked((int)0xFFFF0000)) == unchecked((int)0x80070000) ? hresult & 0xFFFF : null;
        /// <summary>
        /// Checks candidates in the order Chain gives them and returns at the first hit; within one
        /// candidate the tests run top to bottom, so a matching FileLoadException is reported with
        /// its FileName before the general IOException test sees it.
        /// </summary>
        public static BlockedComponent? Find(Exception? exception)
        {
            if (exception is null) return null;
            foreach (var candidate in SkillFailureMapper.Chain(exception))
            {
                if (candidate is FileLoadException load && Win32Of(load.HResult) is { } win32 && IsBlockedCode(win32))
                {
                    // FileName is preferred; the quoted path from the message is only a fallback
                    // and may itself be null.
                    return new BlockedComponent(BlockedComponentKind.Blocked, load.FileName ?? QuotedPath(candidate), candidate);
                }
                if (candidate is Win32Exception w && IsBlockedCode(w.NativeErrorCode))
                {
                    return new BlockedComponent(BlockedComponentKind.Blocked, QuotedPath(candidate), candidate);
                }
                // "File not found" when starting a process
                if (candidate is Win32Exception w2 && w2.NativeErrorCode is FileNotFound or PathNotFound && IsProcessStart(w2))
                {
                    return new BlockedComponent(BlockedComponentKind.Missing, QuotedPath(candidate), candidate);
                }
                if (candidate is IOException io && Win32Of(io.HResult) is { } win32io && IsBlockedCode(win32io))
                {
                    return new BlockedComponent(BlockedComponentKind.Blocked, QuotedPath(candidate), candidate);
                }
            }
            return null;
        }
        public static string? Describe(Exception? exception)
        {
            var found = Find(exception);
            if (found is null) return null;
            // Only the last segment after a slash or backslash is shown, e.g. C:\tools\x.exe
            // becomes x.exe; an empty or null path leaves the name out.
            string? name = string.IsNullOrEmpty(found.Path) ? null : found.Path.Split('/', '\\').Last();
            string what = name is null ? "a component this skill needs" : $"a component this skill needs ({name})";
            return found.Kind == BlockedComponentKind.Blocked
                ? $"Windows security blocked {what}. Smart App Control, an App Control policy set by your administrator, or antivirus software refused to run it. Allow Valbera in your security software, or ask your administrator, then try again."
                : $"Valbera couldn't start {what}: the file is missing, usually because antivirus software removed it. Valbera installs it again the next time you run this skill. If it keeps disappearing, allow Valbera in your security software.";
        }
        public static ExternalDependencyException? ToException(Exception? exception)
        {
            string? message = Describe(exception);
            return message is null ? null : new ExternalDependencyException(exception, message) { ErrorText = message };
        }
        /// <summary>
        /// Counts as a process start when the message contains either phrase, ignoring case, or
        /// when the throwing method is declared on Process.
        /// </summary>
        private static bool IsProcessStart(Win32Exception e) =>
            e.Message.Contains("start process", StringComparison.OrdinalIgnoreCase) ||
            e.Message.Contains("start a process", StringComparison.OrdinalIgnoreCase) ||
            e.TargetSite?.DeclaringType?.FullName == typeof(Process).FullName;
        /// <summary>
        /// Takes single-quoted substrings in message order and returns the first containing a slash
        /// or backslash, so a quoted bare name is skipped; null when none qualifies.
        /// </summary>
        private static string? QuotedPath(Exception e) =>
            Quoted.Matches(e.Message ?? "").Select(m => m.Groups[1].Value).FirstOrDefault(p => p.IndexOfAny(['/', '\\']) >= 0);
    }
}
